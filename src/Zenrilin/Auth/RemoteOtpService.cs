/*
 * Passes each one-time-code step (emailing a code, checking a code, and submitting profile details
 * with a token) straight to the injected storage object. It adds no validation, state or logic of
 * its own.
 */
using System.Threading.Tasks;
using Zenrilin.Models;

namespace Zenrilin.Auth
{
    /// <summary>
    /// Implementation of IOtpService that delegates to IStorage methods
    /// </summary>
    public class RemoteOtpService : IOtpService
    {
        private readonly IStorage storage;

        public RemoteOtpService(IStorage storage)
        {
            this.storage = storage;
        }

        /// <summary>
        /// Returns the storage task itself rather than awaiting it, so callers get storage's result
        /// or exception unchanged.
        /// </summary>
        public Task<OtpSendResult> SendOtpEmail(string email)
        {
            return storage.SendOtpEmail(email);
        }

        public Task<OtpVerificationResult> VerifyOtpCode(string email, string otpCode)
        {
            return storage.VerifyOtpCode(email, otpCode);
        }

        public Task<OtpProfileResult> SubmitOtpProfile(string otpToken, UserProfileInfo profileInfo)
        {
            return storage.SubmitOtpProfile(otpToken, profileInfo);
        }
    }
}
