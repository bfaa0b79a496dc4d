using System.Windows.Controls;

namespace FenvaTia.NET.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// The view holds no logic; its markup is an empty grid.
    /// </summary>
    public DashboardView()
    {
        InitializeComponent();
    }
}
