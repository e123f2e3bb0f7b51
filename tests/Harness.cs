using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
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
    /// and keeps their texts.
    /// </summary>
    internal sealed class MessageBoxes : IDisposable
    {
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 20 };
        public readonly List<string> Texts = new List<string>();

        public MessageBoxes(DialogResult answer = DialogResult.OK)
        {
            timer.Tick += (sender, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                    box.DialogResult = answer;
                    box.Close();
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
