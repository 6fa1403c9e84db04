using System.Text.Json.Nodes;

namespace Ixvirio;

/// <summary>
/// What the registry has to say about this company, on Windows, turned into JSON.
/// </summary>
/// <remarks>
/// No Windows API sits under Core: this takes values already read from the registry.
/// </remarks>
public static class RegistryPolicy
{
    public const string Key = @"SOFTWARE\Policies\Ixvirio\App";

    /// <summary>
    /// The policy values as a JSON object string, or "" when there are none. An int value named
    /// as a switch becomes a boolean, any other int stays an int, and anything else a string.
    /// </summary>
    /// <param name="values">the policy values, as the registry holds them</param>
    /// <param name="lists">lists of rules, each a set of named values</param>
    public static string ToJson(IReadOnlyDictionary<string, object?> values,
        IReadOnlyDictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>> lists)
    {
        var obj = new JsonObject();
        foreach (var (name, v) in values) obj[name] = Value(name, v);
        // Each list becomes an array of objects, one per rule.
        foreach (var (name, rules) in lists)
        {
            var array = new JsonArray();
            foreach (var rule in rules)
            {
                var r = new JsonObject();
                foreach (var (key, v) in rule) r[key] = Value(key, v);
                array.Add(r);
            }
            obj[name] = array;
        }
        // Empty string rather than "{}", so no policy values reads the same as no policy.
        return obj.Count == 0 ? "" : obj.ToJsonString();
    }

    /// <summary>One registry value, typed as the registry holds it so the round trip is true.</summary>
    private static JsonNode? Value(string name, object? v) =>
        v switch { int i when Booleans.Contains(name) => JsonValue.Create(i != 0), int i => JsonValue.Create(i), _ => JsonValue.Create(Convert.ToString(v) ?? "") };

    /// <summary>Every value that is a switch: 0 or 1, as the file reads them.</summary>
    private static readonly HashSet<string> Booleans = new()
    {
        "forceAutoMask", "allowSendAnyway", "allowPause", "allowNeverFlag",
        "allowRealValuesOnCopy", "allowUsageCounts", "teamReport", "digits",
    };
}
