using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using VerbaPadServiceConfig;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VerbaPadServiceConfig.Tests
{
    // Starts the program as its entry point does and hands the open window to a test.
    internal static class ProgramRunner
    {
        // The settings file that the window and MainMod read.
        public static readonly string ConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalridor", "VerbaPadService", "VerbaPadServiceConfig.xml");

        /// <summary>
        /// WinForms needs an STA thread, and the entry point blocks in its message loop, so it runs
        /// on its own thread. The test runs at the first Idle, once the window is up.
        /// </summary>
        public static void Run(Action<Form> whileOpen)
        {
            ExceptionDispatchInfo failure = null;
            Thread ui = new Thread(() =>
            {
                EventHandler idle = null;
                idle = (s, e) =>
                {
                    // Idle fires every time the queue empties, so the handler removes itself first
                    // and runs the test only once.
                    Application.Idle -= idle;
                    Form form = Application.OpenForms["frmConfigura"];
                    try
                    {
                        whileOpen(form);
                    }
                    catch (Exception ex)
                    {
                        failure = ExceptionDispatchInfo.Capture(ex);
                    }
                    // Closing the window ends the message loop, so the entry point returns and
                    // Join can finish. The test may already have closed it.
                    if (!form.IsDisposed)
                    {
                        form.Close();
                    }
                };
                Application.Idle += idle;
                typeof(frmConfigura).Assembly.EntryPoint.Invoke(null, null);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            // Rethrows on the test thread and keeps the original stack trace.
            failure?.Throw();
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls[name];
        }

        // Answers each modal dialog that opens over the window while the returned timer runs: hands it to answer, then presses its OK.
        public static IDisposable AnswerDialogs(Form window, Action<Form> answer)
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != window && f.Visible);
                if (dialog != null)
                {
                    // The timer is stopped while answering, so no tick hits the same dialog again
                    // before it closes.
                    timer.Stop();
                    answer(dialog);
                    dialog.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
                    timer.Start();
                }
            };
            timer.Start();
            return timer;
        }

        // The text of a message box as Mono's MessageBox form holds it.
        public static string MessageOf(Form messageBox)
        {
            // Reads a private field by name, so this only works while the MessageBox form has that
            // field.
            return (string)messageBox.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(messageBox);
        }

        // Lets the window's message loop run until the condition holds or a few seconds pass.
        public static bool PumpUntil(Func<bool> condition)
        {
            // Gives up after 4 seconds. The last check is returned so the caller can assert on it.
            for (DateTime limit = DateTime.Now.AddSeconds(4); !condition() && DateTime.Now < limit; Thread.Sleep(50))
            {
                Application.DoEvents();
            }
            return condition();
        }
    }
}
