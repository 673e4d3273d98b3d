/*
 * Writes four login cookies, all sharing one expiry, to the current response, so it must run while
 * a request is in progress.
 */
using System;
using System.Web;

namespace VellevanX.Core.Utility
{
    /// <summary>The cookies through which the web pages know the logged-in account.</summary>
    public static class AppCookieManager
    {
        public static void SetAppCookies(string tokenData, string firstName, string lastName, string emailAddress, bool persist)
        {
            HttpResponse response = HttpContext.Current.Response;
            // With persist set, expiry is 30 days from server local time. DateTime.MinValue leaves
            // Expires unset, which makes these session cookies.
            DateTime expires = persist ? DateTime.Now.AddDays(30) : DateTime.MinValue;
            foreach (var cookie in new[] { Tuple.Create("tokenData", tokenData), Tuple.Create("firstName", firstName),
                                           Tuple.Create("lastName", lastName), Tuple.Create("emailAddress", emailAddress) })
            {
                // Only tokenData is HttpOnly, so page scripts can read the names and e-mail but
                // not the token.
                response.Cookies.Add(new HttpCookie(cookie.Item1, cookie.Item2) { HttpOnly = cookie.Item1 == "tokenData", Expires = expires });
            }
        }
    }
}
