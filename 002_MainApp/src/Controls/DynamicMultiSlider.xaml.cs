using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MainApp.Controls
{
    /// <summary>
    /// One thumb per entry of Values on a 0..Maximum track. Dragging a thumb writes its entry and
    /// raises ValuesChanged; adding or removing entries redraws the thumbs.
    /// </summary>
    public partial class DynamicMultiSlider : UserControl
    {
        private const double THUMB_WIDTH = 18;

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(double), typeof(DynamicMultiSlider),
                new PropertyMetadata(30.0, (d, e) => ((DynamicMultiSlider)d).UpdateVisuals()));

        public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

        private ObservableCollection<double> _values = new ObservableCollection<double>();
        public ObservableCollection<double> Values
        {
            get => _values;
            set
            {
                _values.CollectionChanged -= Values_CollectionChanged;
                _values = value ?? new ObservableCollection<double>();
                _values.CollectionChanged += Values_CollectionChanged;
                RebuildThumbs();
            }
        }

        public event EventHandler? ValuesChanged;

        public DynamicMultiSlider()
        {
            InitializeComponent();
            _values.CollectionChanged += Values_CollectionChanged;
        }

        private void Values_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // A drag replaces its own entry; only a change in count needs new thumbs.
            if (e.Action == NotifyCollectionChangedAction.Replace) UpdateVisuals();
            else RebuildThumbs();
        }

        private void RebuildThumbs()
        {
            foreach (var old in TrackCanvas.Children.OfType<Thumb>().ToList()) TrackCanvas.Children.Remove(old);
            for (int i = 0; i < _values.Count; i++)
            {
                var thumb = new Thumb { Width = THUMB_WIDTH, Height = 40, Template = (ControlTemplate)Resources["ThumbTemplate"] };
                thumb.DragDelta += Thumb_DragDelta;
                TrackCanvas.Children.Add(thumb);
            }
            UpdateVisuals();
        }

        private void TrackCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateVisuals();

        private double TrackLength => TrackCanvas.ActualWidth - THUMB_WIDTH;

        private void UpdateVisuals()
        {
            Track.Width = Math.Max(0, TrackCanvas.ActualWidth);
            var thumbs = TrackCanvas.Children.OfType<Thumb>().ToList();
            for (int i = 0; i < thumbs.Count && i < _values.Count; i++)
            {
                Canvas.SetLeft(thumbs[i], SliderScale.ToPosition(_values[i], 0, Maximum, TrackLength));
                thumbs[i].Tag = $"{Math.Round(_values[i])}W";
            }
        }

        private void Thumb_DragDelta(object sender, DragDeltaEventArgs e)
        {
            int index = TrackCanvas.Children.OfType<Thumb>().ToList().IndexOf((Thumb)sender);
            if (index < 0 || index >= _values.Count) return;
            _values[index] = SliderScale.Move(_values[index], e.HorizontalChange, 0, Maximum, TrackLength);
            ValuesChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
