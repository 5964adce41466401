/*
 * Avalonia control for the compressor page that loads its markup and optionally binds to a
 * supplied view model.
 */
using Avalonia.Controls;
using Avalonia.Styling;
using FluentAvalonia.Styling;
using FluentAvalonia.UI.Controls;
using BRIRIREX.HealthMonitor.Compressor;

namespace BRIRIREX.HealthMonitor
{
    public partial class CompressorPageView : UserControl
    {
        /// <summary>
        /// Leaves DataContext unset, so bindings resolve only once a caller or parent supplies one.
        /// </summary>
        public CompressorPageView()
        {
            InitializeComponent();
        }
        public CompressorPageView(CompressorPageViewModel viewModel)
        {
            InitializeComponent();

            // Assigned after InitializeComponent so the loaded markup's bindings resolve against
            // this view model.
            this.DataContext = viewModel;
        }
    }
}
