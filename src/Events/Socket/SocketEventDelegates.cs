/*
 * Async callbacks for events with no data, with data, or with data and a returned result.
 */
namespace FenvaTia.NET.Events.Socket;

public delegate Task SocketEventHandler();
public delegate Task SocketEventHandler<in TParam>(TParam eventData);
public delegate Task<TResult> SocketEventHandler<in TParam, TResult>(TParam eventData);
