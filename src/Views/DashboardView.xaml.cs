using System.Windows.Controls;

namespace FenvaTia.NET.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// The view holds no logic; its markup binds DashboardViewModel.
    /// </summary>
    public DashboardView()
    {
        InitializeComponent();
    }
}
