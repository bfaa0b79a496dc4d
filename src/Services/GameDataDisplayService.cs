using FenvaTia.NET.Models;
using FenvaTia.NET.Models.DTO;

namespace FenvaTia.NET.Services
{
    /// <summary>
    /// Provides access to registration and invokation of function for displaying game data.
    /// </summary>
    internal static class GameDataDisplayService
    {
        #region Private fields

        /// <summary>
        /// Private <see cref="Action{T}" /> <see cref="MainWindowViewModel"/> display function.
        /// </summary>
        private static Action<string, GameData>? DisplayFunction;

        #endregion

        #region Internal methods

        /// <summary>
        /// Registers the function used to display game data.
        /// </summary>
        /// <param name="displayFunction">Function receiving game name and game data.</param>
        public static void Register(Action<string, GameData> displayFunction)
        {
            // Log
            Log.Debug("Registering new display function for display of game data");

            // Register.
            DisplayFunction = displayFunction;
        }

        /// <summary>
        /// Removes the registered display function.
        /// </summary>
        public static void Unregister()
        {
            // Log
            Log.Debug("Unregistering function for display of game data");

            // Unregister.
            DisplayFunction = null;
        }

        /// <summary>
        /// Displays the given game data using the registered display function.
        /// </summary>
        /// <param name="gameName">Name of the game.</param>
        /// <param name="gameData">Game data to display.</param>
        public static void DisplayGameData(string gameName, GameData gameData)
        {
            // Log
            if (DisplayFunction is not null)
                Log.Verbose("Displaying {game} data: {@data}", gameName, gameData);

            // Perform display.
            DisplayFunction?.Invoke(gameName, gameData);
        }

        /// <summary>
        /// Displays a connection to the given game without data.
        /// </summary>
        /// <param name="gameName">Name of the connected game.</param>
        public static void DisplayConnect(string gameName) => DisplayFunction?.Invoke(gameName, null!);
        /// <summary>
        /// A null game name together with null data means disconnected. The display function has to
        /// handle nulls in both arguments.
        /// </summary>
        public static void DisplayDisconnect() => DisplayFunction?.Invoke(null!, null!);

        #endregion
    }
}
