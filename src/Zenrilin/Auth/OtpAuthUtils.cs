/*
 * Drives email-code sign-in on top of OtpAuth. SendOtpEmail requests a code and queues an email
 * with it, or reports how long the cooldown has left. When a code verifies, an existing user gets
 * a token payload at once. An unknown email instead gets a random profile token cached under a
 * prefixed key, which SubmitOtpProfile later redeems with a full name to create the profile and
 * issue the payload.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using System;
using System.Threading.Tasks;
using Zenrilin.Models;
using Zenrilin.Storage;

namespace Zenrilin.Auth;

public class OtpAuthUtils
{
	const string TokenPrefix = "ProfleToken:";
	public static async Task<OtpVerificationResult> VerifyOtpCode(string emailKey, string email, string otpCode,
		CacheWrapper cache,
		OtpAuth otpAuth,
		Zenrilin.Models.Storage storage,
		ILogger logger)
	{
		// OtpAuth normalizes and hashes this value itself; OtpService passes the same address as
		// both emailKey and email.
		var result = await otpAuth.VerifyCode(emailKey, otpCode);

		if (result.Status == OtpVerificationStatus.Verified)
		{
			// Email ownership verified.

			try
			{
				var userProfileEntity = await storage.GetUserProfileByEmail(email);
				var tokenPayload = await BuildTokenPayload(userProfileEntity, storage, logger);
				result.AuthTokenPayload = tokenPayload.BuildPayload();
			}
			catch (ItemNotFoundException)
			{
				// 32 random bytes give a 43-character base64url token; the cache holds the
				// prefixed token as key and the email as value.
				var token = KeyUtils.GenerateRandomString(32);
				var key = BuildTokenKey(token);
				await cache.Set(key, email, 600);
				result.ProfileToken = token;
			}
		}

		return result;
	}

	public static async Task<TokenPayload> BuildTokenPayload(UserProfileEntity userProfileEntity, Zenrilin.Models.Storage storage, ILogger logger)
	{
		// Licensing is looked up by email each time a payload is built, and the provider label is
		// fixed to "Email".
		var isLicensed = await BillingUtilities.IsUserLicensed(storage, userProfileEntity.Email, logger);
		var tokenPayload = new TokenPayload(userProfileEntity.Id, userProfileEntity.IdentityProviderUserId, userProfileEntity.FullName, userProfileEntity.Email, isLicensed, "Email");
		return tokenPayload;
	}

	public static string BuildTokenKey(string token)
	{
		return $"{TokenPrefix}{token}";
	}
}

public class UserProfileInfo
{
	public string FullName { get; set; }
}

public class OtpService : IOtpService
{
	private readonly OtpAuth otpAuth;
	private readonly CacheWrapper cache;
	private readonly IEmailQueue emailQueue;
	private readonly IStorage storage;
	private readonly ILogger<OtpService> logger;

	public OtpService(OtpAuth otpAuth, 
		IEmailQueue emailQueue,
		IMemoryCache cache,
		IStorage storage,
		ILogger<OtpService> logger)
	{
		this.otpAuth = otpAuth;
		this.emailQueue = emailQueue;
		this.cache = new CacheWrapper(cache);
		this.storage = storage;
		this.logger = logger;
	}

	public async Task<OtpSendResult> SendOtpEmail(string email)
	{
		var result = await otpAuth.RequestCode(email);

		if (result.Status == OtpRequestStatus.CooldownActive)
		{
			// RequestCode always sets CooldownRemaining for this status; for example, a TTL of 42
			// gives "Please wait 42 seconds".
			var seconds = (int)result.CooldownRemaining.Value.TotalSeconds;
			return new OtpSendResult
			{
				Success = false,
				ErrorMessage = $"Please wait {seconds} seconds before requesting another code."
			};
		}

		var plainTextCode = result.PlainTextCode;

		var productId = ApplicationSettings.IsReportr ? AppConstants.ReportrProductId : AppConstants.VisualDBProductId;
		var emailJob = EmailBuilder.SendOtpCode(email, plainTextCode, OtpAuth.CodeTtlMinutes, productId);

		await emailQueue.EnqueueAsync(emailJob);

		return new OtpSendResult
		{
			Success = true
		};
	}

	public async Task<OtpVerificationResult> VerifyOtpCode(string email, string otpCode)
	{
		// The as cast yields null for any IStorage that is not the concrete Storage type.
		var storage1 = storage as Zenrilin.Models.Storage;

		return await OtpAuthUtils.VerifyOtpCode(email, email, otpCode, cache, otpAuth, storage1, logger);
	}

	public async Task<OtpProfileResult> SubmitOtpProfile(string otpToken, UserProfileInfo profileInfo)
	{
		var tokenKey = OtpAuthUtils.BuildTokenKey(otpToken);
		var email = await cache.Get(tokenKey);

		if (email == null)
		{
			return new OtpProfileResult { Success = false, ErrorMessage = "Token invalid or expired." };
		}

		// The token is removed before the profile is created, so a later call with the same token
		// gets the invalid-or-expired result even if the steps below throw.
		await cache.Remove(tokenKey);

		// Issue authenticated session
		var storage1 = storage as Zenrilin.Models.Storage;
		// Gets the profile for this email, or creates one with the submitted name and email marked
		// as its identity provider.
		var userProfileEntity = await storage1.GetOrCreateUserProfile(email, profileInfo.FullName, UserProfileEntity.IdentityProviderEmail, null);
		var tokenPayload = await OtpAuthUtils.BuildTokenPayload(userProfileEntity, storage1, logger);
		return new OtpProfileResult { Success = true, TokenPayload = tokenPayload.BuildPayload() };
	}

}
