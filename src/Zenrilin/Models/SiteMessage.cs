/*
 * Describes a site-wide message: a category, its text and an optional link. Empty is one shared
 * instance with category None, empty text and no link.
 */
namespace Zenrilin.Models
{
    public class SiteMessage
    {
        public static readonly SiteMessage Empty = new SiteMessage
        {
            Category = SiteMessageCategory.None,
            Message = "",
            MoreInfoUrl = null
        };

        public SiteMessageCategory Category { get; set; }

        public string Message { get; set; }

        public string MoreInfoUrl { get; set; }
    }
}
