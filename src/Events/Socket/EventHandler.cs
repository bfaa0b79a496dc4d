/*
 * Wraps socket event handlers in records that hold the event's endpoint and name, the member that
 * registered them, and two delegates. Invoke is run with the socket and the incoming response, and
 * Debug calls the handler directly with an already-typed object. The base form passes no payload.
 * The one-parameter form first reads the payload's first element. The two-parameter form also
 * sends the handler's result back through the response's callback. Parameter and ReturnValue
 * record the payload and result types, and stay null where a form has none.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using SocketIOClient;

using StrEnum.System.Text.Json;

using FenvaTia.NET.Models.DTO.DispatchApi;





namespace FenvaTia.NET.Events.Socket;

record EventHandler : IEventHandler
{
  public Guid Id { get; init; }
  public string? Endpoint { get; init; }
  public string EventName { get; init; }
  public string Registree { get; init; }
  public Action<SocketIO, SocketIOResponse> Invoke { get; init; }
  public Func<object, object?> Debug { get; init; }
  public Type? Parameter { get; init; }
  public Type? ReturnValue { get; init; }

  /// <summary>
  /// Sets the metadata and fills Invoke and Debug with no-op delegates; the generic subclasses call
  /// this and then replace both delegates in their own constructors.
  /// </summary>
  protected EventHandler(Guid id, string? endpoint, string eventName, Type? parameter, Type? returnValue, string registree)
  {
    Id = id;
    Registree = registree;
    Endpoint = endpoint;
    EventName = eventName;
    Invoke = (_, _) => { };
    Debug = (_) => null;
    Parameter = parameter;
    ReturnValue = returnValue;
  }

  /// <summary>
  /// Payload-less form: registree defaults to the calling member's name through CallerMemberName,
  /// falling back to "&lt;unknown&gt;", and Parameter and ReturnValue stay null.
  /// </summary>
  public EventHandler(Guid id, SocketEvent socketEvent, SocketEventHandler handler, [CallerMemberName] string registree = "<unknown>")
  {
    Id = id;
    Registree = registree;
    Endpoint = socketEvent.Endpoint;
    EventName = socketEvent.EventName;
    Parameter = null;
    ReturnValue = null;

    // The socket and response are never read here; the handler is called with no arguments.
    Invoke = async (socket, res) =>
    {
      Log.Debug("Handling socket /{endpoint} event {event} with handler from {registree}",
        socketEvent.Endpoint,
        socketEvent.EventName,
        registree
        );

      await handler();
    };

    // Calls the handler without awaiting it and returns null whatever argument is passed.
    Debug = (_) =>
    {
      handler();
      return null;
    };
  }
};

record EventHandler<TParam> : EventHandler
{
  protected EventHandler(Guid id, string? endpoint, string eventName, Type? parameter, Type? returnValue, string registree)
  : base(id, endpoint, eventName, parameter, returnValue, registree)
  {
  }

  /// <summary>
  /// Records typeof(TParam) as Parameter and no ReturnValue; whether serializer is null decides how
  /// Invoke reads the payload.
  /// </summary>
  [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Overrides expected method signature")]
  public EventHandler(Guid id, SocketEvent<TParam> socketEvent, SocketEventHandler<TParam> handler, JsonSerializerOptions? serializer, [CallerMemberName] string registree = "<unknown>")
    : base(id, socketEvent.Endpoint, socketEvent.EventName, typeof(TParam), null, registree)
  {
    Invoke = async (socket, res) =>
    {
      Log.Debug("Handling socket /{endpoint} event {event} with handler from {registree}",
        socketEvent.Endpoint,
        socketEvent.EventName,
        registree
      );

      TParam? data;

      if (serializer is not null)
      {
        // With custom options the whole response text is parsed as a JSON array, e.g.
        // [{"missionId":3}] yields one element. An empty array gives no payload.
        TParam[]? parsedPayload = JsonSerializer.Deserialize<TParam[]>(res.ToString(), serializer);
        data = parsedPayload is null or [] ? default : parsedPayload[0];
      }
      else
      {
        // Without custom options the socket library itself converts the response's first argument
        // to TParam.
        data = res.GetValue<TParam>(0);
      }

      // A missing payload is only logged: the handler below still runs, receiving the default
      // value of TParam.
      if (data is null)
      {
        Log.Warning("Socket /{endpoint} event {event} expected payload, got none!", socketEvent.Endpoint, socketEvent.EventName);
      }
      else
      {
        Log.Verbose("Parsed event data: {@parsedData}", data);
      }



      await handler(data!);
    };

    // Casts the argument straight to TParam, so an object of another type throws; the handler's
    // return value is dropped and null returned.
    Debug = (o) =>
    {

      handler((TParam)o);
      return null;
    };
  }
};

record EventHandler<TParam, TResult> : EventHandler<TParam>
{
  /// <summary>
  /// Reads the payload the same way as the one-parameter form, records typeof(TResult) as
  /// ReturnValue, and sends the handler's result back as the reply.
  /// </summary>
  public EventHandler(Guid id, SocketEvent<TParam, TResult> socketEvent, SocketEventHandler<TParam, TResult> handler, JsonSerializerOptions? serializer, [CallerMemberName] string registree = "<unknown>")
    : base(id, socketEvent.Endpoint, socketEvent.EventName, typeof(TParam), typeof(TResult), registree)
  {
    Invoke = async (socket, res) =>
    {
      Log.Debug("Handling socket /{endpoint} event {event} with handler from {registree}",
        socketEvent.Endpoint,
        socketEvent.EventName,
        registree
      );

      TParam? data;

      if (serializer is not null)
      {
        TParam[]? parsedPayload = JsonSerializer.Deserialize<TParam[]>(res.ToString(), serializer);
        data = parsedPayload is null or [] ? default : parsedPayload[0];
      }
      else
      {
        data = res.GetValue<TParam>(0);
      }

      if (data is null)
      {
        Log.Warning("Socket /{endpoint} event {event} expected payload, got none!", socketEvent.Endpoint, socketEvent.EventName);
      }
      else
      {
        Log.Verbose("Parsed event data: {@parsedData}", data);
      }


      // The handler runs even when no payload arrived, and before the connection is checked.
      TResult result = await handler(data!);

      // If the socket disconnected while the handler ran, the result is logged as discarded and
      // never sent.
      if (!socket.Connected)
      {
        Log.Warning("Socket /{endpoint} closed, discarding CB {event}",
          socketEvent.Endpoint,
          socketEvent.EventName
          );
        return;
      }

      Log.Debug("Socket /{endpoint}: CB {event}",
        socketEvent.Endpoint,
        socketEvent.EventName
        );
      Log.Debug("Callback Payload: {@payload}", result);

      // Sends the result as the acknowledgement to the incoming event.
      await res.CallbackAsync(result);
    };

    // Unlike the other forms, returns whatever the handler returns, without awaiting it.
    Debug = (o) =>
    {

      return handler((TParam)o);
    };
  }
}
