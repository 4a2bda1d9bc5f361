using System.IO;
using System.Reflection;

// WinForms under Mono is not safe across parallel test threads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SamModOrganizer.Tests
{
    /// <summary>
    /// Shared test helpers: private member access, a temporary folder, and answering the modal
    /// message boxes the code shows (Mono's MessageBox is a Form in Application.OpenForms).
    /// </summary>
    internal static class TestUi
    {
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> _uiWork = new System.Collections.Concurrent.BlockingCollection<Action>();

        static TestUi()
        {
            var ui = new System.Threading.Thread(() =>
            {
                // The program's UI thread makes the first control, so it owns the sync context
                // that Mono posts every await and BeginInvoke to. Without this, the first test
                // to make a control (possibly on a pool thread after an await) would own it.
                System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (var work in _uiWork.GetConsumingEnumerable())
                    work();
            }) { IsBackground = true };
            ui.SetApartmentState(System.Threading.ApartmentState.STA);
            ui.Start();
        }

        /// <summary>
        /// Runs a test body on the one UI thread all UI tests share. Mono posts every await's
        /// continuation and BeginInvoke to the thread that first made a control, as the program's
        /// single UI thread does; a test on another thread would never see them run.
        /// </summary>
        public static void OnUiThread(Action body)
        {
            Exception error = null;
            using (var done = new System.Threading.ManualResetEventSlim())
            {
                _uiWork.Add(() =>
                {
                    try { body(); }
                    catch (Exception e) { error = e; }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        public static T Get<T>(object target, string field)
        {
            var f = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return (T)f.GetValue(target);
        }

        public static object Call(object target, string method, params object[] args)
        {
            var m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return m.Invoke(target, args);
        }

        /// <summary>Presses and releases the left button in the middle of a grid cell, as the mouse does.</summary>
        public static void MouseClickCell(DataGridView grid, int column, int row)
        {
            var r = grid.GetCellDisplayRectangle(column, row, false);
            var args = new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0);
            foreach (string onMethod in new[] { "OnMouseDown", "OnMouseClick", "OnMouseUp" })
                Call(grid, onMethod, args);
        }

        /// <summary>
        /// Points the Steam registry value (Mono keeps it under $HOME/.mono/registry) at a folder
        /// and puts the old value back when disposed.
        /// </summary>
        public static IDisposable SteamPath(string steamRoot)
        {
            var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Valve\\Steam");
            object old = key.GetValue("SteamPath");
            key.SetValue("SteamPath", steamRoot);
            return new Restore(() =>
            {
                if (old == null) key.DeleteValue("SteamPath", false);
                else key.SetValue("SteamPath", old);
                key.Dispose();
            });
        }

        internal sealed class Restore : IDisposable
        {
            private readonly Action _undo;
            public Restore(Action undo) { _undo = undo; }
            public void Dispose() => _undo();
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "smo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes a file, making its folders; returns its path.</summary>
        public static string Put(string path, string text = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Pumps the UI thread's messages (where awaits and BeginInvoke land) until done() or the timeout.
        /// </summary>
        public static void PumpUntil(Func<bool> done, int timeoutMs = 10000)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Runs action while a background poller hands every window that opens meanwhile to
        /// answer, on that window's own thread (a modal dialog may run on any thread).
        /// </summary>
        public static void AnswerDialogs(Action action, Action<Form> answer)
        {
            var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            bool stop = false;
            var poller = new System.Threading.Thread(() =>
            {
                while (!stop)
                {
                    System.Threading.Thread.Sleep(50);
                    Form[] forms;
                    try { forms = Application.OpenForms.Cast<Form>().ToArray(); } catch { continue; }
                    foreach (var f in forms)
                    {
                        if (f.IsHandleCreated && f.Visible && seen.Add(f))
                            f.BeginInvoke(new MethodInvoker(() => answer(f)));
                    }
                }
            }) { IsBackground = true };
            poller.Start();
            try { action(); }
            finally { stop = true; poller.Join(); }
        }

        /// <summary>
        /// Runs action answering each message box with the given result; returns their texts.
        /// </summary>
        public static List<string> AnswerMessageBoxes(Action action, DialogResult answer = DialogResult.OK)
        {
            var texts = new List<string>();
            AnswerDialogs(action, f =>
            {
                if (f.GetType().Name != "MessageBoxForm") return;
                texts.Add(Get<string>(f, "msgbox_text"));
                f.DialogResult = answer;
                f.Close();
            });
            return texts;
        }
    }
}
