/*
 * Pure licence decisions: the trial window, the clock-rollback check and activation-code
 * evaluation, with the current time always passed in by the caller. EvaluateActivation strips
 * whitespace, splits the code at its dot and decodes both halves from base64url. It then parses
 * the payload and checks product, machine and expiry before verifying the RSA signature with the
 * embedded public key. Each refusal goes through Refused, which keeps the machine ID and stored
 * trial start so the caller can still show them.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuareRio.SELNOVEL.Licensing
{
    /// <summary>
    /// Trial, clock and activation-code rules. An activation code is base64url(payload JSON) + "."
    /// + base64url(signature), an RSA SHA-256 PKCS#1 signature over the payload bytes; the add-in
    /// holds only the public key.
    /// </summary>
    internal static class LicenseRules
    {
        /// <summary>
        /// Counted from the stored trial start; a trial started at 10:00 UTC on day 0 stays active
        /// until 10:00 UTC on day 7.
        /// </summary>
        internal static readonly TimeSpan TrialDuration = TimeSpan.FromDays(7);

        private const string ProductName = "LANBETRO-GPN";

        /// <summary>
        /// Small clock corrections (time sync, daylight handling) are not treated as a rollback.
        /// </summary>
        private static readonly TimeSpan RollbackTolerance = TimeSpan.FromMinutes(5);

        private const string PublicKeyModulus =
            "vV7lNA+2pAUnDtVWaG0lHZe+075hY9DzxqRza48obI91D1iw5/psv9Vr9bjWv9d5z6t/QcuWwV5rCj+vssLgmgPGtJ6JE6IU9alS9NE85PkolUYgckF1EWKiZIUNs0xyKE+62DkEFV5X8wfM3FuZCAm/HKYMpC+PhM2ddohU0ulgKXIGLVERjbi+j9LGv7T4JSW3yKyVpOq1qY+NHFtbNHpwrQBxtnfaj6S05u3AbSZFl+0jmvM+AF11Q/ge70Y0yTWM5Y6DbMQYKc06Yp3Yqu9YJVjaipG761+MYvDwioWtNPbdWk6nv4PNbWSrsbQNkUEg3bEgO3eSI8IOTQB2fQ==";

        private const string PublicKeyExponent = "AQAB";

        internal static bool IsTrialActive(DateTime trialStartUtc, DateTime nowUtc)
        {
            // Strict less-than: at exactly start plus seven days the trial is already over.
            return nowUtc < trialStartUtc.Add(TrialDuration);
        }

        internal static bool IsClockRollback(DateTime lastSeenUtc, DateTime nowUtc)
        {
            // Only a clock more than five minutes behind the last seen time counts; with last seen
            // 12:00, a now of 11:56 passes and 11:54 is a rollback.
            return nowUtc < lastSeenUtc - RollbackTolerance;
        }

        /// <summary>
        /// The payload is checked before the signature, so the Detail names the first reason a
        /// code is refused; Licensed only when every check passes.
        /// </summary>
        internal static LicenseStatus EvaluateActivation(string activationCode, string machineId, DateTime nowUtc, PersistentLicenseState state)
        {
            // Null becomes empty, and all whitespace including line breaks is removed, so a code
            // pasted over several lines still parses.
            string code = new string((activationCode ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            string[] parts = code.Split('.');
            byte[] payloadBytes = null;
            byte[] signature = null;
            ActivationPayload payload = null;
            // Any number of dots other than exactly one leaves payload null and ends in the
            // malformed refusal.
            if (parts.Length == 2)
            {
                try
                {
                    payloadBytes = FromBase64Url(parts[0]);
                    signature = FromBase64Url(parts[1]);
                    payload = JsonSerializer.Deserialize<ActivationPayload>(payloadBytes);
                }
                catch (Exception)
                {
                    // Bad base64 or bad JSON lands here, so a malformed code is refused rather
                    // than thrown to the caller.
                    payload = null;
                }
            }

            if (payload == null || signature == null || signature.Length == 0)
            {
                return Refused(machineId, state, "The activation code is malformed.");
            }

            if (!string.Equals(payload.Product, ProductName, StringComparison.Ordinal))
            {
                return Refused(machineId, state, "The activation code is not for QuareRio LANBETRO-GPN.");
            }

            // Machine IDs compare case-insensitively, so hex typed in lower case still matches.
            if (!string.Equals(payload.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
            {
                return Refused(machineId, state, "The activation code was issued for another machine (Machine ID " + payload.MachineId + ").");
            }

            // Expiry is inclusive: a code is still accepted at exactly its expiry instant.
            if (nowUtc > payload.ExpiryDateUtc)
            {
                return Refused(machineId, state, "The activation code expired on " + payload.ExpiryDateUtc.ToString("yyyy-MM-dd") + ".");
            }

            if (!VerifySignature(payloadBytes, signature))
            {
                return Refused(machineId, state, "The activation code signature is not valid.");
            }

            return new LicenseStatus
            {
                Kind = LicenseStateKind.Licensed,
                MachineId = machineId,
                LicenseType = payload.LicenseType,
                TrialStartUtc = state?.TrialStartUtc ?? default(DateTime),
                ActivationDateUtc = payload.ActivationDateUtc,
                ExpiryDateUtc = payload.ExpiryDateUtc,
                Detail = "Licensed to this machine until " + payload.ExpiryDateUtc.ToString("yyyy-MM-dd") + "."
            };
        }

        private static bool VerifySignature(byte[] payloadBytes, byte[] signature)
        {
            try
            {
                using (RSA rsa = RSA.Create())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(PublicKeyModulus),
                        Exponent = Convert.FromBase64String(PublicKeyExponent)
                    });
                    // The signature is checked over the payload bytes exactly as decoded, so it
                    // must cover the JSON as issued, not a re-serialised form.
                    return rsa.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException)
            {
                // A key or signature the RSA provider rejects with CryptographicException counts
                // as a failed signature, not an error.
                return false;
            }
        }

        private static byte[] FromBase64Url(string text)
        {
            // Maps the URL-safe alphabet back to the standard base64 characters.
            string base64 = text.Replace('-', '+').Replace('_', '/');
            // Restores the padding base64url omits: a length of 10 gets (4 - 2) % 4 = 2 '=' signs,
            // while a length of 12 gets (4 - 0) % 4 = 0.
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }

        private static LicenseStatus Refused(string machineId, PersistentLicenseState state, string detail)
        {
            // Refusals set no licence type and no activation or expiry dates.
            return new LicenseStatus
            {
                Kind = LicenseStateKind.InvalidActivation,
                MachineId = machineId,
                TrialStartUtc = state?.TrialStartUtc ?? default(DateTime),
                Detail = detail
            };
        }
    }
}
