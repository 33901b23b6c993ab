/*
 * Calibration panel for one analog stick. The host calls Initialize with a StickConfig and a save
 * callback, then feeds samples through UpdateLivePosition. Each sample moves the marker and trail,
 * widens the tracked per-axis range while calibrating, and raises the peak noise while sampling.
 * Sliders, buttons and curve dragging write straight into the shared config object. Persisting is
 * left to the callback. UpdateVisuals redraws three lopsided rings from the tracked range.
 * UpdateCurveVisuals redraws the response-curve editor. The button handlers read _config without a
 * null check, so they expect Initialize to have run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MainApp.Services;

namespace MainApp.Controls
{
    public partial class StickCalibrationControl : UserControl
    {
        /// <summary>
        /// The caller's config object, edited in place. Changes become durable only when
        /// _saveCallback is invoked.
        /// </summary>
        private StickConfig _config;
        private Action? _saveCallback;
        /// <summary>
        /// When true, UpdateLivePosition widens the _raw range fields from each sample.
        /// </summary>
        private bool _isCalibrating;
        
        // Visualization constants
        private const double CENTER = 140;
        /// <summary>
        /// A stick value of 1.0 maps to 130 px from the 140 px centre, which leaves a 10 px margin
        /// on each side.
        /// </summary>
        private const double MAX_RADIUS = 130; // Half of 280

        public Action? CloseAction { get; set; }

        /// <summary>
        /// Tracked extent per side, in raw stick units. The minimums are read by magnitude
        /// (Math.Abs) when drawing and normalizing.
        /// </summary>
        private double _rawMinX = -1.0;
        private double _rawMaxX = 1.0;
        private double _rawMinY = -1.0;
        private double _rawMaxY = 1.0;

        private bool _isSamplingNoise;
        /// <summary>
        /// Largest normalized radial distance seen during the current noise sample. It feeds the
        /// recommended deadzone.
        /// </summary>
        private double _maxNoiseFactor;
        /// <summary>
        /// Recent canvas positions, capped at 50, drawn as the stick trail.
        /// </summary>
        private Queue<Point> _trailPoints = new Queue<Point>();

        public StickCalibrationControl()
        {
            InitializeComponent();
            
            // Sliders bindings are declarative for values, but events need handlers.
            DeadzoneSlider.ValueChanged += (s, e) => 
            {
                // _config is null until Initialize runs, so slider moves before then only redraw.
                if (_config != null) _config.Deadzone = DeadzoneSlider.Value;
                UpdateVisuals();
            };
            
            OuterSlider.ValueChanged += (s, e) => 
            {
                if (_config != null) _config.OuterThreshold = OuterSlider.Value;
                UpdateVisuals();
            };
        }

        public void Initialize(StickConfig config, Action saveCallback)
        {
            // Re-initializing drops any calibration in progress without saving it.
            _config = config;
            _saveCallback = saveCallback;
            _isCalibrating = false;
            _trailPoints.Clear();
            StickTrail.Points.Clear();
            
            // Ensure UI reflects state
            BtnStartCalibration.Content = "Start Calibration (Revolve Stick)";
            
            // Initialize Data Range
            if (_config.Calibration != null)
            {
                // Reuses the stored range when one exists. Otherwise the range defaults to the
                // full ±1 square.
                _rawMinX = _config.Calibration.MinX;
                _rawMaxX = _config.Calibration.MaxX;
                _rawMinY = _config.Calibration.MinY;
                _rawMaxY = _config.Calibration.MaxY;
            }
            else
            {
                 _rawMinX = -1.0;
                 _rawMaxX = 1.0;
                 _rawMinY = -1.0;
                 _rawMaxY = 1.0;
            }
            
            // Initialize Sliders
            DeadzoneSlider.Value = _config.Deadzone;
            // Setting the sliders raises their ValueChanged handlers, which copy the same values
            // back into _config and redraw.
            OuterSlider.Value = _config.OuterThreshold;
            
            UpdateVisuals();
            UpdateCurveVisuals();
        }

        private async void BtnCalculateDeadzone_Click(object sender, RoutedEventArgs e)
        {
            BtnCalculateDeadzone.IsEnabled = false;
            var originalContent = BtnCalculateDeadzone.Content;
            try 
            {
                BtnCalculateDeadzone.Content = "Don't touch stick... (1s)";
                // The awaits yield to the UI thread, so UpdateLivePosition keeps receiving samples
                // while this runs. The first second lets the stick settle before measuring.
                await Task.Delay(1000);
                
                BtnCalculateDeadzone.Content = "Measuring Noise... (2s)";
                _maxNoiseFactor = 0;
                // From here for 2 seconds, UpdateLivePosition records the peak normalized distance
                // in _maxNoiseFactor.
                _isSamplingNoise = true;
                
                await Task.Delay(2000);
            }
            finally
            {
                _isSamplingNoise = false;
                BtnCalculateDeadzone.IsEnabled = true;
                BtnCalculateDeadzone.Content = originalContent;
                
                // Add 2% margin to the noise factor
                double recommended = _maxNoiseFactor + 0.02;
                // Example: a peak of 0.03 gives 0.05. A peak of 0.6 would give 0.62, capped to
                // 0.5.
                if (recommended > 0.5) recommended = 0.5; // Cap at 50%
                
                // Assigning the slider fires its handler, which writes _config.Deadzone. No save
                // is issued here, so the value persists only when a later action calls the
                // callback.
                DeadzoneSlider.Value = recommended;
                
                if (_config.Calibration != null) 
                {
                    // The raw noise peak, without the margin, is stored only when calibration data
                    // already exists.
                    _config.Calibration.NoiseRadius = _maxNoiseFactor;
                }
                
                UpdateVisuals();
            }
        }

        public void UpdateLivePosition(double x, double y)
        {
            // Update Physical Range (Expand only)
            if (_isCalibrating)
            {
                // Expand only. After StartCalibration zeroes the range, a sample x = -0.92 sets
                // _rawMinX to -0.92, and it only grows further outward.
                if (x < _rawMinX) _rawMinX = x;
                if (x > _rawMaxX) _rawMaxX = x;
                if (y < _rawMinY) _rawMinY = y;
                if (y > _rawMaxY) _rawMaxY = y;
                
                UpdateVisuals(); // Updates the static rings
            }

            // Noise Analysis
            if (_isSamplingNoise)
            {
                // Normalize current X/Y against the tracked range for the side the stick is on.
                double rangeX = x < 0 ? Math.Abs(_rawMinX) : Math.Abs(_rawMaxX);
                double rangeY = y < 0 ? Math.Abs(_rawMinY) : Math.Abs(_rawMaxY);
                
                // Avoid div by zero
                rangeX = Math.Max(rangeX, 0.01);
                // Right after StartCalibration the range is zero, so this 0.01 floor keeps the
                // division finite.
                rangeY = Math.Max(rangeY, 0.01);
                
                // Normalized deviation (-1 to 1 approx)
                double normX = x / rangeX;
                double normY = y / rangeY;
                
                // Radial distance (0 to 1.414 for square, 1.0 for circle)
                double dist = Math.Sqrt(normX * normX + normY * normY);
                
                // Only the peak is kept, so one spike during sampling sets the recommendation.
                if (dist > _maxNoiseFactor) _maxNoiseFactor = dist;
            }

            // Map Coordinates
            double canvasX = CENTER + (x * MAX_RADIUS);
            double canvasY = CENTER - (y * MAX_RADIUS); // Invert Y
            
            // Update Marker
            StickVector.X2 = canvasX;
            StickVector.Y2 = canvasY;
            
            // Shifts by 4 px so the dot sits around the point rather than having its top-left
            // corner on it.
            Canvas.SetLeft(StickPositionDot, canvasX - 4);
            Canvas.SetTop(StickPositionDot, canvasY - 4);
            
            // Update Trail
            var p = new Point(canvasX, canvasY);
            _trailPoints.Enqueue(p);
            // Keeps only the newest 50 points. A fresh PointCollection is assigned each sample so
            // the polyline picks up the change.
            if (_trailPoints.Count > 50) _trailPoints.Dequeue();
            
            var points = new PointCollection(_trailPoints);
            StickTrail.Points = points;
        }

        private void BtnDone_Click(object sender, RoutedEventArgs e)
        {
            // Stops first so the captured range is copied into the config before saving.
            if (_isCalibrating) StopCalibration();
            
            _saveCallback?.Invoke();
            // Closing is delegated to whoever set CloseAction.
            CloseAction?.Invoke();
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            // Reset Deadzone
            _config.Deadzone = 0.05;
            // Reset Outer
            _config.OuterThreshold = 1.0;
            
            // Reset Calibration Data
            _rawMinX = -1.0;
            _rawMaxX = 1.0;
            _rawMinY = -1.0;
            _rawMaxY = 1.0;
            
            if (_config.Calibration != null)
            {
                // The stored range is reset only if calibration data exists. None is created here.
                _config.Calibration.MinX = -1.0;
                _config.Calibration.MaxX = 1.0;
                _config.Calibration.MinY = -1.0;
                _config.Calibration.MaxY = 1.0;
            }
            
            // Update sliders
            DeadzoneSlider.Value = 0.05;
            OuterSlider.Value = 1.0;
            
            // Reset Response Curve
            if (_config.ResponseCurve != null)
            {
                // Both control points lie on the diagonal, so x(t) equals y(t) and the response
                // curve becomes the straight line y = x.
                _config.ResponseCurve.P1X = 0.33;
                _config.ResponseCurve.P1Y = 0.33;
                _config.ResponseCurve.P2X = 0.66;
                _config.ResponseCurve.P2Y = 0.66;
            }

            UpdateVisuals();
            UpdateCurveVisuals();
            // Unlike the slider handlers, reset saves immediately.
            _saveCallback?.Invoke();
        }
        
        private void BtnStartCalibration_Click(object sender, RoutedEventArgs e)
        {
            // The same button toggles between starting and stopping.
            if (!_isCalibrating)
            {
                StartCalibration();
            }
            else
            {
                StopCalibration();
            }
        }

        private void StartCalibration()
        {
            _isCalibrating = true;
            BtnStartCalibration.Content = "Stop & Save";
            
            // Reset stats for new calibration
            _rawMinX = 0; _rawMaxX = 0; _rawMinY = 0; _rawMaxY = 0;
            
            // The range was just zeroed, so the expand-only checks in UpdateLivePosition rebuild
            // it from the centre outward. Until the stick moves, the rings fall back to the 0.1
            // floor.
            _trailPoints.Clear();
            StickTrail.Points.Clear();
        }

        private void StopCalibration()
        {
            _isCalibrating = false;
            BtnStartCalibration.Content = "Start Calibration (Revolve Stick)";
            
            // Creates calibration data when missing, so a finished calibration is always stored.
            if (_config.Calibration == null) _config.Calibration = new CalibrationData();
            
            _config.Calibration.MinX = _rawMinX;
            _config.Calibration.MaxX = _rawMaxX;
            _config.Calibration.MinY = _rawMinY;
            _config.Calibration.MaxY = _rawMaxY;
            
            _saveCallback?.Invoke();
            UpdateVisuals(); 
        }

        private void UpdateVisuals()
        {
            // Returns early while the named sliders are not yet connected.
            if (DeadzoneSlider == null || OuterSlider == null) return;

            double leftRef = Math.Abs(_rawMinX); 
            double rightRef = Math.Abs(_rawMaxX);
            double downRef = Math.Abs(_rawMinY); 
            double upRef = Math.Abs(_rawMaxY);  
            
            // Prevent tiny or inverted ranges
            leftRef = Math.Max(leftRef, 0.1);
            rightRef = Math.Max(rightRef, 0.1);
            downRef = Math.Max(downRef, 0.1);
            upRef = Math.Max(upRef, 0.1);
            
            // Draw Rings using the 4 quadrant sizes taken from the gamepad
            DrawAsymmetricalEllipse(PhysicalRangePath, upRef, rightRef, downRef, leftRef, 1.0);
            
            double outerScale = OuterSlider.Value;
            DrawAsymmetricalEllipse(AdjustedRangePath, upRef, rightRef, downRef, leftRef, outerScale);
            
            double deadScale = DeadzoneSlider.Value;
            DrawAsymmetricalEllipse(ManualDeadzonePath, upRef, rightRef, downRef, leftRef, deadScale);
            
            TxtMinX.Text = $"-X  {_rawMinX:F2}";
            TxtMaxX.Text = $"X   {_rawMaxX:F2}";
            TxtMinY.Text = $"-Y  {_rawMinY:F2}";
            TxtMaxY.Text = $"Y   {_rawMaxY:F2}";
        }

        /// <summary>
        /// Each quarter has its own radii, so the ring can be lopsided when the stick reaches
        /// farther on one side. Example: right = 1 at scale 1 puts p2 at (270, 140).
        /// </summary>
        private void DrawAsymmetricalEllipse(Path path, double up, double right, double down, double left, double scale)
        {
            double yUp = up * MAX_RADIUS * scale;
            double xRight = right * MAX_RADIUS * scale;
            double yDown = down * MAX_RADIUS * scale;
            double xLeft = left * MAX_RADIUS * scale;
            
            // Create a geometry with 4 arcs to represent the 4 independent quadrants of the ellipse
            Point p1 = new Point(CENTER, CENTER - yUp);
            Point p2 = new Point(CENTER + xRight, CENTER);
            Point p3 = new Point(CENTER, CENTER + yDown);
            // The points run top, right, bottom, left, which is clockwise on screen. The segments
            // below connect them in that order and close back at p1.
            Point p4 = new Point(CENTER - xLeft, CENTER);

            var geometry = new PathGeometry();
            var figure = new PathFigure { StartPoint = p1 };

            // Magic number for cubic bezier circle approximation 4 ellipsis quadrants
            const double kappa = 0.55228;

            // Each segment is a quarter ellipse. Its control points lie kappa of the way along the
            // tangents at both ends, using the radii of the two sides it joins.
            figure.Segments.Add(new BezierSegment(new Point(CENTER + xRight * kappa, CENTER - yUp), new Point(CENTER + xRight, CENTER - yUp * kappa), p2, true));
            figure.Segments.Add(new BezierSegment(new Point(CENTER + xRight, CENTER + yDown * kappa), new Point(CENTER + xRight * kappa, CENTER + yDown), p3, true));
            figure.Segments.Add(new BezierSegment(new Point(CENTER - xLeft * kappa, CENTER + yDown), new Point(CENTER - xLeft, CENTER + yDown * kappa), p4, true));
            figure.Segments.Add(new BezierSegment(new Point(CENTER - xLeft, CENTER - yUp * kappa), new Point(CENTER - xLeft * kappa, CENTER - yUp), p1, true));

            figure.IsClosed = true;
            geometry.Figures.Add(figure);
            path.Data = geometry;
        }
        private void CurveCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateCurveVisuals();
        }

        private void UpdateCurveVisuals()
        {
            // Returns before layout gives the canvas a width, and when no curve exists.
            // CurveCanvas_SizeChanged runs it again once the size is known.
            if (_config?.ResponseCurve == null || CurveCanvas.ActualWidth == 0) return;
            
            double w = CurveCanvas.ActualWidth;
            double h = CurveCanvas.ActualHeight;
            
            // Points in Canvas Space
            Point p0 = new Point(0, h); // (0,0) logical
            Point p3 = new Point(w, 0); // (1,1) logical
            
            // Control points are stored normalized, so scale them
            Point c1 = new Point(_config.ResponseCurve.P1X * w, (1 - _config.ResponseCurve.P1Y) * h);
            Point c2 = new Point(_config.ResponseCurve.P2X * w, (1 - _config.ResponseCurve.P2Y) * h);
            
            // Update Draggables
            double r = CurvePoint1.Width / 2;
            Canvas.SetLeft(CurvePoint1, c1.X - r);
            Canvas.SetTop(CurvePoint1, c1.Y - r);
            
            Canvas.SetLeft(CurvePoint2, c2.X - r);
            Canvas.SetTop(CurvePoint2, c2.Y - r);
            
            // Update Lines
            HandleLine1.X1 = p0.X; HandleLine1.Y1 = p0.Y;
            HandleLine1.X2 = c1.X; HandleLine1.Y2 = c1.Y;
            
            HandleLine2.X1 = p3.X; HandleLine2.Y1 = p3.Y;
            HandleLine2.X2 = c2.X; HandleLine2.Y2 = c2.Y;
            
            // Update Curve
            var geo = new PathGeometry();
            var figure = new PathFigure { StartPoint = p0 };
            // submit Points as Control points for Bezier
            figure.Segments.Add(new BezierSegment(c1, c2, p3, true));
            geo.Figures.Add(figure);
            ResponseCurvePath.Data = geo;
        }

        private int _draggingPoint = 0; // 0 = none, 1 = p1, 2 = p2

        private void CurveCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(CurveCanvas);
            
            // Check point prox
            if (IsHit(pos, CurvePoint1)) _draggingPoint = 1;
            else if (IsHit(pos, CurvePoint2)) _draggingPoint = 2;
            else return;
            
            // Capture keeps MouseMove and MouseUp coming while the drag leaves the canvas.
            CurveCanvas.CaptureMouse();
            e.Handled = true; // Stop window drag
        }
        
        private bool IsHit(Point pos, FrameworkElement element)
        {
            double x = Canvas.GetLeft(element);
            double y = Canvas.GetTop(element);
            double r = element.Width / 2;
            // Center
            double cx = x + r;
            double cy = y + r;
            
            double dx = pos.X - cx;
            double dy = pos.Y - cy;
            // Compares squared distances against (2r)², so the hit radius is twice the handle
            // radius. Example: Width 12 accepts clicks within 12 px of the centre.
            return (dx*dx + dy*dy) <= (r*r) * 4; // 2x radius forgiveness
        }

        private void CurveCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_draggingPoint > 0)
            {
                _draggingPoint = 0;
                CurveCanvas.ReleaseMouseCapture();
                // The config is saved once per drag, on release, not on every move.
                _saveCallback?.Invoke(); // Save changes
            }
        }

        private void CurveCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_draggingPoint == 0) return;
            
            double w = CurveCanvas.ActualWidth;
            double h = CurveCanvas.ActualHeight;
            
            var pos = e.GetPosition(CurveCanvas);
            // Clamp
            pos.X = Math.Clamp(pos.X, 0, w);
            // Clamping keeps the control points within 0 to 1 on both axes.
            pos.Y = Math.Clamp(pos.Y, 0, h);
            
            // Convert to 0-1 scale
            double nx = pos.X / w;
            // Example: on a 200 px tall canvas, pos.Y = 50 gives ny = 0.75.
            double ny = 1.0 - (pos.Y / h);
            
            if (_draggingPoint == 1)
            {
                _config.ResponseCurve.P1X = nx;
                _config.ResponseCurve.P1Y = ny;
            }
            else if (_draggingPoint == 2)
            {
                _config.ResponseCurve.P2X = nx;
                _config.ResponseCurve.P2Y = ny;
            }
            
            UpdateCurveVisuals();
        }
    }
}
