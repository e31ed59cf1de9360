/*
 * Stores attachment bytes on local disk under root/attachments/appId/first two id characters,
 * naming each file from its sanitized name plus its id. Every read, write, delete and rename first
 * maps the attachment through GetFilePath, which rejects bad names, ids and app ids and confirms
 * the result stays inside its folder. The constructor fixes the root, and only
 * ValidateConfiguration reports a missing one.
 */
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using Azure;
using Azure.Storage.Blobs.Models;
using Zenrilin.Storage;

namespace Zenrilin.Models;


public class LocalAttachmentStorage : IAttachmentStorage
{
    /// <summary>
    /// Base folder for all attachments; null outside a container when the host data folder setting
    /// is absent.
    /// </summary>
    private readonly string root;

    public LocalAttachmentStorage()
    {
        if(ApplicationSettings.RunningInContainer)
        {
            this.root = "/data";
        }
        else
        {
            this.root = ApplicationSettings.HostDataFolder;
            // Null is kept as is so ValidateConfiguration can report the missing setting.
            if(this.root != null)
                this.root = this.root.TrimEnd(Path.DirectorySeparatorChar);
        }
    }

    public void ValidateConfiguration()
    {
        if(this.root == null)
            throw new ApplicationException("Attachment storage is not configured: " + ApplicationSettings.HostDataFolderVariable + " environment variable is not set.");
    }

    public async Task<byte[]> ReadAttachment(Attachment attachment)
    {
        string path = GetFilePath(attachment);
        // GetFilePath returns null for an empty or over-128-character name, or an id shorter than
        // two characters, which becomes this error.
        if(string.IsNullOrEmpty(path))
            throw new ApplicationException("Attachment cannot be read.");
        if(!File.Exists(path))
            throw new FileNotFoundException("Attachment not found.", path);
        return await File.ReadAllBytesAsync(path);
    }

    public async Task WriteAttachment(Attachment attachment, byte[] data)
    {
        string path = GetFilePath(attachment);
        if(string.IsNullOrEmpty(path))
            throw new ApplicationException("Attachment cannot be written.");
        // Creates the two-character shard folder and its parents on first write;
        // WriteAllBytesAsync replaces an existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        await File.WriteAllBytesAsync(path, data);
    }

    public Task DeleteAttachment(Attachment attachment)
    {
        string path = GetFilePath(attachment);
        if(string.IsNullOrEmpty(path))
            throw new ApplicationException("Attachment cannot be deleted.");
        if(!File.Exists(path))
            throw new FileNotFoundException("Attachment not found.", path);
        File.Delete(path);
        return Task.CompletedTask;
    }

    public Task DeleteAppFolder(string appId)
    {
        // Checked before the path is built so the app id can't point outside the attachments
        // folder; the delete runs on the thread pool and any failure, including a missing folder,
        // is swallowed.
        if(!IdUtils.IsValidAppId(appId))
            throw new SecurityException("Invalid app id");
        string folderPath = Path.Combine(this.root, "attachments", appId);

        return Task.Run(() =>
        {
            try
            {
                Directory.Delete(folderPath, true);
            }
            catch
            {
                // Ignore exceptions
            }
        });
    }

    public Task<Attachment> RenameAttachment(Attachment attachment, string newName)
    {
        string path = GetFilePath(attachment);
        if(string.IsNullOrEmpty(path))
            throw new ApplicationException("Attachment cannot be renamed.");
        if(!File.Exists(path))
            throw new FileNotFoundException("Attachment not found.", path);
        // The clone keeps id and app id, so only the name part of the file changes, e.g.
        // report_ab12.pdf to summary_ab12.pdf in the same folder; an unchanged path skips the
        // move.
        Attachment newAttachment = attachment.Clone();
        newAttachment.Name = newName;
        string newPath = GetFilePath(newAttachment);
        if(string.IsNullOrEmpty(newPath))
            throw new ApplicationException("New attachment name is invalid.");
        if(path != newPath)
            File.Move(path, newPath);
        return Task.FromResult(newAttachment);
    }

    private string GetFilePath(Attachment attachment)
    {
        // An invalid name or id yields null so each caller throws its own message, while a bad app
        // id throws here instead.
        if(string.IsNullOrEmpty(attachment?.Name) || attachment.Name.Length > 128)
            return null;

        if(string.IsNullOrEmpty(attachment.Id) || attachment.Id.Length < 2)
            return null;

        if(!IdUtils.IsValidAppId(attachment.AppId))
            throw new SecurityException("Invalid attachment");

        string fileName = SanitizeFileName(attachment.Name);
        string nameOnly = Path.GetFileNameWithoutExtension(fileName);
        string extensionOnly = Path.GetExtension(fileName);
        // Example: name report.pdf and id ab12 give report_ab12.pdf, stored under
        // attachments/appId/ab.
        string internalName = nameOnly + "_" + attachment.Id + extensionOnly;

        string folder = attachment.Id.Substring(0, 2);

        string parentFolder = Path.Combine(this.root, "attachments", attachment.AppId, folder);
        string path = Path.Combine(parentFolder, internalName);

        // Ensure the path is within the attachments folder
        string parentFolderPath = Path.GetFullPath(parentFolder);
        string filePath = Path.GetFullPath(path);
        // Compares normalized full paths and requires a separator after the folder, so the file
        // can't resolve to the folder itself or a sibling folder.
        if(!filePath.StartsWith(parentFolderPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new SecurityException("Invalid file name");

        return path;
    }

    public static string SanitizeFileName(string fileName)
    {
        // GetFileName drops any directory part, e.g. ../x.txt becomes x.txt; splitting on invalid
        // characters and joining the pieces removes them; a name left empty or whitespace throws.
        var name = Path.GetFileName(fileName);
        var charsToRemove = Path.GetInvalidFileNameChars();
        name = string.Concat(name.Split(charsToRemove));
        if(string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Invalid file name");
        return name;
    }
}
