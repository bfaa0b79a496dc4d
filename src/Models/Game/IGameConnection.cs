/*
 * Describes a game integration: name, enabled and connection flags, connect and disconnect calls,
 * and events for new data and disconnection.
 */
using FenvaTia.NET.Events;

namespace FenvaTia.NET.Models.Game
{
    public interface IGameConnection
    {
        string Name { get; }
        bool IsEnabled { get; }
        bool Connected { get; }
        bool IsGameAvailable();
        bool Connect();
        bool Disconnect();

        event GameDataAvailableEventHandler GameDataAvailable;
        event Action GameDisconnected;
    }
}
