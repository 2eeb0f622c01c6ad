using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Director.Services
{
    /// <summary>
    /// Persists the operator's OPS transaction-mode choice (V1 / V2) to a per-machine sidecar
    /// file and reconciles it back into Director.exe.config on startup.
    ///
    /// Why this exists: an upgrade can overwrite Director.exe.config with a template that resets
    /// OpsVersion to a default, silently reverting an operator who had switched to V2. The
    /// operator's chosen mode is mirrored into a sidecar JSON file under ProgramData every time
    /// the OPS Version setting is saved, and on startup any drift in Director.exe.config is
    /// corrected back from the sidecar.
    /// </summary>
    public static class OpsVersionState
    {
        /// <summary>
        /// This is also one of the only two values Normalize accepts, so changing it changes what
        /// counts as valid.
        /// </summary>
        private const string DefaultVersion = "V1";

        /// <summary>
        /// Directory the per-machine state lives under:
        /// <c>%ProgramData%\ObneVio\Director\</c>.
        /// </summary>
        private static string StateDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ObneVio", "Director");

        /// <summary>
        /// The file holds a single JSON object with one key, opsVersion.
        /// </summary>
        private static string StateFilePath => Path.Combine(StateDirectory, "ops-state.json");

        /// <summary>
        /// Persists the current <paramref name="opsVersion"/> setting. A blank or
        /// unrecognized value is ignored rather than written as garbage.
        /// </summary>
        public static void Save(string opsVersion)
        {
            try
            {
                // Normalizing first means the file only ever holds "V1" or "V2".
                var normalized = Normalize(opsVersion);
                if (normalized == null)
                    return;

                // This does nothing when the directory already exists.
                Directory.CreateDirectory(StateDirectory);
                var json = new JObject { ["opsVersion"] = normalized }.ToString();
                // Replaces the whole file. Example: Save(" v2 ") writes an object whose opsVersion
                // is "V2".
                File.WriteAllText(StateFilePath, json);
                Logger.Info($"[OPS] Persisted OpsVersion '{normalized}' to {StateFilePath}.");
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so callers, including startup, never see an
                // exception from saving.
                Logger.Warn($"[OPS] Could not persist OpsVersion to sidecar: {e.Message}");
            }
        }

        /// <summary>
        /// Called once at startup. If an OpsVersion sidecar exists and disagrees with
        /// Director.exe.config (the typical signature of an upgrade template reset),
        /// the config value is restored from the sidecar. If no sidecar exists yet,
        /// the current config value is seeded into the sidecar so subsequent upgrades are protected.
        /// </summary>
        public static void ReconcileOnStartup()
        {
            try
            {
                // A missing or invalid config value is treated as V1, so the seed written below is
                // always valid.
                var configValue = Normalize(ConfigurationManager.AppSettings["OpsVersion"]) ?? DefaultVersion;

                // On first run, the current config becomes the remembered choice, and the config
                // file itself is left untouched.
                if (!File.Exists(StateFilePath))
                {
                    Save(configValue);
                    Logger.Info($"[OPS] No OpsVersion sidecar found; seeded with current config value '{configValue}'.");
                    return;
                }

                // Null covers an unreadable file, bad JSON, a missing key, or a value other than
                // V1 or V2.
                var persisted = Read();
                if (persisted == null)
                {
                    // Unreadable sidecar — treat as absent and reseed from current config.
                    Save(configValue);
                    return;
                }

                // Both sides are already normalized to upper case. When they agree, nothing is
                // written.
                if (!persisted.Equals(configValue, StringComparison.OrdinalIgnoreCase))
                {
                    // Config was reset to default but operator previously chose otherwise.
                    ApplyToConfig(persisted);
                    Logger.Info($"[OPS] Director.exe.config OpsVersion was '{configValue}' but persisted mode is '{persisted}' (likely reset by an upgrade). Restored '{persisted}'.");
                }
            }
            catch (Exception e)
            {
                // Exceptions from ApplyToConfig, such as having no write access to the config
                // file, land here and do not stop startup.
                Logger.Warn($"[OPS] OpsVersion reconcile skipped: {e.Message}");
            }
        }

        private static string Read()
        {
            try
            {
                var json = File.ReadAllText(StateFilePath);
                var obj = JObject.Parse(json);
                return Normalize(obj["opsVersion"]?.ToString());
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes a corrected OpsVersion to Director.exe.config. Only called when config and
        /// sidecar disagree on operator-confirmed intent; *never* called to seed defaults.
        /// </summary>
        private static void ApplyToConfig(string opsVersion)
        {
            // This opens the running executable's own config file.
            var cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (cfg.AppSettings.Settings["OpsVersion"] == null)
                cfg.AppSettings.Settings.Add("OpsVersion", opsVersion);
            else
                cfg.AppSettings.Settings["OpsVersion"].Value = opsVersion;
            // Modified writes only the changed settings. RefreshSection makes later AppSettings
            // reads in this process see the new value instead of a cached one.
            cfg.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Returns a canonical "V1" or "V2" string for a valid input, or null for anything else.
        /// Rejects garbage on both the write path (so the sidecar can't be poisoned) and the read
        /// path (so a corrupted sidecar can't revert the config to nonsense).
        /// </summary>
        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;
            // Example: " v2 " becomes "V2", while "V3" or "2" gives null.
            var trimmed = value.Trim().ToUpperInvariant();
            return (trimmed == DefaultVersion || trimmed == "V2") ? trimmed : null;
        }
    }
}
