/*
 * Computes and records licensing state under one lock. GetStatus loads the stored state, starting
 * a fresh trial when none exists, and stops on damaged storage or a backward clock. It then
 * advances the last-seen time and either defers to a stored activation code or judges the trial
 * window. TryActivate validates a code against this machine before touching storage, then saves
 * the cleaned code. Both share Store and Sync, so their load-modify-save sequences do not
 * interleave.
 */
using System;
using System.Windows.Forms;

namespace QuareRio.SELNOVEL.Licensing
{
    /// <summary>
    /// Runtime licensing service for QuareRio LANBETRO-GPN.
    /// </summary>
    internal static class LicenseService
    {
        /// <summary>
        /// Guards every load-modify-save of Store within this class.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly LicenseStore Store = new LicenseStore();

        internal static void Bootstrap()
        {
            // Runs one status check so first-run state gets created early; errors are discarded
            // here, and LicenseGate meets them again on its own call.
            try { GetStatus(); } catch (Exception) { }
        }

        internal static LicenseStatus GetStatus()
        {
            lock (Sync)
            {
                DateTime now = DateTime.UtcNow;
                string machineId = MachineIdentity.GetMachineId();

                PersistentLicenseState state;
                bool damaged;
                // False with damaged unset means nothing is saved yet, so a trial begins now and
                // is persisted, fixing the trial start from first use.
                if (!Store.TryLoad(out state, out damaged))
                {
                    // Damaged state is reported as Corrupt and left as it is, not overwritten with
                    // a new trial.
                    if (damaged)
                    {
                        return Status(LicenseStateKind.Corrupt, machineId, "The local license state is damaged or cannot be decrypted.");
                    }

                    state = new PersistentLicenseState { TrialStartUtc = now, LastSeenUtc = now };
                    Store.Save(state);
                }

                // Checked before LastSeenUtc is updated, so an earlier clock cannot lower the
                // recorded time.
                if (LicenseRules.IsClockRollback(state.LastSeenUtc, now))
                {
                    return Status(LicenseStateKind.ClockRollback, machineId, "The system clock is earlier than the last recorded use. Restore the correct date and time.", state);
                }

                // LastSeenUtc only moves forward and is saved whenever time has advanced.
                if (now > state.LastSeenUtc)
                {
                    state.LastSeenUtc = now;
                    Store.Save(state);
                }

                // A stored code overrides the trial entirely; its evaluation, valid or not, is the
                // returned status.
                if (!string.IsNullOrWhiteSpace(state.ActivationCode))
                {
                    LicenseStatus activationStatus = LicenseRules.EvaluateActivation(state.ActivationCode, machineId, now, state);
                    return activationStatus;
                }

                // Example with a seven-day duration: a trial started on day 0 and checked on day 2
                // gives expiry on day 7 and TrialRemaining of 5 days.
                DateTime trialExpiry = state.TrialStartUtc.Add(LicenseRules.TrialDuration);
                if (LicenseRules.IsTrialActive(state.TrialStartUtc, now))
                {
                    var active = Status(LicenseStateKind.TrialActive, machineId, "Seven-day trial is active.", state);
                    active.ExpiryDateUtc = trialExpiry;
                    active.TrialRemaining = trialExpiry - now;
                    return active;
                }

                var expired = Status(LicenseStateKind.TrialExpired, machineId, "The seven-day trial has expired.", state);
                expired.ExpiryDateUtc = trialExpiry;
                return expired;
            }
        }

        internal static bool TryActivate(string activationCode, out string message)
        {
            lock (Sync)
            {
                string machineId = MachineIdentity.GetMachineId();
                // The code is judged with no stored state before storage is read, so a rejected
                // code leaves saved state unchanged.
                var status = LicenseRules.EvaluateActivation(activationCode, machineId, DateTime.UtcNow, null);
                if (status.Kind != LicenseStateKind.Licensed)
                {
                    message = status.Detail;
                    return false;
                }

                PersistentLicenseState state;
                bool damaged;
                if (!Store.TryLoad(out state, out damaged))
                {
                    if (damaged)
                    {
                        message = "The local license state is damaged. Contact QuareRio support.";
                        return false;
                    }

                    // Not saved here; the single Save below writes it together with the code.
                    state = new PersistentLicenseState { TrialStartUtc = DateTime.UtcNow, LastSeenUtc = DateTime.UtcNow };
                }

                // Stored without spaces or line breaks; GetStatus re-evaluates this stored form on
                // every call.
                state.ActivationCode = activationCode
                    .Trim()
                    .Replace("\r", "")
                    .Replace("\n", "")
                    .Replace(" ", "");
                // Same forward-only rule for LastSeenUtc as in GetStatus.
                if (DateTime.UtcNow > state.LastSeenUtc)
                {
                    state.LastSeenUtc = DateTime.UtcNow;
                }
                Store.Save(state);
                message = "Activation completed successfully.";
                return true;
            }
        }

        /// <summary>
        /// Copies only TrialStartUtc from state, default when state is null; LicenseType is empty
        /// for Licensed and Trial otherwise. Expiry and remaining time are left for the caller to
        /// set.
        /// </summary>
        private static LicenseStatus Status(LicenseStateKind kind, string machineId, string detail, PersistentLicenseState state = null)
        {
            return new LicenseStatus
            {
                Kind = kind,
                MachineId = machineId,
                Detail = detail,
                TrialStartUtc = state?.TrialStartUtc ?? default(DateTime),
                LicenseType = kind == LicenseStateKind.Licensed ? "" : "Trial"
            };
        }
    }
}
