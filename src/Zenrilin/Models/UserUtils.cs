using Microsoft.AspNetCore.Http;

namespace Zenrilin.Models
{
  public static class UserUtils
  {
    /// <summary>
    /// The user of the request's token cookie, or null when nobody is signed in.
    /// </summary>
    public static TokenPayload? GetLoggedInUser(HttpContext httpContext)
    {
      return TokenPayload.GetTokenPayload(httpContext, new TokenGenerator(ApplicationSettings.TokenSecret), extendExpirationIfNeeded: false);
    }
  }
}
