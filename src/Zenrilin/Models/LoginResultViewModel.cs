/*
 * Wraps any result object as a JSON string with HTML-sensitive characters escaped, so the string
 * can sit inside page markup without closing a tag or script early.
 */
using Newtonsoft.Json;

namespace Zenrilin.Models
{
    public class LoginResultViewModel
    {
        public static LoginResultViewModel FromResult(object result)
        {
            return new LoginResultViewModel()
            {
                ResultJson = JsonConvert.SerializeObject(result, serializerSettings)
            };
        }

        private static readonly JsonSerializerSettings serializerSettings = new JsonSerializerSettings
        {
            StringEscapeHandling = StringEscapeHandling.EscapeHtml
        };
        
        public string ResultJson { get; private set; }
    }
}
