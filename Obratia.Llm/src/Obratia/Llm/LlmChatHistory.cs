/*
 * Pairs one prompt with its response as an immutable record.
 */
namespace Obratia.Llm;

public record LlmChatHistory(string Prompt, string Response);
