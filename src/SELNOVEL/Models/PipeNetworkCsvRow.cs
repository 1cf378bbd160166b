/*
 * Turns one already-split line of the pipe network CSV into a typed record of a pipe and its two
 * end nodes. It reads twelve columns in a fixed order: line name and diameter, then easting,
 * northing, optional rim and invert level for the start node, and the same four again for the end
 * node. TryParse reports failure through its out error instead of throwing, and it tags each
 * message with the source line number, which also stays on the row.
 */
using System;
using System.Globalization;

namespace QuareRio.SELNOVEL.Models
{
    /// <summary>
    /// One row of the pipe network CSV file.
    /// </summary>
    public class PipeNetworkCsvRow
    {
        public string LineName { get; set; }
        public double PipeDiaMm { get; set; }

        public string StartNode { get; set; }
        public double StartE { get; set; }
        public double StartN { get; set; }
        public double? StartRimSheet { get; set; }
        public double StartIL { get; set; }

        public string EndNode { get; set; }
        public double EndE { get; set; }
        public double EndN { get; set; }
        public double? EndRimSheet { get; set; }
        public double EndIL { get; set; }

        public int SourceLineNumber { get; set; }

        public static bool TryParse(string[] fields, int lineNumber, out PipeNetworkCsvRow row, out string error)
        {
            row = null;
            error = null;

            // Columns past the twelfth are ignored, and fewer than twelve fail before any parsing.
            if (fields.Length < 12)
            {
                error = $"Line {lineNumber}: expected 12 columns, found {fields.Length}.";
                return false;
            }

            try
            {
                // If any field fails to parse, or a null field reaches Trim, the initializer
                // throws before row is assigned, so row stays null on failure.
                row = new PipeNetworkCsvRow
                {
                    SourceLineNumber = lineNumber,
                    LineName = fields[0].Trim(),
                    PipeDiaMm = ParseD(fields[1]),
                    StartNode = fields[2].Trim(),
                    StartE = ParseD(fields[3]),
                    StartN = ParseD(fields[4]),
                    StartRimSheet = ParseDNullable(fields[5]),
                    StartIL = ParseD(fields[6]),
                    EndNode = fields[7].Trim(),
                    EndE = ParseD(fields[8]),
                    EndN = ParseD(fields[9]),
                    EndRimSheet = ParseDNullable(fields[10]),
                    EndIL = ParseD(fields[11]),
                };
                return true;
            }
            catch (Exception ex)
            {
                error = $"Line {lineNumber}: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// The invariant culture requires a dot as the decimal point, whatever the system locale, and
        /// no thousands separator is allowed, so a comma is an error.
        /// </summary>
        private static double ParseD(string s) =>
            double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

        private static double? ParseDNullable(string s)
        {
            s = s?.Trim();
            // A blank or whitespace-only rim cell counts as missing and gives null rather than 0.
            if (string.IsNullOrEmpty(s)) return null;
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
