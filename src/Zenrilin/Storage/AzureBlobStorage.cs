/*
 * Wraps Azure Blob Storage access for one storage account, identified by its service URI, account
 * name and shared key. Static factories build instances from application settings for public,
 * private and attachment storage. Every instance operation gets a fresh shared-key credential and
 * service client through GetContainerClient, then acts on one blob, or on all blobs under a
 * prefix, in a named container. The spec and temp helpers fix the container name and delegate to
 * the general upload, download and delete methods. No field changes after construction.
 */
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;

namespace Zenrilin.Storage;

public class AzureBlobStorage
{
    private readonly Uri blobServiceUri;
    private readonly string blobAccountName;
    private readonly string blobAccountKey;

    private const string SpecsContainerName = "specs";
    private const string TempContainerName = "temp";

    public static AzureBlobStorage GetPublicStorage()
    {
        return new AzureBlobStorage(new Uri(ApplicationSettings.AzurePublicBlobStorageUrl),
            ApplicationSettings.AzurePublicBlobAccountName, ApplicationSettings.PublicBlobAccountKey);
    }
    
    public static AzureBlobStorage GetPrivateStorage()
    {
        return new AzureBlobStorage(new Uri(ApplicationSettings.AzurePrivateBlobStorageUrl),
            ApplicationSettings.AzurePrivateStorageAccountName, ApplicationSettings.AzurePrivateStorageAccountKey);
    }

    // Can return null if storage not available
    public static AzureBlobStorage? GetAttachmentStorage()
    {
        var url = ApplicationSettings.UserBlobStorageUrl;
        var key = ApplicationSettings.UserBlobAccountKey;
        // Returns null when the URL or the key setting is null or empty. A URL that is present but
        // malformed still makes the Uri constructor throw.
        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(key))
            return null;
        
        var blobServiceUri = new Uri(url);
        // The account name is the first host label; for example, "acct.blob.core.windows.net"
        // gives "acct". A single-label host such as "localhost" has fewer than two labels and
        // returns null.
        var split = blobServiceUri.Host.Split('.');
        if (split.Length < 2)
            return null;
        var accountName = split[0];
        
        return new AzureBlobStorage(blobServiceUri, accountName, key);
    }

    public AzureBlobStorage(Uri blobServiceUri, string blobAccountName, string blobAccountKey)
    {
        this.blobServiceUri = blobServiceUri;
        this.blobAccountName = blobAccountName;
        this.blobAccountKey = blobAccountKey;
    }

    /// <summary>
    /// Builds a new credential and service client on each call and does not check or create the
    /// container.
    /// </summary>
    private BlobContainerClient GetContainerClient(string containerName)
    {
        var credential = new StorageSharedKeyCredential(blobAccountName, blobAccountKey);
        var blobServiceClient = new BlobServiceClient(blobServiceUri, credential);
        return blobServiceClient.GetBlobContainerClient(containerName);
    }

    public async Task<BlobContentInfo> UploadFile(string containerName, string blobName, BinaryData data,
        string contentType)
    {
        var blobClient = GetContainerClient(containerName).GetBlobClient(blobName);
        // Stores the caller's content type on the blob so later downloads report it.
        var blobHttpHeader = new BlobHttpHeaders { ContentType = contentType };
        return await blobClient.UploadAsync(data,
            new BlobUploadOptions { HttpHeaders = blobHttpHeader });
    }
    
    public async Task<BlobDownloadResult> DownloadFile(string containerName, string blobName)
    {
        var blobClient = GetContainerClient(containerName).GetBlobClient(blobName);
        // DownloadContentAsync buffers the whole blob in memory.
        var result = await blobClient.DownloadContentAsync();
        return result.Value;
    }
    
    public async Task DeleteFile(string containerName, string blobName)
    {
        var blobClient = GetContainerClient(containerName).GetBlobClient(blobName);
        // A missing blob is not an error here.
        await blobClient.DeleteIfExistsAsync();
    }
    
    public async Task<bool> Exists(string containerName, string blobName)
    {
        return await GetContainerClient(containerName).GetBlobClient(blobName).ExistsAsync();
    }

    public async Task DeleteBlobsWithPrefix(string containerName, string prefix) {
        BlobContainerClient containerClient = GetContainerClient(containerName);
        var deleteTasks = new List<Task>();
        // Each delete starts while listing continues, so the deletes run concurrently; awaiting
        // WhenAll waits for all of them and rethrows any failure.
        await foreach (var blobItem in containerClient.GetBlobsAsync(prefix: prefix)) {
            deleteTasks.Add(containerClient.DeleteBlobAsync(blobItem.Name));
        }

        await Task.WhenAll(deleteTasks);
    }
    
    public async Task RenameFile(string containerName, string oldName, string newName) {
        var containerClient = GetContainerClient(containerName);

        var oldBlobClient = containerClient.GetBlobClient(oldName);
        var newBlobClient = containerClient.GetBlobClient(newName);

        // Rename needs the source to exist and the target to be absent, so it never overwrites an
        // existing blob.
        if (!await oldBlobClient.ExistsAsync()) {
            throw new FileNotFoundException($"File '{oldName}' not found");
        }

        if (await newBlobClient.ExistsAsync()) {
            throw new IOException($"File '{newName}' already exists");
        }

        // Resource "b" scopes the SAS to this single blob. Read permission for 15 minutes lets the
        // copy operation read the source through the signed URI.
        var sasBuilder = new BlobSasBuilder {
            BlobContainerName = containerName,
            BlobName = oldName,
            Resource = "b",
            ExpiresOn = DateTimeOffset.UtcNow.AddMinutes(15)
        };
        sasBuilder.SetPermissions(BlobSasPermissions.Read);

        var credential = new StorageSharedKeyCredential(blobAccountName, blobAccountKey);
        var sasQuery = sasBuilder.ToSasQueryParameters(credential);

        // Adds the signed SAS query to the source blob's URI so the copy request can authenticate
        // against it.
        var sourceUri = new UriBuilder(oldBlobClient.Uri) {
            Query = sasQuery.ToString()
        };

        // The copy finishes before this call returns; the source is deleted only afterward, so a
        // failed copy leaves the original blob in place.
        await newBlobClient.SyncCopyFromUriAsync(sourceUri.Uri);

        await oldBlobClient.DeleteIfExistsAsync();

    }

    /// <summary>
    /// Uploads to the fixed "specs" container; the other spec and temp helpers likewise target
    /// their fixed container.
    /// </summary>
    public async Task<BlobContentInfo> UploadSpec(string blobName, BinaryData data, string contentType)
    {
        return await UploadFile(SpecsContainerName, blobName, data, contentType);
    }
    
    public async Task<BlobDownloadResult> DownloadSpec(string blobName)
    {
        return await DownloadFile(SpecsContainerName, blobName);
    }
    
    public async Task DeleteSpec(string blobName)
    {
        await DeleteFile(SpecsContainerName, blobName);
    }
    
    public async Task<BlobContentInfo> UploadTempFile(string blobName, BinaryData data, string contentType)
    {
        return await UploadFile(TempContainerName, blobName, data, contentType);
    }
    
    public async Task<BlobDownloadResult> DownloadTempFile(string blobName)
    {
        return await DownloadFile(TempContainerName, blobName);
    }
    
    public async Task DeleteTempFile(string blobName)
    {
        await DeleteFile(TempContainerName, blobName);
    }
    
    public async Task<DateTimeOffset?> GetLastModified(string containerName, string blobName)
    {
        var containerClient = GetContainerClient(containerName);
        var blobClient = containerClient.GetBlobClient(blobName);
        // Returns null for a missing blob instead of throwing. This uses two requests: the
        // existence check, then the property fetch.
        if (await blobClient.ExistsAsync())
        {
            var properties = await blobClient.GetPropertiesAsync();
            return properties.Value.LastModified;
        }

        return null;
    }
}
