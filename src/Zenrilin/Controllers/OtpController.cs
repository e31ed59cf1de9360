/*
 * Drives email one-time-code login for anonymous callers in up to three steps. SendOtpEmail
 * validates the address and asks the OTP service to send a code. LoginUsingOtpCode verifies the
 * code and either sets the auth cookie or, for a user without a profile, returns a profile token.
 * LoginUsingProfileToken then takes that token plus the submitted profile and sets the cookie. The
 * first two endpoints are throttled by named rate-limiting policies, and unexpected exceptions
 * return 500 with a fixed message rather than the exception's text.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

using Zenrilin.Auth;
using Zenrilin.Models;
using Microsoft.AspNetCore.RateLimiting;


namespace Zenrilin.Controllers;

[Route("api/[controller]")]
[ApiController]
public class OtpController(IOtpService otpService, ILogger<OtpController> logger) : ControllerBase
{
    [AllowAnonymous]
    [HttpPost("[action]")]
    [EnableRateLimiting("otp-send")]
    [ProducesResponseType(200, Type = typeof(void))]
    public async Task<ActionResult> SendOtpEmail(string email)
    {
        logger.LogInformation("[{Operation}] sending OTP email for {Email}", nameof(SendOtpEmail), email);

        try
        {
            // Invalid addresses are rejected here, before the OTP service is ever called.
            if (!Validations.IsValidEmail(email))
            {
                logger.LogWarning("[{Operation}] specified email [{Email}] is not valid.", nameof(SendOtpEmail), email);
                return BadRequest(new ErrorResult("The specified email is not valid."));
            }

            // A send the service reports as unsuccessful is answered with 400 carrying its
            // message, not treated as an exception.
            OtpSendResult result = await otpService.SendOtpEmail(email);
            if (result.Success)
            {
                return Ok();
            }
            
            logger.LogWarning("[{Operation}] failed for [{Email}]: {ErrorMessage}", nameof(SendOtpEmail), email, result.ErrorMessage);
            // The service's own error text is passed back to the caller unchanged.
            return BadRequest(new ErrorResult(result.ErrorMessage));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {Email}", nameof(SendOtpEmail), email);
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResult("An unexpected error occurred."));
        }
    } // SendOtpEmail()


    [AllowAnonymous]
    [HttpPost("[action]")]
    [EnableRateLimiting("otp-verify")]
    [ProducesResponseType(200, Type = typeof(OtpLoginResult))]
    public async Task<ActionResult> LoginUsingOtpCode(string email, string otpCode)
    {
        logger.LogInformation("[{Operation}] verifying OTP code for {Email}", nameof(LoginUsingOtpCode), email);

        try
        {
            OtpVerificationResult result = await otpService.VerifyOtpCode(email, otpCode);

            if (result.Status == OtpVerificationStatus.Verified)
            {
                // A non-null profile token marks a verified user who still needs a profile. No
                // cookie is set here; the token is returned so the client can send it with profile
                // details to LoginUsingProfileToken.
                if (result.ProfileToken is not null)  // OTP user is new - full profile needs to be set.
                {
                    logger.LogInformation("[{Operation}] requesting profile info for {Email}", nameof(LoginUsingOtpCode), email);

                    return Ok(new OtpLoginResult(OtpLoginStatus.NeedProfileInfo, result.ProfileToken));
                }

                // Only users needing no profile step reach here; the service's payload string is
                // parsed into a TokenPayload and handed to AuthCookieUtils.SetCookie.
                var tokenPayload = TokenPayload.Parse(result.AuthTokenPayload);

                AuthCookieUtils.SetCookie(HttpContext, tokenPayload, logger);
                return Ok(new OtpLoginResult(OtpLoginStatus.LoginSuccessful));
            }

            // Handle failure cases => Incorrect code, expired, failed attempts exceeded.
            string errorMessage = null;

            // Builds the user-facing message for each failure status; for example,
            // RemainingAttempts of 2 gives "Incorrect code. 2 attempt(s) remaining." Any other
            // non-verified status leaves the message null.
            switch (result.Status)
            {
                case OtpVerificationStatus.InvalidCode:
                    errorMessage = $"Incorrect code. {result.RemainingAttempts} attempt(s) remaining.";
                    break;

                case OtpVerificationStatus.Expired:
                    errorMessage = "The code has expired.";
                    break;

                case OtpVerificationStatus.TooManyAttempts:
                    errorMessage = "Too many failed attempts.";
                    break;
            }

            logger.LogWarning("[{Operation}] login failed for {Email}: {Message}", nameof(LoginUsingOtpCode), email, errorMessage);
            return BadRequest(new ErrorResult(errorMessage));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {Email}", nameof(LoginUsingOtpCode), email);
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResult("An unexpected error occurred."));
        }
    } // LoginUsingOtpCode()


    [AllowAnonymous]
    [HttpPost("[action]")]
    [ProducesResponseType(200, Type = typeof(void))]
    public async Task<ActionResult> LoginUsingProfileToken(string profileToken, [FromBody] UserProfileInfo profileInfo)
    {
        logger.LogInformation("[{Operation}] logging in using OTP token", nameof(LoginUsingProfileToken));

        try
        {
            // A blank or whitespace-only full name is refused before the profile token is sent to
            // the service.
            if (string.IsNullOrWhiteSpace(profileInfo.FullName))
            {
                return BadRequest(new ErrorResult("Full name cannot be empty."));
            }

            OtpProfileResult result = await otpService.SubmitOtpProfile(profileToken, profileInfo);
            if (result.Success)
            {
                // On success this repeats the cookie step of LoginUsingOtpCode, completing the
                // login that the profile token deferred.
                var tokenPayload = TokenPayload.Parse(result.TokenPayload);
                AuthCookieUtils.SetCookie(HttpContext, tokenPayload, logger);
                return Ok();
            }

            logger.LogWarning("[{Operation}] failed: {ErrorMessage}", nameof(LoginUsingProfileToken), result.ErrorMessage);
            return BadRequest(new ErrorResult(result.ErrorMessage));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed", nameof(LoginUsingProfileToken));
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResult("An unexpected error occurred."));
        }
    } // LoginUsingProfileToken()

} // class OtpController


#region Supporting classes

/// <summary>
/// Response body for LoginUsingOtpCode: LoginSuccessful comes with a null ProfileToken, and
/// NeedProfileInfo comes with the token to pass to LoginUsingProfileToken.
/// </summary>
public class OtpLoginResult
{
    public OtpLoginStatus LoginStatus { get; set; }
    public string ProfileToken { get; set; }


    public OtpLoginResult(OtpLoginStatus loginStatus, string profileToken = null)
    {
        LoginStatus = loginStatus;
        ProfileToken = profileToken;
    } // OtpLoginResult()

} // class OtpLoginResult

#endregion
