namespace Ixvirio;

/// <summary>
/// The decisions. Owns nothing a person can see: asks the desk to put a question up and send the
/// reply back.
/// </summary>
public sealed class Guard
{
    private readonly Engine engine;
    private readonly IDesk desk;
    private readonly Settings settings;
    private readonly Func<DateTime> now;
    private Check? check;
    private bool asking;
    private uint ownSeq;

    public Guard(Engine engine, IDesk desk, Settings settings, Func<DateTime>? clock = null)
    {
        this.engine = engine;
        this.desk = desk;
        this.settings = settings;
        now = clock ?? (() => DateTime.UtcNow);
        Policy = Engine.Policy.None;
        Last = "";
    }

    /// <summary>What the company has decided. Tests set it directly.</summary>
    public Engine.Policy Policy { get; set; }

    /// <summary>Name of the watched AI app up front, or null.</summary>
    public string? Front { get; private set; }
    public bool Asking => asking;
    /// <summary>Receipt text for the menu and for anyone diagnosing.</summary>
    public string Last { get; private set; }

    /// <summary>Person can pause or turn off; company can forbid pausing.</summary>
    public bool Active => !Policy.AllowPause || settings.IsActive(now());
    /// <summary>Company can force masking contact details on or off; otherwise the person's setting.</summary>
    public bool Contacts => Policy.ProtectContacts switch { "on" => true, "off" => false, _ => settings.MaskContacts };
    /// <summary>Copying back real values, when the company allows it and the person wants it.</summary>
    public bool RestoreOnCopy => Policy.AllowRealValuesOnCopy && settings.RestoreOnCopy;

    /// <summary>A process came to the front.</summary>
    public void Foreground(string process)
    {
        var app = Apps.Name(process);
        // Same app as before, or still none: nothing to undo, and an open question stays up.
        if (app == Front) return;
        // The masked copy must not outlive the app it was meant for, so the original goes back
        // before Front changes.
        if (Front is not null) PutOriginalBack();
        if (asking) { asking = false; desk.HideQuestion(); }
        Front = app;
        if (app is not null) Safely(Refresh);
    }

    /// <summary>The clipboard changed outside of this program.</summary>
    public void ClipboardChanged()
    {
        if (Front is null || !Active) return;
        // Our own writes raise the clipboard sequence too; without this, restoring or masking
        // would re-check what we just wrote.
        if (desk.Sequence == ownSeq) return; // ours
        Safely(() =>
        {
            if (RestoreOnCopy && desk.ReadText() is { } text)
            {
                var r = engine.RestoreCopy(text);
                if (r.Count > 0)
                {
                    Write(r.Text);
                    // The restored text may be pasted back into the AI app, so it is checked at
                    // once under our own sequence.
                    check = new Check(ownSeq, r.Text, engine.Mask(r.Text, Contacts));
                    Last = "Copied with your real values";
                    if (settings.ShowNotes) desk.Note(Words.CopiedBack(Front!));
                    return;
                }
            }
            Refresh();
        });
    }

    /// <summary>
    /// Ctrl+V into the front app. true swallows the keystroke: we are asking, or have something
    /// to decide first. The paste follows once we are done.
    /// </summary>
    public bool PasteKey(bool original = false)
    {
        if (Front is null || !Active) return false;

        if (asking)
        {
            // Another Ctrl+V is the same choice as clicking the button.
            if (original && Policy.AllowSendAnyway) desk.Later(ChooseOriginal);
            else desk.Later(ChooseMasked);
            return true;
        }

        var seq = desk.Sequence;
        // A copy already looked at passes through when nothing was caught or the original was
        // chosen; anything else is swallowed and decided later.
        if (check is { Seq: var s } && s == seq && (!check.Masked.Caught || check.Chosen)) return false;
        if (check is { MaskedSeq: var m } && m == seq) return false; // what we pasted, being pasted
        desk.Later(() => Decide(seq));
        return true;
    }

    private void Decide(uint seq)
    {
        try
        {
            // Someone may have copied between the keypress and now.
            if (check is null || (check.Seq != seq && check.MaskedSeq != seq)) Refresh();
            // Nothing caught, already chosen, or our masked text already up: the paste goes ahead
            // untouched.
            if (check is not { Masked.Caught: true } c || c.Chosen || c.MaskedSeq == desk.Sequence)
            {
                desk.Paste();
                return;
            }
            // Without a choice to offer, masking is the only path, and the person is told what was
            // sent.
            if (!Policy.AllowSendAnyway)
            {
                PasteMasked(c, told: true);
                return;
            }

            asking = true;
            desk.Ask(new Question(
                Words.Question(Words.List(c.Masked.Kinds), Front ?? "the AI app"),
                Rows(c),
                Words.Gets(Front), Policy.AllowSendAnyway));
        }
        catch { asking = false; desk.Paste(); } // never trap someone's paste
    }

    public void ChooseMasked()
    {
        if (!asking || check is not { } c) return;
        asking = false;
        desk.HideQuestion();
        // If masking fails, the original still pastes rather than nothing.
        Safely(() => PasteMasked(c, false), fallback: desk.Paste);
    }

    public void ChooseOriginal()
    {
        if (!asking || check is not { } c || !Policy.AllowSendAnyway) return;
        asking = false;
        desk.HideQuestion();
        // Chosen lets the next Ctrl+V on this same copy go straight through without asking again.
        c.Chosen = true;
        Last = $"Pasted the original into {Front}";
        desk.Paste();
    }

    public void Cancel()
    {
        if (!asking) return;
        asking = false;
        desk.HideQuestion();
    }

    private void PasteMasked(Check c, bool told)
    {
        Write(c.Masked.Text);
        // Written right after Write so MaskedSeq matches the sequence our write produced.
        c.MaskedSeq = ownSeq;
        desk.Paste();
        var app = Front ?? "The AI app";
        Last = "Masked " + Words.List(c.Masked.Kinds) + " for " + app;
        if (told) desk.Note(Words.StandIns(app, c.Masked.Items.Length), Rows(c), Words.Got(app));
        else if (settings.ShowNotes) desk.Note(Words.StandIns(app, c.Masked.Items.Length));
    }

    private void Refresh()
    {
        if (!Active) { check = null; return; }
        var seq = desk.Sequence;
        // Seq and MaskedSeq are compared with the current sequence, so each copy is read and
        // masked once.
        if (check is { Seq: var s } && s == seq) return;          // already looked at this copy
        if (check is { MaskedSeq: var m } && m == seq) return;    // it is what we pasted
        var text = desk.ReadText();
        check = text is null ? null : new Check(seq, text, engine.Mask(text, Contacts));
    }

    /// <summary>Changing app: give the person back what they copied, if it is still on the clipboard.</summary>
    private void PutOriginalBack()
    {
        if (check is not { MaskedSeq: > 0 } c) return;
        // Only while our masked text is still current; if the person copied since, their copy is
        // left alone.
        if (c.MaskedSeq == desk.Sequence) Safely(() => { Write(c.Original); c.Seq = ownSeq; });
        // Cleared either way, so a later Refresh is not skipped on a stale sequence.
        c.MaskedSeq = 0; // it has left
    }

    private void Write(string text)
    {
        desk.WriteText(text);
        // Recorded straight after writing so ClipboardChanged can tell our change from the
        // person's.
        ownSeq = desk.Sequence;
    }

    private static IReadOnlyList<Row> Rows(Check c) =>
        c.Masked.Items.Select(i => new Row(i.Kind, i.Shown, i.Fake)).ToList().AsReadOnly();

    /// <summary>One place that never traps someone's clipboard, copy, or paste.</summary>
    private static void Safely(Action a, Action? fallback = null)
    {
        try { a(); }
        catch { fallback?.Invoke(); }
    }

    /// <summary>What we read, what it masks to, and whether the original was chosen.</summary>
    private sealed class Check(uint seq, string original, Engine.Masked masked)
    {
        public uint Seq = seq;
        public readonly string Original = original;
        public readonly Engine.Masked Masked = masked;
        public bool Chosen;
        /// <summary>The masked clipboard sequence we wrote, or 0 while the original is up.</summary>
        public uint MaskedSeq;
    }
}
