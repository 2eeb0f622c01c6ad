/*
 * Shows the release channel and a timestamped log, and keeps a tray icon whose menu toggles a
 * reader-disconnected flag or closes the window. On load it logs the version and then any message
 * left before the last restart.
 */
using System;
using System.Windows.Forms;
using Director.Properties;

namespace Director
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Starts false and is flipped only by the tray menu item.
        /// </summary>
        public bool isReaderDisconnected = false;

        public MainForm()
        {
            InitializeComponent();
            // POST /ops/togglePad calls systrayMenu.BeginInvoke, which needs the menu's handle.
            var handle = systrayMenu.Handle;
            SetChannel(Settings.Default.Channel);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            Log("Director started (version " + Application.ProductVersion + ").");
            var restartMessage = Bootstrapper.TakeRestartMessage();
            if (restartMessage != null)
                Log(restartMessage);
        }

        public void Log(string text)
        {
            Logger.Info(text);
            // The line is local time to the second, two spaces, the text, then a newline.
            var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine;
            // From another thread the text is posted with BeginInvoke and the call returns at
            // once. Before the handle exists, as during construction, the text is appended
            // directly.
            if (logTextBox.IsHandleCreated && logTextBox.InvokeRequired)
                logTextBox.BeginInvoke((Action)(() => logTextBox.AppendText(line)));
            else
                logTextBox.AppendText(line);
        }

        public void SetChannel(string channel)
        {
            channelLabel.Text = "Release channel: " + channel;
        }

        private void disconnectReaderToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Each click inverts the flag, and the menu check mark mirrors it.
            isReaderDisconnected = !isReaderDisconnected;
            disconnectReaderToolStripMenuItem.Checked = isReaderDisconnected;
            Log(isReaderDisconnected ? "Reader disconnected." : "Reader connected.");
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            // Brings the window back from the tray; setting Normal undoes a minimized state.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }
    }
}
