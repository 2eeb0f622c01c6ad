/*
 * Round-trips the OPS V1 appSettings.json at a fixed path. Reading renames the file's section to
 * the schema name, and merging renames it back before writing, so callers only see the schema
 * name. The encryption keys live in static fields that SetEncryptionKeys replaces together.
 */
using System.IO;
using Newtonsoft.Json.Linq;

namespace Director.Helpers
{
    /// <summary>Reads and writes the OPS V1 appSettings.json and holds the V1 encryption keys.</summary>
    public static class MigrationHelper
    {
        private const string V1ConfigPath = "C:\\Program Files (x86)\\ObneVio\\OnsitePaymentService\\appSettings.json";

        // The file names the Planet section "3CxPayment"; the schema and the front ends call it threeCxPayment.
        private const string FileSectionName = "3CxPayment";
        private const string SchemaSectionName = "threeCxPayment";

        private static string _defaultKey;
        private static string _adyenKey;

        /// <summary>
        /// True once SetEncryptionKeys has stored a non-empty default key.
        /// </summary>
        public static bool HasDefaultKey => !string.IsNullOrEmpty(_defaultKey);

        public static void SetEncryptionKeys(string defaultKey, string adyenKey)
        {
            _defaultKey = defaultKey;
            _adyenKey = adyenKey;
        }

        public static JObject ReadV1Config()
        {
            // Throws if the file is missing or is not valid JSON; nothing is caught here.
            var config = JObject.Parse(File.ReadAllText(V1ConfigPath));
            RenameSection(config, FileSectionName, SchemaSectionName);
            return config;
        }

        public static void MergeAndSaveV1Config(JObject incoming)
        {
            var config = ReadV1Config();
            // Objects merge property by property, while an array in incoming replaces the whole
            // array: [1,2,3] merged with [4] gives [4]. Null values in incoming are ignored by
            // default, so they do not clear stored values.
            config.Merge(incoming, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            // Renamed back before saving, so the file keeps its own section name.
            RenameSection(config, SchemaSectionName, FileSectionName);
            File.WriteAllText(V1ConfigPath, config.ToString());
        }

        private static void RenameSection(JObject config, string from, string to)
        {
            var section = config.Property(from);
            if (section == null)
                return;
            // Any property already named "to" is dropped first, so the renamed section takes its
            // place and is the only one with that name.
            config.Remove(to);
            // Replace keeps the section at the same position in the object.
            section.Replace(new JProperty(to, section.Value));
        }
    }
}
