/*
 * Plain data classes for licensing: a payload record with machine, license type, id and three UTC
 * dates; the state that LicenseService loads and saves between runs; and the status result that
 * callers inspect to allow or block production.
 */
using System;

namespace QuareRio.SELNOVEL.Licensing
{
    internal sealed class ActivationPayload
    {
        public int SchemaVersion { get; set; }
        public string Product { get; set; } = "";
        public string MachineId { get; set; } = "";
        public string LicenseType { get; set; } = "";
        public string LicenseId { get; set; } = "";
        public DateTime IssueDateUtc { get; set; }
        public DateTime ActivationDateUtc { get; set; }
        public DateTime ExpiryDateUtc { get; set; }
    }

    internal sealed class PersistentLicenseState
    {
        /// <summary>
        /// Newly created state starts at schema version 1.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public DateTime TrialStartUtc { get; set; }
        public DateTime LastSeenUtc { get; set; }
        /// <summary>
        /// Empty means not activated; GetStatus treats a blank or whitespace-only code as absent
        /// and falls back to the trial window.
        /// </summary>
        public string ActivationCode { get; set; } = "";
    }

    internal sealed class LicenseStatus
    {
        internal LicenseStateKind Kind { get; set; }
        internal string MachineId { get; set; } = "";
        internal string LicenseType { get; set; } = "Trial";
        internal DateTime TrialStartUtc { get; set; }
        /// <summary>
        /// Left null by LicenseService.Status; GetStatus fills ExpiryDateUtc only for trial
        /// results.
        /// </summary>
        internal DateTime? ActivationDateUtc { get; set; }
        internal DateTime? ExpiryDateUtc { get; set; }
        internal TimeSpan TrialRemaining { get; set; }
        internal string Detail { get; set; } = "";
        /// <summary>
        /// Only TrialActive and Licensed unlock production; Corrupt, ClockRollback, TrialExpired
        /// and any other kind block it.
        /// </summary>
        internal bool AllowsProduction => Kind == LicenseStateKind.TrialActive || Kind == LicenseStateKind.Licensed;
    }
}
