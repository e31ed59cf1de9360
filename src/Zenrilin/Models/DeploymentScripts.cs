/*
 * Groups deployment script text for Windows, Docker on Windows or Bash, and cloud.
 */
namespace Zenrilin.Models
{
  public class DeploymentScripts
  {
    public string WindowsDockerScript { get; set; }
    public string WindowsScript { get; set; }
    public string BashDockerScript { get; set; }
    public string CloudScript { get; set; }
  }
}
