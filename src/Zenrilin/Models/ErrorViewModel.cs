/*
 * Carries an error page's heading, message and request id; the request id is shown only when
 * non-empty.
 */
using System;

namespace Zenrilin.Models
{
  public class ErrorViewModel
  {
    public string RequestId { get; set; }

    public bool ShowRequestId => !String.IsNullOrEmpty(RequestId);

    public string Heading { get; set; }
    public string Message { get; set; }
  }
}
