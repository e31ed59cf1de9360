/*
 * Holds a user's profile: email, id, full name, the identity provider and that provider's user id,
 * first and last login dates as strings, and a disabled flag.
 */
namespace Zenrilin.Models
{
    public class UserProfileEntity
    {
        /// <summary>
        /// Provider names for the IdentityProvider property. Because they are static readonly
        /// fields rather than constants, they cannot be used as switch case labels or as attribute
        /// arguments.
        /// </summary>
        public static readonly string IdentityProviderEmail = "Email";
        public static readonly string IdentityProviderGoogle = "Google";
        public static readonly string IdentityProviderMicrosoft = "Microsoft";

        public string? Email { get; set; }
        public string? Id { get; set; }
        public string? FullName { get; set; }
        public string? IdentityProvider { get; set; }
        public string? IdentityProviderUserId { get; set; } 
        public string? FirstLoginDate { get; set; }
        public string? LastLoginDate { get; set; }
        public bool IsDisabled { get; set; }
    }
}
