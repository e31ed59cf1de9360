using System.Collections.Generic;
using System.Reflection;
using Zenrilin.Specification;

namespace Zenrilin.Specification
{
    /// <summary>
    /// GridEase webhooks provide the ability to build Zapier or IFTTT triggers
    /// to programmatically update their own software systems.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class Webhook
    {
        public string Id { get; set; }
        public string Name { get; set; }
        
        /// <summary>
        /// Allows a user to disable a registered webhook in cases where the Zapier automation no longer exists, otherwise
        /// the HTTP requests fail and thereby cause failures in normal GridEase end user use.
        /// The "No longer exists" might be a case where the automation was "errored off" by the Zapier platform.
        /// </summary>
        public bool Enabled { get; set; }
        
        public string Url { get; set; }
        /// <summary>
        /// Only matters when Enabled is true.
        /// </summary>
        public WebhookMethod Method { get; set; }
        
        /// <summary>
        /// 2023.2 - we want to expose this in a future version.  Not required for GridEase to function immediately after deployment, because GridEase has no use of this value.  However the iOS app will also honor this value once we have scheduled resources to support it.
        /// </summary>
        public List<WebhookHeader> Headers { get; set; }
        
        public string Body { get; set; }
        
        /// <summary>
        /// Optional field-based filter.  If this property is empty, then the webhook is always invoked.
        /// If the "Condition" is non-empty, then the "TriggerFields" array is irrelevant and is not saved.
        /// </summary>
        public List<string> TriggerFields { get; set; }
        
        /// <summary>
        /// 2023.2 supports arbitrary filter expressions.  If this property is null, the webhook always fires.
        /// Setting this "Condition" property causes the "TriggerFields" array to be cleared before the form or sheet is saved.
        /// </summary>
        public CompoundCriterion Condition { get; set; }
        
        /// <summary>
        /// By default, webhooks are simply evaluated when the form is submitted the first time.  Since 2023.2,
        /// the webhook can only be evaluated (a potential No-Op) when the record is created,
        /// when it is updated, or when it is deleted.
        /// As a data integration, unlike Actions of Rules, Webhooks do not provide for arbitrary evaluation of form expressions.
        /// </summary>
        public bool OnCreate { get; set; }

        /// <summary>
        /// Together with OnCreate this selects which record events are evaluated.
        /// </summary>
        public bool OnUpdate { get; set; }
        public bool OnDelete { get; set; }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class WebhookHeader
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
