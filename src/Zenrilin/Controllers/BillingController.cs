/*
 * Exposes HTTP endpoints for an organization's billing data: reading prices and billing details,
 * cancelling a subscription through Paddle, creating an org, and replacing its member list. Each
 * action resolves the caller from the email claim, and most then require the injected IStorage to
 * be the concrete storage class. They look up the caller's org, and the write actions also check
 * that the caller's member role is "admin". Storage lookups signal absence by throwing
 * ItemNotFoundException, which each action turns into a specific response. Any other exception
 * becomes a 500 carrying the exception message.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Zenrilin.Models;
using Zenrilin.Storage;

namespace Zenrilin.Controllers;

[Route("api/[controller]")]
[ApiController]
public class BillingController : ControllerBase
{
    readonly ILogger<BillingController> logger;
    readonly IStorage storage;

    /// <summary>
    /// Null when the principal has no email claim. The actions are marked AllowAnonymous, so each
    /// one returns 401 itself when this is null.
    /// </summary>
    string UserEmail => User.FindFirstValue(System.Security.Claims.ClaimTypes.Email);

    /// <summary>
    /// Returned with 400 by every storage-backed action when the injected storage is not the
    /// concrete type.
    /// </summary>
    readonly string NoStorageError = "This feature is currently not available.";

    public BillingController(IStorage storage, ILogger<BillingController> logger)
    {
        this.logger = logger;
        this.storage = storage;
    }

    [AllowAnonymous]
    [HttpGet(nameof(GetPriceList))]
    [ProducesResponseType(typeof(List<PriceInfo>), StatusCodes.Status200OK)]
    public ActionResult GetPriceList()
    {
        if (UserEmail == null)
        {
            return Unauthorized();
        }

        logger.LogInformation("[{Operation}] [{User}] retrieved price list", nameof(GetPriceList), UserEmail);

        // Served from the Paddle catalog without touching storage, so this works whatever IStorage
        // is injected.
        return Ok(PaddleCatalog.GetPriceList());
    }

    [AllowAnonymous]
    [HttpGet(nameof(GetBillingInfo))]
    [ProducesResponseType(typeof(BillingInfo), StatusCodes.Status200OK)]
    public async Task<ActionResult> GetBillingInfo()
    {
        if (UserEmail == null)
        {
            return Unauthorized();
        }

        logger.LogInformation("[{Operation}] [{User}] retrieved billing info", nameof(GetBillingInfo), UserEmail);

        // Only the concrete Zenrilin.Models.Storage supports these lookups. Any other IStorage makes
        // every storage-backed action return 400 with NoStorageError.
        if (storage is not Zenrilin.Models.Storage storage2)
        {
            return BadRequest(new ErrorResult(NoStorageError));
        }

        string orgId;
        try
        {
            // A user with no org gets 200 with an empty BillingInfo whose properties are all null,
            // not an error.
            orgId = await storage2.GetOrgIdForUser(UserEmail);
        }
        catch (ItemNotFoundException)
        {
            return Ok(new BillingInfo());
        }

        try
        {
            // The five reads run one after another for the same org; if any throws, nothing
            // partial is returned and the caller gets 500 with the exception message.
            var org = await storage2.GetOrg(orgId);
            var members = await storage2.GetOrgMembers(orgId);
            var hosts = await storage2.GetOrgHosts(orgId);
            var subscriptions = await storage2.GetOrgSubscriptions(orgId);
            var payments = await storage2.GetOrgPayments(orgId);

            var billingInfo = new BillingInfo
            {
                Org = org,
                Members = members,
                Hosts = hosts,
                Subscriptions = subscriptions,
                Payments = payments
            };

            return Ok(billingInfo);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(GetBillingInfo), UserEmail);
            return StatusCode(
                StatusCodes.Status500InternalServerError,
                new MessageResult<string>(ex.Message)
            );
        }
    }

    [AllowAnonymous]
    [HttpPost(nameof(CancelSubscription))]
    [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
    public async Task<ActionResult> CancelSubscription(string subscriptionId)
    {
        // Read once into a local so the checks and log lines below use a single value.
        var userEmail = UserEmail;
        if (userEmail == null)
        {
            return Unauthorized();
        }
        logger.LogInformation("[{Operation}] [{User}] cancelling subscription [{SubscriptionId}]", nameof(CancelSubscription), userEmail, subscriptionId);

        if (storage is not Zenrilin.Models.Storage storage2)
        {
            return BadRequest(new ErrorResult(NoStorageError));
        }

        string orgId;
        try
        {
            orgId = await storage2.GetOrgIdForUser(userEmail);
        }
        catch (ItemNotFoundException)
        {
            logger.LogWarning("[{Operation}] [{User}] attempted to cancel subscription [{SubscriptionId}], but has no org.", nameof(CancelSubscription), userEmail, subscriptionId);
            return Unauthorized(new MessageResult<string>("You are not authorized to cancel this subscription."));
        }

        OrgMemberEntity requestUser;
        try
        {
            // Being mapped to an org is not enough; the caller must also exist as a member row of
            // that org to continue.
            requestUser = await storage2.GetOrgMember(userEmail, orgId);
        }
        catch (ItemNotFoundException)
        {
            return Unauthorized(new MessageResult<string>("You are not authorized to cancel this subscription."));
        }

        // Exact, case-sensitive comparison, so only the lowercase "admin" role passes; this path
        // answers with 400, not 403.
        if (requestUser.Role != "admin")
        {
            logger.LogWarning("[{Operation}] [{User}] with role [{Role}] attempted to cancel subscription [{SubscriptionId}]", nameof(CancelSubscription), userEmail, requestUser.Role, subscriptionId);
            return BadRequest(new ErrorResult("Only account admins can add or remove users and manage subscriptions."));
        }

        SubscriptionEntity subscription;
        try
        {
            // The lookup is scoped to the caller's org, so an ID belonging to another org gives
            // 404 rather than being cancelled.
            subscription = await storage2.GetSubscription(orgId, subscriptionId);
        }
        catch (ItemNotFoundException)
        {
            logger.LogWarning("[{Operation}] [{User}] attempted to cancel subscription [{SubscriptionId}] not belonging to org [{OrgId}]", nameof(CancelSubscription), userEmail, subscriptionId, orgId);
            return NotFound(new MessageResult<string>("Subscription not found."));
        }

        try
        {
            // Cancels at Paddle using the ID from the stored entity; no local storage record is
            // changed here before returning 200.
            await PaddleApiClient.CancelSubscription(subscription.SubscriptionId);
            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for subscription [{SubscriptionId}]", nameof(CancelSubscription), subscriptionId);
            return StatusCode(
                StatusCodes.Status500InternalServerError,
                new MessageResult<string>(ex.Message)
            );
        }
    }

    [AllowAnonymous]
    [HttpPost(nameof(CreateOrg))]
    [ProducesResponseType(typeof(OrgEntity), StatusCodes.Status200OK)]
    public async Task<ActionResult> CreateOrg([FromBody] OrgEntity org)
    {
        var userEmail = UserEmail;
        if (userEmail == null)
        {
            return Unauthorized();
        }

        logger.LogInformation("[{Operation}] [{User}] created org [{Org}]", nameof(CreateOrg), userEmail, org.Name);

        if (storage is not Zenrilin.Models.Storage storage2)
        {
            return BadRequest(new ErrorResult(NoStorageError));
        }

        try
        {
            // Success here means the caller already belongs to an org, so creation is refused;
            // only ItemNotFoundException lets the flow continue.
            var existingOrgId = await storage2.GetOrgIdForUser(userEmail);
            return BadRequest(new MessageResult<string>("Your email address is part of an existing organization."));
        }
        catch (ItemNotFoundException) { }

        // Names must be non-blank and at most 255 characters; this is checked only after the
        // existing-org check.
        if (string.IsNullOrWhiteSpace(org.Name) || org.Name.Length > 255)
        {
            return BadRequest(new MessageResult<string>("Organization name is invalid."));
        }

        try
        {
            // create org
            org.OrgId = Guid.NewGuid().ToString();
            // The OrgId is assigned on the server just above, overwriting any value sent in the
            // body. The org is stored before its creator is added, and both writes share one try,
            // so a failure in either gives 500.
            await storage2.CreateOrg(org);

            // create org member
            var orgMember = new OrgMemberEntity();
            orgMember.OrgId = org.OrgId;
            orgMember.Email = userEmail;
            // The creator becomes the first admin, which lets them pass the role checks in
            // CancelSubscription and SetOrgMembers.
            orgMember.Role = "admin";
            await storage2.AddOrgMember(orgMember);

            return Ok(org);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for {UserEmail}", nameof(CreateOrg), UserEmail);
            return StatusCode(
                StatusCodes.Status500InternalServerError,
                new MessageResult<string>(ex.Message)
            );
        }
    }

    [AllowAnonymous]
    [HttpPost(nameof(SetOrgMembers))]
    [ProducesResponseType(typeof(void), StatusCodes.Status200OK)]
    public async Task<ActionResult> SetOrgMembers([FromBody] List<OrgMemberEntity> orgMembers)
    {
        // The body is treated as the complete desired member list. The stored members are diffed
        // against it in three passes: additions, removals, then role changes.
        var userEmail = UserEmail;
        if (userEmail == null)
        {
            return Unauthorized();
        }

        if (storage is not Zenrilin.Models.Storage storage2)
        {
            return BadRequest(new ErrorResult(NoStorageError));
        }

        string orgId;
        try
        {
            orgId = await storage2.GetOrgIdForUser(userEmail);
        }
        catch (ItemNotFoundException)
        {
            logger.LogWarning("[{Operation}] [{User}] attempted to set org members but has no org.", nameof(SetOrgMembers), userEmail);
            return BadRequest(new ErrorResult("You are not authorized to manage this account."));
        }

        logger.LogInformation("[{Operation}] [{User}] setting org members for [{OrgId}]", nameof(SetOrgMembers), userEmail, orgId);

        try
        {
            OrgMemberEntity member;
            try
            {
                member = await storage2.GetOrgMember(userEmail, orgId);
            }
            catch (ItemNotFoundException)
            {
                logger.LogWarning("[{Operation}] [{User}] not found as member of org [{OrgId}]", nameof(SetOrgMembers), userEmail, orgId);
                return BadRequest(new ErrorResult("You are not authorized to manage this account."));
            }

            if (member.Role != "admin")
            {
                logger.LogWarning("[{Operation}] [{User}] with role [{Role}] attempted to set org members for [{OrgId}]", nameof(SetOrgMembers), userEmail, member.Role, orgId);
                return BadRequest(new ErrorResult("Only account admins can add or remove users and manage subscriptions."));
            }

            // validate input
            if (orgMembers == null || orgMembers.Count == 0)
            {
                return BadRequest(new ErrorResult("At least one member is required."));
            }

            foreach (var m in orgMembers)
            {
                if (!Validations.IsValidEmail(m.Email))
                {
                    return BadRequest(new ErrorResult($"\"{m.Email}\" is not a valid email address."));
                }

                // Roles are normalized so only "admin" and "user" are stored. Any other value,
                // including "Admin" or "owner", becomes "user".
                if (m.Role != "admin")
                {
                    m.Role = "user";
                }

                // Runs after normalization, so a caller who lists themself with any non-admin role
                // is rejected. A caller who leaves themself out is not caught here; the removal
                // pass skips them instead.
                if (m.Email.Equals(userEmail, StringComparison.OrdinalIgnoreCase) && m.Role != "admin")
                {
                    return BadRequest(new ErrorResult("You cannot change your own role."));
                }
            }

            // Checked on the normalized list, so a request whose only admin was spelled "Admin"
            // fails here.
            if (!orgMembers.Any(m => m.Role == "admin"))
            {
                return BadRequest(new ErrorResult("At least one admin is required."));
            }

            var existingMembers = await storage2.GetOrgMembers(orgId);
            var existingEmails = existingMembers.Select(m => m.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var newEmails = orgMembers.Select(m => m.Email).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // member added to organization
            foreach (var member2 in orgMembers)
            {
                if (!existingEmails.Contains(member2.Email))
                {
                    // check if the member is already a member of another org
                    try
                    {
                        // A new address already mapped to a different org is rejected. A missing
                        // mapping (ItemNotFoundException) or a mapping to this same org lets the
                        // add proceed.
                        var existingOrgId = await storage2.GetOrgIdForUser(member2.Email);
                        if (existingOrgId != orgId)
                        {
                            return BadRequest(new ErrorResult($"\"{member2.Email}\" is already a member of another organization."));
                        }
                    }
                    catch (ItemNotFoundException)
                    {
                        // not a member of another org, that's good
                    }

                    // A new entity is built from only the email and the normalized role, so other
                    // fields in the request body are not stored.
                    var newMember = new OrgMemberEntity
                    {
                        OrgId = orgId,
                        Email = member2.Email,
                        Role = member2.Role
                    };
                    await storage2.AddOrgMember(newMember);
                    
                    logger.LogInformation("[{Operation}] [{User}] added member [{Member}] with role [{Role}] to org [{OrgId}]", nameof(SetOrgMembers), userEmail, member2.Email, member2.Role, orgId);
                }
            }

            // member deleted from organization
            foreach (var member2 in existingMembers)
            {
                // The requesting user is never deleted, even when missing from the new list, so an
                // admin cannot remove themself this way.
                if (!newEmails.Contains(member2.Email) && !member2.Email.Equals(userEmail, StringComparison.OrdinalIgnoreCase))
                {
                    await storage2.DeleteOrgMember(member2.Email, orgId);
                    logger.LogInformation("[{Operation}] [{User}] removed member [{Member}] from org [{OrgId}]", nameof(SetOrgMembers), userEmail, member2.Email, orgId);
                }
            }

            // member role changed
            foreach (var member2 in orgMembers)
            {
                if (existingEmails.Contains(member2.Email))
                {
                    // First cannot fail here, because existingEmails was built from these same
                    // members with the same case-insensitive comparison.
                    var existingMember = existingMembers.First(m => m.Email.Equals(member2.Email, StringComparison.OrdinalIgnoreCase));
                    // Worked example: stored {a: admin, b: user}, caller a sends [{a, admin}, {c,
                    // Admin}]. Then c is normalized to "user" and added, b is deleted, and a is
                    // unchanged because the roles match.
                    if (existingMember.Role != member2.Role)
                    {
                        // The fetched entity is changed in place and written back, so its other
                        // stored fields keep their current values.
                        existingMember.Role = member2.Role;
                        await storage2.UpdateOrgMember(existingMember);

                        logger.LogInformation("[{Operation}] [{User}] updated member [{Member}] role to [{Role}] in org [{OrgId}]", nameof(SetOrgMembers), userEmail, member2.Email, member2.Role, orgId);
                    }
                }
            }

            return Ok();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] failed for [{UserEmail}]", nameof(SetOrgMembers), UserEmail);
            return StatusCode(
                StatusCodes.Status500InternalServerError,
                new MessageResult<string>(ex.Message)
            );
        }
    }
}

/// <summary>
/// Response body of GetBillingInfo, holding the caller's org and all of its related records. It is
/// sent with every property null when the user belongs to no org.
/// </summary>
public class BillingInfo
{
    public OrgEntity Org { get; set; }
    public List<OrgMemberEntity> Members { get; set; }
    public List<OrgHostEntity> Hosts { get; set; }
    public List<SubscriptionEntity> Subscriptions { get; set; }
    public List<PaymentEntity> Payments { get; set; }
}
