/*
 * Holds a site message together with its category and an optional more-info link.
 */
namespace Zenrilin.Models
{
    public class SiteMessage
    {
        /// <summary>
        /// A shared instance with category None, an empty message and no link; because its setters
        /// are public, changes to it are seen by every user.
        /// </summary>
        public static readonly SiteMessage Empty = new()
        {
            Category = SiteMessageCategory.None,
            Message = "",
            MoreInfoUrl = null
        };

        public SiteMessageCategory Category { get; set; }
        public string Message { get; set; }
        public string? MoreInfoUrl { get; set; }
    }
}
