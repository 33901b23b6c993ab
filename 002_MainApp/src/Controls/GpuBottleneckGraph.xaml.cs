/*
 * A WPF control that plots one draggable point on a canvas, with TimeMs mapped across the width (0
 * to 5000 ms) and Threshold mapped up the height (0 to 100 percent). Changes to either property
 * redraw the grid, axis, guide lines, thumb and label through UpdateUI and then raise
 * ValuesChanged. Resizing and loading also redraw. Dragging the thumb turns pixel movement into
 * new property values, which flow back through the same callback. IsLocked disables the thumb and
 * dims the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MainApp.Controls
{
    public partial class GpuBottleneckGraph : UserControl
    {
        public GpuBottleneckGraph()
        {
            InitializeComponent();
            // 监听尺寸变化以重绘
            this.SizeChanged += (s, e) => UpdateUI();
            // 初始化也调用一次
            this.Loaded += (s, e) => UpdateUI();
        }

        #region Properties

        public static readonly DependencyProperty ThresholdProperty =
            DependencyProperty.Register("Threshold", typeof(double), typeof(GpuBottleneckGraph), 
                new PropertyMetadata(85.0, OnValueChanged));

        public double Threshold
        {
            get { return (double)GetValue(ThresholdProperty); }
            set { SetValue(ThresholdProperty, value); }
        }

        public static readonly DependencyProperty TimeMsProperty =
            DependencyProperty.Register("TimeMs", typeof(double), typeof(GpuBottleneckGraph),
                new PropertyMetadata(2000.0, OnValueChanged));

        public double TimeMs
        {
            get { return (double)GetValue(TimeMsProperty); }
            set { SetValue(TimeMsProperty, value); }
        }

        public static readonly DependencyProperty MaxFreqProperty =
            DependencyProperty.Register("MaxFreq", typeof(int), typeof(GpuBottleneckGraph),
                new PropertyMetadata(0));

        public int MaxFreq
        {
            get { return (int)GetValue(MaxFreqProperty); }
            set { SetValue(MaxFreqProperty, value); }
        }

        // 使用依赖属性来控制是否锁定
        public static readonly DependencyProperty IsLockedProperty =
            DependencyProperty.Register("IsLocked", typeof(bool), typeof(GpuBottleneckGraph),
                new PropertyMetadata(false, OnLockedChanged));

        public bool IsLocked
        {
            get { return (bool)GetValue(IsLockedProperty); }
            set { SetValue(IsLockedProperty, value); }
        }

        private static void OnLockedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (GpuBottleneckGraph)d;
            c.UpdateLockState();
        }

        private void UpdateLockState()
        {
            bool isEditable = !IsLocked;
            // 如果锁定，禁用滑块拖拽，并稍微变暗
            TriggerThumb.IsEnabled = isEditable;
            this.Opacity = isEditable ? 1.0 : 0.6;
        }

        public event EventHandler ValuesChanged;

        #endregion

        /// <summary>
        /// WPF runs this callback only when the value actually changes. Because a drag step sets
        /// both TimeMs and Threshold, ValuesChanged can fire twice per step.
        /// </summary>
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (GpuBottleneckGraph)d;
            c.UpdateUI();
            c.ValuesChanged?.Invoke(c, EventArgs.Empty);
        }

        private void UpdateUI()
        {
            // Before layout, the canvas measures zero and nothing is drawn. Property changes made
            // then show up only when Loaded or SizeChanged redraws.
            if (GraphCanvas.ActualWidth == 0 || GraphCanvas.ActualHeight == 0) return;

            double w = GraphCanvas.ActualWidth;
            double h = GraphCanvas.ActualHeight;
            // The full canvas width stands for 5000 ms. This must match maxTimeMs in
            // Thumb_DragDelta, or dragging and drawing would disagree on scale.
            double maxTimeMs = 5000;

            // --- 手动重绘网格 ---
            
            if (GridLineH1 != null) { GridLineH1.X2 = w; GridLineH1.Y1 = GridLineH1.Y2 = h * 0.2; }
            if (GridLineH2 != null) { GridLineH2.X2 = w; GridLineH2.Y1 = GridLineH2.Y2 = h * 0.4; }
            if (GridLineH3 != null) { GridLineH3.X2 = w; GridLineH3.Y1 = GridLineH3.Y2 = h * 0.6; }
            if (GridLineH4 != null) { GridLineH4.X2 = w; GridLineH4.Y1 = GridLineH4.Y2 = h * 0.8; }
            
            // Vertical grid lines sit at 20, 40, 60 and 80 percent of the width and span the full
            // height.
            if (GridLineV1 != null) { GridLineV1.Y2 = h; GridLineV1.X1 = GridLineV1.X2 = w * 0.2; }
            if (GridLineV2 != null) { GridLineV2.Y2 = h; GridLineV2.X1 = GridLineV2.X2 = w * 0.4; }
            if (GridLineV3 != null) { GridLineV3.Y2 = h; GridLineV3.X1 = GridLineV3.X2 = w * 0.6; }
            if (GridLineV4 != null) { GridLineV4.Y2 = h; GridLineV4.X1 = GridLineV4.X2 = w * 0.8; }

            // C# 绘制坐标轴 (L-Shape)
            if (AxisPath != null)
            {
                // Canvas Y grows downward, so the L runs from the top-left corner down to the
                // bottom-left corner and then right. This puts the logical origin at the
                // bottom-left.
                PathGeometry pg = new PathGeometry();
                // 逻辑原点在左下角
                // 垂直轴: (0,0) -> (0, h)
                // 水平轴: (0, h) -> (w, h)
                PathFigure pf = new PathFigure { StartPoint = new Point(0, 0) };
                pf.Segments.Add(new LineSegment(new Point(0, h), true));
                pf.Segments.Add(new LineSegment(new Point(w, h), true));
                
                pg.Figures.Add(pf);
                AxisPath.Data = pg;
            }

            // 计算坐标
            double tX = (TimeMs / maxTimeMs) * w;
            // The Y value is inverted so that higher thresholds sit higher. For example, with
            // w=400, h=200, TimeMs=2000 and Threshold=85, tX is 160 and gY is 200 - 170 = 30.
            double gY = h - ((Threshold / 100.0) * h);

            // 限制
            tX = Math.Max(0, Math.Min(w, tX));
            // Out-of-range values are pinned to the canvas edges rather than drawn outside it.
            gY = Math.Max(0, Math.Min(h, gY));

            // 更新滑块位置
            Canvas.SetLeft(TriggerThumb, tX - 9);
            // The thumb's top-left corner goes 9 px up and left of the computed point.
            Canvas.SetTop(TriggerThumb, gY - 9);
            
            // 更新辅助线
            TriggerLine.X1 = 0; TriggerLine.Y1 = h;
            // The trigger line runs from the bottom-left origin to the point.
            TriggerLine.X2 = tX; TriggerLine.Y2 = gY;

            // ThresholdHLine: 从左边界 (x=0) 开始，延伸到右边界 (x=w)
            ThresholdHLine.X1 = 0;
            ThresholdHLine.X2 = w;
            ThresholdHLine.Y1 = gY; 
            ThresholdHLine.Y2 = gY;
            
            TimeVLine.X1 = tX; TimeVLine.X2 = tX;
            TimeVLine.Y1 = gY;

            // The vertical guide stops 2 px short of the bottom edge.
            TimeVLine.Y2 = h - 2; // 让它在 X 轴线上方停止

            // 更新标签文字
            if (ValueLabel != null && ValueLabelBorder != null)
            {
                // For example, Threshold 85 and TimeMs 2000 give "85%" and "2.0s" on two lines.
                ValueLabel.Text = $"{Threshold:F0}%\n{(TimeMs/1000.0):F1}s";
                
                // 动态调整标签位置
                // 简单策略：放在 TimeVLine 右侧 15px，垂直居中于 GraphY
                
                // 设置位置
                Canvas.SetLeft(ValueLabelBorder, tX + 15);
                // The label sits 15 px right of the point, with its top 20 px above it.
                Canvas.SetTop(ValueLabelBorder, gY - 20); // 假设高度大概40，居中对齐
            }
        }

        /// <summary>
        /// Pixel drag deltas are scaled to value deltas. For example, with w=400, moving 40 px
        /// right adds 500 ms. With h=200, a VerticalChange of -20 (upward) adds 10 percent, because
        /// screen Y is negated.
        /// </summary>
        private void Thumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            if (IsLocked) return;

            double w = GraphCanvas.ActualWidth;
            double h = GraphCanvas.ActualHeight;

            // Width/Height 0 check to prevent Divide by Zero
            if (w == 0 || h == 0) return;

            double maxTimeMs = 5000; 
            
            // 计算增量
            double dx = e.HorizontalChange / w * maxTimeMs;
            double dy = -(e.VerticalChange / h * 100.0); 
            
            // Dragging clamps TimeMs to 500–5000 and Threshold to 50–100, a narrower range than
            // the drawing accepts. Each assignment goes through OnValueChanged.
            TimeMs = Math.Max(500, Math.Min(maxTimeMs, TimeMs + dx));
            Threshold = Math.Max(50, Math.Min(100, Threshold + dy));
        }
    }
}
