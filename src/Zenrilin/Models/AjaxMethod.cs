/*
 * HTTP verbs for AjaxUtils requests, numbered from 100 upward.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Zenrilin.Models;

public enum AjaxMethod
{
	PUT = 100,
	POST,
	PATCH
}
