/*
 * Adds handlers to a list the caller owns, with one overload each for events that carry no data,
 * carry data, or carry data and return a result. Each overload draws a fresh Guid until no handler
 * in the list has that Id. It then wraps the event and delegate in an EventHandler, appends it and
 * returns the Guid.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace FenvaTia.NET.Events.Socket;

internal class Socket
{
	public static Guid RegisterEvent(IList<IEventHandler> handlers, SocketEvent socketEvent, SocketEventHandler handler)
	{
		var handlerId = Guid.NewGuid();
		// Redrawing on a match keeps every Id in this list unique; each check scans the whole
		// list.
		while (handlers.Any(h => h.Id == handlerId))
			handlerId = Guid.NewGuid();
		
		handlers.Add(new EventHandler(handlerId, socketEvent, handler));

		return handlerId;
	}
	
	public static Guid RegisterEvent<TParam>(IList<IEventHandler> handlers, SocketEvent<TParam> socketEvent, SocketEventHandler<TParam> handler, JsonSerializerOptions serializer)
	{
		var handlerId = Guid.NewGuid();
		while (handlers.Any(h => h.Id == handlerId))
			handlerId = Guid.NewGuid();
		
		handlers.Add(new EventHandler<TParam>(handlerId, socketEvent, handler, serializer));
		
		return handlerId;
	}
	
	public static Guid RegisterEvent<TParam, TResult>(IList<IEventHandler> handlers, SocketEvent<TParam, TResult> socketEvent, SocketEventHandler<TParam, TResult> handler, JsonSerializerOptions serializer)
	{
		var handlerId = Guid.NewGuid();
		while (handlers.Any(h => h.Id == handlerId))
			handlerId = Guid.NewGuid();
		
		handlers.Add(new EventHandler<TParam, TResult>(handlerId, socketEvent, handler, serializer));
		
		return handlerId;
	}
}
