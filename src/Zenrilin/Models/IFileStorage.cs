namespace Zenrilin.Models;

/// <summary>
/// Files of the site (such as shared chats) by path: each path element one folder or file name.
/// </summary>
public interface IFileStorage
{
    void ValidateConfiguration();
    Task<byte[]> ReadFile(string[] path);
    Task WriteFile(string[] path, byte[] data);
    Task DeleteFile(string[] path);
    Task DeleteFolder(string[] path);
    Task RenameFile(string[] path, string newName);
}
