namespace Zenrilin.Models
{
  /// <summary>
  /// Where a background job is: waiting, running, or ended well or badly.
  /// </summary>
  [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
  public enum JobStatus
  {
    NotStarted,
    InProgress,
    Failed,
    Complete
  }
}
