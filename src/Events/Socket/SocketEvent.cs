/*
 * Records that name an event by endpoint and name; the type parameters only tag the expected data
 * and result types.
 */
namespace FenvaTia.NET.Events.Socket;

public record SocketEvent(string Endpoint, string EventName);

public record SocketEvent<TParam>(string Endpoint, string EventName);

public record SocketEvent<TParam, TResult>(string Endpoint, string EventName);
