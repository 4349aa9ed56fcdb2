/*
 * Declares the request record holding a system prompt and context size.
 */
using Serilog;

public record SessionRequest(string SystemPrompt, int ContextSize);
