namespace GALRALIX.Core;

/// <summary>The language of every text the setup shows: Thai, English or Chinese.</summary>
public static class Lang
{
    /// <summary>"th", "en" or "zh"; Thai unless the config or --lang says otherwise.</summary>
    public static string Current { get; set; } = "th";

    public static string T(string thai, string english, string chinese) => Current switch
    {
        "en" => english,
        "zh" => chinese,
        _ => thai,
    };

    /// <summary>The same text in every language.</summary>
    public static string[] All(string thai, string english, string chinese) => [thai, english, chinese];

    /// <summary>"en-US" gives "en", "zh-CN" gives "zh"; null or any other code gives "th".</summary>
    public static string Normalize(string? code)
    {
        string c = (code ?? "").Trim().ToLowerInvariant();
        return c.StartsWith("en") ? "en" : c.StartsWith("zh") ? "zh" : "th";
    }
}
