/*
 * Wraps HttpClient.SendAsync so that any thrown exception is logged through Serilog with the
 * calling member's name and turned into a null result; callers must check for null instead of
 * catching.
 */
using Serilog;
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace FenvaTia.NET.Extensions;
internal static class HttpEx
{
    /// <summary>
    /// The compiler fills callee with the caller's member name unless it is passed explicitly; it
    /// is used only in the log message.
    /// </summary>
    public static async Task<HttpResponseMessage?> SafeSendAsync(this HttpClient client,
        HttpRequestMessage request, [CallerMemberName] string callee = "<unknown>")
    {
        try
        {
            // A non-success status code does not throw here, so such a response is still returned,
            // not null.
            return await client.SendAsync(request);
        }
        catch (Exception e)
        {
            Log.Error(e, "HTTP request failed in {callee}", callee);
            return null;
        }
    }

    public static async Task<HttpResponseMessage?> SafeSendAsync(this HttpClient client,
        HttpRequestMessage request, CancellationToken token, [CallerMemberName] string callee = "<unknown>")
    {
        try
        {
            // A cancelled token also lands in the catch below and is logged as an error and
            // returned as null.
            return await client.SendAsync(request, token);
        }
        catch (Exception e)
        {
            Log.Error(e, "HTTP request failed in {callee}", callee);
            return null;
        }
    }
}
