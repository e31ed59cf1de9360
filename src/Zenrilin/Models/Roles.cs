/*
 * Defines the five role names in rising order, Viewer, User, Builder, DatabaseAdmin and Owner, and
 * maps each role to every role that includes it.
 */
namespace Zenrilin.Models
{
    public static class Roles
    {
        /// <summary>
        /// Each array holds the role itself plus every higher role. These fields can refer to the
        /// constants declared below because constants are compile-time values.
        /// </summary>
        private static readonly string[] ViewerOrBetter = [ Roles.Viewer, Roles.User, Roles.Builder, Roles.DatabaseAdmin, Roles.Owner ];
        private static readonly string[] UserOrBetter = [ Roles.User, Roles.Builder, Roles.DatabaseAdmin, Roles.Owner ];
        private static readonly string[] BuilderOrBetter = [ Roles.Builder, Roles.DatabaseAdmin, Roles.Owner ];
        private static readonly string[] DatabaseAdminOrBetter = [ Roles.DatabaseAdmin, Roles.Owner ];
        private static readonly string[] OwnerOrBetter = [ Roles.Owner ];

        /// <summary>
        /// Each constant equals its own name, so Viewer is "Viewer"; stored role strings must use
        /// this exact casing.
        /// </summary>
        public const string Viewer = nameof(Viewer);
        public const string User = nameof(User);
        public const string Builder = nameof(Builder);
        public const string DatabaseAdmin = nameof(DatabaseAdmin);
        public const string Owner = nameof(Owner);

        public static bool IsValidRole(string role)
        {
            // The comparison is exact and case-sensitive, so "viewer" or " Owner" is rejected.
            return role == Viewer || role == User || role == Builder || role == DatabaseAdmin || role == Owner;
        }

        /// <summary>
        /// Builder, for example, yields Builder, DatabaseAdmin and Owner. The same array instance
        /// is returned on every call, and any unknown role throws ArgumentException.
        /// </summary>
        public static string[] GetRolesThatIncludeRole(string role)
        {
            return role switch
            {
                Viewer => ViewerOrBetter,
                User => UserOrBetter,
                Builder => BuilderOrBetter,
                DatabaseAdmin => DatabaseAdminOrBetter,
                Owner => OwnerOrBetter,
                _ => throw new ArgumentException()
            };
        }
    }
}
