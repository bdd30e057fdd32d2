namespace LansaVio.Core.Response;

// One isolated program: its id, the program path and the file's SHA-256.
public sealed record IsolatedApplication(string Id, string Program, string Sha256);
