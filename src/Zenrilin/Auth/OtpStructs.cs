namespace Zenrilin.Auth;

/// <summary>
/// Sent and CooldownActive are the only outcomes of a send request.
/// </summary>
public enum OtpRequestStatus
{
	Sent,
	CooldownActive
}

/// <summary>
/// Only Verified is a success. The other three values are distinct reasons for failure.
/// </summary>
public enum OtpVerificationStatus
{
	Verified,
	InvalidCode,
	Expired,
	TooManyAttempts
}

/// <summary>
/// A verified code either signs the user in or, for a new user, asks for their profile first.
/// </summary>
public enum OtpLoginStatus
{
	NeedProfileInfo,
	LoginSuccessful
}
