/*
 * Constants for the HTTP and HTTPS base addresses of two products, plus an event source identifier
 * and each product's id and display name.
 */
namespace Zenrilin.Models;

public static class AppConstants
{
	public const string BaseUrlHttp = "http://app.database.example";
	public const string BaseUrlHttps = "https://app.database.example";
	public const string BaseUrlHttpReportr = "http://app.reports.example";
	public const string BaseUrlHttpsReportr = "https://app.reports.example";

	public static readonly string EventSourceIdentifier = $"mathilda";
	public static readonly string VisualDBProductId = "vdb";
	public static readonly string ReportrProductId = "rpt";
	public static readonly string VisualDBProductName = "Visual DB";
	public static readonly string ReportrProductName = "Reportr";
}
