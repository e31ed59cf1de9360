/*
 * Holds an app's identifier, display name and role as plain settable properties.
 */
using Zenrilin.DataProviders;
using Zenrilin.DotNetCode.Reports;
using Zenrilin.Specification;

namespace Zenrilin.Models
{
  public class App
  {
    public string Id { get; set; }
    public string Name { get; set; }
    public string Role { get; set; }
  }
}
