/*
 * Pairs a game's name with its GameData payload; unlike the other delegates here, handlers also
 * receive a sender.
 */
using FenvaTia.NET.Models.DTO;

namespace FenvaTia.NET.Events
{
    public delegate void GameDataAvailableEventHandler(object sender, GameDataAvailableEventArgs e);

    public class GameDataAvailableEventArgs(string gameName, GameData data)
    {
        public string GameName { get; private init; } = gameName;
        public GameData Data { get; private init; } = data;
    }
}
