/*
 * Reads a comma-separated pipe network file into parsed rows and collects parse failures as
 * messages instead of stopping. Read loads all lines, never parses the first one or blank ones,
 * splits each remaining line on commas with SplitCsvLine and passes the fields to
 * PipeNetworkCsvRow.TryParse. Rows that parse are returned, and each failure's error text goes
 * into the errors list.
 */
using System.Collections.Generic;
using System.IO;

namespace QuareRio.SELNOVEL.Services
{
    public static class CsvNetworkReader
    {
        public static List<Models.PipeNetworkCsvRow> Read(string csvPath, out List<string> errors)
        {
            errors = new List<string>();

            List<Models.PipeNetworkCsvRow> rows = new List<Models.PipeNetworkCsvRow>();
            if (!File.Exists(csvPath))
            {
                throw new FileNotFoundException("CSV file not found", csvPath);
            }

            string[] lines = File.ReadAllLines(csvPath);

            for (int lineIndex = 1; lineIndex < lines.Length; lineIndex++)
            {
                string line = lines[lineIndex];
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                string[] fields = SplitCsvLine(line);

                Models.PipeNetworkCsvRow item;
                string error;
                if (QuareRio.SELNOVEL.Models.PipeNetworkCsvRow.TryParse(fields, lineIndex + 1, out item, out error))
                {
                    rows.Add(item);
                    continue;
                }

                errors.Add(error);
            }

            return rows;
        }

        private static string[] SplitCsvLine(string line)
        {
            return line.Split(',');
        }
    }
}
