/*
 * Maps an array of path elements to a file under a local root and reads, writes, deletes and
 * renames it. Each operation goes through GetFilePath, which validates every element, joins them
 * under the root and confirms the full path lies below it. The root is /data in a container or the
 * host data folder setting otherwise; ValidateConfiguration checks that it is set and absolute.
 */
using System.Security;
using System.Threading.Tasks;

namespace Zenrilin.Models;

public class LocalFileStorage : IFileStorage
{
    private readonly string root;

    public LocalFileStorage()
    {
        if(ApplicationSettings.RunningInContainer)
        {
            this.root = "/data";
        }
        else
        {
            this.root = ApplicationSettings.HostDataFolder;
            if(this.root != null)
                this.root = this.root.TrimEnd(Path.DirectorySeparatorChar);
        }
    }

    public void ValidateConfiguration()
    {
        if(this.root == null)
            throw new ApplicationException("File storage is not configured: " + ApplicationSettings.HostDataFolderVariable + " environment variable is not set.");
        // A relative root could never be a prefix of the absolute paths GetFilePath produces, so
        // every call would fail its containment check.
        if(!Path.IsPathFullyQualified(this.root))
            throw new InvalidOperationException("File storage is not configured correctly: storage root must be an absolute path.");
    }

    public async Task<byte[]> ReadFile(string[] path)
    {
        string filePath = GetFilePath(path);
        // Unlike DeleteFile, a missing file is an error here.
        if(!File.Exists(filePath))
            throw new FileNotFoundException("File not found.");
        return await File.ReadAllBytesAsync(filePath);
    }

    public async Task WriteFile(string[] path, byte[] data)
    {
        string filePath = GetFilePath(path);
        string directoryPath = Path.GetDirectoryName(filePath);
        // Creates all missing parent folders, e.g. data/app1/chats for a first chat archive.
        Directory.CreateDirectory(directoryPath);
        await File.WriteAllBytesAsync(filePath, data);
    }

    public Task DeleteFile(string[] path)
    {
        string filePath = GetFilePath(path);
        // Deleting a missing file does nothing.
        if(File.Exists(filePath))
            File.Delete(filePath);
        return Task.CompletedTask;
    }

    public Task DeleteFolder(string[] path)
    {
        string folderPath = GetFilePath(path);

        // The recursive delete runs on the thread pool and its errors, such as a missing folder,
        // are swallowed, so the returned task completes without error; invalid elements still
        // throw before it starts.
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

    public Task RenameFile(string[] path, string newName)
    {
        if(string.IsNullOrEmpty(newName))
            throw new ArgumentException("New name cannot be null or empty", nameof(newName));
            
        string oldPath = GetFilePath(path);
        if(!File.Exists(oldPath))
            throw new FileNotFoundException("File not found.", oldPath);
            
        // Cloned so the caller's array is untouched; only the last element is replaced, and the
        // new name goes through the same validation in GetFilePath.
        var newPath = (string[])path.Clone();
        newPath[newPath.Length - 1] = newName;
        string newFilePath = GetFilePath(newPath);
        // Renaming to the same name does nothing, and an existing target is refused rather than
        // overwritten.
        if(oldPath != newFilePath)
        {
            if(File.Exists(newFilePath))
                throw new ApplicationException("A file with the new name already exists.");
            File.Move(oldPath, newFilePath);
        }
        return Task.CompletedTask;
    }

    private string GetFilePath(string[] path)
    {
        if(path == null || path.Length == 0)
            throw new ArgumentException("Path cannot be null or empty", nameof(path));
            
        // Each element must be a single non-empty name of up to 255 characters, without
        // separators, NUL or other invalid file name characters, and not . or ..
        foreach(var p in path)
        {
            if(string.IsNullOrEmpty(p) || p == "." || p == ".." || p.Length > 255)
                throw new ArgumentException("Invalid path element", nameof(path));
            if(p.IndexOfAny(['/', '\\', '\0']) >= 0 || p.IndexOfAny(InvalidFileNameChars) >= 0)
                throw new ArgumentException("Path element contains invalid characters", nameof(path));
            // Trailing dots and spaces are rejected because Windows drops them, which could let
            // two different elements name the same file.
            if(p[p.Length - 1] == '.' || p[p.Length - 1] == ' ')
                throw new ArgumentException("Path element cannot end with a dot or space", nameof(path));
        }

        var relativePath = Path.Combine(path);
        // Example: root /data with data, app1, chats, a7 gives /data/data/app1/chats/a7.
        string filePath = Path.GetFullPath(Path.Combine(this.root, relativePath));

        // Verify path is inside folder
        if(!filePath.StartsWith(this.root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new SecurityException("Invalid path");

        return filePath;
    }

    public static string SanitizeFileName(string fileName)
    {
        var name = Path.GetFileName(fileName);
        var charsToRemove = Path.GetInvalidFileNameChars();
        name = string.Concat(name.Split(charsToRemove));
        if(string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Invalid file name");
        return name;
    }

    /// <summary>
    /// Platform list of invalid file name characters, fetched once for GetFilePath's check on each
    /// element.
    /// </summary>
    private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();
}
