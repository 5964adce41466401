/*
 * Avalonia user control whose constructor loads its XAML-defined content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BRIRIREX.HealthMonitor
{
    public partial class HomePageView : UserControl
    {
        public HomePageView()
        {
            InitializeComponent();
        }
    }
}
