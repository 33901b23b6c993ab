/*
 * Lets the user shape a response curve by dragging the two inner control points of a cubic Bezier
 * that runs from the bottom-left to the top-right of CurveCanvas. Initialize must supply the
 * ResponseCurveConfig before anything draws. The config's normalized P1 and P2 coordinates (0 to
 * 1, Y up) are the only curve state, and UpdateCurveVisuals maps them to canvas pixels on every
 * change or resize. Mouse down picks a handle, mouse move rewrites the config and redraws, and
 * mouse up releases capture and calls the save callback once per drag.
 */
using MainApp.Models;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MainApp.Controls
{
    public partial class ResponseCurveEditor : UserControl
    {
        // Reference to the config object (Source of Truth for the UI)
        private ResponseCurveConfig _config;
        /// <summary>
        /// Called after a drag ends and after Reset; it may be null.
        /// </summary>
        private Action _saveCallback;
        private int _draggingPoint = 0; // 0=None, 1=P1, 2=P2

        public ResponseCurveEditor()
        {
            InitializeComponent();
        }

        public void Initialize(ResponseCurveConfig config, Action saveCallback)
        {
            _config = config;
            _saveCallback = saveCallback;
            UpdateCurveVisuals();
        }

        private void CurveCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateCurveVisuals();
        }

        /// <summary>
        /// Drawing waits until a config is set and the canvas has a width. Y is flipped because
        /// canvas Y grows downward: on a 200x100 canvas, P1 = (0.33, 0.33) lands at pixel (66, 67).
        /// </summary>
        public void UpdateCurveVisuals()
        {
            if (_config == null || CurveCanvas.ActualWidth == 0) return;

            double w = CurveCanvas.ActualWidth;
            double h = CurveCanvas.ActualHeight;

            // Coordinates in Canvas Pixel Space
            // Bezier(0,0) = Bottom-Left (0, h)
            // Bezier(1,1) = Top-Right (w, 0)

            Point p0 = new Point(0, h);
            Point pEnd = new Point(w, 0);

            Point pControl1 = new Point(_config.P1X * w, (1 - _config.P1Y) * h);
            Point pControl2 = new Point(_config.P2X * w, (1 - _config.P2Y) * h);

            // 1. Draw Handles (Visual only)
            double r = CurvePoint1.Width / 2;
            // Canvas positions an element by its top-left corner, so subtracting the radius
            // centres each handle on its control point.
            Canvas.SetLeft(CurvePoint1, pControl1.X - r); Canvas.SetTop(CurvePoint1, pControl1.Y - r);
            Canvas.SetLeft(CurvePoint2, pControl2.X - r); Canvas.SetTop(CurvePoint2, pControl2.Y - r);

            LinearRefLine.X1 = p0.X; LinearRefLine.Y1 = p0.Y; LinearRefLine.X2 = pEnd.X; LinearRefLine.Y2 = pEnd.Y;
            HandleLine1.X1 = p0.X; HandleLine1.Y1 = p0.Y; HandleLine1.X2 = pControl1.X; HandleLine1.Y2 = pControl1.Y;
            HandleLine2.X1 = pEnd.X; HandleLine2.Y1 = pEnd.Y; HandleLine2.X2 = pControl2.X; HandleLine2.Y2 = pControl2.Y;

            // 2. Draw Bezier Curve
            PathGeometry geom = new PathGeometry();
            PathFigure fig = new PathFigure();
            fig.StartPoint = p0;
            fig.Segments.Add(new BezierSegment(pControl1, pControl2, pEnd, true));
            geom.Figures.Add(fig);
            ResponseCurvePath.Data = geom;
        }

        private void CurveCanvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Point pos = e.GetPosition(CurveCanvas);

            // Check if hit handle
            if (IsHit(pos, CurvePoint1)) _draggingPoint = 1;
            else if (IsHit(pos, CurvePoint2)) _draggingPoint = 2;
            else return;

            // Capture keeps move and up events coming while the pointer is outside the canvas, so
            // a drag that leaves it still ends through MouseUp.
            CurveCanvas.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Treats the handle as a circle around its current Canvas position. Comparing squared
        /// distances to 4r² accepts clicks within twice the radius, so a 10-pixel-wide handle
        /// responds up to 10 pixels from its centre.
        /// </summary>
        private bool IsHit(Point pos, FrameworkElement element)
        {
            double cx = Canvas.GetLeft(element);
            double cy = Canvas.GetTop(element);
            double r = element.Width / 2;
            double centerX = cx + r;
            double centerY = cy + r;

            double dx = pos.X - centerX;
            double dy = pos.Y - centerY;
            return (dx * dx + dy * dy) <= (r * r * 4); // 2x Radius hit area
        }

        private void CurveCanvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_draggingPoint != 0)
            {
                _draggingPoint = 0;
                CurveCanvas.ReleaseMouseCapture();
                _saveCallback?.Invoke(); // SAVE TRIGGER
            }
        }

        private void CurveCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_draggingPoint == 0) return;
            if (_config == null) return;

            double w = CurveCanvas.ActualWidth;
            double h = CurveCanvas.ActualHeight;
            Point pos = e.GetPosition(CurveCanvas);

            // Clamp to canvas bounds
            pos.X = Math.Clamp(pos.X, 0, w);
            // Clamping keeps the stored coordinates within 0 to 1. On a 200x100 canvas a pointer
            // at (50, 25) becomes (0.25, 0.75).
            pos.Y = Math.Clamp(pos.Y, 0, h);

            // Convert Pixel -> Normalized (0-1)
            double normX = pos.X / w;
            double normY = 1.0 - (pos.Y / h); // Y Invert

            // The config changes live during the drag but is saved only on mouse up.
            if (_draggingPoint == 1) { _config.P1X = normX; _config.P1Y = normY; }
            else if (_draggingPoint == 2) { _config.P2X = normX; _config.P2Y = normY; }

            UpdateCurveVisuals();
        }

        /// <summary>
        /// Both control points sit on the diagonal, which draws a straight line. The method then
        /// redraws and saves.
        /// </summary>
        public void Reset()
        {
            if (_config == null) return;
            _config.P1X = 0.33; _config.P1Y = 0.33;
            _config.P2X = 0.66; _config.P2Y = 0.66;
            UpdateCurveVisuals();
            _saveCallback?.Invoke();
        }
    }
}
