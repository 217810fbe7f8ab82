/*
 * Windows Forms dialog that edits the XML settings file of the VerbaPadWinSrv service and starts,
 * stops or restarts that service. The constructor calls ReadConfig, which finds or creates the
 * settings folder under the common application data folder and fills the text boxes from the file.
 * A one-second timer then keeps the two radio buttons in step with the service status. Saving
 * checks the fields, rewrites the file in the folder ReadConfig chose, and restarts the service
 * when the start option is checked. Each handler that drives the service pauses the timer so a
 * refresh cannot flip the radio buttons during the operation.
 */
namespace VerbaPadServiceConfig
{
    using System;
    using System.IO;
    using System.ServiceProcess;
    using System.Windows.Forms;
    using System.Xml;
    using VerbaPadServiceConfig.Properties;
    using System.Timers;

    public partial class frmConfigura : Form
    {

        /// <summary>
        /// Polls the service status once per second; it is stopped or disabled whenever a handler
        /// is starting or stopping the service.
        /// </summary>
        private System.Windows.Forms.Timer tmrRefreshService;
        private Button butFechar;
        private Button butGravar;
        private Label lblHostName;
        private TextBox txtHostName;
        private Label lblPortNumber;
        private TextBox txtPortNumber;
        private RadioButton optServiceStop;
        private RadioButton optServiceStart;
        private Label lblFilePath;
        private TextBox txtFilePath;
        private Button butProcurar;
        private FolderBrowserDialog digFolders;
        private ServiceController srvCont;
        private TextBox txtJalridorURL;
        private Label lblJalridorURL;
        /// <summary>
        /// Folder of VerbaPadServiceConfig.xml, set by ReadConfig. If the folder lookup fails it
        /// can stay empty, and Path.Combine("", "VerbaPadServiceConfig.xml") then names the file in
        /// the current directory.
        /// </summary>
        private string m_settingsdir = "";
        private Button butTestes;
        private System.ComponentModel.IContainer components = null;
           
           
        public frmConfigura()
        {
            this.InitializeComponent();
            
            // The window icon is built from the VerbaService bitmap resource.
            this.Icon = System.Drawing.Icon.FromHandle(Resources.VerbaService.GetHicon());
            // ReadConfig runs before the timer starts, so the fields are filled before the first
            // status refresh.
            this.ReadConfig();
            this.tmrRefreshService = new System.Windows.Forms.Timer();
            this.tmrRefreshService.Interval = 1000;
            this.tmrRefreshService.Tick += new EventHandler(this.tmrRefreshService_Tick);
            this.tmrRefreshService.Start();
        }

        private void tmrRefreshService_Tick(object sender, EventArgs e)
        {
            // Stopping the timer here means the next tick is counted from the end of this handler
            // rather than queued during it.
            this.tmrRefreshService.Stop();
            // The service name is set on every tick, and Refresh drops the cached status so Status
            // reads the current state.
            this.srvCont.ServiceName = "VerbaPadWinSrv";
            this.srvCont.Refresh();
            bool bStop = false;
            bool bStart = false;
            if (this.srvCont.Status == System.ServiceProcess.ServiceControllerStatus.Stopped)
            {
                if (!this.optServiceStop.Checked)
                {
                    this.optServiceStop.Checked = true;
                }
                bStop = true;
            }
            else if (this.srvCont.Status == System.ServiceProcess.ServiceControllerStatus.Running)
            {
                if (!this.optServiceStart.Checked)
                {
                    this.optServiceStart.Checked = true;
                }
                bStart = true;
            }
            // The start option is enabled only when the service is stopped, and the stop option
            // only when it is running. In pending states such as StartPending, neither branch
            // above sets a flag, so both options are disabled until the service settles.
            if (this.optServiceStart.Enabled != bStop)
            {
                this.optServiceStart.Enabled = bStop;
            }
            if (this.optServiceStop.Enabled != bStart)
            {
                this.optServiceStop.Enabled = bStart;
            }
            this.tmrRefreshService.Start();
        }


        private void butFechar_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        

        /// <summary>
        /// Starts from defaults (the machine name and port 80), then overrides them with any values
        /// found in the settings file.
        /// </summary>
        private void ReadConfig()
        {
            this.txtHostName.Text = SystemInformation.ComputerName;
            this.txtPortNumber.Text = "80";
            DirectoryInfo dirCommonApp = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            DirectoryInfo dirOut = null;
            // Folder names are compared in lower case, so an existing "JALRIDOR" or "Jalridor"
            // folder is reused instead of creating a second one. Any I/O error is swallowed here.
            // It leaves dirOut null, so the read below fails as well and only the defaults remain.
            try
            {
                var dirs = dirCommonApp.GetDirectories();
                DirectoryInfo dirJalridor = null;
                foreach (var dir in dirs)
                {
                    if (dir.Name.ToLower() == "jalridor")
                    {
                        dirJalridor = dir;
                    }
                }
                if (dirJalridor == null)
                {
                    dirJalridor = dirCommonApp.CreateSubdirectory("Jalridor");
                    this.m_settingsdir = dirJalridor.FullName;
                }
                dirs = dirJalridor.GetDirectories();
                foreach (var dir in dirs)
                {
                    if (dir.Name.ToLower() == "verbapadservice")
                    {
                        dirOut = dir;
                    }
                }
                if (dirOut == null)
                {
                    dirOut = dirJalridor.CreateSubdirectory("VerbaPadService");
                }
                this.m_settingsdir = dirOut.FullName;
            }
            catch (Exception) { }

            bool bUrlReaded = false;
            XmlTextReader reader = null;
            try
            {
                // If dirOut is null, this line throws, and the outer catch skips the file.
                reader = new XmlTextReader(string.Format("{0}\\VerbaPadServiceConfig.xml", dirOut.FullName));
                // With no resolver, external DTDs or entities named in the file are not fetched.
                reader.XmlResolver = null;
                string sNode = "";
                string sNodeValue = "";
                bool bNodeStarted = false;
                bool bHasNodeValue = false;
                // The file is read flat, with no check of nesting. Each element name is remembered
                // in lower case until a text node supplies its value. For example,
                // <HostName>PC1</HostName> gives sNode "hostname" and then text "PC1", which fills
                // txtHostName. Whitespace between elements comes as Whitespace nodes, not Text, so
                // it is ignored.
                while (reader.Read())
                {
                    bUrlReaded = true;
                    try
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                bNodeStarted = true;
                                sNode = reader.Name.ToLower();
                                break;

                            case XmlNodeType.Text:
                                bHasNodeValue = true;
                                sNodeValue = reader.Value;
                                break;
                        }
                        if ((sNode == "hostname") && bHasNodeValue)
                        {
                            this.txtHostName.Text = sNodeValue;
                        }
                        if ((sNode == "portnumber") && bHasNodeValue)
                        {
                            this.txtPortNumber.Text = sNodeValue;
                        }
                        if ((sNode == "filepath") && bHasNodeValue)
                        {
                            this.txtFilePath.Text = sNodeValue;
                        }
                        if ((sNode == "elsifurl") && bHasNodeValue)
                        {
                            this.txtJalridorURL.Text = sNodeValue;
                        }
                    }
                    catch (Exception) { }

                    // Once an element has received its value, the state is cleared so the next
                    // text node cannot be applied to the same field again.
                    if (bNodeStarted && bHasNodeValue)
                    {
                        bNodeStarted = false;
                        bHasNodeValue = false;
                        sNode = "";
                        sNodeValue = "";
                    }
                }
                reader.Close();
            }
            catch (Exception)
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            // Despite its name, bUrlReaded turns true once any node is read. The default URL is
            // therefore used only when nothing could be read, for example when the file is
            // missing. A readable file without elsifurl leaves the URL field unchanged.
            if(!bUrlReaded)
            {
                this.txtJalridorURL.Text = "http://downloads.jalridor.example/pda/android/";
            }
        }

        /// <summary>
        /// The checks run in this order: host not blank, port parses as an Int32, and file path not
        /// blank and an existing folder. The first failure shows a message and moves focus to that
        /// field.
        /// </summary>
        private void butGravar_Click(object sender, EventArgs e)
        {
            int nPorto = 0;

            string sHost = this.txtHostName.Text;
            string sFilePath = this.txtFilePath.Text;
            string sJalridorURL = this.txtJalridorURL.Text;
            if (sHost.Trim() == "")
            {
                MessageBox.Show("O nome do anfitrião não pode ser vazio!", "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                this.txtHostName.Focus();
            }
            else if (int.TryParse(this.txtPortNumber.Text, out nPorto))
            {
                if (sFilePath.Trim() == "")
                {
                    MessageBox.Show("Directório de Envio / Recepção Inválido!", "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    this.txtFilePath.Focus();
                }
                else
                {
                    try
                    {
                        // DirectoryInfo throws on a malformed path. That exception lands in the
                        // same catch as a missing folder.
                        DirectoryInfo d = new DirectoryInfo(this.txtFilePath.Text);
                        if (!d.Exists)
                        {
                            throw new DirectoryNotFoundException();
                        }
                    }
                    catch
                    {
                        MessageBox.Show("Directório de Envio / Recepção Inválido!", "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        this.txtFilePath.Focus();
                        return;
                    }
                    // The writer uses mixed-case element names. ReadConfig lower-cases names
                    // before comparing, so they still match. With a null encoding the writer emits
                    // UTF-8, and WriteEndDocument closes the open Config element.
                    using (XmlTextWriter writer = new XmlTextWriter(Path.Combine(this.m_settingsdir, "VerbaPadServiceConfig.xml"), null))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement("Config");
                        writer.WriteElementString("HostName", sHost);
                        writer.WriteElementString("portnumber", nPorto.ToString());
                        writer.WriteElementString("FilePath", sFilePath);
                        writer.WriteElementString("elsifurl", sJalridorURL);
                        writer.WriteEndDocument();
                    }
                    // A checked start option means the service was running. It is restarted so
                    // that it reloads the new file. Each step waits up to 15 seconds, and failures
                    // are ignored.
                    if (this.optServiceStart.Checked)
                    {
                        // The timer is disabled during the restart so a tick cannot see the
                        // stopped state and switch the radio buttons.
                        this.tmrRefreshService.Enabled = false;
                        try
                        {
                            this.srvCont.Stop();
                            this.srvCont.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 15));
                        }
                        catch
                        { }
                        try
                        {
                            this.srvCont.Start();
                            this.srvCont.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 15));
                        }
                        catch
                        { }
                        this.tmrRefreshService.Enabled = true;

                    }
                }
            }
            else
            {
                MessageBox.Show("Porto inválido!", "Atenção:", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                this.txtPortNumber.Focus();
            }
        }

        private void txt_Enter(object sender, EventArgs e)
        {
            // The cast assumes that this handler is attached only to text boxes.
            TextBox tx = (TextBox)sender;
            tx.SelectAll();
        }

        private void butProcurar_Click(object sender, EventArgs e)
        {
            // Setting SelectedPath can throw for some path values, so the dialog then opens at its
            // previous selection.
            try
            {
                this.digFolders.SelectedPath = this.txtFilePath.Text;
            }
            catch { };
            this.digFolders.ShowNewFolderButton = true;
            // The dialog result is not checked. On Cancel, SelectedPath keeps the value it held
            // before, normally the one seeded above.
            this.digFolders.ShowDialog(this);
            this.txtFilePath.Text = this.digFolders.SelectedPath;
            this.txtFilePath.Focus();
        }

        /// <summary>
        /// CheckedChanged fires on both check and uncheck, so only the newly checked option acts.
        /// The same applies when the timer sets Checked.
        /// </summary>
        private void optServiceStart_CheckedChanged(object sender, EventArgs e)
        {
            if (!this.optServiceStart.Checked)
            {
                return;
            }
            this.tmrRefreshService.Stop();
            // The option stays disabled until a tick sees the service running or stopped again.
            // Start does not wait for the service, and any error from it is ignored, so the timer
            // shows the real outcome.
            this.optServiceStart.Enabled = false;
            try
            {
                this.srvCont.Start();
            }
            catch
            { }
            this.tmrRefreshService.Start();
        }

        private void optServiceStop_CheckedChanged(object sender, EventArgs e)
        {
            if (!this.optServiceStop.Checked)
            {
                return;
            }
            this.tmrRefreshService.Stop();
            // This mirrors the start handler. Stop returns without waiting, and later ticks
            // reflect the resulting status.
            this.optServiceStop.Enabled = false;
            try
            {
                this.srvCont.Stop();
            }
            catch
            { }
            this.tmrRefreshService.Start();
        }

        private void butTestes_Click(object sender, EventArgs e)
        {
            // frmTestes is shown modally, so this form takes no input until it closes.
            frmTestes t = new frmTestes();
            t.ShowDialog();
        }
    }
}
