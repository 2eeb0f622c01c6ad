// Stands in for AutoUpdater.NET (package Autoupdater.NET.Official): checks the update XML at a URL against the running version.
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        public static bool Mandatory { get; set; }
        public static bool ReportErrors { get; set; }

        public static void Start(string appCastUrl)
        {
            new Thread(() => Check(appCastUrl)) { IsBackground = true }.Start();
        }

        private static void Check(string url)
        {
            var installed = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            Version latest;
            try
            {
                using var client = new WebClient();
                var doc = XDocument.Parse(client.DownloadString(url));
                latest = new Version(doc.Root.DescendantsAndSelf("item").Elements("version").First().Value.Trim());
            }
            catch (Exception ex)
            {
                if (ReportErrors)
                    MessageBox.Show("Update check failed: " + ex.Message, "Update Check Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // AutoUpdater.NET opens its own update window, from which the update can be downloaded
            // and installed; this stub only shows a message box with the two versions.
            MessageBox.Show(latest > installed
                    ? $"Version {latest} is available (installed: {installed})." + (Mandatory ? " This update is mandatory." : "")
                    : $"You are using the latest version ({installed}).",
                "Update Check", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
