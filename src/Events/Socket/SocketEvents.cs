/*
 * Declares the socket events this client knows, each built from a shared root endpoint and an
 * event name and typed by the record that carries its payload. ErrorMessageEventData is the
 * payload of ERROR_MESSAGE and holds the error text sent under the JSON key "error".
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenvaTia.NET.Events.Socket;
#nullable disable
internal class Endpoints
{
    public static readonly string ROOT = string.Empty;
}

public readonly struct SocketEvents
{
    /// <summary>
    /// Every event here uses Endpoints.ROOT, so only the second argument, the event name, tells
    /// them apart.
    /// </summary>
    public static readonly SocketEvent<ErrorMessageEventData> ERROR_MESSAGE
        = new(Endpoints.ROOT, "error-message");
    public static readonly SocketEvent<ValidateHPGEventData> VALIDATE_HPG
        = new(Endpoints.ROOT, "hpg-validation");
    public static readonly SocketEvent<UpdateHPGEventData> UPDATE_HPG
        = new(Endpoints.ROOT, "hpg-vehicle-update");
    public static readonly SocketEvent<MissionAlertEventData> MISSION_ALERT
        = new(Endpoints.ROOT, "mission-alert");
}

/// <summary>
/// Event is sent when an error occurs.
/// </summary>
public record ErrorMessageEventData
{
    [JsonPropertyName("error")]
    public string Error { get; set; }
}
