namespace Ixvirio;

/// <summary>
/// The AI apps Ixvirio watches: executable name first, then the name shown to the person.
/// </summary>
public static class Apps
{
    /// <summary>
    /// The apps Ixvirio watches, as shipped. IXVIRIO_TEST_WATCH adds one more process name,
    /// so that something on hand can stand in for an AI app while testing.
    /// </summary>
    private static Dictionary<string, string> Make()
    {
        var apps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ChatGPT"] = "ChatGPT",
            ["Claude"] = "Claude",
            ["Perplexity"] = "Perplexity",
        };

        var test = Environment.GetEnvironmentVariable("IXVIRIO_TEST_WATCH");
        // Added after the shipped names, so a test name equal to one of them replaces its display
        // name.
        if (test is { Length: > 0 }) apps[test] = test;

        return apps;
    }

    /// <summary>
    /// What Ixvirio calls each app it watches, keyed by executable name; shown in the question
    /// and the receipt.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Watched = Make();

    /// <summary>
    /// The name for the process with this executable name, or null if it is not one Ixvirio watches.
    /// </summary>
    public static string? Name(string process) =>
        process is not null && Watched.TryGetValue(Path.GetFileNameWithoutExtension(process), out var name) ? name : null;
}
