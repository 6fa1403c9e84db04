using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ixvirio;

/// <summary>
/// Finds the secrets in a copy and swaps each for a stand-in of the same shape, and back again.
/// </summary>
public sealed class Engine
{
    /// <summary>
    /// What is caught, in the order it wins over an overlap. The value is group "v" where there is
    /// one, else the whole match; group "p" is a key's known prefix, which its stand-in keeps.
    /// </summary>
    private static readonly (string Kind, Regex Pattern, bool Contact)[] Patterns =
    [
        ("API key", new(@"\b(?<p>sk-(?:proj-|ant-)?|gh[pousr]_|AKIA|xox[abposr]-|AIza)[\w-]{16,}"), false),
        ("Password", new(@"(?i)\b(?:password|passwd|pwd)[""']?\s*[:=]\s*[""']?(?<v>[^\s""',;]+)"), false),
        ("Card number", new(@"(?<!\d[ -]?)\d(?:[ -]?\d){12,18}(?![ -]?\d)"), false),
        ("Email address", new(@"[\w.%+-]+@[\w-]+(?:\.[\w-]+)*\.[A-Za-z]{2,}"), true),
        ("Phone number", new(@"(?<![\w+]|\d[ .-])\+?\(?\d[\d ().-]{5,}\d(?![ .-]?\d|\w)"), true),
    ];

    private static readonly Regex Date = new(@"^(\d{4}[-./]\d{1,2}[-./]\d{1,2}|\d{1,2}[-./]\d{1,2}[-./]\d{2,4})$");

    /// <summary>Real value to its row and stand-in to real value, kept while the program runs so each value always gets the same one.</summary>
    private readonly Dictionary<string, Row> given = [];
    private readonly Dictionary<string, string> reals = [];

    /// <summary>The masked text, one row per value caught, and the kinds for the words a person reads.</summary>
    public sealed record Masked(string Text, Row[] Items, string[] Kinds)
    {
        public bool Caught => Items.Length > 0;
    }

    /// <summary>What the company decided; where it says nothing, everything is allowed and contacts are the person's choice.</summary>
    public sealed record Policy(bool AllowSendAnyway = true, bool AllowPause = true, bool AllowRealValuesOnCopy = true, string ProtectContacts = "")
    {
        public static readonly Policy None = new();

        /// <summary>Reads what RegistryPolicy.ToJson wrote; "" is no policy.</summary>
        public static Policy FromJson(string json)
        {
            if (json == "") return None;
            var o = JsonNode.Parse(json)!.AsObject();
            bool Allow(string name) => o[name]?.GetValueKind() != JsonValueKind.False;
            return new(Allow("allowSendAnyway"), Allow("allowPause"), Allow("allowRealValuesOnCopy"), o["protectContacts"]?.ToString() ?? "");
        }
    }

    public Masked Mask(string text, bool contacts)
    {
        var found = new List<(Group Value, string Kind, int Keep)>();
        var kinds = Patterns.Where(p => contacts || !p.Contact).ToList();
        // A value given a stand-in before is caught wherever it stands, so a copied-back text asks again.
        var known = given.Where(g => kinds.Any(k => k.Kind == g.Value.Kind))
            .Select(g => (g.Value.Kind, new Regex(@"(?<!\w)" + Regex.Escape(g.Key) + @"(?!\w)"), false));
        foreach (var (kind, pattern, _) in known.Concat(kinds))
            foreach (Match m in pattern.Matches(text))
            {
                var v = m.Groups["v"].Success ? m.Groups["v"] : m;
                // Our own stand-ins, and spans an earlier kind took, are left as they are.
                if (reals.ContainsKey(v.Value) || !Fits(kind, v.Value) ||
                    found.Any(f => v.Index < f.Value.Index + f.Value.Length && f.Value.Index < v.Index + v.Length)) continue;
                found.Add((v, kind, m.Groups["p"].Length));
            }

        var masked = new StringBuilder();
        var items = new List<Row>();
        var at = 0;
        foreach (var (v, kind, keep) in found.OrderBy(f => f.Value.Index))
        {
            if (!given.TryGetValue(v.Value, out var item))
            {
                given[v.Value] = item = new(kind, Shown(v.Value), Fake(v.Value, keep));
                reals[item.Fake] = v.Value;
            }
            masked.Append(text, at, v.Index - at).Append(item.Fake);
            at = v.Index + v.Length;
            if (!items.Contains(item)) items.Add(item);
        }
        masked.Append(text, at, text.Length - at);
        var counted = items.GroupBy(i => i.Kind).Select(g => g.Count() > 1 ? $"{g.Key} ×{g.Count()}" : g.Key);
        return new(masked.ToString(), [.. items], [.. counted]);
    }

    /// <summary>Puts the real value back in place of every stand-in given out so far.</summary>
    public (string Text, int Count) RestoreCopy(string text)
    {
        if (reals.Count == 0) return (text, 0);
        var count = 0;
        // Longest first, so a stand-in inside a longer one cannot split it.
        var any = string.Join("|", reals.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape));
        var restored = Regex.Replace(text, any, m => { count++; return reals[m.Value]; });
        return (restored, count);
    }

    /// <summary>Digits for digits and letters for letters, the rest and the prefix kept, never a value in use.</summary>
    private string Fake(string value, int keep)
    {
        string fake;
        do fake = value[..keep] + string.Concat(value[keep..].Select(Swap));
        while (fake == value || reals.ContainsKey(fake) || given.ContainsKey(fake));
        return fake;
    }

    private static char Swap(char c) =>
        char.IsAsciiDigit(c) ? (char)('0' + Random.Shared.Next(10))
        : char.IsAsciiLetterUpper(c) ? (char)('A' + Random.Shared.Next(26))
        : char.IsAsciiLetterLower(c) ? (char)('a' + Random.Shared.Next(26)) : c;

    /// <summary>Rules a pattern cannot say: a card passes Luhn, a phone number is no date, a stand-in can differ.</summary>
    private static bool Fits(string kind, string v) => kind switch
    {
        "Card number" => Luhn(v),
        "Phone number" => v.Count(char.IsAsciiDigit) is >= 7 and <= 15 && !Date.IsMatch(v),
        _ => v.Any(char.IsAsciiLetterOrDigit),
    };

    private static bool Luhn(string v)
    {
        var digits = v.Where(char.IsAsciiDigit).Reverse().Select(c => c - '0').ToArray();
        return digits.Select((d, i) => i % 2 == 0 ? d : d * 2 > 9 ? d * 2 - 9 : d * 2).Sum() % 10 == 0;
    }

    /// <summary>The person's own value as the question shows it: a long one cut in the middle.</summary>
    private static string Shown(string v) => v.Length > 16 ? v[..6] + "…" + v[^4..] : v;
}
