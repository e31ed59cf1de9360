/*
 * Issues and checks six-digit email sign-in codes, with Redis as the store. RequestCode generates
 * a code and stores only its HMAC, with an attempt counter, under a key derived from an HMAC of
 * the normalized email; it also sets a 60-second cooldown, and both writes run in one Lua script.
 * VerifyCode runs a second script that compares the HMAC of the supplied code. That script deletes
 * the record on a match or after five wrong tries, and otherwise counts the miss. Both calls must
 * use the same HMAC key, or no stored code will match.
 */
using Azure.Data.Tables;
using StackExchange.Redis;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Zenrilin.Storage;

namespace Zenrilin.Auth;

public class OtpAuth
{
	private readonly IConnectionMultiplexer redis;
	private readonly byte[] otpHmacKey;
	private const int CodeLength = 6;
	private const int CooldownSeconds = 60;
	private const int MaxVerificationAttempts = 5;
	/// <summary>
	/// The lifetime of a stored code, also passed into the email text by OtpService.
	/// </summary>
	public static int CodeTtlMinutes { get; } = 10;

	public OtpAuth(IConnectionMultiplexer redis, byte[] otpHmacKey)
	{
		ArgumentNullException.ThrowIfNull(redis);
		ArgumentNullException.ThrowIfNull(otpHmacKey);

		if (otpHmacKey.Length < 32)
		{
			throw new ArgumentException(
				"The OTP HMAC key must contain at least 32 random bytes.",
				nameof(otpHmacKey));
		}

		this.otpHmacKey = otpHmacKey;
		this.redis = redis;
	}

	public async Task<OtpRequestResult> RequestCode(string email)
	{
		if (string.IsNullOrWhiteSpace(email))
		{
			throw new ArgumentException("Email is required.", nameof(email));
		}

		IDatabase db = redis.GetDatabase();

		var normalizedEmail = NormalizeEmail(email);

		var emailKey = BuildEmailKey(normalizedEmail);

		// The plain code leaves this class only in the result, for emailing; Redis sees only its
		// HMAC.
		var plainTextCode = GenerateNumericCode(CodeLength);
		var codeHashOrVerifier = HashOtpCode(plainTextCode);

		var cooldownKey = BuildCooldownKey(emailKey);
		var codeKey = BuildCodeKey(emailKey);

		// The script returns {1, 0} when it acquired the cooldown and stored the code, or {0,
		// seconds left on the cooldown} otherwise. A request during the cooldown leaves the
		// earlier code valid.
		var result = (RedisResult[])await db.ScriptEvaluateAsync(
		RequestCodeLua,
		new
		{
			cooldownKey = (RedisKey)cooldownKey,
			codeKey = (RedisKey)codeKey,
			cooldownSec = CooldownSeconds,
			verifier = (RedisValue)codeHashOrVerifier,
			ttlSec = CodeTtlMinutes * 60
		});

		var status = (int)result[0];
		var value = (int)result[1];

		if (status == 0)
		{
			// Redis TTL returns -1 or -2 when the key has no expiry or has just vanished; both map
			// to zero.
			var remaining = value > 0 ? TimeSpan.FromSeconds(value) : TimeSpan.Zero;

			return new OtpRequestResult
			{
				Status = OtpRequestStatus.CooldownActive,
				CooldownRemaining = remaining
			};
		}

		if (status != 1)
		{
			throw new InvalidOperationException(
			$"Unexpected OTP request script status: {status}.");
		}

		return new OtpRequestResult
		{
			Status = OtpRequestStatus.Sent,
			PlainTextCode = plainTextCode
		};
	}

	public async Task<OtpVerificationResult>
	VerifyCode(string email, string suppliedCode)
	{
		if (string.IsNullOrWhiteSpace(email))
		{
			throw new ArgumentException("Email is required.", nameof(email));
		}

		if (string.IsNullOrWhiteSpace(suppliedCode))
		{
			throw new ArgumentException("Code is required.", nameof(suppliedCode));
		}

		IDatabase db = redis.GetDatabase();

		var normalizedEmail = NormalizeEmail(email);

		var emailKey = BuildEmailKey(normalizedEmail);
		var codeKey = BuildCodeKey(emailKey);

		// Trimming makes " 123456 " hash the same as "123456". The email goes through the same
		// normalization as in RequestCode, so both calls reach the same key.
		var suppliedVerifier = HashOtpCode(suppliedCode.Trim());

		var result = (RedisResult[])await db.ScriptEvaluateAsync(
		VerifyCodeLua,
		new
		{
			codeKey = (RedisKey)codeKey,
			suppliedVerifier = (RedisValue)suppliedVerifier,
			maxAttempts = MaxVerificationAttempts
		});

		var status = (int)result[0];
		var remainingAttempts = (int)result[1];

		// Script statuses: 0 means no stored code (expired, never requested or already used), 1 a
		// match, 2 a mismatch with tries left, and 3 the limit reached. With five allowed, the
		// third wrong code leaves 2, and the fifth deletes the record and returns TooManyAttempts.
		return status switch
		{
			0 => new OtpVerificationResult
			{
				Status = OtpVerificationStatus.Expired,
				RemainingAttempts = 0
			},

			3 => new OtpVerificationResult
			{
				Status = OtpVerificationStatus.TooManyAttempts,
				RemainingAttempts = 0
			},

			2 => new OtpVerificationResult
			{
				Status = OtpVerificationStatus.InvalidCode,
				RemainingAttempts = remainingAttempts
			},

			1 => new OtpVerificationResult
			{
				Status = OtpVerificationStatus.Verified,
				RemainingAttempts = MaxVerificationAttempts
			},

			_ => throw new InvalidOperationException(
			$"Unexpected OTP verification script status: {status}.")
		};
	}

	/// <summary>
	/// Each digit is drawn on its own from a cryptographic RNG, so codes such as 004213 occur and
	/// must stay strings.
	/// </summary>
	static string GenerateNumericCode(int length)
	{
		var sb = new StringBuilder(length);

		for (int i = 0; i < length; i++)
		{
			var digit = RandomNumberGenerator.GetInt32(0, 10);
			sb.Append(digit);
		}

		return sb.ToString();
	}

	string HashOtpCode(string code)
	{
		// Different prefixes keep code hashes and email hashes apart under the one HMAC key. The
		// Base64 text is what the Lua script compares.
		var bytes = Encoding.UTF8.GetBytes("otp-code:" + code);
		var hash = HMACSHA256.HashData(otpHmacKey, bytes);

		return Convert.ToBase64String(hash);
	}

	string BuildEmailKey(string normalizedEmail)
	{
		var bytes = Encoding.UTF8.GetBytes("otp-email:" + normalizedEmail);
		var hash = HMACSHA256.HashData(otpHmacKey, bytes);

		// Hex keeps the Redis key printable, and the raw email never appears in key names.
		return Convert.ToHexString(hash);
	}

	private static string NormalizeEmail(string email) => email.Trim().ToLowerInvariant();
	/// <summary>
	/// The braces form a Redis Cluster hash tag, so the record and cooldown keys for one email fall
	/// in the same slot, as a multi-key script requires.
	/// </summary>
	private static string BuildCodeKey(string emailKey) => $"otp:{{{emailKey}}}:record";
	private static string BuildCooldownKey(string emailKey) =>  $"otp:{{{emailKey}}}:cooldown";
	/// <summary>
	/// SET NX EX succeeds only when no cooldown exists. HSET then overwrites any earlier code and
	/// resets attempts to 0, and EXPIRE gives the record its own TTL, separate from the cooldown.
	/// </summary>
	private static readonly LuaScript RequestCodeLua = LuaScript.Prepare(
		"""
		local cooldownAcquired = redis.call('SET', @cooldownKey, '1', 'NX', 'EX', @cooldownSec)

		if cooldownAcquired then
		    redis.call('HSET', @codeKey,
		        'verifier', @verifier,
		        'attempts', 0)

		    redis.call('EXPIRE', @codeKey, @ttlSec)

		    return { 1, 0 }
		end

		return { 0, redis.call('TTL', @cooldownKey) }
		""");

	/// <summary>
	/// A matching code is deleted at once, so each code verifies only one time. A miss keeps the
	/// record's TTL and only raises the counter.
	/// </summary>
	private static readonly LuaScript VerifyCodeLua = LuaScript.Prepare(
		"""
		local storedVerifier = redis.call('HGET', @codeKey, 'verifier')

		if not storedVerifier then
		    return { 0, 0 }
		end

		if storedVerifier == @suppliedVerifier then
		    redis.call('DEL', @codeKey)
		    return { 1, tonumber(@maxAttempts) }
		end

		local attempts = redis.call('HINCRBY', @codeKey, 'attempts', 1)
		local maxAttempts = tonumber(@maxAttempts)

		if attempts >= maxAttempts then
		    redis.call('DEL', @codeKey)
		    return { 3, 0 }
		end

		return { 2, maxAttempts - attempts }
		""");
}

public class OtpRequestResult
{
	public OtpRequestStatus Status { get; set; }

	/// <summary>
	/// Both JSON serializers skip the plain code, so a serialized result never carries it.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore]
	[Newtonsoft.Json.JsonIgnore]
	public string? PlainTextCode { get; set; }

	public TimeSpan? CooldownRemaining { get; set; }
}

public class OtpVerificationResult
{
	public OtpVerificationStatus Status { get; set; }
	public int RemainingAttempts { get; set; }
	public string ProfileToken { get; set; }
	public string AuthTokenPayload { get; set; }
}

public class OtpProfileResponse
{
	public string TokenPayload { get; set; }
}

public class OtpSendResult
{
	public bool Success { get; set; }
	public string ErrorMessage { get; set; }
}

public class OtpProfileResult
{
	public bool Success { get; set; }
	public string TokenPayload { get; set; }
	public string ErrorMessage { get; set; }
}
