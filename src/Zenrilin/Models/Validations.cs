/*
 * Checks email addresses and @-prefixed domains by letting MailAddress parse them. Any parse
 * exception yields false.
 */
using System;
using System.Net.Mail;

namespace Zenrilin.Models
{
    public class Validations
    {
        // Determines whether the specified string can be a valid email address
        public static bool IsValidEmail(string email)
        {
            if (String.IsNullOrWhiteSpace(email)) return false;
            try
            {
                var m = new MailAddress(email);
                // MailAddress also accepts display-name forms, and requiring Address to equal the
                // input rejects those.
                return m.Address == email;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsValidEmailDomain(string domain)
        {
            if (String.IsNullOrWhiteSpace(domain)) return false;
            if (!domain.StartsWith('@')) return false;

            try
            {
                // A domain "@d" is parsed as "test@d", and Host must equal d.
                var m = new MailAddress("test" + domain);
                return m.Host == domain.Substring(1);
            }
            catch
            {
                return false;
            }

        }
    }
}
