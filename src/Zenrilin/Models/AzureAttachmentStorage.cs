/*
 * Stores attachment bytes as blobs in one container, naming each blob from the attachment's app
 * id, id and sanitized file name. Every per-attachment operation first derives that name with
 * GetBlobName and throws ApplicationException when it cannot. The blob storage object comes from a
 * static factory at construction, and ValidateConfiguration reports when that factory gave null.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Zenrilin.Models;

public class AzureAttachmentStorage : IAttachmentStorage
{
	private readonly Zenrilin.Storage.AzureBlobStorage storage;
	private const string AttachmentsContainerName = "attachments";

	public AzureAttachmentStorage()
	{
		storage = Zenrilin.Storage.AzureBlobStorage.GetAttachmentStorage();
	}

	public void ValidateConfiguration()
	{
		if (storage == null)
		{
			throw new ApplicationException("Azure attachment storage is not configured correctly.");
		}
	}

	/// <summary>
	/// A 404 from blob storage surfaces as FileNotFoundException, the same error the local store
	/// gives for a missing file; other request failures propagate.
	/// </summary>
	public async Task<byte[]> ReadAttachment(Attachment attachment)
	{
		var storageName = GetBlobName(attachment);
		if (string.IsNullOrEmpty(storageName))
		{
			throw new ApplicationException("Attachment cannot be read.");
		}
		try
		{
			var content = await storage.DownloadFile(AttachmentsContainerName, storageName);
			return content.Content.ToArray();
		}
		catch (Azure.RequestFailedException ex) when (ex.Status == 404)
		{
			throw new System.IO.FileNotFoundException("Attachment not found.", storageName);
		}
	}

	public async Task WriteAttachment(Attachment attachment, byte[] data)
	{
		var storageName = GetBlobName(attachment);
		if (string.IsNullOrEmpty(storageName))
		{
			throw new ApplicationException("Attachment cannot be written.");
		}
		var contentType = attachment.Type ?? "application/octet-stream";
		await storage.UploadFile(AttachmentsContainerName, storageName, new BinaryData(data), contentType);
	}

	public async Task DeleteAttachment(Attachment attachment)
	{
		var storageName = GetBlobName(attachment);
		if (string.IsNullOrEmpty(storageName))
		{
			throw new ApplicationException("Attachment cannot be deleted.");
		}
		await storage.DeleteFile(AttachmentsContainerName, storageName);
	}

	/// <summary>
	/// The trailing slash limits deletion to this app's folder, so deleting app "a1" does not touch
	/// blobs under "a10/".
	/// </summary>
	public async Task DeleteAppFolder(string appId)
	{
		if (!IdUtils.IsValidAppId(appId))
		{
			throw new System.Security.SecurityException("Failed to delete attachments: Invalid application id.");
		}
		await storage.DeleteBlobsWithPrefix(AttachmentsContainerName, appId + "/");
	}

	public async Task<Attachment> RenameAttachment(Attachment attachment, string newName)
	{
		var oldBlobName = GetBlobName(attachment);
		if (string.IsNullOrEmpty(oldBlobName))
		{
			throw new ApplicationException("Attachment cannot be renamed.");
		}
		var newAttachment = attachment.Clone();
		newAttachment.Name = newName;
		var newBlobName = GetBlobName(newAttachment);
		if (string.IsNullOrEmpty(newBlobName))
		{
			throw new ApplicationException("New attachment name is invalid.");
		}
		// When the new name maps to the same blob, for example a name that sanitizes to the old
		// one, no storage call is made and only the clone changes.
		if (oldBlobName != newBlobName)
		{
			await storage.RenameFile(AttachmentsContainerName, oldBlobName, newBlobName);
		}
		return newAttachment;
	}

	/// <summary>
	/// Returns null for a missing or over-128-character name or an id shorter than two characters,
	/// and throws SecurityException for an app id that fails IdUtils.IsValidAppId. Example: app id
	/// "a1", id "xy9" and name "notes.txt" give "a1/xy/notes_xy9.txt", with the first two id
	/// characters forming a subfolder.
	/// </summary>
	private static string GetBlobName(Attachment attachment)
	{
		if (string.IsNullOrEmpty(attachment?.Name) || attachment.Name.Length > 128)
		{
			return null;
		}
		if (string.IsNullOrEmpty(attachment.Id) || attachment.Id.Length < 2)
		{
			return null;
		}

		if (!IdUtils.IsValidAppId(attachment.AppId))
		{
			throw new System.Security.SecurityException("Invalid attachment");
		}

		string safeFileName = LocalAttachmentStorage.SanitizeFileName(attachment.Name);
		string nameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(safeFileName);
		string extension = System.IO.Path.GetExtension(safeFileName);

		string fileNameOnDisk = $"{nameWithoutExt}_{attachment.Id}{extension}";

		string prefix = attachment.Id.Substring(0, 2);
		return $"{attachment.AppId}/{prefix}/{fileNameOnDisk}";
	}
}
