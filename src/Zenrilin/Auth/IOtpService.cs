/*
 * Email one-time-code sign-in: send a code, verify it, then submit a profile.
 */
namespace Zenrilin.Auth;

public interface IOtpService
{
	Task<OtpSendResult> SendOtpEmail(string email);
	Task<OtpVerificationResult> VerifyOtpCode(string email, string otpCode);
	Task<OtpProfileResult> SubmitOtpProfile(string otpToken, UserProfileInfo profileInfo);
}
