/*
 * Immutable record holding a file's source, relative path, length and SHA-256.
 */
namespace Rescate.Core;

public sealed record ReuseFile(string Source, string RelativePath, long Length, string Sha256);
