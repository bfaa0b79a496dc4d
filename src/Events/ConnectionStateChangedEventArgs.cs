/*
 * Passes the new boolean connection state to handlers, which receive no sender argument.
 */
namespace FenvaTia.NET.Events
{
    public delegate void ConnectionStateChangedEventHandler(ConnectionStateChangedEventArgs args);

    public sealed class ConnectionStateChangedEventArgs(bool state)
    {
        public bool State { get; private init; } = state;
    }
}
