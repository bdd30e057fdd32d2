namespace LansaVio.Core.Response;

/// <summary>
/// Blocks on Windows with Windows Firewall rules added through <c>netsh</c>, one rule per
/// address and direction, all named <c>LansaVio block &lt;address&gt;</c>.
/// </summary>
/// <remarks>
/// A firewall rule has no timeout, so a block stays until it is unblocked: the response engine
/// takes it off when it expires. Blocking an address again first deletes its rules, so a renewed
/// or widened block never leaves two. The cleanup reads every rule under the LansaVio block
/// name through PowerShell, since <c>netsh</c> deletes only by an exact name; that includes the
/// quarantine rules, as the nftables cleanup drops the quarantine table.
/// </remarks>
public sealed class WindowsFirewallExecutor : IBlockExecutor, IBlockExecutorFeatures
{
    /// <summary>The name every block rule starts with.</summary>
    private const string RulePrefix = "LansaVio block ";

    private const string Description = "LansaVio response: traffic of this address is blocked until the sensor lifts the block";

    // Removes every rule whose display name (netsh's name) starts with the prefix, and says how
    // many there were.
    private const string CleanupScript =
        "$ErrorActionPreference='Stop';" +
        "$rules=@(Get-NetFirewallRule -PolicyStore ActiveStore -DisplayName '" + RulePrefix + "*' -ErrorAction SilentlyContinue);" +
        "if($rules.Count -gt 0){$rules | Remove-NetFirewallRule};" +
        "$rules.Count";

    private readonly ICommandRunner runner;
    private readonly string netsh;
    private readonly string powershell;

    /// <param name="runner">Runs netsh and PowerShell.</param>
    /// <param name="netsh">The path of <c>netsh.exe</c>; the system directory's when omitted.</param>
    /// <param name="powershell">The path of Windows PowerShell; the system directory's when omitted.</param>
    public WindowsFirewallExecutor(ICommandRunner runner, string? netsh = null, string? powershell = null)
    {
        ArgumentNullException.ThrowIfNull(runner);
        this.runner = runner;
        string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        // An empty system folder would make the tool paths relative, so the usual location is used.
        if (system.Length == 0)
        {
            system = @"C:\Windows\System32";
        }
        this.netsh = netsh ?? Path.Combine(system, "netsh.exe");
        this.powershell = powershell ?? Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe");
    }

    public string Name => "windows-firewall";

    /// <summary>A rule stays until it is deleted.</summary>
    public bool ExpiresByItself => false;

    public async Task<string> BlockAsync(BlockRequest request, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(request);
        string canonical = ResponseAddress.CanonicalText(request.Address);
        string[] directions = request.Direction switch
        {
            "in" => ["in"],
            "out" => ["out"],
            "both" => ["in", "out"],
            _ => throw new ArgumentException("the direction must be in, out or both", nameof(request)),
        };
        string rule = RulePrefix + canonical;
        // The result is ignored: there is no rule to delete on a first block.
        await runner.RunAsync(netsh, DeleteArguments(rule), null, token).ConfigureAwait(false);
        foreach (string direction in directions)
        {
            CommandResult result = await runner.RunAsync(netsh,
                [
                    "advfirewall", "firewall", "add", "rule", "name=" + rule, "dir=" + direction,
                    "action=block", "enable=yes", "profile=any", "remoteip=" + canonical,
                    "description=" + Description,
                ], null, token).ConfigureAwait(false);
            if (result.ExitCode != 0)
            {
                // A half-made block is taken back off, so an address is never blocked one way only
                // when both were asked for.
                await runner.RunAsync(netsh, DeleteArguments(rule), null, token).ConfigureAwait(false);
                throw new BlockExecutorException("netsh could not block " + canonical + " (" + result.Describe() + ")");
            }
        }
        return "Windows Firewall rule " + rule + " (" + request.Direction + ")";
    }

    public async Task<string> UnblockAsync(string address, CancellationToken token)
    {
        string canonical = ResponseAddress.CanonicalText(address);
        CommandResult result = await runner.RunAsync(netsh, DeleteArguments(RulePrefix + canonical), null, token).ConfigureAwait(false);
        if (result.ExitCode == 0)
        {
            return "removed Windows Firewall rule " + RulePrefix + canonical;
        }
        // netsh answers "No rules match the specified criteria." for a rule that is not there:
        // that address is already unblocked.
        if (!(result.StandardOutput + "\n" + result.StandardError).Contains("No rules match", StringComparison.OrdinalIgnoreCase))
        {
            throw new BlockExecutorException("netsh could not unblock " + canonical + " (" + result.Describe() + ")");
        }
        return "no Windows Firewall rule for " + canonical;
    }

    public async Task<string> CleanupAsync(CancellationToken token)
    {
        CommandResult result = await runner.RunAsync(powershell,
            ["-NoProfile", "-NonInteractive", "-Command", CleanupScript], null, token).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            throw new BlockExecutorException("the LansaVio block rules could not be removed (" + result.Describe() + ")");
        }
        string count = result.StandardOutput.Trim();
        return count is "" or "0"
            ? "no Windows Firewall rule " + RulePrefix + "* was there"
            : "removed " + count + " Windows Firewall rules " + RulePrefix + "*";
    }

    private static IReadOnlyList<string> DeleteArguments(string rule) =>
        ["advfirewall", "firewall", "delete", "rule", "name=" + rule];
}
