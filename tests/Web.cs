/*
 * Drives the running program over HTTP through one shared HttpClient, with relative URLs resolved
 * against Base. Get and Post return the response body as text without checking the status code.
 * PostBack fetches the page first, copies its hidden inputs, adds the caller's fields and posts
 * the whole form back to the same URL.
 */
using System.Net;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace VellevanX.Tests;

/// <summary>Calls the running program the way its clients do.</summary>
public static class Web
{
    public const string Base = "http://127.0.0.1:8080/";

    /// <summary>
    /// Cookies are off, so nothing from one call's response is sent on the next.
    /// </summary>
    public static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseCookies = false, AutomaticDecompression = DecompressionMethods.None })
    {
        BaseAddress = new Uri(Base),
        Timeout = TimeSpan.FromMinutes(3)
    };

    public static async Task<string> Get(string url)
    {
        HttpResponseMessage response = await Client.GetAsync(url);
        return await response.Content.ReadAsStringAsync();
    }

    public static async Task<string> Post(string url, HttpContent content)
    {
        HttpResponseMessage response = await Client.PostAsync(url, content);
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>The Result code of a ServiceResult document.</summary>
    public static string Result(string xml) => XElement.Parse(xml).Element("Result")?.Value;

    /// <summary>Posts a WebForms page back: the form's hidden state plus the given fields.</summary>
    public static async Task<string> PostBack(string url, params (string name, string value)[] fields)
    {
        string page = await Get(url);
        var form = new List<KeyValuePair<string, string>>();
        // Only inputs whose attributes come in the order type, name, id, value, double-quoted, are
        // matched.
        foreach (Match hidden in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
        {
            // The page renders values HTML-encoded; they are decoded here because
            // FormUrlEncodedContent encodes them again.
            form.Add(new(hidden.Groups[1].Value, WebUtility.HtmlDecode(hidden.Groups[2].Value)));
        }
        foreach (var (name, value) in fields)
        {
            // A field whose name is also a hidden input's is sent twice.
            form.Add(new(name, value));
        }
        return await Post(url, new FormUrlEncodedContent(form));
    }

    /// <summary>The text of a textarea in a rendered page.</summary>
    public static string TextArea(string page, string id) =>
        WebUtility.HtmlDecode(Regex.Match(page, "<textarea[^>]*id=\"" + id + "\"[^>]*>\\s*(.*?)</textarea>", RegexOptions.Singleline).Groups[1].Value);
}
