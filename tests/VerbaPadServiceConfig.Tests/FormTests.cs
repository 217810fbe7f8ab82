using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows.Forms;
using VerbaPadServiceConfig;
using Xunit;
using static VerbaPadServiceConfig.Tests.ProgramRunner;

namespace VerbaPadServiceConfig.Tests
{
    public class FormTests
    {
        private static ServiceControllerStatus Service(ServiceControllerStatus? set = null)
        {
            ServiceController service = new ServiceController { ServiceName = "VerbaPadWinSrv" };
            if (set == ServiceControllerStatus.Running)
            {
                service.Start();
            }
            else if (set == ServiceControllerStatus.Stopped)
            {
                service.Stop();
            }
            service.Refresh();
            return service.Status;
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "verbapad-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        private static void Fill(Form form, string host, string port, string folder, string url)
        {
            Find<TextBox>(form, "txtHostName").Text = host;
            Find<TextBox>(form, "txtPortNumber").Text = port;
            Find<TextBox>(form, "txtFilePath").Text = folder;
            Find<TextBox>(form, "txtJalridorURL").Text = url;
        }

        [Fact]
        public void Gravar_WritesTheSettings_AndTheNextOpenReadsThemBack()
        {
            File.Delete(ConfigFile);
            Service(ServiceControllerStatus.Stopped);
            string folder = NewFolder();
            Run(form =>
            {
                Fill(form, "servidor-erp", "8080", folder, "http://pacotes.exemplo.test/pda/");
                Find<Button>(form, "butGravar").PerformClick();
            });
            Assert.True(File.Exists(ConfigFile));
            Run(form =>
            {
                Assert.Equal("servidor-erp", Find<TextBox>(form, "txtHostName").Text);
                Assert.Equal("8080", Find<TextBox>(form, "txtPortNumber").Text);
                Assert.Equal(folder, Find<TextBox>(form, "txtFilePath").Text);
                Assert.Equal("http://pacotes.exemplo.test/pda/", Find<TextBox>(form, "txtJalridorURL").Text);
            });
        }

        [Theory]
        [InlineData(" ", "80", true, "O nome do anfitrião não pode ser vazio!")]
        [InlineData("servidor-erp", "oitenta", true, "Porto inválido!")]
        [InlineData("servidor-erp", "80", false, "Directório de Envio / Recepção Inválido!")]
        [InlineData("servidor-erp", "80", null, "Directório de Envio / Recepção Inválido!")]
        public void Gravar_RefusesInvalidSettings_WithItsMessage_AndWritesNothing(string host, string port, bool? folderExists, string message)
        {
            File.Delete(ConfigFile);
            string folder = folderExists == null ? "" : Path.Combine(NewFolder(), folderExists.Value ? "" : "nao-existe");
            string shown = null;
            Run(form =>
            {
                Fill(form, host, port, folder, "");
                using (AnswerDialogs(form, dialog => shown = MessageOf(dialog)))
                {
                    Find<Button>(form, "butGravar").PerformClick();
                }
            });
            Assert.Equal(message, shown);
            Assert.False(File.Exists(ConfigFile));
        }

        [Fact]
        public void Gravar_WhileTheServiceRuns_StopsAndStartsItAgain()
        {
            Service(ServiceControllerStatus.Running);
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Run(form =>
            {
                Assert.True(PumpUntil(() => Find<RadioButton>(form, "optServiceStart").Checked));
                Fill(form, "servidor-erp", "80", NewFolder(), "");
                Console.SetOut(output);
                Find<Button>(form, "butGravar").PerformClick();
            });
            Console.SetOut(console);
            Assert.Equal("VerbaPadWinSrv: Running -> Stopped|VerbaPadWinSrv: Stopped -> Running|", output.ToString().Replace(Environment.NewLine, "|"));
            Assert.Equal(ServiceControllerStatus.Running, Service());
        }

        [Fact]
        public void FolderButton_OpensOnTheCurrentFolder_AndPutsTheChosenFolderInTheField()
        {
            string folder = NewFolder();
            Run(form =>
            {
                TextBox field = Find<TextBox>(form, "txtFilePath");
                field.Text = folder;
                using (AnswerDialogs(form, dialog => { }))
                {
                    Find<Button>(form, "butProcurar").PerformClick();
                }
                Assert.Equal(folder, field.Text);
                using (AnswerDialogs(form, dialog =>
                {
                    TreeView tree = dialog.Controls.OfType<TreeView>().Single();
                    Assert.True(PumpUntil(() => tree.Nodes.Count > 0 && tree.Nodes[0].Nodes.Cast<TreeNode>().Any(n => n.Text == "Personal")));
                    tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "Personal");
                }))
                {
                    Find<Button>(form, "butProcurar").PerformClick();
                }
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), field.Text);
            });
        }

        [Fact]
        public void StartAndStop_DriveTheService_AndTheTimerKeepsThemInStep()
        {
            Service(ServiceControllerStatus.Stopped);
            Run(form =>
            {
                RadioButton start = Find<RadioButton>(form, "optServiceStart");
                RadioButton stop = Find<RadioButton>(form, "optServiceStop");
                Assert.True(PumpUntil(() => start.Enabled && !stop.Enabled));
                start.PerformClick();
                Assert.Equal(ServiceControllerStatus.Running, Service());
                Assert.True(PumpUntil(() => !start.Enabled && stop.Enabled));
                stop.PerformClick();
                Assert.Equal(ServiceControllerStatus.Stopped, Service());
                Assert.True(PumpUntil(() => start.Enabled && !stop.Enabled));
                Service(ServiceControllerStatus.Running);
                Assert.True(PumpUntil(() => start.Checked && !start.Enabled && stop.Enabled));
            });
        }

        [Fact]
        public void Fechar_ClosesTheWindow()
        {
            Run(form =>
            {
                Find<Button>(form, "butFechar").PerformClick();
                Assert.True(form.IsDisposed);
            });
        }

        [Fact]
        public void MainMod_ReadsWhatGravarSaved()
        {
            Service(ServiceControllerStatus.Stopped);
            string folder = NewFolder();
            Run(form =>
            {
                Fill(form, "servidor-erp", "8081", folder, "http://pacotes.exemplo.test/");
                Find<Button>(form, "butGravar").PerformClick();
            });
            Assert.Equal("servidor-erp", MainMod.ReadConfigura("hostname"));
            Assert.Equal("8081", MainMod.ReadConfigura("portnumber"));
            Assert.Equal(folder, MainMod.ReadConfigura("filepath"));
            Assert.Equal("http://pacotes.exemplo.test/", MainMod.ReadConfigura("elsifurl"));
            Assert.Equal(folder, MainMod.GetServerBasePath());
        }
    }
}
