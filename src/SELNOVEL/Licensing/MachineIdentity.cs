using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QuareRio.SELNOVEL.Licensing
{
    /// <summary>
    /// Machine ID a buyer sends to QuareRio to receive an activation code for this machine.
    /// </summary>
    internal static class MachineIdentity
    {
        /// <summary>
        /// A SHA-256 of facts every platform reports and that stay the same across restarts and
        /// updates, shown as five groups of four hex digits.
        /// </summary>
        internal static string GetMachineId()
        {
            string facts = string.Join("|",
                "LANBETRO-GPN",
                Environment.MachineName.ToUpperInvariant(),
                Environment.ProcessorCount,
                Environment.OSVersion.Platform,
                Environment.Is64BitOperatingSystem);
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(facts));
                string hex = string.Concat(hash.Take(10).Select(b => b.ToString("X2")));
                return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
            }
        }
    }
}
