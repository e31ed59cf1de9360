/*
 * Static helpers send GET, DELETE, POST, PUT and PATCH requests through one shared HttpClient and
 * turn failures into AjaxException. Each public method builds an HttpRequestMessage, copies caller
 * headers onto it with ApplyHeaders, sends it, and throws AjaxException with the HTTP status and
 * response body when the status is not a success. Transport failures that surface as
 * HttpRequestException are rethrown as AjaxException with that exception's status, or 0 if it has
 * none. The token overloads only build a Bearer Authorization header and delegate to the
 * dictionary overloads. The shared client accepts a server certificate only when it has no policy
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Threading.Tasks;

namespace Zenrilin.Models;

public class AjaxUtils
{
	/// <summary>
	/// A null or empty token yields a null header dictionary, so no Authorization header is sent.
	/// </summary>
	public static async Task<FetchedData> AjaxGetBytes(String url, string access_token)
	{
		Dictionary<string, string> headers = null;
		if (!string.IsNullOrEmpty(access_token))
		{
			headers = new Dictionary<string, string>
			{
				["Authorization"] = ("Bearer " + access_token)
			};
		}
		return await AjaxGetBytes(url, headers);
	}

	/// <summary>
	/// Shared HttpClient instance for all AJAX requests.
	/// Clients should not be disposed after each request as this causes socket exhaustion.
	/// The HttpClient is thread-safe and designed to be reused.
	/// </summary>
	private static readonly System.Net.Http.HttpClient httpClient = CreateHttpClient();

	/// <summary>
	/// Creates an HttpClient instance with custom SSL validation to handle PartialChain certificate errors.
	/// Certificates with PartialChain errors or any other errors are rejected.
	/// </summary>
	private static System.Net.Http.HttpClient CreateHttpClient()
	{
		// The callback returns true only when the policy errors are None. Every other path below
		// logs the errors and returns false, so inspecting the chain adds logging but never
		// changes the outcome.
		var handler = new System.Net.Http.HttpClientHandler
		{
			ServerCertificateCustomValidationCallback = (request, cert, chain, sslPolicyErrors) =>
			{
				// If no SSL errors, the certificate is trusted - accept it
				if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
				{
					return true;
				}

				string host = request.RequestUri?.Host ?? "unknown";
				Console.WriteLine($"WARNING: SSL Policy Errors: {sslPolicyErrors}");

				// If there are chain errors, check what type
				if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
				{
					Console.WriteLine("WARNING: SSL chain errors detected:");
					// Each chain status is logged until the first one that is not PartialChain,
					// which ends the loop with a rejection. If all of them are PartialChain, the
					// loop completes and the certificate is still rejected below.
					foreach (var status in chain.ChainStatus)
					{
						Console.WriteLine($"WARNING:   - {status.Status}: {status.StatusInformation}");
						
						// If we find any error that's not PartialChain, reject the certificate
						if (status.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.PartialChain)
						{
							// Reject for security-related errors (expired, revoked, not time nested, etc.)
							Console.WriteLine($"WARNING: Rejecting due to security-related error: {status.Status}");
							return false;
						}
					}
					// Only PartialChain errors found - the chain has no trusted root, reject it
					Console.WriteLine($"WARNING: Only PartialChain errors found - rejecting certificate for {host}");
					Console.WriteLine("WARNING: Update Visual DB Docker image to the latest version.");
					return false;
				}

				// For other SSL errors (NameMismatch, non-trusted cert, etc.), reject
				Console.WriteLine($"WARNING: Rejecting certificate for {host} due to: {sslPolicyErrors}");
				return false;
			}
		};

		var client = new System.Net.Http.HttpClient(handler);
		return client;  // is never closed
	}

	/// <summary>
	/// Request headers are added as given, and Headers.Add validates names, so a content header
	/// such as Content-Type passed here throws. Content headers are applied only if the request
	/// already has Content, so a caller must attach the body before calling this.
	/// </summary>
	private static void ApplyHeaders(System.Net.Http.HttpRequestMessage request, Dictionary<string, string> requestHeaders, Dictionary<string, string> contentHeaders = null)
	{
		if (requestHeaders != null)
		{
			foreach (var header in requestHeaders)
			{
				request.Headers.Add(header.Key, header.Value);
			}
		}
		if (request.Content != null && contentHeaders != null)
		{
			foreach (var header in contentHeaders)
			{
				request.Content.Headers.Add(header.Key, header.Value);
			}
		}
	}

	/// <summary>
	/// The body is read before the status check so that a failed response's text becomes the
	/// exception message. An AjaxException thrown inside the try is not an HttpRequestException, so
	/// it passes through the catch unchanged.
	/// </summary>
	public static async Task<String> AjaxGet(string url, Dictionary<string, string> headers)
	{
		using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
		ApplyHeaders(request, headers);
		try
		{
			using var response = await httpClient.SendAsync(request);
			var content = await response.Content.ReadAsStringAsync();

			if (!response.IsSuccessStatusCode)
			{
				throw new AjaxException((int)response.StatusCode, content);
			}

			return content;
		}
		catch (System.Net.Http.HttpRequestException ex)
		{
			// StatusCode is null when no response arrived, for example on a refused connection, so
			// the code becomes 0.
			throw new AjaxException((int)ex.StatusCode.GetValueOrDefault(), ex.Message);
		}
	}

	public static async Task<String> AjaxGet(string url, string access_token = null)
	{
		Dictionary<string, string> headers = null;
		if (!string.IsNullOrEmpty(access_token))
		{
			headers = new Dictionary<string, string>
			{
				["Authorization"] = ("Bearer " + access_token)
			};
		}
		return await AjaxGet(url, headers);
	}

	/// <summary>
	/// Unlike AjaxGet, this reads the body as text only on failure. On success it reads bytes and
	/// pairs them with the Content-Type header text, or an empty string when the response has none.
	/// </summary>
	public static async Task<FetchedData> AjaxGetBytes(String url, Dictionary<string, string> headers)
	{
		using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
		ApplyHeaders(request, headers);
		try
		{
			using var response = await httpClient.SendAsync(request);

			if (!response.IsSuccessStatusCode)
			{
				var errorContent = await response.Content.ReadAsStringAsync();
				throw new AjaxException((int)response.StatusCode, errorContent);
			}

			var content = await response.Content.ReadAsByteArrayAsync();
			return new FetchedData(response.Content.Headers.ContentType?.ToString() ?? "", content);
		}
		catch (System.Net.Http.HttpRequestException ex)
		{
			throw new AjaxException((int)ex.StatusCode.GetValueOrDefault(), ex.Message);
		}
	}

	/// <summary>
	/// Only the status matters on success; the body is read only to fill the exception message on
	/// failure.
	/// </summary>
	public static async Task AjaxDelete(string url, Dictionary<string, string> headers)
	{
		using var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Delete, url);
		ApplyHeaders(request, headers);
		try
		{
			using var response = await httpClient.SendAsync(request);

			if (!response.IsSuccessStatusCode)
			{
				var errorContent = await response.Content.ReadAsStringAsync();
				throw new AjaxException((int)response.StatusCode, errorContent);
			}
		}
		catch (System.Net.Http.HttpRequestException ex)
		{
			throw new AjaxException((int)ex.StatusCode.GetValueOrDefault(), ex.Message);
		}
	}

	/// <summary>
	/// Any AjaxMethod value other than POST, PUT or PATCH throws NotSupportedException before a
	/// request is built. A null or empty jsonBody sends no content; otherwise the body is sent as
	/// UTF-8 with an application/json content type.
	/// </summary>
	public static async Task<string> AjaxCreateOrModify(AjaxMethod method, string url, string jsonBody, Dictionary<string, string> headers = null)
	{
		var httpMethod = method switch
		{
			AjaxMethod.POST => System.Net.Http.HttpMethod.Post,
			AjaxMethod.PUT => System.Net.Http.HttpMethod.Put,
			AjaxMethod.PATCH => System.Net.Http.HttpMethod.Patch,
			_ => throw new NotSupportedException($"Unsupported method: {method}")
		};
		using var request = new System.Net.Http.HttpRequestMessage(httpMethod, url);
		ApplyHeaders(request, headers);
		if (!string.IsNullOrEmpty(jsonBody))
		{
			request.Content = new System.Net.Http.StringContent(jsonBody, Encoding.UTF8, "application/json");
		}
		try
		{
			using var response = await httpClient.SendAsync(request);
			var content = await response.Content.ReadAsStringAsync();

			if (!response.IsSuccessStatusCode)
			{
				throw new AjaxException((int)response.StatusCode, content);
			}

			return content;
		}
		catch (System.Net.Http.HttpRequestException ex)
		{
			throw new AjaxException((int)ex.StatusCode.GetValueOrDefault(), ex.Message);
		}
	}
}

/// <summary>
/// Exception for failed HTTP calls; StatusCode holds the HTTP status, or 0 when the request
/// produced none.
/// </summary>
public class AjaxException : System.ApplicationException
{
	public int StatusCode { get; }

	/// <summary>
	/// A non-empty message is used as given. Otherwise the text depends on the code: 0 gives the
	/// connection message and 404 gives the status-code message naming 404.
	/// </summary>
	private static string GetMessage(int statusCode, string message)
	{
		if (!string.IsNullOrEmpty(message))
			return message;

		return statusCode == 0
			? "Unable to connect to the remote server"
			: $"The remote server returned an error: HTTP status code {statusCode}";
	}

	public AjaxException(int statusCode) : this(statusCode, null)
	{
	}

	public AjaxException(int statusCode, string message) : base(GetMessage(statusCode, message))
	{
		StatusCode = statusCode;
	}
}
