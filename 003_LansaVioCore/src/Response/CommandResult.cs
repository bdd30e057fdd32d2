namespace LansaVio.Core.Response;

/// <summary>What a program run by an <see cref="ICommandRunner"/> returned.</summary>
public sealed record CommandResult(int ExitCode, string StandardOutput, string StandardError)
{
    /// <summary>The exit code and the first line of what the program printed, for an error message.</summary>
    public string Describe()
    {
        string text = (string.IsNullOrWhiteSpace(StandardError) ? StandardOutput : StandardError).Trim();
        int end = text.IndexOfAny(['\r', '\n']);
        if (end >= 0) text = text[..end];
        if (text.Length > 300) text = text[..300];
        return text.Length == 0 ? "exit code " + ExitCode : "exit code " + ExitCode + ": " + text;
    }
}
