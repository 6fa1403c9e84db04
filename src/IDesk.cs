namespace Ixvirio;

/// <summary>
/// What the real clipboard looks like from here. One impl in the app, one fake in the test.
/// </summary>
public interface IDesk
{
    string? ReadText();
    void WriteText(string text);
    /// <summary>
    /// Changes on every clipboard write, ours included; Guard compares it to know which copy it is
    /// looking at.
    /// </summary>
    uint Sequence { get; }

    /// <summary>Send Ctrl+V to whatever is in front of us.</summary>
    void Paste();

    /// <summary>Run on the UI thread, after this keystroke has been all the way around.</summary>
    void Later(Action action);

    /// <summary>Put the question up.</summary>
    void Ask(Question question);
    void HideQuestion();

    /// <summary>One thing that happened: masked on the way out, or copied back with real values.</summary>
    void Note(string message, IReadOnlyList<Row>? rows = null, string? label = null);
}

/// <summary>One caught value as the desk shows it: the person's own, and the stand-in the AI app gets.</summary>
public sealed record Row(string Kind, string Shown, string Fake);

/// <summary>What to ask before a paste: the words, the rows, the "… gets:" label, and whether Paste Original is offered.</summary>
public sealed record Question(string Text, IReadOnlyList<Row> Rows, string Label, bool AllowOriginal);
