/*
 * Tests drive a Guard over an in-memory desk, with ChatGPT.exe put in front before each test. Each
 * test copies through the Copy helper, presses the paste key through PasteKey, and then reads what
 * the guard did from the desk's records: the question asked, what was pasted and the notes shown.
 * A true from PasteKey is the key being swallowed, as Desk.OnKey treats it.
 */
namespace Ixvirio;

/// <summary>The clipboard and the screen, kept in memory; the person's copy goes through Copy.</summary>
sealed class FakeDesk : IDesk
{
    public string? Clip;
    public uint Sequence { get; private set; } = 1;
    public readonly List<string?> Pasted = [];
    public readonly List<(string Message, IReadOnlyList<Row>? Rows, string? Label)> Notes = [];
    public Question? Asked;
    public string? ReadText() => Clip;
    /// <summary>
    /// Each write raises Sequence, as a real clipboard write raises the number Desk reads through
    /// GetClipboardSequenceNumber.
    /// </summary>
    public void WriteText(string text) { Clip = text; Sequence += 3; }
    /// <summary>
    /// Records the clipboard as it stands at that moment, so a test sees what the guard placed
    /// there before pasting.
    /// </summary>
    public void Paste() => Pasted.Add(Clip);
    /// <summary>
    /// Runs at once, so anything the guard defers has happened before the call that deferred it
    /// returns, and asserts can follow directly.
    /// </summary>
    public void Later(Action action) => action();
    public void Ask(Question question) => Asked = question;
    public void HideQuestion() => Asked = null;
    public void Note(string message, IReadOnlyList<Row>? rows = null, string? label = null) => Notes.Add((message, rows, label));
}

public sealed class GuardTests
{
    const string Copied = "password: Hunter2x9";
    readonly FakeDesk desk = new();
    readonly Settings settings = new();
    readonly Guard guard;

    public GuardTests()
    {
        guard = new(new Engine(), desk, settings);
        guard.Foreground("ChatGPT.exe");
    }

    /// <summary>
    /// The write comes first and the notice second, as on Windows, where WM_CLIPBOARDUPDATE arrives
    /// after the clipboard has changed.
    /// </summary>
    void Copy(string text) { desk.WriteText(text); guard.ClipboardChanged(); }

    /// <summary>
    /// Returns the single paste made after choosing the masked copy; Assert.Single fails if the
    /// guard pasted twice or not at all.
    /// </summary>
    string PasteMasked()
    {
        Copy(Copied);
        Assert.True(guard.PasteKey());
        guard.ChooseMasked();
        return Assert.Single(desk.Pasted)!;
    }

    [Fact]
    public void CaughtPasteAsksThenMaskedPasteGoesStraightThrough()
    {
        Copy(Copied);
        Assert.True(guard.PasteKey());
        Assert.Empty(desk.Pasted);
        var q = desk.Asked!;
        Assert.Equal(("This has a password in it. Paste it into ChatGPT masked, or as it is?", "ChatGPT gets:", true), (q.Text, q.Label, q.AllowOriginal));
        var row = Assert.Single(q.Rows);
        Assert.Equal(("Password", "Hunter2x9"), (row.Kind, row.Shown));
        guard.ChooseMasked();
        Assert.Null(desk.Asked);
        Assert.Equal("password: " + row.Fake, Assert.Single(desk.Pasted));
        // Once the masked text is on the clipboard, the next Ctrl+V is no longer swallowed and
        // goes straight through.
        Assert.False(guard.PasteKey());
        Assert.Equal("Masked a password for ChatGPT", guard.Last);
    }

    [Fact]
    public void SecondCtrlAltVPastesTheOriginalAndItIsNotAskedAgain()
    {
        Copy(Copied);
        guard.PasteKey();
        // A Ctrl+Alt+V while the question is open is the answer itself: the unmasked copy is
        // pasted and is not asked about again.
        Assert.True(guard.PasteKey(original: true));
        Assert.Equal(Copied, Assert.Single(desk.Pasted));
        Assert.False(guard.PasteKey());
    }

    [Fact]
    public void WithoutSendAnywayItMasksAndTellsTheRows()
    {
        guard.Policy = new(AllowSendAnyway: false);
        var pasted = PasteMasked();
        Assert.Null(desk.Asked);
        var note = Assert.Single(desk.Notes);
        Assert.Equal("ChatGPT got:", note.Label);
        Assert.Equal("password: " + Assert.Single(note.Rows!).Fake, pasted);
    }

    [Fact]
    public void CopyInTheAppGetsRealValuesBackAndAsksAgainOnPaste()
    {
        var fake = PasteMasked()["password: ".Length..];
        Copy($"Use {fake}, as before");
        Assert.Equal("Use Hunter2x9, as before", desk.Clip);
        Assert.Equal(Words.CopiedBack("ChatGPT"), desk.Notes[^1].Message);
        Assert.True(guard.PasteKey());
        Assert.NotNull(desk.Asked);
    }

    [Fact]
    public void LeavingTheAppPutsTheOriginalBack()
    {
        PasteMasked();
        guard.Foreground("explorer.exe");
        Assert.Equal(Copied, desk.Clip);
        Assert.False(guard.PasteKey());
    }

    [Fact]
    public void PausedOrOffTouchesNothingUnlessTheCompanyForbidsPausing()
    {
        settings.PausedUntil = DateTime.UtcNow.AddHours(1);
        Copy(Copied);
        Assert.False(guard.PasteKey());
        settings.PausedUntil = null;
        settings.Off = true;
        Assert.False(guard.PasteKey());
        Assert.Equal(Copied, desk.Clip);
        guard.Policy = new(AllowPause: false);
        // With pausing forbidden by policy, Off no longer counts, and the same copy is caught
        // again.
        Assert.True(guard.PasteKey());
    }
}
