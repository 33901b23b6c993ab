using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MainApp.Controls
{
    /// <summary>
    /// Load (0-100 %, up) against time (0-10 s, right). The red point is the high-load rule (load
    /// above HighLoadThreshold for HighLoadTime ms), the blue one the low-load rule; the dotted line
    /// marks one cycle. Dragging a point sets both its values; a rule never fires faster than one
    /// cycle, so its time stays at CycleTime or more.
    /// </summary>
    public partial class LoadRulesGraph : UserControl
    {
        /// <summary>
        /// Right edge of the graph. Times past it are drawn at the edge and dragging never goes
        /// beyond it.
        /// </summary>
        private const double MaxTimeMs = 10000;

        public static readonly DependencyProperty HighLoadThresholdProperty = Register("HighLoadThreshold", 90.0);
        public static readonly DependencyProperty HighLoadTimeProperty = Register("HighLoadTime", 1000.0);
        public static readonly DependencyProperty LowLoadThresholdProperty = Register("LowLoadThreshold", 60.0);
        public static readonly DependencyProperty LowLoadTimeProperty = Register("LowLoadTime", 3000.0);
        public static readonly DependencyProperty CycleTimeProperty = Register("CycleTime", 500.0);

        public double HighLoadThreshold { get => (double)GetValue(HighLoadThresholdProperty); set => SetValue(HighLoadThresholdProperty, value); }
        public double HighLoadTime { get => (double)GetValue(HighLoadTimeProperty); set => SetValue(HighLoadTimeProperty, value); }
        public double LowLoadThreshold { get => (double)GetValue(LowLoadThresholdProperty); set => SetValue(LowLoadThresholdProperty, value); }
        public double LowLoadTime { get => (double)GetValue(LowLoadTimeProperty); set => SetValue(LowLoadTimeProperty, value); }
        public double CycleTime { get => (double)GetValue(CycleTimeProperty); set => SetValue(CycleTimeProperty, value); }

        public event EventHandler? ValuesChanged;

        public LoadRulesGraph()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every property shares OnValueChanged, so any change from code, binding or drag redraws
        /// the graph and raises ValuesChanged.
        /// </summary>
        private static DependencyProperty Register(string name, double defaultValue) =>
            DependencyProperty.Register(name, typeof(double), typeof(LoadRulesGraph),
                new PropertyMetadata(defaultValue, OnValueChanged));

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var graph = (LoadRulesGraph)d;
            graph.UpdateUI();
            // A drag step sets time and threshold separately, so a single step raises this twice.
            // The first time, the threshold still holds its old value.
            graph.ValuesChanged?.Invoke(graph, EventArgs.Empty);
        }

        private void GraphCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateUI();

        private void UpdateUI()
        {
            double w = GraphCanvas.ActualWidth;
            double h = GraphCanvas.ActualHeight;
            // The canvas has no size before layout. Nothing is drawn until SizeChanged brings a
            // real size.
            if (w == 0 || h == 0) return;

            // The left and bottom edges form one open path, from top-left down to bottom-left and
            // then across to bottom-right.
            var axis = new PathGeometry();
            var figure = new PathFigure { StartPoint = new Point(0, 0) };
            figure.Segments.Add(new LineSegment(new Point(0, h), true));
            figure.Segments.Add(new LineSegment(new Point(w, h), true));
            axis.Figures.Add(figure);
            AxisPath.Data = axis;

            double cycleX = SliderScale.ToPosition(CycleTime, 0, MaxTimeMs, w);
            CycleLine.X1 = CycleLine.X2 = cycleX;
            CycleLine.Y1 = 0;
            CycleLine.Y2 = h;

            PlaceRule(HighThumb, HighLine, HighLabel, HighLoadTime, HighLoadThreshold, w, h);
            PlaceRule(LowThumb, LowLine, LowLabel, LowLoadTime, LowLoadThreshold, w, h);
        }

        private static void PlaceRule(Thumb thumb, Line line, TextBlock label, double timeMs, double threshold, double w, double h)
        {
            double x = SliderScale.ToPosition(timeMs, 0, MaxTimeMs, w);
            // Canvas y grows downward, so load is flipped to put 100 % at the top. With h = 200, a
            // 90 % threshold gives y = 20.
            double y = h - SliderScale.ToPosition(threshold, 0, 100, h);
            line.X1 = 0; line.X2 = w;
            line.Y1 = line.Y2 = y;
            Canvas.SetLeft(thumb, x - thumb.Width / 2);
            Canvas.SetTop(thumb, y - thumb.Height / 2);
            label.Text = $"{threshold:F0}% / {timeMs / 1000.0:F1}s";
            // The label starts 10 px right of the point, but never later than w - 90 and never
            // left of 0. With w = 300 and x = 280, it starts at 210.
            Canvas.SetLeft(label, Math.Min(x + 10, Math.Max(0, w - 90)));
            // The label sits 18 px above the rule line, except near the top edge, where it is held
            // at 0.
            Canvas.SetTop(label, Math.Max(0, y - 18));
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            double w = GraphCanvas.ActualWidth;
            double h = GraphCanvas.ActualHeight;
            if (w == 0 || h == 0) return;

            // Capped at MaxTimeMs so the drag range never runs backwards. If CycleTime reaches
            // MaxTimeMs, Move gets an empty range and the time stays where it is.
            double minTime = Math.Min(CycleTime, MaxTimeMs);
            if (sender == HighThumb)
            {
                // Move clamps the result, so a time set from code below CycleTime jumps up to
                // CycleTime on the first drag.
                HighLoadTime = SliderScale.Move(HighLoadTime, e.HorizontalChange, minTime, MaxTimeMs, w);
                // Dragging up gives a negative VerticalChange, which must raise the load, so the
                // sign is flipped.
                HighLoadThreshold = SliderScale.Move(HighLoadThreshold, -e.VerticalChange, 0, 100, h);
            }
            else if (sender == LowThumb)
            {
                LowLoadTime = SliderScale.Move(LowLoadTime, e.HorizontalChange, minTime, MaxTimeMs, w);
                LowLoadThreshold = SliderScale.Move(LowLoadThreshold, -e.VerticalChange, 0, 100, h);
            }
        }
    }
}
