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

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "smo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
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
