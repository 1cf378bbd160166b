/*
 * Keeps one process-wide list of sizing rules, each with a pipe diameter range and a manhole
 * diameter, backed by a JSON file under the user's application data folder. The static constructor
 * loads the file once; Load and Save then replace the in-memory list under a lock, and Rules hands
 * out clones. Both Load and Save run Validate, which requires positive diameters and
 * non-overlapping ranges once the rules are sorted by lower bound.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace QuareRio.SELNOVEL.Services
{
    public static class CustomStandardStore
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Kept sorted by PipeDiameterFrom; it is replaced wholesale, never edited in place, and
        /// only read or swapped while holding Sync.
        /// </summary>
        private static List<SizingRule> _rules = new List<SizingRule>();

        public static string FilePath { get; }

        /// <summary>
        /// Why the stored file could not be read at the last Load, or null when it was read, is
        /// missing or has since been saved.
        /// </summary>
        public static string LoadError { get; private set; }

        public static IReadOnlyList<SizingRule> Rules
        {
            // Builds a fresh read-only list of clones on each call, so edits to the returned rules
            // do not reach the store.
            get { lock (Sync) { return _rules.Select(r => r.Clone()).ToList().AsReadOnly(); } }
        }

        static CustomStandardStore()
        {
            FilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "QuareRio", "LANBETRO-GPN", "custom-standard.json");
            Load();
        }

        public static void Load()
        {
            lock (Sync)
            {
                LoadError = null;
                // A missing file is not an error: the store is simply empty and LoadError stays
                // null.
                if (!File.Exists(FilePath)) { _rules = new List<SizingRule>(); return; }
                try
                {
                    // A file holding JSON null deserializes to null and is treated as an empty
                    // list.
                    var rules = JsonSerializer.Deserialize<List<SizingRule>>(File.ReadAllText(FilePath)) ?? new List<SizingRule>();
                    string error = Validate(rules);
                    if (error != null) throw new InvalidDataException("Invalid custom standard file: " + error);
                    // Sorting here matches the ascending order that Save writes, so Rules is
                    // ordered by PipeDiameterFrom after either path.
                    _rules = rules.OrderBy(r => r.PipeDiameterFrom).Select(r => r.Clone()).ToList();
                }
                catch (Exception ex)
                {
                    // Any read, parse or validation failure drops all rules rather than keeping
                    // part of the file, and keeps the message in LoadError.
                    _rules = new List<SizingRule>();
                    LoadError = ex.Message;
                }
            }
        }

        public static void Save(IEnumerable<SizingRule> rules)
        {
            // A null argument saves an empty list.
            var copy = (rules ?? Enumerable.Empty<SizingRule>()).Select(r => r.Clone()).OrderBy(r => r.PipeDiameterFrom).ToList();
            string error = Validate(copy);
            // Validation runs before any disk access, so invalid rules leave the file untouched.
            if (error != null) throw new InvalidOperationException(error);

            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            string json = JsonSerializer.Serialize(copy, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
            // The in-memory rules are replaced only after the file write succeeds, so a failed
            // write leaves both unchanged. The file now holds these rules, so no load error stands.
            lock (Sync) { _rules = copy; LoadError = null; }
        }

        public static string Validate(IEnumerable<SizingRule> rules)
        {
            // Rules are checked in ascending PipeDiameterFrom order, so the rule number in a
            // message is the position after sorting, not in the caller's input.
            var list = (rules ?? Enumerable.Empty<SizingRule>()).OrderBy(r => r.PipeDiameterFrom).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                var r = list[i];
                if (r.PipeDiameterFrom <= 0 || r.PipeDiameterTo <= 0 || r.ManholeDiameter <= 0)
                    return $"Rule {i + 1}: all diameters must be greater than zero.";
                if (r.PipeDiameterFrom > r.PipeDiameterTo)
                    return $"Rule {i + 1}: Pipe Diameter From must be less than or equal to Pipe Diameter To.";
                // Ranges are inclusive, so touching bounds count as overlap: 100-300 followed by
                // 300-500 fails because 300 <= 300, while 100-300 then 301-500 passes.
                if (i > 0 && r.PipeDiameterFrom <= list[i - 1].PipeDiameterTo)
                    return $"Ranges {list[i - 1].PipeDiameterFrom:0.###}-{list[i - 1].PipeDiameterTo:0.###} and {r.PipeDiameterFrom:0.###}-{r.PipeDiameterTo:0.###} overlap.";
            }
            return null;
        }
    }
}
