/*
 * Finds the newest version tag of a Docker Hub repository. It picks the arm64 or x64 URL, fetches
 * the tag list, and deserializes it into DockerResponse and DockerResult.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Zenrilin.Models
{
  public class DockerHub
  {
    private static readonly string x64Url = ApplicationSettings.DockerHubUrl + "/v2/namespaces/zentetia/repositories/zentetia-x64/tags";
    private static readonly string armUrl = ApplicationSettings.DockerHubUrl + "/v2/namespaces/zentetia/repositories/zentetia-arm64/tags";

    public static async Task<string> GetCurrentTag(bool arm)
    {
      string json = await AjaxUtils.AjaxGet(arm ? armUrl : x64Url);
      var dockerResponse = JsonConvert.DeserializeObject<DockerResponse>(json);
      if (dockerResponse.results.Length > 0)
      {
        // Only tags starting with 'v' are considered.
        var versionTags = Array.FindAll(dockerResponse.results, result => result.name.StartsWith('v'));
        // Sorts in descending order by the number after the 'v', so v12 comes before v9. A
        // remainder that is not an integer, such as v1.2, parses as 0 and sorts last.
        Array.Sort(versionTags, (a, b) =>
        {
          string versionA = a.name;
          int.TryParse(versionA.Substring(1, versionA.Length - 1), out int numberA);
          string versionB = b.name;
          int.TryParse(versionB.Substring(1, versionB.Length - 1), out int numberB);
          return numberB - numberA;
        });
        if (versionTags.Length > 0)
        {
          return versionTags[0].name;
        }
      }
      // Returns null when there are no tags or none of them starts with 'v'.
      return null;
    }
  }

  class DockerResponse
  {
    public int count { get; set; }
    public DockerResult[] results { get; set; }
  }

  class DockerResult
  {
    public string name { get; set; }
  }
}
