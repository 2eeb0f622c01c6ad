/*
 * Holds settings and last-seen status flags in one shared instance, which modules read and update
 * between requests.
 */
using System;
using Director.Properties;

namespace Director
{
    /// <summary>Program-wide state shared by the modules (registered once by the Bootstrapper).</summary>
    public class DirectorConfig
    {
        public string DirectorDisplayName { get; } = "Director";

        public int DirectorPort { get; } = new Uri(Settings.Default.DirectorUrl.Replace("+", "localhost")).Port;

        public string PrivateKey { get; set; } = string.Empty;

        public bool? LastOpsConfiguredStatus { get; set; }

        public bool? LastPinPadAvailableStatus { get; set; }

        public bool? LastOpsServiceRunningStatus { get; set; }
    }
}
