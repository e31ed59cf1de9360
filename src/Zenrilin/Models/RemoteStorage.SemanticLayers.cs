/*
 * Forwards an app's semantic layer reads and writes, and its demo setup, to the hosted service's
 * per-host API, using the class's baseUrl, hostId, authHeader and cache. Reads go through
 * FetchThroughCache under either a per-layer key or the per-app list key. Each write removes the
 * cache keys it may have made stale, but only after the remote call returns. If that call throws,
 * the cache is left untouched.
 */
using Newtonsoft.Json;
using Zenrilin.Specification;

namespace Zenrilin.Models
{
    /// <summary>
    /// Semantic layers and the demo app's artifacts on a self-hosted site, through the hosted
    /// service like the other artifacts.
    /// </summary>
    public partial class RemoteStorage
    {
        /// <summary>
        /// Builds an action URL with appId and action inserted unescaped. Each caller escapes layer
        /// names into its own query string.
        /// </summary>
        private string SemanticLayersUrl(string appId, string action) => $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/semanticlayers/{action}";

        public async Task CreateSemanticLayer(string appId, SemanticLayer semanticLayer)
        {
            // A new layer changes only the list, so only the list key is removed.
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, SemanticLayersUrl(appId, "CreateSemanticLayer"), JsonConvert.SerializeObject(semanticLayer, SpecificationSerializer.serializerSettings), authHeader);
            await cache.Remove(GetSemanticLayerListKey(appId));
        }

        public async Task UpdateSemanticLayer(string appId, SemanticLayer semanticLayer)
        {
            // The layer is addressed by its own SemanticLayerName. Both its cached entry and the
            // list are removed afterwards.
            string url = SemanticLayersUrl(appId, "UpdateSemanticLayer") + $"?semanticLayerName={Uri.EscapeDataString(semanticLayer.SemanticLayerName)}";
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PUT, url, JsonConvert.SerializeObject(semanticLayer, SpecificationSerializer.serializerSettings), authHeader);
            await cache.Remove(GetSemanticLayerKey(appId, semanticLayer.SemanticLayerName));
            await cache.Remove(GetSemanticLayerListKey(appId));
        }

        /// <summary>
        /// Reads and writes use the same specification serializer settings, so cached JSON and sent
        /// layers have one shape.
        /// </summary>
        public async Task<IEnumerable<SemanticLayer>> GetSemanticLayers(string appId) =>
            JsonConvert.DeserializeObject<IEnumerable<SemanticLayer>>(
                await FetchThroughCache(SemanticLayersUrl(appId, "GetSemanticLayers"), GetSemanticLayerListKey(appId)), SpecificationSerializer.serializerSettings);

        public async Task<SemanticLayer> GetSemanticLayer(string appId, string semanticLayerName)
        {
            string url = SemanticLayersUrl(appId, "GetSemanticLayer") + $"?semanticLayerName={Uri.EscapeDataString(semanticLayerName)}";
            // The result is cached under the layer's name, and a later update, rename or delete
            // under that name removes it.
            return JsonConvert.DeserializeObject<SemanticLayer>(await FetchThroughCache(url, GetSemanticLayerKey(appId, semanticLayerName)), SpecificationSerializer.serializerSettings);
        }

        public async Task RenameSemanticLayer(string appId, string oldName, string newName)
        {
            string url = SemanticLayersUrl(appId, "RenameSemanticLayer") + $"?semanticLayerName={Uri.EscapeDataString(oldName)}&newName={Uri.EscapeDataString(newName)}";
            // The new name is sent both in the query string and as a JSON string body. Afterwards
            // the old name's entry and the list are removed.
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.PATCH, url, JsonConvert.SerializeObject(newName), authHeader);
            await cache.Remove(GetSemanticLayerKey(appId, oldName));
            await cache.Remove(GetSemanticLayerListKey(appId));
        }

        public async Task DeleteSemanticLayer(string appId, string semanticLayerName)
        {
            // Deleting removes both the layer's entry and the list, the same as an update.
            await AjaxUtils.AjaxDelete(SemanticLayersUrl(appId, "DeleteSemanticLayer") + $"?semanticLayerName={Uri.EscapeDataString(semanticLayerName)}", authHeader);
            await cache.Remove(GetSemanticLayerKey(appId, semanticLayerName));
            await cache.Remove(GetSemanticLayerListKey(appId));
        }

        /// <summary>
        /// The hosted service copies the demo app's artifacts into the app.
        /// </summary>
        public async Task SetupDemoArtifacts(string appId, bool isReportr)
        {
            // The bool is written into the query string as True or False. Afterwards the app's
            // cached query list is removed, so the next query list read goes to the service.
            await AjaxUtils.AjaxCreateOrModify(AjaxMethod.POST, $"{baseUrl}/api/hosts/v1/{hostId}/apps/{appId}/SetupDemoArtifacts?isReportr={isReportr}", null, authHeader);
            await cache.Remove(GetQueryListKey(appId));
        }

        /// <summary>
        /// The per-layer key adds the name to the app, as in "SemanticLayer:app1:Sales", while the
        /// list key is "SemanticLayers:app1". The different prefixes keep the two kinds of key
        /// apart.
        /// </summary>
        private static string GetSemanticLayerKey(string appId, string name) => $"SemanticLayer:{appId}:{name}";
        private static string GetSemanticLayerListKey(string appId) => $"SemanticLayers:{appId}";
    }
}
