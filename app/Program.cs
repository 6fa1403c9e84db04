namespace Ixvirio;

/// <summary>The start: the core's classes, joined to Windows through the desk.</summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        var settings = Settings.Load(Settings.DefaultPath);
        var desk = new Desk();
        var guard = new Guard(new Engine(), desk, settings);
        desk.Start(guard);
        desk.Tray.ContextMenuStrip = new();
        desk.Tray.ContextMenuStrip.Items.Add(Words.Quit, null, (_, _) => { desk.Tray.Visible = false; Application.Exit(); });
        Application.Run();
    }
}
