using FenvaTia.NET.ViewModels;

namespace FenvaTia.NET.Services
{
    /// <summary>
    /// Provides access to navigation operations between various viewas.
    /// </summary>
    internal static class NavigationService
    {
        #region Constructors

        /// <summary>
        /// Static constructor to initialize an instance of <see cref="NavigationService"/>.
        /// </summary>
        static NavigationService()
        {
            // Runs once, the first time the type is used.
            Log.Verbose("Initializing static instance of type {type}", nameof(NavigationService));
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Private <see cref="MainWindowViewModel" /> instance.
        /// </summary>
        private static MainWindowViewModel? MainWindow;

        #endregion

        #region Internal methods

        /// <summary>
        /// Sets the main window view model used for navigation.
        /// </summary>
        /// <param name="mainWindow">The main window view model.</param>
        public static void Initialize(MainWindowViewModel mainWindow)
        {
            // Until this is called, Navigate does nothing.
            MainWindow = mainWindow;
        }

        /// <summary>
        /// Replaces the main window content with the given view model.
        /// </summary>
        /// <param name="viewModel">The view model to navigate to.</param>
        public static void Navigate(ViewModelBase viewModel)
        {
            // Navigation before Initialize is silently ignored.
            if (MainWindow is null)
                return;

            // Log
            Log.Debug("Navigating to {viewModel}", viewModel);

            // Cleanup old content.
            if (MainWindow.Content is not null)
                MainWindow.Content.Dispose();

            // Set new content.
            MainWindow.Content = viewModel;
        }

        #endregion
    }
}
