/*
 * Finds and opens the PDF reference for a built-in spec standard, kept in a References folder
 * beside this assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace QuareRio.SELNOVEL.Services
{
    public static class ReferenceDocumentService
    {
        public static string GetReferencePath(SpecStandard standard)
        {
            string fileName;
            switch (standard)
            {
                case SpecStandard.MODON: fileName = "MODON.pdf"; break;
                case SpecStandard.NWC:   fileName = "NWC.pdf";   break;
                // Only MODON and NWC map to a file, so Custom and any other value throw before a
                // path is built.
                default: throw new InvalidOperationException("Custom standards do not have a PDF reference.");
            }
            string assemblyFolder = Path.GetDirectoryName(typeof(ReferenceDocumentService).Assembly.Location);
            return Path.Combine(assemblyFolder, "References", fileName);
        }

        public static void Open(SpecStandard standard)
        {
            string path = GetReferencePath(standard);
            // Checking first gives a message that names the expected path, rather than a failure
            // from the viewer launch.
            if (!File.Exists(path))
                throw new FileNotFoundException("Reference PDF was not found. Expected location:\n" + path, path);
            OpenDocument(path);
        }

        /// <summary>
        /// Hands a document to whatever viewer is associated with it. Mono's shell execute can't, so
        /// on Linux the desktop's opener (xdg-open) is asked directly.
        /// </summary>
        internal static void OpenDocument(string path)
        {
            // The path is quoted so that a folder name with spaces reaches xdg-open as one
            // argument.
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                ? new ProcessStartInfo("xdg-open", "\"" + path + "\"") { UseShellExecute = false }
                : new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
