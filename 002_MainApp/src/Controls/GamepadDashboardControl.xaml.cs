/*
 * Shows live gamepad readings on a dashboard by moving stick dots, sizing trigger bars, writing
 * value text and colouring indicator ellipses. Update hands each stick and each trigger to a
 * shared helper along with that side's named elements.
 */
using System.Windows.Controls; using System.Windows.Media; using System.Windows.Shapes;
using MainApp.Services;

namespace MainApp.Controls {
    public partial class GamepadDashboardControl : UserControl {
        private GlobalGamepadConfig _globalConfig;
        public GamepadDashboardControl() { InitializeComponent(); }
        /// <summary>
        /// A null config falls back to a default-constructed one.
        /// </summary>
        public void Initialize(GlobalGamepadConfig globalConfig) { _globalConfig = globalConfig ?? new GlobalGamepadConfig(); }
        
        public void Update(double lx, double ly, double rx, double ry, double lt, double rt, bool lPre, bool lPseudo, bool rPre, bool rPseudo) {
            UpdateStick(LsDot, LsValText, lx, ly); 
            UpdateStick(RsDot, RsValText, rx, ry);
            UpdateTrigger(LtBar, LtValueText, LtPreAnalogLed, LtPseudoDigitalLed, lt, lPre, lPseudo); 
            UpdateTrigger(RtBar, RtValueText, RtPreAnalogLed, RtPseudoDigitalLed, rt, rPre, rPseudo);
        }
        
        private void UpdateStick(Ellipse dot, TextBlock text, double x, double y) {
            double center = 90; double radius = 80;
            // Y is subtracted because canvas Y grows downward. For x=1, y=0 and a 10×10 dot, left
            // is 90+80−5=165 and top is 90−0−5=85.
            double x_pos = center + (x * radius) - (dot.Width / 2); double y_pos = center - (y * radius) - (dot.Height / 2);
            Canvas.SetLeft(dot, x_pos); Canvas.SetTop(dot, y_pos); text.Text = $"X: {x:F2}  Y: {y:F2}";
        }
        
        private void UpdateTrigger(Rectangle bar, TextBlock text, Ellipse preAnalogLed, Ellipse pseudoDigitalLed, double val, bool isPreAnalog, bool isPseudo) {
            // Width scales the parent Grid's width, so 0.5 on a 200-wide grid gives 100. If the
            // parent is not a Grid, the width stays unchanged.
            if (bar.Parent is Grid parent) bar.Width = parent.ActualWidth * val;
            // 0.456 shows as "46%".
            text.Text = $"{val * 100:F0}%";
            preAnalogLed.Fill = isPreAnalog ? System.Windows.Media.Brushes.Lime : System.Windows.Media.Brushes.DimGray;
            pseudoDigitalLed.Fill = isPseudo ? System.Windows.Media.Brushes.Yellow : System.Windows.Media.Brushes.DimGray;
        }
    }
}
