namespace Ixvirio;

/// <summary>
/// The words a person reads.
/// </summary>
public static class Words
{
    /// <summary>Label beside the original the person copied.</summary>
    public const string Yours = "Yours:";
    /// <summary>Panel buttons.</summary>
    public const string PasteMasked = "Paste Masked (Ctrl+V)";
    public const string PasteOriginal = "Paste Original (Ctrl+Alt+V)";
    /// <summary>Tray menu.</summary>
    public const string Quit = "Quit";
    public const string Pause = "Pause for an hour";
    public const string Resume = "Resume";
    public const string TurnOff = "Turn off";
    public const string TurnOn = "Turn on";
    public const string MaskContacts = "Mask contact details";
    public const string RestoreOnCopy = "Put real values back on copy";
    public const string ShowNotes = "Show notes";

    /// <summary>"Perplexity gets:" / "Perplexity got:", the app in the words a person reads.</summary>
    public static string Gets(string? app) => (app ?? "The AI app") + " gets:";
    public static string Got(string? app) => (app ?? "The AI app") + " got:";

    /// <summary>The question put before pasting.</summary>
    public static string Question(string what, string app) =>
        $"This has {what} in it. Paste it into {app} masked, or as it is?";

    /// <summary>What the toast says after we masked.</summary>
    public static string StandIns(string app, int count) =>
        count <= 1
            ? $"{app} got a stand-in. Your real value never left this PC."
            : $"{app} got stand-ins. Your real values never left this PC.";

    public static string CopiedBack(string app) =>
        $"Copied with your real values, in place of the stand-ins {app} got. " +
        "Paste it into your code or files. Pasting it into an AI chat asks again.";

    /// <summary>The first start's note, naming the apps watched.</summary>
    public static string Welcome(IEnumerable<string> apps) =>
        $"Ixvirio now watches {string.Join(", ", apps.SkipLast(1))} and {apps.Last()}. " +
        "A secret you paste into them goes as a stand-in.";

    public static string Update(string version) => $"Ixvirio {version} is out.";

    /// <summary>"an API key" and "an API key, a password and a card number" and so on.</summary>
    public static string List(IReadOnlyList<string> kinds)
    {
        var phrases = kinds.Select(k =>
        {
            var w = k.Split(' ')[0];
            // Lowercases the first letter unless the first word has capitals after it: "Password"
            // becomes "password", "API key" stays.
            k = w.Length > 1 && !w[1..].Any(char.IsUpper) ? char.ToLowerInvariant(k[0]) + k[1..] : k;
            // A kind with a count in it takes no article.
            if (k.Contains('×')) return k;
            // Only a leading vowel letter picks "an", so "an API key" but "a URL".
            return (Vowels.Contains(k[0]) ? "an " : "a ") + k;
        }).ToList();
        // An empty list still reads as a sentence: "a secret".
        return phrases.Count switch
        {
            0 => "a secret",
            1 => phrases[0],
            _ => string.Join(", ", phrases[..^1]) + " and " + phrases[^1],
        };
    }

    private const string Vowels = "aeiouAEIOU";
}
