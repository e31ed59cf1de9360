using Azure.Data.Tables;
using Zenrilin.Models;

namespace Zenrilin.Storage
{
    /// <summary>
    /// Semantic layers, stored like dashboards: a row with the blob's id and the connection's name,
    /// and the specification in a blob.
    /// </summary>
    public partial class AzureTableStorage
    {
        private const string SemanticLayersFolder = "semanticlayers";

        private static readonly string[] semanticLayerColumns = ["Id", "Connection"];
        private static readonly string[] semanticLayerMetadataColumns = ["RowKey", "Connection"];

        private readonly TableClient semanticLayersTableClient = new TableClient(tableUri, SemanticLayersFolder,
            new TableSharedKeyCredential(accountName, ApplicationSettings.AzurePrivateStorageAccountKey));

        public async Task CreateSemanticLayer(string applicationId, SemanticLayerEntity semanticLayer)
        {
            var id = Guid.NewGuid().ToString();
            await AzureBlobStorage.GetPrivateStorage().UploadSpec(this.GetBlobPath(applicationId, SemanticLayersFolder, id), new BinaryData(semanticLayer.Specification), JsonContentType);
            await this.CreateRecord(this.semanticLayersTableClient, applicationId, semanticLayer.Name, semanticLayerColumns, id, semanticLayer.Connection);
        }

        public async Task UpdateSemanticLayer(string applicationId, SemanticLayerEntity semanticLayer)
        {
            var entity = await this.GetSemanticLayerEntity(applicationId, semanticLayer.Name);
            await AzureBlobStorage.GetPrivateStorage().UploadSpec(this.GetBlobPath(applicationId, SemanticLayersFolder, entity.Id), new BinaryData(semanticLayer.Specification), JsonContentType);
            await this.UpdateRecord(this.semanticLayersTableClient, applicationId, semanticLayer.Name, semanticLayerColumns, entity.Id, semanticLayer.Connection);
        }

        public async Task<IEnumerable<SemanticLayerEntity>> GetSemanticLayers(string applicationId)
        {
            return (await this.FetchEntities(this.semanticLayersTableClient, applicationId, semanticLayerMetadataColumns))
                .Select(c => new SemanticLayerEntity { Name = c.RowKey, Connection = c.GetString("Connection") });
        }

        public async Task<SemanticLayerEntity> GetSemanticLayer(string applicationId, string semanticLayerName)
        {
            var entity = await this.GetSemanticLayerEntity(applicationId, semanticLayerName);
            var blob = await AzureBlobStorage.GetPrivateStorage().DownloadSpec(this.GetBlobPath(applicationId, SemanticLayersFolder, entity.Id));
            entity.Specification = blob.Content.ToString();
            return entity;
        }

        public async Task RenameSemanticLayer(string applicationId, string oldName, string newName)
        {
            await this.ChangeEntityRowKey(this.semanticLayersTableClient, applicationId, oldName, newName);
        }

        public async Task DeleteSemanticLayer(string applicationId, string semanticLayerName)
        {
            var entity = await this.GetSemanticLayerEntity(applicationId, semanticLayerName);
            await AzureBlobStorage.GetPrivateStorage().DeleteSpec(this.GetBlobPath(applicationId, SemanticLayersFolder, entity.Id));
            await this.DeleteEntity(this.semanticLayersTableClient, applicationId, semanticLayerName);
        }

        private async Task<SemanticLayerEntity> GetSemanticLayerEntity(string applicationId, string semanticLayerName)
        {
            try
            {
                var record = await this.FetchEntity(this.semanticLayersTableClient, applicationId, semanticLayerName);
                return new SemanticLayerEntity { Name = record.RowKey, Id = record.GetString("Id"), Connection = record.GetString("Connection") };
            }
            catch (ItemNotFoundException)
            {
                throw new ItemNotFoundException($"Semantic layer \"{semanticLayerName}\" could not be found.");
            }
        }
    }
}
