/*
 * Lets callers use GetValue and CallbackAsync alike on a raw JSON string or a wrapped response.
 * Each method forwards to the wrapped response when one was given, and otherwise parses the string
 * or does nothing.
 */
using SocketIOClient;
using System.Net.Sockets;
using System.Text.Json;

namespace FenvaTia.NET.Extensions
{
    /// <summary>
    /// Wraps either a raw JSON string or an existing <see cref="SocketIOResponse"/> so both can be handled the same way.
    /// </summary>
    internal class SocketIOResponseEx : SocketIOResponse
    {
        private readonly string JsonData;
        private readonly SocketIOResponse Response;

        public SocketIOResponseEx(string json) : base(null, null) => JsonData = json;
        public SocketIOResponseEx(SocketIOResponse res) : base(null, null) => Response = res;

        /// <summary>
        /// Declared with new, so these hide rather than override the base members: calls through a
        /// SocketIOResponse-typed reference reach the base versions.
        /// </summary>
        public new T GetValue<T>(int index = 0)
        {
            if (Response != null) return Response.GetValue<T>(index);
            // The index is ignored on this path; the whole string is deserialized as one value.
            T value = System.Text.Json.JsonSerializer.Deserialize<T>(JsonData ?? string.Empty);
            // A null result, such as the JSON literal null for a reference type, raises
            // FormatException.
            return value == null ? throw new System.FormatException("Failed to parse provided data") : value;
        }

        public new Task CallbackAsync(params object[] data)
        {
            if (Response != null) return Response.CallbackAsync(data);
            return Task.CompletedTask;
        }

        public new Task CallbackAsync(System.Threading.CancellationToken cancellationToken, params object[] data)
        {
            if (Response != null) return Response.CallbackAsync(cancellationToken, data);
            return Task.CompletedTask;
        }
    }
}
