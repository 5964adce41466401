/*
 * Draws an angular gauge with LiveCharts: five colored pie sections (error, warning, good,
 * warning, error) form the dial, and a needle plus tick marks sit on top. Section widths and the
 * Min/Max bounds come from the bound CircularGaugeViewModel's Range, and the colors come from the
 * current theme's resources. Assigning a view model subscribes to its PropertyChanged and builds
 * both the series and the needle/tick elements. After that, a NeedleValue change only moves the
 * existing needle, while a Range change, a theme switch or a series layout property rebuilds the
 * sections. Needle scale is held in static fields of DynamicNeedle, so every instance of this
 * control shares it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Avalonia;
using LiveChartsCore.SkiaSharpView.Drawing;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Extensions;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.VisualElements;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace BRIRIREX.HealthMonitor.Compressor
{
    public partial class CircularGaugeUserControl : UserControl
    {
        /// <summary>
        /// Setting this property goes through OnViewModelChanged, which moves the PropertyChanged
        /// subscription from the old view model to the new one and builds the gauge from it.
        /// </summary>
        public static readonly StyledProperty<CircularGaugeViewModel?> ViewModelProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, CircularGaugeViewModel?>(nameof(ViewModel), defaultBindingMode: BindingMode.TwoWay);

        public CircularGaugeViewModel? ViewModel
        {
            get => GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        #region Styled-Properties

        /// <summary>
        /// Min and Max are overwritten from the view model's Range on every rebuild of the series,
        /// so values set from outside last only until the next rebuild.
        /// </summary>
        public static readonly StyledProperty<double>
            MinProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, double>("Min", 0, defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<double> MaxProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, double>("Max", 100, defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<double> SeriesOuterRadiusOffsetProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, double>("SeriesOuterRadiusOffset", 50, defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<double> SeriesMaxRadialColumnWidthProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, double>("SeriesMaxRadialColumnWidth", 10, defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// The series and visual-element collections start empty and are replaced as a whole by the
        /// rebuild methods. Their setters are private, so they only change from inside the control.
        /// </summary>
        public static readonly StyledProperty<IEnumerable<ISeries>> GaugeSeriesProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, IEnumerable<ISeries>>("GaugeSeries", []);

        public static readonly StyledProperty<IEnumerable<IChartElement>> GaugeVisualElementsProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, IEnumerable<IChartElement>>("GaugeVisualElements", []);

        public static readonly StyledProperty<int> NeedleWidthProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, int>("NeedleWidth", 15, defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<float> NeedleScaleXProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, float>("NeedleScaleX", 0.6f, defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<float> NeedleScaleYProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, float>("NeedleScaleY", 0.7f, defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<IEnumerable<IChartElement>> NeedleVisualElementsProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, IEnumerable<IChartElement>>(
                "NeedleVisualElements",
                []);

        public static readonly StyledProperty<int> TicksLabelsSizeProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, int>(nameof(TicksLabelsSize), 12, defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<int> TicksLabelsOuterOffsetProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, int>(nameof(TicksLabelsOuterOffset), 10, defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<int> TicksOuterOffsetProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, int>(nameof(TicksOuterOffset), 70, defaultBindingMode: BindingMode.TwoWay);

        public static readonly StyledProperty<int> TicksLengthProperty =
            AvaloniaProperty.Register<CircularGaugeUserControl, int>(nameof(TicksLength), 15, defaultBindingMode: BindingMode.TwoWay);

        #endregion

        #region Internal-Parameters

        /// <summary>
        /// Needle geometry whose scale comes from static properties, not from per-instance state,
        /// so one value applies to every needle drawn by any gauge.
        /// </summary>
        public class DynamicNeedle : NeedleGeometry
        {
            public static float ScaleX { get; set; }
            public static float ScaleY { get; set; }

            public override void Draw(SkiaSharpDrawingContext context)
            {
                // The scale transform is reapplied on each draw, so a change to ScaleX or ScaleY
                // shows on the next redraw without creating a new geometry.
                ScaleTransform = new(ScaleX, ScaleY);
                base.Draw(context);
            }
        }

        #endregion

        #region Internal-Non-Styled-Properties

        public double Min
        {
            get => GetValue(MinProperty);
            set => SetValue(MinProperty, value);
        }

        public double Max
        {
            get => GetValue(MaxProperty);
            set => SetValue(MaxProperty, value);
        }

        public double SeriesOuterRadiusOffset
        {
            get => GetValue(SeriesOuterRadiusOffsetProperty);
            set => SetValue(SeriesOuterRadiusOffsetProperty, value);
        }

        public double SeriesMaxRadialColumnWidth
        {
            get => GetValue(SeriesMaxRadialColumnWidthProperty);
            set => SetValue(SeriesMaxRadialColumnWidthProperty, value);
        }

        public IEnumerable<ISeries> GaugeSeries
        {
            get => GetValue(GaugeSeriesProperty);
            private set => SetValue(GaugeSeriesProperty, value);
        }

        public IEnumerable<IChartElement> GaugeVisualElements
        {
            get => GetValue(GaugeVisualElementsProperty);
            private set => SetValue(GaugeVisualElementsProperty, value);
        }

        public int NeedleWidth
        {
            get => GetValue(NeedleWidthProperty);
            set => SetValue(NeedleWidthProperty, value);
        }

        public float NeedleScaleX
        {
            get => GetValue(NeedleScaleXProperty);
            set
            {
                // The static needle scale is updated here only when this CLR setter is used; a
                // change made through SetValue or a binding reaches the static value through
                // OnNeedleInputChanged and RebuildVisualElements.
                DynamicNeedle.ScaleX = value;
                SetValue(NeedleScaleXProperty, value);
            }
        }

        public float NeedleScaleY
        {
            get => GetValue(NeedleScaleYProperty);
            set
            {
                DynamicNeedle.ScaleY = value;
                SetValue(NeedleScaleYProperty, value);
            }
        }

        public IEnumerable<IChartElement> NeedleVisualElements
        {
            get => GetValue(NeedleVisualElementsProperty);
            private set => SetValue(NeedleVisualElementsProperty, value);
        }

        public int TicksLabelsSize
        {
            get => GetValue(TicksLabelsSizeProperty);
            set => SetValue(TicksLabelsSizeProperty, value);
        }

        public int TicksLabelsOuterOffset
        {
            get => GetValue(TicksLabelsOuterOffsetProperty);
            set => SetValue(TicksLabelsOuterOffsetProperty, value);
        }

        public int TicksOuterOffset
        {
            get => GetValue(TicksOuterOffsetProperty);
            set => SetValue(TicksOuterOffsetProperty, value);
        }

        public int TicksLength
        {
            get => GetValue(TicksLengthProperty);
            set => SetValue(TicksLengthProperty, value);
        }

        #endregion

        public CircularGaugeUserControl()
        {
            InitializeComponent();
            // No view model exists yet, so both rebuild calls return at once; the gauge is first
            // built when ViewModel is assigned.
            RebuildGaugeSeries();
            RebuildVisualElements();
            // In the designer, a red placeholder arc is added so the control has a visible outline
            // without a view model.
            if (Design.IsDesignMode)
            {
                DrawDesignTimeArc();
            }
        }

        /// <summary>
        /// Registers class-wide change handlers once for all instances. Series layout inputs
        /// rebuild the sections, and needle and tick inputs rebuild the needle and ticks. A view
        /// model change swaps the subscription.
        /// </summary>
        static CircularGaugeUserControl()
        {
            SeriesOuterRadiusOffsetProperty.Changed.AddClassHandler<CircularGaugeUserControl>(OnGaugeInputChanged);
            SeriesMaxRadialColumnWidthProperty.Changed.AddClassHandler<CircularGaugeUserControl>(OnGaugeInputChanged);

            NeedleScaleXProperty.Changed.AddClassHandler<CircularGaugeUserControl>(OnNeedleInputChanged);
            NeedleScaleYProperty.Changed.AddClassHandler<CircularGaugeUserControl>(OnNeedleInputChanged);
            NeedleWidthProperty.Changed.AddClassHandler<CircularGaugeUserControl>(OnNeedleInputChanged);

            TicksLabelsOuterOffsetProperty.Changed.AddClassHandler<CircularGaugeUserControl>(OnTicksInputChanged);
            TicksLabelsSizeProperty.Changed.AddClassHandler<CircularGaugeUserControl>(OnTicksInputChanged);
            TicksOuterOffsetProperty.Changed.AddClassHandler<CircularGaugeUserControl>(OnTicksInputChanged);
            TicksLengthProperty.Changed.AddClassHandler<CircularGaugeUserControl>(OnTicksInputChanged);

            ViewModelProperty.Changed.AddClassHandler<CircularGaugeUserControl>(OnViewModelChanged);
        }


        private static void OnViewModelChanged(
            CircularGaugeUserControl control,
            AvaloniaPropertyChangedEventArgs change)
        {
            // Unhooking the previous view model keeps it from driving this control after it has
            // been replaced.
            if (change.OldValue is CircularGaugeViewModel old)
            {
                old.PropertyChanged -= control.Vm_PropertyChanged;
            }

            // Subscription happens before the rebuild, and both rebuilds run so that sections,
            // needle and ticks all reflect the new view model. A null new value leaves the current
            // elements in place.
            if (change.NewValue is CircularGaugeViewModel vm)
            {
                vm.PropertyChanged += control.Vm_PropertyChanged;
                control.RebuildGaugeSeries(vm);
                control.RebuildVisualElements(vm);
            }
        }

        /// <summary>
        /// Handles only the two view model properties the gauge draws from; any other property name
        /// is ignored.
        /// </summary>
        private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not CircularGaugeViewModel vm)
                return;

            if (e.PropertyName == nameof(CircularGaugeViewModel.NeedleValue))
            {
                // Only the needle value changes here, without rebuilding anything, so frequent
                // readings avoid recreating series and visual elements.
                _needleVisual.Value = vm.NeedleValue;
                return;
            }

            // A new Range changes the section widths and bounds, so the whole set of sections is
            // regenerated. The needle and ticks are kept.
            if (e.PropertyName == nameof(CircularGaugeViewModel.Range))
            {
                RebuildGaugeSeries(vm);
            }
        }

        /// <summary>
        /// The theme handler is attached only while the control is in the visual tree. The rebuild
        /// picks up colors from whichever theme is active at attach time.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            if (Application.Current is { } app)
            {
                app.ActualThemeVariantChanged += OnActualThemeVariantChanged;
            }

            RebuildGaugeSeries(ViewModel);
        }

        /// <summary>
        /// Unsubscribing from the application-level event before detaching keeps the application
        /// from holding a reference to a control that is no longer shown.
        /// </summary>
        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            if (Application.Current is { } app)
            {
                app.ActualThemeVariantChanged -= OnActualThemeVariantChanged;
            }

            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// Section colors are resolved once per rebuild, so a theme switch needs a full rebuild to
        /// recolor them.
        /// </summary>
        private void OnActualThemeVariantChanged(object? sender, EventArgs e)
        {
            RebuildGaugeSeries(ViewModel);
        }

        /// <summary>
        /// Looks up a theme resource for this control's actual theme variant and converts it
        /// channel by channel to an SKColor. The fallback is returned when there is no application,
        /// the key is missing, or the resource is not a Color (for example a brush).
        /// </summary>
        private SKColor ResolveThemeSkColor(string resourceKey, SKColor fallback)
        {
            if (Application.Current is { } app &&
                app.TryGetResource(resourceKey, ActualThemeVariant, out var value) &&
                value is Color color)
            {
                return new SKColor(
                    color.R,
                    color.G,
                    color.B,
                    color.A);
            }

            return fallback;
        }

        /// <summary>
        /// Builds a 2-pixel red arc from (25,75) to (150,75), named "Arc", and appends it to
        /// MainGrid. It is called only in design mode.
        /// </summary>
        private void DrawDesignTimeArc()
        {
            var geometry = new StreamGeometry();

            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(new Point(25, 75), false);
                ctx.ArcTo(new Point(150, 75), new(50, 50), 0, false, SweepDirection.Clockwise);
            }

            var path = new Avalonia.Controls.Shapes.Path
            {
                Data = geometry,
                Stroke = Brushes.Red,
                StrokeThickness = 2,
                Name = "Arc",
            };
            MainGrid.Children.Add(path);
        }

        #region Gauge

        /// <summary>
        /// Called for SeriesOuterRadiusOffset and SeriesMaxRadialColumnWidth changes, so the
        /// sections are rebuilt with the new geometry; it does nothing while no view model is set.
        /// </summary>
        private static void OnGaugeInputChanged(
            CircularGaugeUserControl control,
            AvaloniaPropertyChangedEventArgs change)
        {
            control.RebuildGaugeSeries(control.GetValue(ViewModelProperty));
        }

        private void RebuildGaugeSeries(CircularGaugeViewModel? vm = null)
        {
            // Without a view model there is no Range to size the sections, so the current series
            // are left as they are.
            if (vm is null)
            {
                return;
            }

            var range = vm.Range;
            Min = range.Min;
            Max = range.Max;

            // Negative range widths are clamped to zero before they become section values; for
            // example a LowErrorRange of -5 gives Math.Max(0.0, -5) = 0, a section with no sweep.
            var lowErrorRange = Math.Max(0.0, range.LowErrorRange);
            var lowWarningRange = Math.Max(0.0, range.LowWarningRange);
            var goodRange = Math.Max(0.0, range.GoodRange);
            var highWarningRange = Math.Max(0.0, range.HighWarningRange);
            var highErrorRange = Math.Max(0.0, range.HighErrorRange);

            // Each fallback RGB color is used when the theme does not supply the named resource as
            // a Color.
            var errorColor = ResolveThemeSkColor(
                "SystemFillColorCritical",
                new SKColor(196, 43, 28));

            var warningColor = ResolveThemeSkColor(
                "SystemFillColorCaution",
                new SKColor(157, 93, 0));

            var goodColor = ResolveThemeSkColor(
                "SystemFillColorSuccess",
                new SKColor(15, 123, 15));

            // The five sections are listed in dial order, from low error through good to high
            // error. The two warning sections share one color, and so do the two error sections.
            // Each callback applies the shared radius, width, square corners and fill through
            // ConfigureSeries.
            GaugeSeries =
                GaugeGenerator.BuildAngularGaugeSections(
                    new GaugeItem(
                        lowErrorRange,
                        series =>
                        {
                            ConfigureSeries(series, errorColor);
                        }),
                    new GaugeItem(
                        lowWarningRange,
                        series =>
                        {
                            ConfigureSeries(series, warningColor);
                        }),
                    new GaugeItem(
                        goodRange,
                        series =>
                        {
                            ConfigureSeries(series, goodColor);
                        }),
                    new GaugeItem(
                        highWarningRange,
                        series =>
                        {
                            ConfigureSeries(series, warningColor);
                        }),
                    new GaugeItem(
                        highErrorRange,
                        series =>
                        {
                            ConfigureSeries(series, errorColor);
                        }));

            // The fill's alpha is 0, so that series still takes its share of the dial but nothing
            // is painted there.
            if (GaugeSeries.Last() is IPieSeries lastSeries)
            {
                // hide the last series
                lastSeries.Fill = new SolidColorPaint(new SKColor(255, 255, 255, 0));
            }
        }

        /// <summary>
        /// Every section gets the same outer offset and column width from the styled properties, so
        /// changing either one, via OnGaugeInputChanged, resizes all five sections together.
        /// </summary>
        private void ConfigureSeries(PieSeries<ObservableValue> series, SKColor color)
        {
            series.OuterRadiusOffset = SeriesOuterRadiusOffset;
            series.MaxRadialColumnWidth = SeriesMaxRadialColumnWidth;
            series.CornerRadius = 0;
            series.Fill = new SolidColorPaint(color);
        }

        #endregion

        #region Needle

        /// <summary>
        /// Stays null until the first RebuildVisualElements call with a view model;
        /// Vm_PropertyChanged writes NeedleValue into whichever instance was created last.
        /// </summary>
        private NeedleVisual<DynamicNeedle> _needleVisual = null!;


        /// <summary>
        /// Recreates both the needle and the tick visual and replaces GaugeVisualElements, so a
        /// change to any needle or tick property discards the previous needle instance.
        /// </summary>
        private void RebuildVisualElements(CircularGaugeViewModel? vm = null)
        {
            if (vm is null)
            {
                return;
            }

            // The current scale values are copied to the static needle properties here, which
            // covers values that arrived through bindings and not through the CLR setters.
            DynamicNeedle.ScaleX = NeedleScaleX;
            DynamicNeedle.ScaleY = NeedleScaleY;

            // The needle starts at the view model's current NeedleValue, so it is correct before
            // any later NeedleValue notification.
            _needleVisual = new NeedleVisual<DynamicNeedle>
            {
                Value = vm.NeedleValue,
                Width = NeedleWidth,
            };

            var ticks = new AngularTicksVisual
            {
                TicksLength = TicksLength,
                LabelsOuterOffset = TicksLabelsOuterOffset,
                OuterOffset = TicksOuterOffset,
                LabelsSize = TicksLabelsSize,
            };

            // The needle comes first and the ticks second in the element list handed to the chart.
            GaugeVisualElements = [_needleVisual, ticks];
        }

        /// <summary>
        /// Handles NeedleScaleX, NeedleScaleY and NeedleWidth; the rebuild has no effect until a
        /// view model is set.
        /// </summary>
        private static void OnNeedleInputChanged(
            CircularGaugeUserControl control,
            AvaloniaPropertyChangedEventArgs change)
        {
            control.RebuildVisualElements(control.GetValue(ViewModelProperty));
        }

        #endregion

        #region Ticks

        /// <summary>
        /// Tick size and offset changes go through the same rebuild as the needle, so the needle is
        /// recreated as well, starting from the view model's current value.
        /// </summary>
        private static void OnTicksInputChanged(
            CircularGaugeUserControl control,
            AvaloniaPropertyChangedEventArgs change)
        {
            control.RebuildVisualElements(control.GetValue(ViewModelProperty));
        }

        #endregion
    }
}
