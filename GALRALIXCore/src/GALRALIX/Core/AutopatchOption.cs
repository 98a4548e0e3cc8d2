namespace GALRALIX.Core;

/// <summary>AutopatchOption.opt in the install folder tells the game's patcher which language to show
/// its labels in.</summary>
public static class AutopatchOption
{
    public const string FileName = "AutopatchOption.opt";

    /// <summary>True only when it wrote the file.</summary>
    public static bool SetLanguage(string installDir, string lang)
    {
        try
        {
            File.WriteAllText(Path.Combine(installDir, FileName), "Language=" + lang + "\r\n");
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
