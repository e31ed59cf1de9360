/*
 * Pairs an app identifier with its hashed API key, and the key is marked ClientLibHidden.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;
using Zenrilin.Models;

using Zenrilin.Attributes;

namespace Zenrilin.Models
{
    public class AppConfigEntity
    {
        public string AppId { get; set; }

        [ClientLibHidden]
        public string HashedApiKey { get; set; }
    }
}
