/*
 * Starts the program with no saved configuration and checks that its window opens with the default
 * title, host name, port and download URL.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace VerbaPadServiceConfig.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_WithNoSavedConfiguration_OpensTheWindowWithDefaults()
        {
            // Deleting the file forces the default path, and File.Delete does nothing when the
            // file is already absent.
            File.Delete(ProgramRunner.ConfigFile);
            ProgramRunner.Run(form =>
            {
                Assert.True(form.Visible);
                Assert.Equal("Configuração do Serviço VerbaPad", form.Text);
                // The default host is this machine's name.
                Assert.Equal(SystemInformation.ComputerName, ProgramRunner.Find<TextBox>(form, "txtHostName").Text);
                Assert.Equal("80", ProgramRunner.Find<TextBox>(form, "txtPortNumber").Text);
                Assert.Equal("http://downloads.jalridor.example/pda/android/", ProgramRunner.Find<TextBox>(form, "txtJalridorURL").Text);
            });
        }
    }
}
