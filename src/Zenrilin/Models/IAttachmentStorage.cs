/*
 * Declares storage for attachment bytes: write, read, delete, rename returning an Attachment,
 * per-app folder removal, and a synchronous configuration check.
 */
using Zenrilin.Models;

namespace Zenrilin.Models;

public interface IAttachmentStorage
{
    void ValidateConfiguration();
    Task WriteAttachment(Attachment attachment, byte[] data);
    Task<byte[]> ReadAttachment(Attachment attachment);
    Task DeleteAttachment(Attachment attachment);
    Task<Attachment> RenameAttachment(Attachment attachment, string newName);
    Task DeleteAppFolder(string appId);
}
