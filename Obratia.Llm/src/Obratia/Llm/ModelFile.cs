/*
 * Source URL, expected SHA-256 hex and byte size of one model file.
 */
namespace Obratia.Llm;

public record ModelFile(string Name, string Url, string Hash, long Size);
