using Microsoft.Win32;

namespace GALRALIX.Core;

/// <summary>
/// Windows 11 24H2 and later enforce hardware stack protection (CET shadow stacks), which the game's
/// launcher can't start under. TurnOff switches it off for that one program through Image File
/// Execution Options; Restore takes back what TurnOff set.
/// </summary>
public static class LauncherCet
{
    private const string Ifeo = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";
    private const string Value = "MitigationOptions";
    // MitigationOptions holds two 64-bit masks; the user shadow stack policy is bits 28-29 of the
    // second, that is bits 4-5 of byte 11, where 2 means always off.
    private const int PolicyByte = 11;
    private const byte PolicyMask = 0x30, AlwaysOff = 0x20;
    private const int FirstEnforcingBuild = 26100;

    public static bool Needed()
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
        var build = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
            "CurrentBuildNumber", null) as string;
        return int.TryParse(build, out int b) && b >= FirstEnforcingBuild;
    }

    public static void TurnOff(string exeName)
    {
        using var key = Registry.LocalMachine.CreateSubKey(Ifeo + exeName);
        var options = key.GetValue(Value) as byte[] ?? [];
        if (options.Length < 16) Array.Resize(ref options, 16);
        options[PolicyByte] = (byte)(options[PolicyByte] & ~PolicyMask | AlwaysOff);
        key.SetValue(Value, options, RegistryValueKind.Binary);
    }

    /// <summary>Clears the policy TurnOff set; a mask left all zero is removed, and so is a key left
    /// empty.</summary>
    public static void Restore(string exeName)
    {
        using (var key = Registry.LocalMachine.OpenSubKey(Ifeo + exeName, writable: true))
        {
            if (key?.GetValue(Value) is not byte[] options || options.Length <= PolicyByte) return;
            options[PolicyByte] = (byte)(options[PolicyByte] & ~PolicyMask);
            if (options.Any(b => b != 0)) key.SetValue(Value, options, RegistryValueKind.Binary);
            else key.DeleteValue(Value);
            if (key.ValueCount > 0 || key.SubKeyCount > 0) return;
        }
        Registry.LocalMachine.DeleteSubKey(Ifeo + exeName, false);
    }
}
