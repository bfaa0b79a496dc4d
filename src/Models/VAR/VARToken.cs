/*
 * Exchanges account credentials for a session token by posting them form-encoded to the server's
 * auth/login endpoint and reading token.jwt from the JSON reply. A reply carrying an errors object
 * becomes a user notification naming the email or password when the server flags one, and the
 * method returns null. Network failures and unparsable replies also notify and return null, which
 * VARConnection treats as a failed connection.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace FenvaTia.NET.Models.VAR
{
    /// <summary>
    /// Handles the VAR-Server authorization/token stuff.
    /// </summary>
    public sealed class VARToken
    {
        /// <summary>
        /// One client shared by all instances, so repeated logins reuse it instead of creating one
        /// per request.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public VARToken()
        {
            // ServicePointManager is process-wide; |= adds these protocol versions while keeping
            // any already enabled, and repeating it on each construction changes nothing further.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls;
        }

        /// <summary>
        /// Requests a new token from the server
        /// </summary>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public async Task<string> RequestTokenAsync(string username, string password, string url)
        {
            Log.Debug("Requesting token from {url}/{endpoint}", url, "auth/login");
            try
            {
                var values = new Dictionary<string, string>
                {
                    { "email", username },
                    { "password", password }
                };
                var content = new FormUrlEncodedContent(values);
                // The body is parsed whatever the HTTP status, so failures are detected from the
                // JSON contents alone.
                var response = await client.PostAsync($"{url}/auth/login", content);
                var responseString = await response.Content.ReadAsStringAsync();

                // Parsed once and used two ways: as JObject for the key checks, as dynamic for the
                // token path.
                dynamic obj = JObject.Parse(responseString);
                JObject json = obj;
                if (json.ContainsKey("errors"))
                {
                    Log.Warning("Token request failed: {error}", json);
                    // The email check comes first, so when both fields carry errors only the email
                    // message is shown.
                    if (!string.IsNullOrEmpty(json["errors"]?["email"]?.ToString()))
                        NotificationService.Notify("Failed to connect", "E-Mail is incorrect", TimeSpan.FromSeconds(4));
                    else if (!string.IsNullOrEmpty(json["errors"]?["password"]?.ToString()))
                        NotificationService.Notify("Failed to connect", "Password is incorrect", TimeSpan.FromSeconds(4));
                    else
                        NotificationService.Notify("Failed to connect", "Unknown error", TimeSpan.FromSeconds(4));
                    return null;
                }

                Log.Debug("Token received");
                return obj.token.jwt;
            }
            catch (HttpRequestException ex)
            {
                Log.Error(ex, "Token request failed: {error}", "HTTP Exception");
                NotificationService.Notify("Failed to connect", "Network error", TimeSpan.FromSeconds(4));
                NotificationService.NotifyDebug("Network error", ex.Message, TimeSpan.FromSeconds(4));
                return null;
            }
            catch (JsonReaderException ex)
            {
                // Raised by JObject.Parse when the body is not JSON, such as an HTML error page;
                // the user sees it as an unknown error.
                Log.Error(ex, "Token request failed: {error}", "Invalid response");
                NotificationService.Notify("Failed to connect", "Unknown error", TimeSpan.FromSeconds(4));
                return null;
            }
        }
    }
}
