using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace QuareRio.SELNOVEL.Licensing
{
    /// <summary>
    /// Keeps the licence state encrypted for the current user in the add-in's application data
    /// folder.
    /// </summary>
    internal sealed class LicenseStore
    {
        /// <summary>
        /// Resolved on each use rather than once, so the file follows the current application data
        /// folder.
        /// </summary>
        internal static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuareRio", "LANBETRO-GPN", "license.dat");

        /// <summary>
        /// False with damaged false when nothing is stored yet; false with damaged true when the
        /// file cannot be read, decrypted or parsed.
        /// </summary>
        internal bool TryLoad(out PersistentLicenseState state, out bool damaged)
        {
            state = null;
            damaged = false;
            string path = FilePath;
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
                state = JsonSerializer.Deserialize<PersistentLicenseState>(json);
            }
            catch (Exception)
            {
                state = null;
            }

            damaged = state == null;
            return !damaged;
        }

        internal void Save(PersistentLicenseState state)
        {
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(state);
            File.WriteAllBytes(path, ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser));
        }
    }
}
