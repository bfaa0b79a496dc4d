/*
 * Obtains an account token by opening the OAuth page in the default browser and waiting up to two
 * minutes for ExchangeToken to report a token through a private event. ExchangeToken posts the
 * code from the redirect query and raises that event, and the handler GetAuth attached stores the
 * token in Config and ends the wait. While the wait runs, the AccountToken config entry is locked.
 * GetUser then sends the stored token as a bearer header to fetch the user record.
 */
using Serilog;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FenvaTia.NET.Extensions;
using FenvaTia.NET.Models.DTO;

namespace FenvaTia.NET.Services;

internal class AuthService
{
    /// <summary>
    /// How long GetAuth waits for the browser flow before giving up.
    /// </summary>
    private static readonly TimeSpan OAuthTimeout = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Raised by ExchangeToken with the token, or with an empty string on any failure; GetAuth
    /// subscribes only while it waits.
    /// </summary>
    private event EventHandler<string>? OAuthTokenReceived;

    public async Task<string?> GetAuth()
    {
        // GetAuth locks this entry for the length of its wait, so a call made meanwhile returns
        // empty instead of starting a second browser flow.
        if (Config.LockedEntries.Contains(nameof(Config.AccountToken)))
        {
            return string.Empty;
        }

        string? token = Config.AccountToken;

        if (token != null && token != string.Empty)
        {
            return token;
        }

        // Turns a null token into empty, so a timed-out wait returns empty rather than null.
        Config.AccountToken = string.Empty;

        TaskCompletionSource<bool> tcs = new();

        // Runs on ExchangeToken's thread; it unlocks the entry before writing and saving the
        // token, and completes the wait with true only for a non-empty token.
        EventHandler<string> handleToken = (_, token) =>
        {
            Config.UnlockEntry(nameof(Config.AccountToken));
            Config.AccountToken = token;
            Config.Save();

            tcs.SetResult(!string.IsNullOrEmpty(token));
        };

        OAuthTokenReceived += handleToken;

        Config.LockEntry(nameof(Config.AccountToken));

        // Detaches the handler as soon as the wait completes; the removal after the wait covers
        // the timeout path.
        tcs.Task.ContinueWith((t) =>
        {
            OAuthTokenReceived -= handleToken;
        });

        ProcessStartInfo psi = new()
        {
            FileName = Definitions.OAUTH_AUTH_URI,
            UseShellExecute = true,
        };

        Process.Start(psi);

        // Whichever finishes first ends the wait; after 120 s with no token the stored value,
        // still empty, is returned.
        await Task.WhenAny(
            Task.Delay(OAuthTimeout),
            tcs.Task
        );

        OAuthTokenReceived -= handleToken;
        // Unlocks on both the success and the timeout path.
        Config.UnlockEntry(nameof(Config.AccountToken));

        return Config.AccountToken;
    }

    /// <summary>
    /// Returns null with no stored token, when SafeSendAsync yields null, on a non-success status
    /// or on any exception; otherwise the JSON body as a User.
    /// </summary>
    public async Task<User?> GetUser()
    {
        if (string.IsNullOrEmpty(Config.AccountToken))
        {
            return null;
        }

        try
        {
            HttpRequestMessage request = new(HttpMethod.Get, Definitions.OAUTH_USER_URI);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Config.AccountToken);
            HttpResponseMessage? response = await App.HttpClient.SafeSendAsync(request, nameof(GetUser));

            if (response == null)
            {
                Log.Warning("Failed to fetch user data: {error}", "HTTP request failed");
                return null;
            }

            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Failed to fetch user data: {error}", $"HTTP status code {(int)response.StatusCode}");
                Log.Debug("HTTP content: {content}", content);

                return null;
            }

            return JsonSerializer.Deserialize<User>(content);
        }
        catch (Exception e)
        {
            Log.Error(e, "Failed to fetch user data");
            return null;
        }
    }

    /// <summary>
    /// Raises no event at all when the query has no code parameter; otherwise only the first code
    /// value is used.
    /// </summary>
    internal async Task ExchangeToken(NameValueCollection query)
    {
        string[]? code = query.GetValues("code");

        if (code != null)
        {
            OAuthExchangeRequest requestData = new()
            {
                ClientID = Definitions.OAUTH_SERVICE_ID,
                ClientSecret = Definitions.OAUTH_CLIENT_SECRET,
                ExchangeToken = code[0],
            };

            HttpRequestMessage request = new(HttpMethod.Post, Definitions.OAUTH_EXCHANGE_URI);

            // The form body is built by hand and only the code is escaped, e.g. code "a+b" is sent
            // as token=a%2Bb.
            StringContent content = new($"client_id={Definitions.OAUTH_SERVICE_ID}&client_secret={Definitions.OAUTH_CLIENT_SECRET}&token={Uri.EscapeDataString(code[0])}", Encoding.UTF8, "application/x-www-form-urlencoded");

            request.Content = content;

            HttpResponseMessage? response = await App.HttpClient.SafeSendAsync(request, nameof(ExchangeToken));

            if (response == null)
            {
                Log.Warning("Failed to exchange oauth token: {error}", "HTTP request failed");
                OAuthTokenReceived?.Invoke(this, string.Empty);
                return;
            }

            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Failed to exchange oauth token: {error}", $"HTTP status code {(int)response.StatusCode}");
                Log.Debug("HTTP content: {content}", body);

                OAuthTokenReceived?.Invoke(this, string.Empty);
                return;
            }

            OAuthExchangeResponse? responseData = JsonSerializer.Deserialize<OAuthExchangeResponse>(body);

            // A missing body or an empty token field counts as failure and reports an empty
            // string.
            if (string.IsNullOrEmpty(responseData?.OAuthToken))
            {
                OAuthTokenReceived?.Invoke(this, string.Empty);
            }
            else
            {
                OAuthTokenReceived?.Invoke(this, responseData.OAuthToken);
            }
        }
    }

    /// <summary>
    /// Debug command taking no arguments; it blocks on GetAuth through .Result and logs only
    /// whether a token exists, masked as ***.
    /// </summary>
    internal static void DBG_Request_OAuth(string name, bool help, string[] args)
    {
        void PrintUsage()
        {
            Log.Information("{command} {args}" + Environment.NewLine + "{usage}", name, "", "");
        }

        if (help || args.Length != 0)
        {
            PrintUsage();
            return;
        }

        string? success = App.AuthService?.GetAuth().Result;

        string? token = Config.AccountToken;

        Log.Information("OAuth success: {success}, token is: {token}", !string.IsNullOrEmpty(success), string.IsNullOrEmpty(token) ? "" : "***");
    }
}
