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
        var tagV = Array.FindAll(dockerResponse.results, result => result.name.StartsWith('v'));
        Array.Sort(tagV, (a, b) =>
        {
          string strA = a.name;
          int.TryParse(strA.Substring(1, strA.Length - 1), out int iA);
          string strB = b.name;
          int.TryParse(strB.Substring(1, strB.Length - 1), out int iB);
          return iB - iA;
        });
        if (tagV.Length > 0)
        {
          return tagV[0].name;
        }
      }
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
