/*
 * Describes one registered handler: its id, endpoint, event name, a callback over a SocketIO
 * client and its response, and its parameter and return types.
 */
using SocketIOClient;

namespace FenvaTia.NET.Events.Socket;

internal interface IEventHandler
{
	Guid Id { get; }
	string Endpoint { get; }
	string EventName { get; }
	string Registree { get; }
	Action<SocketIO, SocketIOResponse> Invoke { get; }
	Func<object, object> Debug { get; }
	Type Parameter { get; }
	Type ReturnValue { get; }
}
