/*
 * Stores attachment bytes as files under a root folder, at attachments/<app id>/<first two id
 * characters>/<name>_<id><extension>. The root is fixed when running in a container and otherwise
 * comes from a host setting, which ValidateConfiguration rejects when null. Each per-attachment
 * operation resolves its path through GetFilePath, which rejects bad names, ids and app ids and
 * confirms the path stays inside its directory. SanitizeFileName is also used by the blob-backed
 * store.
 */
using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;

namespace Zenrilin.Models;

public class LocalAttachmentStorage : IAttachmentStorage
{
	private readonly string root;

	public LocalAttachmentStorage()
	{
		if (ApplicationSettings.RunningInContainer)
		{
			root = "/data";
		}
		else
		{
			root = ApplicationSettings.HostDataFolder;
		}
	}

	public void ValidateConfiguration()
	{
		if (root == null)
		{
			throw new ApplicationException("Attachment storage is not configured: " + ApplicationSettings.HostDataFolderVariable + " environment variable is not set.");
		}
	}

	public async Task<byte[]> ReadAttachment(Attachment attachment)
	{
		var filePath = GetFilePath(attachment);
		if (string.IsNullOrEmpty(filePath))
		{
			throw new ApplicationException("Attachment cannot be read.");
		}
		if (!File.Exists(filePath))
		{
			throw new FileNotFoundException("Attachment not found.", filePath);
		}
		return await File.ReadAllBytesAsync(filePath);
	}

	public async Task WriteAttachment(Attachment attachment, byte[] data)
	{
		var filePath = GetFilePath(attachment);
		if (string.IsNullOrEmpty(filePath))
		{
			throw new ApplicationException("Attachment cannot be written.");
		}
		// Creates the app and prefix folders on the first write; an existing file at the path is
		// overwritten.
		Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));
		await File.WriteAllBytesAsync(filePath, data);
	}

	public Task DeleteAttachment(Attachment attachment)
	{
		var filePath = GetFilePath(attachment);
		if (string.IsNullOrEmpty(filePath))
		{
			throw new ApplicationException("Attachment cannot be deleted.");
		}
		if (!File.Exists(filePath))
		{
			throw new FileNotFoundException("Attachment not found.", filePath);
		}
		File.Delete(filePath);
		return Task.CompletedTask;
	}

	public async Task DeleteAppFolder(string appId)
	{
		if (!IdUtils.IsValidAppId(appId))
		{
			throw new SecurityException("Failed to delete attachments: Invalid application id.");
		}
		var folderPath = Path.Combine(root, "attachments", appId);
		if (Directory.Exists(folderPath))
		{
			// The recursive delete runs on a pool thread so the caller's thread is not blocked
			// while the whole app folder is removed.
			await Task.Run(() => Directory.Delete(folderPath, recursive: true));
		}
	}

	public Task<Attachment> RenameAttachment(Attachment attachment, string newName)
	{
		var oldFilePath = GetFilePath(attachment);
		if (string.IsNullOrEmpty(oldFilePath))
		{
			throw new ApplicationException("Attachment cannot be renamed.");
		}
		if (!File.Exists(oldFilePath))
		{
			throw new FileNotFoundException("Attachment not found.", oldFilePath);
		}
		var newAttachment = attachment.Clone();
		newAttachment.Name = newName;

		var newFilePath = GetFilePath(newAttachment);
		if (string.IsNullOrEmpty(newFilePath))
		{
			throw new ApplicationException("New attachment name is invalid.");
		}

		if (oldFilePath != newFilePath)
		{
		    // File.Move without overwrite throws if another attachment already occupies the new
		    // path.
		    File.Move(oldFilePath, newFilePath);
		}

		return Task.FromResult(newAttachment);
	}

	/// <summary>
	/// Example: root "/data", app id "a1", id "xy9" and name "notes.txt" give
	/// "/data/attachments/a1/xy/notes_xy9.txt". Null is returned for a missing or
	/// over-128-character name or an id shorter than two characters.
	/// </summary>
	private string GetFilePath(Attachment attachment)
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
			throw new SecurityException("Invalid attachment");
		}

		string safeFileName = SanitizeFileName(attachment.Name);
		string nameWithoutExt = Path.GetFileNameWithoutExtension(safeFileName);
		string extension = Path.GetExtension(safeFileName);

		string fileNameOnDisk = $"{nameWithoutExt}_{attachment.Id}{extension}";

		string prefix = attachment.Id.Substring(0, 2);
		string directoryPath = Path.Combine(root, "attachments", attachment.AppId, prefix);
		string filePath = Path.Combine(directoryPath, fileNameOnDisk);

		string fullPath = Path.GetFullPath(filePath);
		string safeDirectoryPath = Path.GetFullPath(directoryPath);

		// Both paths are resolved to full form, and the file must lie under the directory followed
		// by a separator, so a name that resolves elsewhere raises SecurityException instead of
		// being used.
		if (!fullPath.StartsWith(safeDirectoryPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
		{
			throw new SecurityException("Invalid file name");
		}

		return filePath;
	}

	/// <summary>
	/// Path.GetFileName drops any directory part, so "../docs/a.txt" becomes "a.txt", and splitting
	/// on invalid characters then joining removes them. A result that is empty or whitespace throws
	/// ArgumentException.
	/// </summary>
	public static string SanitizeFileName(string fileName)
	{
		string name = Path.GetFileName(fileName);
		char[] invalidChars = Path.GetInvalidFileNameChars();
		string sanitized = string.Concat(name.Split(invalidChars));

		if (string.IsNullOrWhiteSpace(sanitized))
		{
			throw new ArgumentException("Invalid file name");
		}

		return sanitized;
	}
}
