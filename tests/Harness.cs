using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ML2Mini.Tests
{
    /// <summary>Reaches the form's private parts, pumps its messages and answers its message boxes.</summary>
    internal static class Harness
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Get<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, Any).GetValue(target);
        }

        public static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, Any).SetValue(target, value);
        }

        public static object Call(object target, string name, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(name, Any).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public static void PumpUntil(Func<bool> done, int timeoutMs = 10000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static string TempFile(byte[] content)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, content);
            return path;
        }
    }

    /// <summary>
    /// Closes every message box that opens on this thread while it lives, with the given answer,
    /// and keeps their texts; answers a file dialog when told to.
    /// </summary>
    internal sealed class MessageBoxes : IDisposable
    {
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 };
        public readonly List<string> Texts = new List<string>();

        private FileDialog fileDialog;
        private string fileName;
        private int dialogTicks;

        /// <summary>The next time the file dialog opens, its name is typed in and Open clicked.</summary>
        public void Choose(FileDialog dialog, string path)
        {
            fileDialog = dialog;
            fileName = path;
        }

        public MessageBoxes(DialogResult answer = DialogResult.OK)
        {
            Application.ThreadException += KeepPainting;
            timer.Tick += (sender, e) =>
            {
                // The file dialog fills its view in the background; it is answered once settled.
                if (fileDialog != null && Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "DialogForm") && ++dialogTicks > 20)
                {
                    dialogTicks = 0;
                    FileDialog dialog = fileDialog;
                    fileDialog = null;
                    ((Control)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog)).Text = fileName;
                    ((Button)typeof(FileDialog).GetField("openSaveButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog)).PerformClick();
                }
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                    box.DialogResult = answer;
                    box.Close();
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Under load Mono's own painting of a dialog can fail (GDI+ GenericError); unhandled, that
        /// exception ends every open form, the dialog with it. It is let pass; any other goes on.
        /// </summary>
        private static void KeepPainting(object sender, ThreadExceptionEventArgs e)
        {
            if (!e.Exception.StackTrace.Contains("WmPaint"))
                ExceptionDispatchInfo.Capture(e.Exception).Throw();
        }

        public void Dispose()
        {
            Application.ThreadException -= KeepPainting;
            timer.Dispose();
        }
    }
}
