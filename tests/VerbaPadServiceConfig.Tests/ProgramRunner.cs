using System;
using System.IO;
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
        // The settings file as the window and MainMod name it.
        public static readonly string ConfigFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Jalridor", "VerbaPadService\\VerbaPadServiceConfig.xml");

        public static void Run(Action<Form> whileOpen)
        {
            ExceptionDispatchInfo failure = null;
            Thread ui = new Thread(() =>
            {
                EventHandler idle = null;
                idle = (s, e) =>
                {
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
                    form.Close();
                };
                Application.Idle += idle;
                typeof(frmConfigura).Assembly.EntryPoint.Invoke(null, null);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            failure?.Throw();
        }

        public static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls[name];
        }
    }
}
