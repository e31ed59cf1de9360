namespace Zenrilin.Models
{
  /// <summary>
  /// The secrets of a new self-hosted site: its host id, the API key it calls the hosted service
  /// with, and the keys of its tokens and stored passwords.
  /// </summary>
  public class SelfHostVariables
  {
    public string HostId { get; set; }
    public string ApiKey { get; set; }
    public string TokenSecret { get; set; }
    public string EncryptionKey { get; set; }
  }

  /// <summary>
  /// The scripts that install a self-hosted site: the image of the processor's kind, run with the
  /// site's settings, on port 8080, with its data in a folder of the machine.
  /// </summary>
  public static class SelfHostScriptTemplate
  {
    private const string X64Image = "zentetia/zentetia-x64";
    private const string ArmImage = "zentetia/zentetia-arm64";

    private static string Header(string comment, string userEmail, SelfHostVariables v) =>
      $"{comment} Installs the self-hosted site of host {v.HostId}, made for {userEmail}.\n{comment} It holds the site's secrets: keep it private.\n";

    private static string Settings(SelfHostVariables v, string separator) =>
      string.Join(separator, new[]
      {
        $"-e VDB_HOST_ID={v.HostId}", $"-e VDB_API_KEY={v.ApiKey}",
        $"-e VDB_ENCRYPTION_KEY={v.EncryptionKey}", $"-e VDB_TOKEN_SECRET={v.TokenSecret}", "-e VDB_DATA_DIR=/data"
      });

    public static string BuildBashDockerScript(string userEmail, SelfHostVariables v, string x64Tag, string armTag) =>
      "#!/usr/bin/env bash\n" + Header("#", userEmail, v) +
      "set -e\n" +
      $"case \"$(uname -m)\" in aarch64|arm64) IMAGE={ArmImage}:{armTag} ;; *) IMAGE={X64Image}:{x64Tag} ;; esac\n" +
      "mkdir -p \"$HOME/zentetia-data\"\n" +
      "docker pull \"$IMAGE\"\n" +
      "docker rm -f zentetia >/dev/null 2>&1 || true\n" +
      $"docker run -d --name zentetia --restart unless-stopped -p 8080:8080 \\\n  {Settings(v, " \\\n  ")} \\\n  -v \"$HOME/zentetia-data:/data\" \"$IMAGE\"\n" +
      "echo \"The site runs at http://localhost:8080\"\n";

    public static string BuildWindowsDockerScript(string userEmail, SelfHostVariables v, string x64Tag, string armTag) =>
      "@echo off\r\n" + Header("rem", userEmail, v).Replace("\n", "\r\n") +
      $"set IMAGE={X64Image}:{x64Tag}\r\n" +
      $"if \"%PROCESSOR_ARCHITECTURE%\"==\"ARM64\" set IMAGE={ArmImage}:{armTag}\r\n" +
      "if not exist \"%USERPROFILE%\\zentetia-data\" mkdir \"%USERPROFILE%\\zentetia-data\"\r\n" +
      "docker pull %IMAGE%\r\n" +
      "docker rm -f zentetia >nul 2>&1\r\n" +
      $"docker run -d --name zentetia --restart unless-stopped -p 8080:8080 {Settings(v, " ")} -v \"%USERPROFILE%\\zentetia-data:/data\" %IMAGE%\r\n" +
      "echo The site runs at http://localhost:8080\r\n";

    /// <summary>
    /// Without Docker: the settings as machine environment variables, for the site installed on
    /// the machine to read.
    /// </summary>
    public static string BuildWindowsScript(string userEmail, SelfHostVariables v) =>
      "@echo off\r\n" + Header("rem", userEmail, v).Replace("\n", "\r\n") +
      $"setx VDB_HOST_ID {v.HostId} /M\r\n" +
      $"setx VDB_API_KEY {v.ApiKey} /M\r\n" +
      $"setx VDB_ENCRYPTION_KEY {v.EncryptionKey} /M\r\n" +
      $"setx VDB_TOKEN_SECRET {v.TokenSecret} /M\r\n" +
      "setx VDB_DATA_DIR \"%ProgramData%\\zentetia\" /M\r\n" +
      "echo Restart the site for the settings to take effect.\r\n";

    /// <summary>
    /// Cloud-init user data for a new x64 machine.
    /// </summary>
    public static string BuildCloudScript(string userEmail, SelfHostVariables v, string x64Tag) =>
      "#cloud-config\n" + Header("#", userEmail, v) +
      "package_update: true\n" +
      "packages:\n  - docker.io\n" +
      "runcmd:\n" +
      "  - mkdir -p /var/lib/zentetia-data\n" +
      $"  - docker run -d --name zentetia --restart unless-stopped -p 8080:8080 {Settings(v, " ")} -v /var/lib/zentetia-data:/data {X64Image}:{x64Tag}\n";
  }
}
