using Microsoft.Win32;

namespace Ixvirio;

/// <summary>The start: the core's classes, joined to Windows through the desk.</summary>
static class Program
{
    private static readonly HttpClient Http = new();

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        var settings = Settings.Load(Settings.DefaultPath);
        var desk = new Desk();
        var guard = new Guard(new Engine(), desk, settings) { Policy = Engine.Policy.FromJson(ReadPolicy()) };
        desk.Start(guard);

        var menu = new ContextMenuStrip();
        // Built as it opens, so the receipt, the pause and the policy are as they stand now.
        menu.Opening += (_, e) =>
        {
            var p = guard.Policy;
            var now = DateTime.UtcNow;
            var paused = settings.PausedUntil > now;
            menu.Items.Clear();
            if (guard.Last != "") menu.Items.Add(new ToolStripMenuItem(guard.Last) { Enabled = false });
            Add(paused ? Words.Resume : Words.Pause, p.AllowPause, false, () => settings.PausedUntil = paused ? null : now.AddHours(1));
            Add(settings.Off ? Words.TurnOn : Words.TurnOff, p.AllowPause, false, () => settings.Off = !settings.Off);
            Add(Words.MaskContacts, p.ProtectContacts is not ("on" or "off"), guard.Contacts, () => settings.MaskContacts = !settings.MaskContacts);
            Add(Words.RestoreOnCopy, p.AllowRealValuesOnCopy, guard.RestoreOnCopy, () => settings.RestoreOnCopy = !settings.RestoreOnCopy);
            Add(Words.ShowNotes, true, settings.ShowNotes, () => settings.ShowNotes = !settings.ShowNotes);
            menu.Items.Add(Words.Quit, null, (_, _) => { desk.Tray.Visible = false; Application.Exit(); });
            e.Cancel = false;
        };
        void Add(string text, bool enabled, bool check, Action change) =>
            menu.Items.Add(new ToolStripMenuItem(text, null, (_, _) => { change(); settings.Save(Settings.DefaultPath); }) { Enabled = enabled, Checked = check });
        desk.Tray.ContextMenuStrip = menu;

        if (!settings.Welcomed)
        {
            desk.Note(Words.Welcome(Apps.Watched.Values));
            settings.Welcomed = true;
            settings.Save(Settings.DefaultPath);
        }

        // UpdateCheck itself keeps to one fetch in 20 hours; asking every hour only notices sooner.
        var updates = new System.Windows.Forms.Timer { Interval = 3_600_000 };
        updates.Tick += async (_, _) => await CheckForUpdate(settings, desk);
        updates.Start();
        _ = CheckForUpdate(settings, desk);
        Application.Run();
    }

    /// <summary>A newer version is told once. IXVIRIO_TEST_UPDATES points the fetch at a server on this machine.</summary>
    private static async Task CheckForUpdate(Settings settings, Desk desk)
    {
        var test = Environment.GetEnvironmentVariable("IXVIRIO_TEST_UPDATES");
        var current = typeof(Program).Assembly.GetName().Version!.ToString(3);
        var version = await UpdateCheck.Run(settings, current, uri => Http.GetStringAsync(test is { Length: > 0 } ? new Uri(test) : uri), DateTime.UtcNow);
        if (version is not null && version != settings.ToldVersion)
        {
            desk.Note(Words.Update(version));
            settings.ToldVersion = version;
        }
        settings.Save(Settings.DefaultPath);
    }

    /// <summary>The company's policy: the values under the key, and each subkey a list whose subkeys are its rules.</summary>
    private static string ReadPolicy()
    {
        using var key = Registry.LocalMachine.OpenSubKey(RegistryPolicy.Key);
        if (key is null) return "";
        static IReadOnlyDictionary<string, object?> Values(RegistryKey k) => k.GetValueNames().ToDictionary(n => n, k.GetValue);
        static IReadOnlyList<IReadOnlyDictionary<string, object?>> Rules(RegistryKey list) =>
            list.GetSubKeyNames().Select(n => { using var rule = list.OpenSubKey(n)!; return Values(rule); }).ToList();
        return RegistryPolicy.ToJson(Values(key), key.GetSubKeyNames().ToDictionary(n => n, n => { using var list = key.OpenSubKey(n)!; return Rules(list); }));
    }
}
