using Serilog;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using FenvaTia.NET.ViewModels;

namespace FenvaTia.NET.Views
{
    /// <summary>
    /// Interaktionslogik für SettingsView.xaml
    /// </summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Guards against feedback: while the password box pushes its text into the view model, the
        /// resulting PropertyChanged must not write the same value back into the box.
        /// </summary>
        private bool watchProperty = true;
        /// <summary>
        /// Suppresses pushing box changes to the view model while the box itself is being filled
        /// from the view model.
        /// </summary>
        private bool propagateChange = true;

        public SettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes the password field from the data context and adds a change handler
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Setting pwdBox.Password below raises PasswordChanged; with this flag off that
            // handler does not write the value straight back.
            propagateChange = false;

            Log.Verbose("DataContext changed");

            if (e.OldValue is SettingsViewModel oldSettings)
            {
                oldSettings.PropertyChanged -= OnVMPropertyChanged;
            }

            if (DataContext is SettingsViewModel settings)
            {
                Log.Debug("Updating password field from {dataContext}");
                pwdBox.Password = settings.AccountPassword;

                // Subscribes on every data context change; the previous view model is
                // unsubscribed above.
                settings.PropertyChanged += OnVMPropertyChanged;
            }

            propagateChange = true;
        }

        /// <summary>
        /// Updates the password box from the DataContext when the bound password property changes
        /// </summary>
        private void OnVMPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (!watchProperty) return;

            Log.Verbose("DataContext property {propertyName} changed", e.PropertyName);

            if (sender is not SettingsViewModel vm) return;

            if (e.PropertyName == nameof(SettingsViewModel.AccountPassword))
            {
                Log.Debug("Updating password field from DataContext");
                pwdBox.Password = vm.AccountPassword;
            }
        }

        /// <summary>
        /// Notifies the DataContext that the password has changed
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            Log.Verbose("Password field contents changed");

            if (!propagateChange) return;

            // Writing AccountPassword raises PropertyChanged, which would reassign the box while
            // the user is typing; the flag makes OnVMPropertyChanged ignore it.
            watchProperty = false;

            if (DataContext is SettingsViewModel settings)
            {
                Log.Debug("Updating password property in DataContext");
                settings.AccountPassword = ((PasswordBox)sender).Password;
            }

            watchProperty = true;
        }
    }
}
