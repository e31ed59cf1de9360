/*
 * Receives Paddle webhooks, checks the signature against the exact body text, then parses the JSON
 * and routes it by `event_type` to one handler per event. The handlers write subscription and
 * payment records through the concrete `Models.Storage`. Each handler takes `orgId` from the
 * event's `custom_data` and answers 400 when it is absent. Duplicate inserts and events for
 * unknown subscriptions are acknowledged with 200. Storage failures and malformed values inside a
 * handler produce 500 with an `ErrorResult`.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using Zenrilin.Models;
using Zenrilin.Storage;

namespace Zenrilin.Controllers
{
    /// <summary>
    /// Has no class-level `[Authorize]`; the one action opts out of authentication explicitly and
    /// relies on the signature check instead.
    /// </summary>
    [ApiController]
    public class PaddleController : ControllerBase
    {
        private readonly IStorage storage;
        private readonly ILogger<PaddleController> logger;

        public PaddleController(IStorage storage, ILogger<PaddleController> logger)
        {
            this.storage = storage;
            this.logger = logger;
        }

        [AllowAnonymous]
        [HttpPost("/webhooks/paddle")]
        public async Task<IActionResult> PaddleWebhook()
        {
            // The body is read into a string before any parsing because `PaddleSignature.IsValid`
            // checks the signature over this exact text; parsing and re-serializing first could
            // change the bytes being checked.
            string rawBody;
            using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
            {
                rawBody = await reader.ReadToEndAsync();
            }
            string? _signature = Request.Headers["Paddle-Signature"];
            if (!PaddleSignature.IsValid(_signature, rawBody))
            {
                // Rejected deliveries are logged without their body, so unauthenticated payloads
                // never reach the information log below.
                logger.LogWarning("[{Operation}] refused a webhook without a valid signature", nameof(PaddleWebhook));
                return Unauthorized();
            }

            // Only bodies that passed the signature check are logged, in full, at information
            // level.
            logger.LogInformation("[{Operation}] {RawBody}", nameof(PaddleWebhook), rawBody);

            // The handlers take the concrete `Models.Storage` type. If the injected `IStorage` is
            // a different implementation, the request ends here with 400 before the payload is
            // parsed.
            Models.Storage? storage = this.storage as Models.Storage;
            if (storage is null) return BadRequest();

            JObject webhookJson;
            try
            {
                // `DateParseHandling.None` stops Newtonsoft from turning ISO timestamps into
                // `DateTime` values. A field such as `ends_at` then comes back from `ToString()`
                // exactly as sent and is stored as that text.
                using (var sr = new StringReader(rawBody))
                using (var jsonReader = new JsonTextReader(sr) { DateParseHandling = DateParseHandling.None })
                {
                    webhookJson = JObject.Load(jsonReader);
                }
            }
            catch (Newtonsoft.Json.JsonException ex)
            {
                logger.LogError(ex, "[{Operation}] Failed to parse Paddle webhook payload.", nameof(PaddleWebhook));
                return BadRequest("Unparseable Paddle payload.");
            }

            string? eventType = webhookJson["event_type"]?.ToString();
            // If `data` is missing or is not an object, this is null. The handler's first lookup
            // then throws, and the catch below turns that into a 500.
            JObject data = (webhookJson["data"] as JObject)!;

            try
            {
                // Event names must match exactly, including Paddle's spelling
                // `subscription.canceled`. Any other type, or a missing one, falls to `default`
                // and is acknowledged with 200 without touching storage.
                switch (eventType)
                {
                    case "subscription.created":
                        return await HandleSubscriptionCreated(storage, data);
                    case "subscription.updated":
                        return await HandleSubscriptionUpdated(storage, data);
                    case "subscription.canceled":
                        return await HandleSubscriptionCancelled(storage, data);
                    case "subscription.past_due":
                        return await HandleSubscriptionPastDue(storage, data);
                    case "transaction.completed":
                        return await HandleTransactionCompleted(storage, data);
                    default:
                        logger.LogInformation("[{Operation}] Ignoring [{EventType}] event", nameof(PaddleWebhook), eventType);
                        return Ok();
                }
            }
            catch (Exception ex)
            {
                // Exceptions that escape a handler's own try blocks are caught here, such as a
                // null `data` or a failing org lookup other than not-found.
                logger.LogError(ex, "[{Operation}] Unhandled exception processing event [{EventType}]", nameof(PaddleWebhook), eventType);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Validates in this order before inserting: `orgId` present, org exists, price known. Only
        /// the first entry of `items` is read, for both price and quantity.
        /// </summary>
        private async Task<ActionResult> HandleSubscriptionCreated(Models.Storage storage, JObject data)
        {
            var customData = data["custom_data"] as JObject;
            string? orgId = customData?["orgId"]?.ToString();
            string? subscriptionId = data["id"]?.ToString();
            string? status = data["status"]?.ToString();
            var firstItem = data["items"]?[0] as JObject;
            var price = firstItem?["price"] as JObject;
            string? priceId = price?["id"]?.ToString();
            string? quantity = firstItem?["quantity"]?.ToString();
            var currentBilling = data["current_billing_period"] as JObject;
            string? endDate = currentBilling?["ends_at"]?.ToString();


            logger.LogInformation("[{Operation}] Subscription created: Subscription: {SubscriptionId}, Org: {OrgId}, Status: {Status}, Price: {PriceId}",
                nameof(PaddleWebhook), subscriptionId, orgId, status, priceId);

            if (string.IsNullOrEmpty(orgId))
            {
                logger.LogError("[{Operation}] Missing orgId in subscription {SubscriptionId}", nameof(PaddleWebhook), subscriptionId);
                return BadRequest();
            }

            try
            {
                // Called only to prove the org exists; the returned org is discarded and only the
                // not-found exception is handled here.
                await storage.GetOrg(orgId);
            }
            catch (Storage.ItemNotFoundException)
            {
                logger.LogError("[{Operation}] {Method} org [{OrgId}] not found", nameof(PaddleWebhook), nameof(HandleSubscriptionCreated), orgId);
                return BadRequest();
            }
            PriceInfo p;
            try
            {
                // Maps the Paddle price id to a product and billing cycle; an id the catalog does
                // not know throws `ArgumentException` and the event is refused with 400.
                p = PaddleCatalog.GetByPriceId(priceId!);
            }
            catch (ArgumentException)
            {
                logger.LogError("[{Operation}] Unknown price ID \"{PriceId}\" in subscription {SubscriptionId}", nameof(PaddleWebhook), priceId, subscriptionId);
                return BadRequest();
            }

            try
            {
                // A missing `quantity` becomes "0", giving `Count` 0. A non-numeric quantity makes
                // `int.Parse` throw, which lands in the general catch and returns 500.
                SubscriptionEntity subscriptionEntity = new SubscriptionEntity
                {
                    OrgId = orgId,
                    SubscriptionId = subscriptionId!,
                    Status = status!,
                    EndDate = endDate!,
                    Count = int.Parse(quantity ?? "0"),
                    Product = p.Product,
                    BillingCycle = p.BillingCycle
                };
                await storage.CreateSubscription(subscriptionEntity);
                return Ok();
            }
            catch (ItemAlreadyExistsException)
            {
                // A second insert of the same subscription, for example a redelivered event, is
                // treated as success so the sender stops resending it.
                logger.LogWarning("[{Operation}] Duplicate subscription {SubscriptionId} on concurrent insert",
                    nameof(PaddleWebhook), subscriptionId);
                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] {Method} failed", nameof(PaddleWebhook), nameof(HandleSubscriptionCreated));
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Works as an upsert. It looks the subscription up first and creates it when absent
        /// instead of failing. Unlike creation, it does not check that the org exists.
        /// </summary>
        private async Task<ActionResult> HandleSubscriptionUpdated(Models.Storage storage, JObject data)
        {
            var customData = data["custom_data"] as JObject;
            string? orgId = customData?["orgId"]?.ToString();
            string? subscriptionId = data["id"]?.ToString();
            string? status = data["status"]?.ToString();
            var firstItem = data["items"]?[0] as JObject;
            var price = firstItem?["price"] as JObject;
            string? priceId = price?["id"]?.ToString();
            string? quantity = firstItem?["quantity"]?.ToString();
            var currentBilling = data["current_billing_period"] as JObject;
            string? endDate = currentBilling?["ends_at"]?.ToString();
            // `scheduled_change` is present when Paddle has queued a future change, such as a
            // cancellation at the end of the period.
            var scheduledChange = data["scheduled_change"] as JObject;
            string? scheduledAction = scheduledChange?["action"]?.ToString();
            string? scheduledEffectiveAt = scheduledChange?["effective_at"]?.ToString();

            logger.LogInformation("[{Operation}] Subscription updated: {SubscriptionId}, Org: {OrgId}, Status: {Status}, Price: {PriceId}",
                nameof(PaddleWebhook), subscriptionId, orgId, status, priceId);

            if (string.IsNullOrEmpty(orgId))
            {
                logger.LogError("[{Operation}] Missing orgId in subscription {SubscriptionId}", nameof(PaddleWebhook), subscriptionId);
                return BadRequest();
            }

            bool existingSub;
            try
            {
                // The fetched entity is not used; the call only decides between update and create
                // further down.
                await storage.GetSubscription(orgId, subscriptionId!);
                existingSub = true;
            }
            catch (ItemNotFoundException)
            {
                logger.LogWarning("[{Operation}] Subscription {SubscriptionId} not found for org {OrgId} on update; treating as create",
                    nameof(PaddleWebhook), subscriptionId, orgId);
                existingSub = false;
            }

            PriceInfo p;
            try
            {
                p = PaddleCatalog.GetByPriceId(priceId!);
            }
            catch (ArgumentException)
            {
                logger.LogError("[{Operation}] Unknown price ID \"{PriceId}\" in subscription {SubscriptionId}", nameof(PaddleWebhook), priceId, subscriptionId);
                return BadRequest();
            }

            try
            {
                // A fresh entity is built from the event rather than modifying the stored one, so
                // every field written comes from this payload.
                SubscriptionEntity subscriptionEntity = new SubscriptionEntity
                {
                    OrgId = orgId,
                    SubscriptionId = subscriptionId!,
                    Count = int.Parse(quantity ?? "0"),
                    Product = p.Product,
                    BillingCycle = p.BillingCycle
                };

                // A scheduled cancel overrides the live status. For example, an event with status
                // "active" and a scheduled cancel effective at the period end is stored as
                // "cancelpending", with `EndDate` set to `effective_at` instead of the
                // billing-period end.
                if (scheduledAction == "cancel")
                {
                    subscriptionEntity.Status = "cancelpending";
                    subscriptionEntity.EndDate = scheduledEffectiveAt!;
                }
                else
                {
                    subscriptionEntity.Status = status!;
                    subscriptionEntity.EndDate = endDate!;
                }

                if (existingSub)
                {
                    await storage.UpdateSubscription(subscriptionEntity);
                }
                else
                {
                    // Reached when the lookup above found nothing, so an update that arrives
                    // before its created event still produces a record.
                    await storage.CreateSubscription(subscriptionEntity);
                }
                return Ok();
            }
            catch (ItemAlreadyExistsException)
            {
                // Occurs when another delivery inserts the same subscription between the lookup
                // and this create. It is acknowledged with 200 without retrying as an update.
                logger.LogWarning("[{Operation}] Subscription {SubscriptionId} created concurrently during update",
                    nameof(PaddleWebhook), subscriptionId);
                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] {Method} failed", nameof(PaddleWebhook), nameof(HandleSubscriptionUpdated));
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Unlike the update handler, this loads the stored entity and changes only its `Status`,
        /// so product, count and `EndDate` keep their stored values.
        /// </summary>
        private async Task<ActionResult> HandleSubscriptionCancelled(Models.Storage storage, JObject data)
        {
            var customData = data["custom_data"] as JObject;
            string? orgId = customData?["orgId"]?.ToString();
            string? subscriptionId = data["id"]?.ToString();

            logger.LogInformation("[{Operation}] Subscription cancelled: Org: {OrgId}, Subscription: {SubscriptionId}",
                 nameof(PaddleWebhook), orgId, subscriptionId);

            if (string.IsNullOrEmpty(orgId))
            {
                logger.LogError("[{Operation}] Missing orgId in subscription {SubscriptionId}", nameof(PaddleWebhook), subscriptionId);
                return BadRequest();
            }

            SubscriptionEntity subscriptionEntity;
            try
            {
                subscriptionEntity = await storage.GetSubscription(orgId, subscriptionId!);
            }
            catch (ItemNotFoundException)
            {
                logger.LogWarning("[{Operation}] Subscription {SubscriptionId} not found for org {OrgId} on cancel",
                    nameof(PaddleWebhook), subscriptionId, orgId);
                // A cancel for a subscription never recorded is acknowledged with 200 and nothing
                // is written, so no record is created from it.
                return Ok();
            }

            try
            {
                subscriptionEntity.Status = "cancelled";
                await storage.UpdateSubscription(subscriptionEntity);
                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] {Method} failed", nameof(PaddleWebhook), nameof(HandleSubscriptionCancelled));
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Same load-modify-save pattern as cancellation, setting the status to "pastdue". An
        /// unknown subscription is again acknowledged without writing anything.
        /// </summary>
        private async Task<ActionResult> HandleSubscriptionPastDue(Models.Storage storage, JObject data)
        {
            var customData = data["custom_data"] as JObject;
            string? orgId = customData?["orgId"]?.ToString();
            string? subscriptionId = data["id"]?.ToString();

            logger.LogInformation("[{Operation}] Subscription past due Org: {OrgId}, Subscription: {SubscriptionId}",
                 nameof(PaddleWebhook), orgId, subscriptionId);

            if (string.IsNullOrEmpty(orgId))
            {
                logger.LogError("[{Operation}] Missing orgId in subscription {SubscriptionId}", nameof(PaddleWebhook), subscriptionId);
                return BadRequest();
            }

            SubscriptionEntity subscriptionEntity;
            try
            {
                subscriptionEntity = await storage.GetSubscription(orgId, subscriptionId!);
            }
            catch (ItemNotFoundException)
            {
                logger.LogWarning("[{Operation}] Subscription {SubscriptionId} not found for org {OrgId} on past due",
                    nameof(PaddleWebhook), subscriptionId, orgId);
                return Ok();
            }

            try
            {
                subscriptionEntity.Status = "pastdue";
                await storage.UpdateSubscription(subscriptionEntity);
                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] {Method} failed", nameof(PaddleWebhook), nameof(HandleSubscriptionPastDue));
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Records one payment per completed transaction. It needs no existing subscription or org
        /// lookup; only `orgId` is checked before the insert.
        /// </summary>
        private async Task<ActionResult> HandleTransactionCompleted(Models.Storage storage, JObject data)
        {
            string? transactionId = data["id"]?.ToString();
            string? paymentDate = data["billed_at"]?.ToString();
            string? orgId = (data["custom_data"] as JObject)?["orgId"]?.ToString();
            string? customerId = data["customer_id"]?.ToString();
            // `subscription_id` is passed through as read and is not checked for presence.
            string? subscriptionId = data["subscription_id"]?.ToString();
            string? status = data["status"]?.ToString();
            var details = data["details"] as JObject;
            var totals = details?["totals"] as JObject;
            string? grandTotal = totals?["grand_total"]?.ToString();
            string? currencyCode = data["currency_code"]?.ToString();
            var billingPeriod = data["billing_period"] as JObject;
            string? billingPeriodEndsAt = billingPeriod?["ends_at"]?.ToString();

            logger.LogInformation("[{Operation}] transaction complete. TransactionId={TransactionId}, Date={Date}, OrgId={OrgId}, CustomerId={CustomerId}, SubscriptionId={SubscriptionId}, Status={Status}, GrandTotal={GrandTotal}, CurrencyCode={CurrencyCode}, BillingPeriodEndsAt={BillingPeriodEndsAt}",
                nameof(PaddleWebhook), transactionId, paymentDate, orgId, customerId, subscriptionId, status, grandTotal, currencyCode, billingPeriodEndsAt);

            if (string.IsNullOrEmpty(orgId))
            {
                logger.LogError("[{Operation}] Missing orgId in transaction {TransactionId}", nameof(PaddleWebhook), transactionId);
                return BadRequest();
            }

            try
            {
                // `grand_total` is parsed as a whole number. For example, "1999" is stored as
                // `Amount` 1999 with the currency code kept separately. A missing or decimal value
                // throws and ends in the 500 branch.
                PaymentEntity py = new PaymentEntity
                {
                    OrgId = orgId,
                    SubscriptionId = subscriptionId!,
                    TransactionId = transactionId!,
                    PaymentDate = paymentDate!,
                    Amount = int.Parse(grandTotal!),
                    Currency = currencyCode!
                };

                await storage.CreatePayment(py);

                return Ok();
            }
            catch (ItemAlreadyExistsException)
            {
                // A repeated delivery of the same transaction is treated as success, so each
                // transaction is recorded at most once by this path.
                logger.LogWarning("[{Operation}] Duplicate transaction {TransactionId} on concurrent insert",
                    nameof(PaddleWebhook), transactionId);
                return Ok();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] {Method} failed", nameof(PaddleWebhook), nameof(HandleTransactionCompleted));
                return StatusCode(500, new ErrorResult(ex));
            }
        }
    }
}
