using Zenrilin.Storage;

namespace Zenrilin.Models
{
  /// <summary>
  /// Files kept between the steps of an upload: in the private blob storage's temp container, or
  /// on a self-hosted site in the temp folder of its data folder.
  /// </summary>
  public static class TempFile
  {
    public static string GenerateFileName(string extension) => Guid.NewGuid().ToString("N") + extension;

    public static async Task WriteTempFile(string key, BinaryData data, string contentType)
    {
      if (ApplicationSettings.IsSelfHosted)
      {
        Directory.CreateDirectory(LocalFolder);
        await File.WriteAllBytesAsync(LocalPath(key), data.ToArray());
      }
      else
        await AzureBlobStorage.GetPrivateStorage().UploadTempFile(key, data, contentType);
    }

    public static async Task<BinaryData> ReadTempFile(string key)
    {
      if (ApplicationSettings.IsSelfHosted)
        return new BinaryData(await File.ReadAllBytesAsync(LocalPath(key)));
      return (await AzureBlobStorage.GetPrivateStorage().DownloadTempFile(key)).Content;
    }

    public static async Task DeleteTempFile(string key)
    {
      if (ApplicationSettings.IsSelfHosted)
        File.Delete(LocalPath(key));
      else
        await AzureBlobStorage.GetPrivateStorage().DeleteTempFile(key);
    }

    private static string LocalFolder => Path.Combine(ApplicationSettings.HostDataFolder ?? Path.GetTempPath(), "temp");

    private static string LocalPath(string key) => Path.Combine(LocalFolder, Path.GetFileName(key));
  }
}
