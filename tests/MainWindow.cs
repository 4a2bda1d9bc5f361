using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace SamModOrganizer.Tests
{
    /// <summary>
    /// Form1 as the program starts it, on the stand-in Steam library (stubs/steam_library.py) in
    /// a temporary folder: the registry points at it, the working folder is its own, and the
    /// Workshop/release stand-in answers. Disposing closes the window and removes the per-game
    /// files the program keeps beside itself.
    /// </summary>
    internal sealed class MainWindow : IDisposable
    {
        private readonly IDisposable _steamPath;
        private readonly WorkshopStandIn _standIn;
        private readonly string _oldDirectory = Environment.CurrentDirectory;
        public string Root { get; } = TestUi.TempDir();
        public string SteamApps { get; }
        public string StubLog { get; }
        public Form1 Form { get; }

        static MainWindow()
        {
            // explorer.exe, xdg-open (Mono's shell handler for URLs) and the games' stand-ins log here.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(WorkshopStandIn.StubsDir, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public MainWindow(string lastGame = null, Action<string> beforeStart = null)
        {
            ClearProgramFiles();
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(WorkshopStandIn.StubsDir, "steam_library.py") + "\" \"" + Root + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // The script also writes Mono's registry under HOME: keep that in the temporary folder.
            psi.EnvironmentVariables["HOME"] = Root;
            using (var p = Process.Start(psi))
            {
                SteamApps = Path.Combine(p.StandardOutput.ReadLine().Trim(), "steamapps");
                p.WaitForExit();
            }

            _steamPath = TestUi.SteamPath(Path.GetDirectoryName(SteamApps));
            _standIn = new WorkshopStandIn();
            Environment.SetEnvironmentVariable("SMO_RELEASE_URL", _standIn.BaseUrl + "/releases/old");
            StubLog = Path.Combine(Root, "stubs.log");
            Environment.SetEnvironmentVariable("SMO_STUB_LOG", StubLog);
            Environment.CurrentDirectory = Root;
            if (lastGame != null)
                File.WriteAllText("MultiManager_LastGame.txt", lastGame);
            beforeStart?.Invoke(SteamApps);

            Form = new Form1();
            Form.Show();
            Pump();
        }

        public DataGridView Grid => TestUi.Get<DataGridView>(Form, "dataGridView");

        public T Field<T>(string name) => TestUi.Get<T>(Form, name);

        public object Call(string method, params object[] args) => TestUi.Call(Form, method, args);

        /// <summary>Lets queued UI work (BeginInvoke, timers) run.</summary>
        public void Pump(int ms = 300)
        {
            var until = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < until)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        public List<DataGridViewRow> Rows => Grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).ToList();

        public List<string> VisibleNames => Rows.Where(r => r.Visible).Select(r => Convert.ToString(r.Cells["ModName"].Value)).ToList();

        public DataGridViewRow Row(string name) => Rows.Single(r => Convert.ToString(r.Cells["ModName"].Value) == name);

        /// <summary>Ticks or unticks the Enable box the way the grid commits a click.</summary>
        public void SetEnabled(string name, bool enabled) => Row(name).Cells["CheckBox"].Value = enabled;

        public bool IsEnabled(string name) => Convert.ToBoolean(Row(name).Cells["CheckBox"].Value);

        /// <summary>Raises a mouse button release on a control, as a click on it does.</summary>
        public void MouseUp(Control control, MouseButtons button)
        {
            typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new MouseEventArgs(button, 1, 5, 5, 0) });
            Pump();
        }

        /// <summary>Raises a control's protected On&lt;Event&gt; method, as the user's input does.</summary>
        public void Raise(Control control, string onMethod, EventArgs args)
        {
            control.GetType().GetMethod(onMethod, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { args.GetType() }, null)
                .Invoke(control, new object[] { args });
            Pump(100);
        }

        /// <summary>Presses and releases the left button in the middle of a cell, as the mouse does.</summary>
        public void MouseClickCell(string name, string column)
        {
            TestUi.MouseClickCell(Grid, Grid.Columns[column].Index, Row(name).Index);
            Pump(100);
        }

        /// <summary>Clicks a cell of the named mod's row.</summary>
        public void ClickCell(string name, string column) =>
            Raise(Grid, "OnCellClick", new DataGridViewCellEventArgs(Grid.Columns[column].Index, Row(name).Index));

        /// <summary>Clicks the item with the given text of a context menu field of the form.</summary>
        public void ClickMenuItem(string menuField, string text)
        {
            Field<ContextMenuStrip>(menuField).Items.OfType<ToolStripItem>().Single(i => i.Text == text).PerformClick();
            Pump(100);
        }

        /// <summary>A per-game file the program keeps beside itself, read as lines (none when missing).</summary>
        public string[] ProgramFile(string name)
        {
            string path = Path.Combine(Application.StartupPath, name);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        /// <summary>What the stand-ins (games, editors, explorer.exe) were asked, once the log holds text.</summary>
        public string StubCalls(string text = "")
        {
            TestUi.PumpUntil(() => File.Exists(StubLog) && File.ReadAllText(StubLog).Contains(text), 3000);
            return File.Exists(StubLog) ? File.ReadAllText(StubLog) : string.Empty;
        }

        /// <summary>The program's own log beside itself.</summary>
        public string ProgramLog()
        {
            string path = Path.Combine(Application.StartupPath, "MultiManager.log");
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        /// <summary>Selects the named mod's row as a click on it does.</summary>
        public void Select(string name)
        {
            Grid.ClearSelection();
            Grid.CurrentCell = Row(name).Cells["ModName"];
            Pump(200);
        }

        /// <summary>
        /// Runs openbox on the test display for as long as the result is not disposed: without a
        /// window manager nothing maximizes or minimizes a window.
        /// </summary>
        public static IDisposable WindowManager()
        {
            var wm = Process.Start(new ProcessStartInfo("openbox") { UseShellExecute = false, RedirectStandardError = true });
            System.Threading.Thread.Sleep(1000);
            return new TestUi.Restore(() => { try { wm.Kill(); } catch { } wm.Dispose(); });
        }

        public bool IsChecked(string name, string column) => Convert.ToBoolean(Row(name).Cells[column].Value ?? false);

        public string ModernDisabledMarker(string game, string id) => Path.Combine(SteamApps, "common", game, "Temp", "SteamWorkshop", id + ".disabled");

        public string WorkshopFile(string appId, string id, string file) => Path.Combine(SteamApps, "workshop", "content", appId, id, file);

        public void Dispose()
        {
            try { Form.Close(); Form.Dispose(); } catch { }
            Environment.CurrentDirectory = _oldDirectory;
            Environment.SetEnvironmentVariable("SMO_RELEASE_URL", null);
            Environment.SetEnvironmentVariable("SMO_STUB_LOG", null);
            _standIn.Dispose();
            _steamPath.Dispose();
            ClearProgramFiles();
        }

        // The program keeps favourites, locks, tags, dates, its log and presets beside itself.
        private static void ClearProgramFiles()
        {
            foreach (string f in Directory.GetFiles(Application.StartupPath, "MultiManager*"))
                File.Delete(f);
            string presets = Path.Combine(Application.StartupPath, "Presets");
            if (Directory.Exists(presets))
                Directory.Delete(presets, true);
        }
    }
}
