/*
 * Holds one commit's hash, time text and message as plain strings.
 */
namespace WebForge.Services;

public sealed record GitCommit(string Hash, string When, string Message);
