using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ixvirio;

/// <summary>
/// The desk for real: the Windows clipboard, keyboard and tray. The window itself is the question
/// panel, and it never takes the focus from the AI app, or Guard would see the app leave.
/// </summary>
sealed class Desk : Form, IDesk
{
    /// <summary>Kept in a field, so the collector leaves the hook's callback alone.</summary>
    private readonly HookProc hook;
    private readonly System.Windows.Forms.Timer front = new() { Interval = 250 };
    private Guard? guard;

    public Desk()
    {
        Text = "Ixvirio";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.Manual;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        TopMost = true;
        ShowInTaskbar = false;
        hook = OnKey;
        // The window exists before it is shown: the clipboard listener and BeginInvoke need it.
        CreateHandle();
    }

    public NotifyIcon Tray { get; } = new() { Icon = SystemIcons.Shield, Text = "Ixvirio", Visible = true };

    /// <summary>Joins the guard to the keyboard, the clipboard and the window in front.</summary>
    public void Start(Guard g)
    {
        guard = g;
        SetWindowsHookEx(13, hook, GetModuleHandle(null), 0); // WH_KEYBOARD_LL
        AddClipboardFormatListener(Handle);
        // Polled: Wine never raises EVENT_SYSTEM_FOREGROUND, and polling works on Windows too.
        front.Tick += (_, _) => g.Foreground(FrontProcess());
        front.Start();
    }

    public string? ReadText() => Clipboard.ContainsText() ? Clipboard.GetText() : null;
    public void WriteText(string text) => Clipboard.SetText(text);
    public uint Sequence => GetClipboardSequenceNumber();
    public void Later(Action action) => BeginInvoke(action);
    public void HideQuestion() => Hide();

    /// <summary>Ctrl+V as injected keys, which the hook lets through.</summary>
    public void Paste()
    {
        Input[] keys = [Key(0x12, 2), Key(0x11, 0), Key('V', 0), Key('V', 2), Key(0x11, 2)];
        // Alt still held from Ctrl+Alt+V would make ours Ctrl+Alt+V, so it is let go first.
        var from = GetAsyncKeyState(0x12) < 0 ? 0 : 1;
        SendInput((uint)(keys.Length - from), keys[from..], Marshal.SizeOf<Input>());
    }

    public void Ask(Question q)
    {
        Controls.Clear();
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new(8) };
        panel.Controls.Add(new Label { Text = q.Text, AutoSize = true, MaximumSize = new(460, 0) });
        foreach (var r in q.Rows) panel.Controls.Add(new Label { Text = Line(r, q.Label), AutoSize = true });
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.Add(Button(Words.PasteMasked, guard!.ChooseMasked));
        if (q.AllowOriginal) buttons.Controls.Add(Button(Words.PasteOriginal, guard.ChooseOriginal));
        panel.Controls.Add(buttons);
        Controls.Add(panel);
        Show();
        var area = Screen.PrimaryScreen!.WorkingArea;
        Location = new(area.Right - Width - 16, area.Bottom - Height - 16);
    }

    public void Note(string message, IReadOnlyList<Row>? rows = null, string? label = null) =>
        Tray.ShowBalloonTip(10000, "Ixvirio", string.Join("\n", [message, .. (rows ?? []).Select(r => Line(r, label!))]), ToolTipIcon.Info);

    private static string Line(Row r, string label) => $"{r.Kind}: {Words.Yours} {r.Shown}   {label} {r.Fake}";

    private static Button Button(string text, Action click)
    {
        var b = new Button { Text = text, AutoSize = true };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A person's Ctrl+V or Ctrl+Alt+V goes to the guard first; swallowed when it says so.</summary>
    private IntPtr OnKey(int code, IntPtr message, IntPtr info)
    {
        if (code >= 0 && message is 0x100 or 0x104 && Marshal.ReadInt32(info) == 'V'
            && (Marshal.ReadInt32(info, 8) & 0x10) == 0 // LLKHF_INJECTED: our own paste passes
            && GetAsyncKeyState(0x11) < 0 && guard!.PasteKey(original: GetAsyncKeyState(0x12) < 0)) return 1;
        return CallNextHookEx(0, code, message, info);
    }

    private static string FrontProcess()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out var pid);
        try { return Process.GetProcessById((int)pid).ProcessName; }
        catch { return ""; }
    }

    protected override bool ShowWithoutActivation => true;

    protected override CreateParams CreateParams
    {
        get
        {
            var p = base.CreateParams;
            p.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE
            return p;
        }
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x031D) guard?.ClipboardChanged(); // WM_CLIPBOARDUPDATE
        // WM_MOUSEACTIVATE: a click on the panel leaves the AI app in front (MA_NOACTIVATE).
        if (m.Msg == 0x21) m.Result = 3;
        else base.WndProc(ref m);
    }

    /// <summary>Closing the panel is the person's no; the window stays for the next question.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        e.Cancel = e.CloseReason == CloseReason.UserClosing;
        if (e.Cancel) guard?.Cancel();
    }

    private static Input Key(ushort key, uint flags) => new() { Type = 1, Vk = key, Flags = flags };

    /// <summary>INPUT holding a KEYBDINPUT, as 64-bit Windows lays it out.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input
    {
        [FieldOffset(0)] public int Type;
        [FieldOffset(8)] public ushort Vk;
        [FieldOffset(12)] public uint Flags;
    }

    private delegate IntPtr HookProc(int code, IntPtr message, IntPtr info);
    [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr info);
    [DllImport("kernel32.dll")] private static extern IntPtr GetModuleHandle(string? name);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern bool AddClipboardFormatListener(IntPtr window);
    [DllImport("user32.dll")] private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll")] private static extern uint SendInput(uint count, Input[] inputs, int size);
}
