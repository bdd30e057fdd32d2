using System.Globalization;
using Microsoft.Win32;

namespace LansaVio.Platform.Windows;

/// <summary>The machine's reboot request state, reduced to report fields (never secrets).</summary>
public sealed record RestartState(
    bool Pending,
    IReadOnlyList<string> Flags,
    int WindowStartHour,
    int WindowEndHour)
{
    /// <summary>Active hours start in effect when the Settings value is absent or malformed.</summary>
    public const int DefaultActiveStart = 8;
    /// <summary>Active hours end in effect when the Settings value is absent or malformed.</summary>
    public const int DefaultActiveEnd = 17;

    /// <summary>Builds the state from the raw flags and active hours; the restart window runs
    /// from the end of active hours to their start.</summary>
    public static RestartState FromValues(bool updateFlag, bool servicingFlag, int? activeStart, int? activeEnd)
    {
        var flags = new List<string>();
        if (updateFlag) flags.Add("windows-update");
        if (servicingFlag) flags.Add("servicing");
        int[] hours =
        {
            activeStart is >= 0 and <= 23 ? activeStart.Value : DefaultActiveStart,
            activeEnd is >= 0 and <= 23 ? activeEnd.Value : DefaultActiveEnd,
        };
        return new RestartState(flags.Count > 0, flags, WindowStartHour: hours[1], WindowEndHour: hours[0]);
    }

    /// <summary>Whether the window covers this local hour. start == end covers every hour.</summary>
    public bool InWindow(DateTime local)
    {
        var hour = local.Hour;
        if (WindowStartHour == WindowEndHour) return true;
        return WindowStartHour < WindowEndHour
            ? hour >= WindowStartHour && hour < WindowEndHour
            : hour >= WindowStartHour || hour < WindowEndHour;
    }

    /// <summary>The date an open window belongs to (early-morning hours of a wrapping window begin yesterday).</summary>
    public DateOnly WindowOpenedOn(DateTime local)
    {
        var today = DateOnly.FromDateTime(local);
        return WindowStartHour > WindowEndHour && local.Hour < WindowEndHour ? today.AddDays(-1) : today;
    }

    /// <summary>The next window opening after local time.</summary>
    public DateTime NextOpening(DateTime local)
    {
        var startToday = local.Date.AddHours(WindowStartHour);
        return local >= startToday ? startToday.AddDays(1) : startToday;
    }

    private static string Hour(int hour) => hour.ToString("00", CultureInfo.InvariantCulture) + ":00";

    /// <summary>Display form of the local window, e.g. "22:00 to 07:00".</summary>
    public string Window => Hour(WindowStartHour) + " to " + Hour(WindowEndHour);
}

/// <summary>Reads the machine's reboot state: pending-reboot flags and local restart hours.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WindowsRestartState
{
    /// <summary>Windows Update requests reboot via these; presence is the flag.</summary>
    public const string UpdateFlagKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired";
    /// <summary>Component servicing pending flag (servicing reboots, e.g. after optional updates).</summary>
    public const string ServicingFlagKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
    /// <summary>Active hours, when someone configured them (defaults otherwise).</summary>
    public const string ActiveHoursKey = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";

    /// <summary>Current machine state; absent values fall back to the documented defaults.</summary>
    public static RestartState Read()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        bool Exists(string path) { using var key = machine.OpenSubKey(path); return key is not null; }

        int? start = null, end = null;
        using (var settings = machine.OpenSubKey(ActiveHoursKey))
        {
            if (settings?.GetValue("ActiveHoursStart") is int startValue) start = startValue;
            if (settings?.GetValue("ActiveHoursEnd") is int endValue) end = endValue;
        }
        return RestartState.FromValues(Exists(UpdateFlagKey), Exists(ServicingFlagKey), start, end);
    }
}
