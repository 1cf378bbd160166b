using System;
using System.IO;
using System.Text;
using QuareRio.AutoCAD;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace QuareRio.SELNOVEL.Services
{
    /// <summary>
    /// Worker-side payload returned by an existing-CSV or current-drawing data source.
    /// </summary>
    internal sealed class NetworkDataSourcePayload
    {
        /// <summary>
        /// For a current-drawing source this points at a temporary file that is deleted when the
        /// source is disposed.
        /// </summary>
        public string CsvPath { get; set; }
        public string SuggestedNetworkName { get; set; }
        /// <summary>
        /// This is left null when an existing CSV is used.
        /// </summary>
        public ExtractionResult Extraction { get; set; }
    }

    /// <summary>Preserves the original behaviour of selecting an existing CSV file.</summary>
    internal sealed class ExistingCsvDataSource : INetworkDataSource
    {
        private readonly string _csvPath;

        public ExistingCsvDataSource(string csvPath)
        {
            _csvPath = csvPath;
        }

        public NetworkDataSourcePayload Prepare()
        {
            return new NetworkDataSourcePayload
            {
                CsvPath = _csvPath,
                SuggestedNetworkName = Path.GetFileNameWithoutExtension(_csvPath)
            };
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Snapshots the active drawing inside the normal LANBETRO-CALVOVEL utility session,
    /// without invoking LANBETRO-GPN as a nested internal command.
    /// </summary>
    internal sealed class CurrentDrawingDataSource : INetworkDataSource
    {
        private readonly Autodesk.AutoCAD.ApplicationServices.Document _document;
        private readonly PdeSettings _settings;
        private string _temporaryCsvPath;

        public CurrentDrawingDataSource(
            Autodesk.AutoCAD.ApplicationServices.Document document,
            PdeSettings settings)
        {
            _document = document;
            _settings = settings;
        }

        public NetworkDataSourcePayload Prepare()
        {
            var result = new PipeDataExtractor(_document, _settings).Extract();
            _temporaryCsvPath = Path.Combine(
                Path.GetTempPath(),
                $"LANBETRO-GPN-{Guid.NewGuid():N}.csv");
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(_temporaryCsvPath, result.CsvContent, new UTF8Encoding(true));

            string drawing = Path.GetFileNameWithoutExtension(_document.Name);
            return new NetworkDataSourcePayload
            {
                CsvPath = _temporaryCsvPath,
                SuggestedNetworkName = string.IsNullOrWhiteSpace(drawing)
                    ? "Current-Drawing"
                    : drawing,
                Extraction = result
            };
        }

        public void Dispose()
        {
            // Nothing is deleted when Prepare never ran.
            if (string.IsNullOrWhiteSpace(_temporaryCsvPath)) return;
            try
            {
                if (File.Exists(_temporaryCsvPath)) File.Delete(_temporaryCsvPath);
            }
            catch
            {
                // The temporary snapshot file lives in the user's TEMP folder;
                // a locked file must not obscure the build result.
            }
        }
    }
}
