/*
 * Stores, serves, deletes and renames file attachments that belong to an app, and updates the
 * attachment field of a record. Each action logs the call and calls ValidateConfiguration on the
 * attachment store before any other work. It then builds an Attachment descriptor from the route,
 * query or upload values and passes it to IAttachmentStorage. Nothing here reads stored metadata,
 * so the caller supplies the id, name and type for download, delete and rename. An
 * ApplicationException becomes a 400, any other exception becomes a 500, and the upload action
 * also handles Azure request failures on their own.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Security.Claims;
using Zenrilin.Models;

namespace Zenrilin.Controllers
{
    /// <summary>
    /// The <see cref="AttachmentController"/> provides data access API for file attachments.
    /// </summary>
    [Route("api/Apps/{appId}/[controller]")]
    [ApiController]
    public class AttachmentController : ControllerBase
    {
        /// <summary>
        /// File types that browsers are allowed to render inline (everything else is forced to download).
        /// </summary>
        private static readonly HashSet<string> SafeInlineTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "image/png", "image/jpeg", "image/gif", "image/webp", "image/bmp", "application/pdf", "text/plain"
        };

        /// <summary>
        /// Used only by UpdateAttachmentField, which passes it to AttachmentUtils to update the
        /// record.
        /// </summary>
        private readonly IStorage storage;
        /// <summary>
        /// The file store used by every action: it writes, reads, deletes and renames the bytes
        /// that an Attachment descriptor points to.
        /// </summary>
        private readonly IAttachmentStorage attachmentStorage;
        private readonly ILogger<FormController> logger;

        /// <summary>
        /// These values come from the authenticated user's claims and are null when a claim is
        /// absent; they are used for logging and passed to PerformActionOnField.
        /// </summary>
        private string UserEmail => User.FindFirstValue(ClaimTypes.Email);
        private string UserId => User.FindFirstValue(ClaimTypes.NameIdentifier);

        /// <summary>
        /// Creates a new instance of the <see cref="AttachmentController"/> class.
        /// </summary>
        public AttachmentController(IStorage storage, IAttachmentStorage attachmentStorage, ILogger<FormController> logger)
        {
            this.storage = storage;
            this.attachmentStorage = attachmentStorage;
            this.logger = logger;
        }

        /// <summary>
        /// Uploads the specified file as attachment.
        /// </summary>
        [Authorize(Roles = "User")]
        [HttpPost("[action]")]
        [ProducesResponseType(200, Type = typeof(Attachment))]
        public async Task<ActionResult> UploadAttachment([FromRoute] string appId, IFormFile file)
        {
            // This is logged before any check, so the entry appears even when the upload is
            // rejected below.
            logger.LogInformation("[{Operation}] {UserEmail} uploaded data file in app {AppId}",
                 nameof(UploadAttachment), UserEmail, appId);

            try
            {
                // Runs before the file is inspected, so a storage configuration problem surfaces
                // first and goes through the same catch blocks as every other error.
                attachmentStorage.ValidateConfiguration();

                // The null check must come before the Length check, which would otherwise
                // dereference null; each rejection throws ApplicationException so the first catch
                // returns it as a 400 with the message.
                if (file == null)
                {
                    throw new ApplicationException("No file supplied.");
                }
                if (file.Length == 0)
                {
                    throw new ApplicationException("Selected file is empty.");
                }
                // The check runs on the client-supplied file name; RenameAttachment applies the
                // same rule, so a blocked extension cannot be added later by renaming.
                if (AttachmentUtils.HasBlockedExtension(file.FileName))
                {
                    throw new ApplicationException("This type of file is not allowed.");
                }

                // The whole upload is buffered in memory before it is written; this method itself
                // sets no size limit.
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                var data = ms.ToArray();
                // A new id is generated for each upload, so uploading the same file twice creates
                // two attachments; Name and Type are stored exactly as the client sent them.
                var attachment = new Attachment
                {
                    AppId = appId,
                    Id = IdUtils.Generate10CharId(),
                    Name = file.FileName,
                    Type = file.ContentType
                };

                await attachmentStorage.WriteAttachment(attachment, data);

                // The descriptor is returned with SpecificationSerializer settings rather than the
                // default MVC formatter, which is why Content is used; the client needs its Id for
                // later download, delete or rename calls.
                var json = JsonConvert.SerializeObject(attachment, SpecificationSerializer.serializerSettings);
                return Content(json, "application/json");
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                     nameof(UploadAttachment), UserEmail, appId);
                return BadRequest(new { message = ex.Message });
            }
            catch (Azure.RequestFailedException ex)
            {
                var message = ex.Message;
                // Split always yields at least one element, so only the first line is kept; for
                // example "Blob missing\nRequestId:..." becomes "Azure error: Blob missing".
                var parts = message.Split('\n');
                if (parts.Length > 0) message = "Azure error: " + parts[0];
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                     nameof(UploadAttachment), UserEmail, appId);
                return StatusCode(500, new { message = message });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                     nameof(UploadAttachment), UserEmail, appId);
                // Unlike the other actions, this returns the raw message string rather than an
                // ErrorResult.
                return StatusCode(500, ex.Message);
            }
        }

        /// <summary>
        /// Downloads the attachment.
        /// </summary>
        [Authorize(Roles = "Viewer")]
        [HttpGet("[action]")]
        public async Task<ActionResult> DownloadAttachment([FromRoute] string appId, string attachmentId, string fileName, string mimeType, bool inline)
        {
            logger.LogInformation("[{Operation}] {UserEmail} downloaded attachment in app {AppId}",
                nameof(DownloadAttachment), UserEmail, appId);

            try
            {
                attachmentStorage.ValidateConfiguration();

                // The descriptor is rebuilt from query values; the stored content is located by
                // these values, and the response uses the caller's mimeType and fileName.
                var attachment = new Attachment
                {
                    AppId = appId,
                    Id = attachmentId,
                    Name = fileName,
                    Type = mimeType
                };
                var data = await attachmentStorage.ReadAttachment(attachment);

                // The content type is echoed only when it is on the SafeInlineTypes allow-list,
                // which ignores case; for example "text/html" becomes "application/octet-stream"
                // and is sent with the download name.
                var isInlineSafe = mimeType != null && SafeInlineTypes.Contains(mimeType);
                var contentType = isInlineSafe ? mimeType : "application/octet-stream";
                // Every response except a PDF gets a sandbox Content-Security-Policy, so content
                // opened in the browser runs under sandbox restrictions.
                if (!string.Equals(contentType, "application/pdf", StringComparison.OrdinalIgnoreCase))
                    Response.Headers.ContentSecurityPolicy = "sandbox";
                // StartsWith here is case-sensitive, so "IMAGE/PNG" passes the allow-list but gets
                // no cache header; allowed images are cached privately for a year and marked
                // immutable.
                if (isInlineSafe && mimeType.StartsWith("image/"))
                    Response.Headers.CacheControl = "private, max-age=31536000, immutable";
                // The content is served inline only when inline is requested and the type is
                // allowed; otherwise passing fileName makes File send it as a download.
                return inline && isInlineSafe ? File(data, contentType) : File(data, contentType, fileName);
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(DownloadAttachment), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(DownloadAttachment), UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Deletes the specified attachment.
        /// </summary>
        [Authorize(Roles = "User")]
        [HttpDelete("[action]")]
        public async Task<ActionResult> DeleteAttachment([FromRoute] string appId, string attachmentId, string fileName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} deleted attachment in app {AppId}",
                nameof(DeleteAttachment), UserEmail, appId);

            try
            {
                attachmentStorage.ValidateConfiguration();

                // Type is not needed to delete, so it is left unset.
                var attachment = new Attachment
                {
                    AppId = appId,
                    Id = attachmentId,
                    Name = fileName
                };

                try
                {
                    // A missing file is logged but still answered with Ok, so repeating a delete
                    // succeeds.
                    await attachmentStorage.DeleteAttachment(attachment);
                }
                catch (FileNotFoundException ex)
                {
                    logger.LogError(ex, "[{Operation}] caused error for {UserEmail} in app {AppId}",
                        nameof(DeleteAttachment), UserEmail, appId);
                }

                return Ok();
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(DeleteAttachment), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(DeleteAttachment), UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Renames the specified attachment.
        /// </summary>
        [Authorize(Roles = "User")]
        [HttpDelete("[action]")]
        public async Task<ActionResult> RenameAttachment([FromRoute] string appId, string attachmentId, string oldName, string newName)
        {
            logger.LogInformation("[{Operation}] {UserEmail} renamed attachment in app {AppId}",
                nameof(RenameAttachment), UserEmail, appId);

            try
            {
                attachmentStorage.ValidateConfiguration();

                // ArgumentNullException is not an ApplicationException, so an empty new name
                // reaches the general catch and produces a 500 rather than a 400.
                if (string.IsNullOrEmpty(newName))
                {
                    throw new ArgumentNullException("newName");
                }
                if (AttachmentUtils.HasBlockedExtension(newName))
                {
                    throw new ApplicationException("The specified name is not allowed.");
                }

                // The descriptor carries the current name; the store receives newName separately.
                var attachment = new Attachment
                {
                    AppId = appId,
                    Id = attachmentId,
                    Name = oldName
                };

                await attachmentStorage.RenameAttachment(attachment, newName);

                return Ok();
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(RenameAttachment), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(RenameAttachment), UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

        /// <summary>
        /// Updates attachments of a record.
        /// </summary>
        [Authorize(Roles = "User")]
        [HttpPost("[action]")]
        public async Task<ActionResult> UpdateAttachmentField([FromRoute] string appId, [FromBody] AttachmentUpdateData attachmentData)
        {
            logger.LogInformation("[{Operation}] {UserEmail} updated attachments in app {AppId}",
                nameof(UpdateAttachmentField), UserEmail, appId);

            try
            {
                attachmentStorage.ValidateConfiguration();

                // The record update is delegated together with the caller's email and id; the
                // returned item is serialized with the same settings as an upload result.
                var item = await AttachmentUtils.PerformActionOnField(appId, UserEmail, UserId, storage, attachmentData);

                var json = JsonConvert.SerializeObject(item, SpecificationSerializer.serializerSettings);
                return Content(json, "application/json");
            }
            catch (ApplicationException ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(UpdateAttachmentField), UserEmail, appId);
                return BadRequest(new ErrorResult(ex));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Operation}] failed for {UserEmail} in app {AppId}",
                    nameof(UpdateAttachmentField), UserEmail, appId);
                return StatusCode(500, new ErrorResult(ex));
            }
        }

    }
}
