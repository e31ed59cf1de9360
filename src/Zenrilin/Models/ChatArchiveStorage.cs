/*
 * Stores and loads chat archive bytes through an IFileStorage at data/appId/chats/archiveId. Both
 * methods build the same four-element path, so an archive written with a pair of ids is read back
 * with the same pair.
 */
namespace Zenrilin.Models;

public class ChatArchiveStorage
{
    public static Task WriteChatArchive(IFileStorage storage, string appId, string archiveId, byte[] archiveData)
    {
        var path = new string[] { "data", appId, "chats", archiveId };
        return storage.WriteFile(path, archiveData);
    }

    public static Task<byte[]> ReadChatArchive(IFileStorage storage, string appId, string archiveId)
    {
        var path = new string[] { "data", appId, "chats", archiveId };
        return storage.ReadFile(path);
    }
}
