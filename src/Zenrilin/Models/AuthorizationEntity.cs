/*
 * Pairs an app's descriptive fields with one user's access to it: an email or domain, a user name,
 * a user id and a comma-separated role list that is checked against Roles when set.
 */
namespace Zenrilin.Models
{
    public class AuthorizationEntity
    {
        public string? AppId { get; set; }
        public string AppName { get; set; }
        public string? Description { get; set; }
        public string? Icon { get; set; }
        public string? Color { get; set; }
        public string? HostId { get; set; }
        private string? emailOrDomain;
        public string? EmailOrDomain
        {
            get => emailOrDomain;
            set => emailOrDomain = value?.ToLowerInvariant();
        }
        public string? UserName { get; set; }
        private string roles;
        public string? UserRoles
        {
            get => roles;
            set
            {
                if (String.IsNullOrEmpty(value))
                    throw new ArgumentException(nameof(value));

                // Each comma-separated part must match a role name exactly, so "Viewer,User"
                // passes but "Viewer, User" throws on the leading space; on any failure the
                // previous value is kept.
                foreach (string role in value.Split(','))
                    if (!Roles.IsValidRole(role))
                        throw new ArgumentException(nameof(value));

                roles = value;
            }
        }
        public string? UserId { get; set; }

        /// <summary>
        /// Copies only the app fields; the user's email or domain, name, roles and id are left
        /// unchanged.
        /// </summary>
        public void CopyAppPropertiesFrom(AuthorizationEntity other)
        {
            AppId = other.AppId;
            AppName = other.AppName;
            Description = other.Description;
            Icon = other.Icon;
            Color = other.Color;
            HostId = other.HostId;
        }
    }
}
