namespace Ixvirio;

public sealed class RuleTests
{
    readonly Engine engine = new();

    [Fact]
    public void EachKindIsCaughtAsAStandInOfTheSameShape()
    {
        // The closing date has eight digits, within the phone range of 7 to 15, and is matched by
        // the phone pattern, yet Fits rejects it because it also matches Date.
        const string text = "sk-proj-Ab12Cd34Ef56Gh78Ij90, pwd=Blue-Sky_7, card 4111-1111-1111-1111, mail jo.doe@mail.example.com or +44 20 7946 0958 on 2026-12-18";
        var m = engine.Mask(text, contacts: true);
        Assert.Equal(["API key", "Password", "Card number", "Email address", "Phone number"], m.Kinds);
        // The key is 28 characters, over 16, so Shown keeps its first six and last four.
        Assert.Equal("sk-pro…Ij90", m.Items[0].Shown);
        // The "sk-proj-" prefix is kept from group "p", and punctuation stays where it was.
        string[] shapes = [@"sk-proj-([A-Z][a-z]\d\d){5}", @"[A-Z][a-z]{3}-[A-Z][a-z]{2}_\d", @"\d{4}-\d{4}-\d{4}-\d{4}",
            @"[a-z]{2}\.[a-z]{3}@[a-z]{4}\.[a-z]{7}\.[a-z]{3}", @"\+\d\d \d\d \d{4} \d{4}"];
        Assert.All(m.Items.Zip(shapes), p => Assert.Matches($"^{p.Second}$", p.First.Fake));
        Assert.EndsWith(" on 2026-12-18", m.Text);
        Assert.Equal((text, 5), engine.RestoreCopy(m.Text));
    }

    [Fact]
    public void NearMissesAreLeftAlone()
    {
        // Only the last digit differs from a card number that passes Luhn; it is not doubled, so
        // the sum rises by one and fails.
        Assert.False(engine.Mask("card 4111 1111 1111 1112", contacts: true).Caught);
        Assert.False(engine.Mask("jo@mail.example.com, 020 7946 0958", contacts: false).Caught);
        Assert.Equal(("no stand-ins yet", 0), engine.RestoreCopy("no stand-ins yet"));
    }

    [Fact]
    public void OneValueGetsOneStandInAndStandInsAreNotCaughtAgain()
    {
        // The two abc123 values make one row, so the count of two comes from abc123 and other9.
        var m = engine.Mask("pwd=abc123 pwd=abc123 password: other9", false);
        Assert.Equal(["Password ×2"], m.Kinds);
        Assert.Equal(m.Text, engine.Mask("pwd=abc123 pwd=abc123 password: other9", false).Text);
        Assert.False(engine.Mask(m.Text, false).Caught);
    }

    [Fact]
    public void PolicyReadsWhatRegistryPolicyWrites()
    {
        var values = new Dictionary<string, object?> { ["allowSendAnyway"] = 0, ["allowPause"] = 1, ["protectContacts"] = "on" };
        var none = new Dictionary<string, IReadOnlyList<IReadOnlyDictionary<string, object?>>>();
        Assert.Equal(new Engine.Policy(AllowSendAnyway: false, ProtectContacts: "on"), Engine.Policy.FromJson(RegistryPolicy.ToJson(values, none)));
        Assert.Same(Engine.Policy.None, Engine.Policy.FromJson(RegistryPolicy.ToJson(new Dictionary<string, object?>(), none)));
    }

    [Fact]
    public void SettingsFromAMissingOrBrokenFileAreTheDefaults()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "{ broken");
        Assert.True(Settings.Load(path).MaskContacts);
        File.Delete(path);
        Assert.True(Settings.Load(path).RestoreOnCopy);
    }

    [Fact]
    public async Task UpdateCheckFetchesAtMostOnceIn20HoursAndKeepsWhatItSaw()
    {
        var s = new Settings();
        var fetches = 0;
        var now = DateTime.UtcNow;
        Task<string> Get(Uri _) => ++fetches == 1 ? Task.FromResult("""{"windows":"0.9.10"}""") : throw new HttpRequestException();
        Assert.Equal("0.9.10", await UpdateCheck.Run(s, "0.9.6", Get, now));
        Assert.Equal("0.9.10", await UpdateCheck.Run(s, "0.9.6", Get, now.AddHours(19)));
        Assert.Equal(1, fetches);
        Assert.Equal("0.9.10", await UpdateCheck.Run(s, "0.9.6", Get, now.AddHours(20)));
        Assert.Equal((2, now.AddHours(20)), (fetches, s.LatestChecked));
        Assert.Null(await UpdateCheck.Run(s, "0.9.10", Get, now.AddHours(20)));
    }

    [Fact]
    public void WordsListTakesArticlesAndCounts() =>
        Assert.Equal("API key ×2, a password and an email address", Words.List(["API key ×2", "Password", "Email address"]));
}
