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

        private sealed class Restore : IDisposable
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
        /// Runs action while a timer closes every message box that opens, answering it with the
        /// given result; returns the texts of the boxes that were shown.
        /// </summary>
        public static List<string> AnswerMessageBoxes(Action action, DialogResult answer = DialogResult.OK)
        {
            var texts = new List<string>();
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (f.GetType().Name != "MessageBoxForm") continue;
                        texts.Add(Get<string>(f, "msgbox_text"));
                        f.DialogResult = answer;
                        f.Close();
                    }
                };
                timer.Start();
                action();
            }
            return texts;
        }
    }
}
