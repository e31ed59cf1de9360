/*
 * Stores files as blobs in one container, each blob named by joining checked path elements with
 * '/'. Reads, writes, deletes, folder deletes and renames all turn the path into a blob name
 * through GetBlobName before calling the blob store. A folder delete removes every blob whose name
 * starts with the folder name plus a slash.
 */
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs.Models;
using Zenrilin.Storage;

namespace Zenrilin.Models;

/// <summary>
/// Implements file storage using Azure Blob Storage.
/// </summary>
public class AzureFileStorage : IFileStorage
{
    /// <summary>
    /// May be null, which ValidateConfiguration turns into an ApplicationException.
    /// </summary>
    private readonly AzureBlobStorage storage;
    private const string FilesContainerName = "files";
    private static readonly char[] InvalidPathElementChars =
        [
            '\0', '/', '\\', ':', '*', '?', '"', '<', '>', '|'
        ];

    public AzureFileStorage()
    {
        this.storage = AzureBlobStorage.GetAttachmentStorage();
    }

    public void ValidateConfiguration()
    {
        if(this.storage == null)
            throw new ApplicationException("Azure file storage is not configured correctly.");
    }

    public async Task<byte[]> ReadFile(string[] path)
    {
        var name = GetBlobName(path);
        try
        {
            var download = await this.storage.DownloadFile(FilesContainerName, name);
            return download.Content.ToArray();
        }
        catch(RequestFailedException e) when(e.Status == 404)
        {
            // Only a 404 becomes FileNotFoundException; other request failures propagate
            // unchanged.
            throw new FileNotFoundException("File not found.");
        }
    }

    public async Task WriteFile(string[] path, byte[] data)
    {
        var name = GetBlobName(path);
        // Every file is uploaded with the generic binary content type, whatever its name.
        var contentType = "application/octet-stream";
        await this.storage.UploadFile(FilesContainerName, name, new BinaryData(data), contentType);
    }

    public async Task DeleteFile(string[] path)
    {
        var name = GetBlobName(path);
        await this.storage.DeleteFile(FilesContainerName, name);
    }

    public async Task DeleteFolder(string[] path)
    {
        // The trailing slash limits a delete of ["a1"] to blobs under "a1/", so "a10/x" is
        // untouched.
        var name = GetBlobName(path) + "/";
        await this.storage.DeleteBlobsWithPrefix(FilesContainerName, name);
    }

    public async Task RenameFile(string[] path, string newName)
    {
        var oldPath = GetBlobName(path);
        // The array is copied so the caller's path is left as it was; newName then goes through
        // the same element checks.
        var pathClone = (string[])path.Clone();
        pathClone[pathClone.Length - 1] = newName;
        var newPath = GetBlobName(pathClone);
        // Renaming to the same name does nothing; a different name that already exists throws
        // instead of overwriting.
        if(oldPath != newPath)
        {
            var exists = await this.storage.Exists(FilesContainerName, newPath);
            if(exists)
                throw new ApplicationException("A file with the new name already exists.");
            await this.storage.RenameFile(FilesContainerName, oldPath, newPath);
        }
    }

    private static string GetBlobName(string[] path)
    {
        if(path == null || path.Length == 0)
            throw new ArgumentException("Path cannot be null or empty", nameof(path));

        foreach(var p in path)
        {
            // Empty, "." and ".." elements are rejected, so ["a1", "..", "x"] throws rather than
            // becoming a blob name.
            if(string.IsNullOrEmpty(p) || p == "." || p == "..")
                throw new ArgumentException("Invalid path element", nameof(path));
            if(p.IndexOfAny(InvalidPathElementChars) >= 0)
                throw new ArgumentException("Path element contains invalid characters", nameof(path));
            if(p[p.Length - 1] == '.' || p[p.Length - 1] == ' ')
                throw new ArgumentException("Path element cannot end with a dot or space", nameof(path));
        }

        // For ["a1", "doc.txt"] the blob name is "a1/doc.txt".
        return string.Join('/', path);
    }
}
