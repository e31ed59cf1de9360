/*
 * Plain record of one payment made by an org: its transaction and subscription ids, its date as a
 * string, an integer amount and the currency.
 */
namespace Zenrilin.Models
{
    public class PaymentEntity
    {
        public string? OrgId { get; set; }
        public string? TransactionId { get; set; }
        public string? SubscriptionId { get; set; }
        public string? PaymentDate { get; set; }
        public int Amount { get; set; }
        public string? Currency { get; set; }
    }
}
