using CommunityToolkit.Mvvm.ComponentModel;

namespace FenvaTia.NET.ViewModels
{
    /// <summary>
    /// Base of every view model; NavigationService disposes the content it replaces.
    /// </summary>
    public abstract class ViewModelBase : ObservableObject, IDisposable
    {
        public abstract void Dispose();
    }
}
