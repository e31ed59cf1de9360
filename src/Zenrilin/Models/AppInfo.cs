/*
 * Summarizes one app by id and name, with counts of its connections, queries, sheets and forms.
 */
namespace Zenrilin.Models
{
  public class AppInfo
  {
    public string AppId { get; set; }
    public string Name { get; set; }

    public int ConnectionCount { get; set; }
    public int QueryCount { get; set; }
    public int SheetCount { get; set; }
    public int FormCount { get; set; }
  }
}
