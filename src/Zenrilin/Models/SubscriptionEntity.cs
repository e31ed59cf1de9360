/*
 * Plain record of an org subscription: its id, billing cycle, end date and status as strings, the
 * product, and an integer count.
 */
namespace Zenrilin.Models
{
    public class SubscriptionEntity
    {
        public string? OrgId { get; set; }
        public string? SubscriptionId { get; set; }
        public string? BillingCycle { get; set; }
        public string? EndDate { get; set; }
        public string? Status { get; set; }
        public string? Product { get; set; }
        public int Count { get; set; }
    }
}
