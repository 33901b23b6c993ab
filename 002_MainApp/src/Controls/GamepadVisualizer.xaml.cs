/*
 * Draws a gamepad whose stick and trigger images shift with input values, and places per-button
 * highlight elements from a JSON layout file. Changes to the six analog inputs or the two travel
 * percentages run UpdateOffsets, which writes read-only pixel offsets for the XAML to bind to. On
 * Loaded, LoadLayout reads the layout, adds a BtnGuide entry if it is missing, and moves each
 * "<Id>_Highlight" element in the FeedbackOverlay canvas by a fixed 112/212 shift. In edit mode
 * the highlights can be dragged; on release the shift is subtracted back and the layout is written
 * to disk. SetButtonState maps button names to highlight names and sets their opacity.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MainApp.Controls
{
    /// <summary>
    /// GamepadVisualizer.xaml 的交互逻辑
    /// </summary>
    public partial class GamepadVisualizer : UserControl
    {
        /// <summary>
        /// Reference image edge in pixels; the tuning percentages are multiplied by it to get
        /// travel in pixels.
        /// </summary>
        private const double BaseImageSize = 1024.0;

        public GamepadVisualizer()
        {
            InitializeComponent();
            // Runs on every Loaded event, after InitializeComponent has created the named parts
            // that LoadLayout looks up with FindName.
            Loaded += (s, e) => LoadLayout();
        }

        /// <summary>
        /// The default BitmapImage is created once, when the property is registered, and serves as
        /// the default for every instance that doesn't set its own source.
        /// </summary>
        public static readonly DependencyProperty BodyImageSourceProperty =
            DependencyProperty.Register(nameof(BodyImageSource), typeof(ImageSource), typeof(GamepadVisualizer), new PropertyMetadata(new BitmapImage(new Uri("pack://application:,,,/Resources/Images/GamepadWhite/Body.png"))));

        public ImageSource BodyImageSource
        {
            get => (ImageSource)GetValue(BodyImageSourceProperty);
            set => SetValue(BodyImageSourceProperty, value);
        }

        // Input Values (-1.0 to 1.0)
        public static readonly DependencyProperty LeftStickXProperty =
            DependencyProperty.Register(nameof(LeftStickX), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0, OnInputChanged));

        /// <summary>
        /// Each change to this or the other five analog inputs goes through OnInputChanged, so all
        /// offsets are recomputed.
        /// </summary>
        public double LeftStickX
        {
            get => (double)GetValue(LeftStickXProperty);
            set => SetValue(LeftStickXProperty, value);
        }

        public static readonly DependencyProperty LeftStickYProperty =
            DependencyProperty.Register(nameof(LeftStickY), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0, OnInputChanged));

        /// <summary>
        /// Positive values are turned into upward movement by UpdateOffsets, because screen Y grows
        /// downward.
        /// </summary>
        public double LeftStickY
        {
            get => (double)GetValue(LeftStickYProperty);
            set => SetValue(LeftStickYProperty, value);
        }

        public static readonly DependencyProperty RightStickXProperty =
            DependencyProperty.Register(nameof(RightStickX), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0, OnInputChanged));

        public double RightStickX
        {
            get => (double)GetValue(RightStickXProperty);
            set => SetValue(RightStickXProperty, value);
        }

        public static readonly DependencyProperty RightStickYProperty =
            DependencyProperty.Register(nameof(RightStickY), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0, OnInputChanged));

        public double RightStickY
        {
            get => (double)GetValue(RightStickYProperty);
            set => SetValue(RightStickYProperty, value);
        }

        /// <summary>
        /// Nothing clamps this value, so inputs outside the expected range scale the travel in
        /// proportion.
        /// </summary>
        public static readonly DependencyProperty LeftTriggerProperty =
            DependencyProperty.Register(nameof(LeftTrigger), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0, OnInputChanged));

        public double LeftTrigger
        {
            get => (double)GetValue(LeftTriggerProperty);
            set => SetValue(LeftTriggerProperty, value);
        }

        public static readonly DependencyProperty RightTriggerProperty =
            DependencyProperty.Register(nameof(RightTrigger), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0, OnInputChanged));

        public double RightTrigger
        {
            get => (double)GetValue(RightTriggerProperty);
            set => SetValue(RightTriggerProperty, value);
        }

        // L3 / R3 Buttons
        public static readonly DependencyProperty LeftThumbProperty =
            DependencyProperty.Register(nameof(LeftThumb), typeof(bool), typeof(GamepadVisualizer), new PropertyMetadata(false));

        /// <summary>
        /// Registered without a change callback, so it has no effect on the computed offsets.
        /// </summary>
        public bool LeftThumb
        {
            get => (bool)GetValue(LeftThumbProperty);
            set => SetValue(LeftThumbProperty, value);
        }

        public static readonly DependencyProperty RightThumbProperty =
            DependencyProperty.Register(nameof(RightThumb), typeof(bool), typeof(GamepadVisualizer), new PropertyMetadata(false));

        public bool RightThumb
        {
            get => (bool)GetValue(RightThumbProperty);
            set => SetValue(RightThumbProperty, value);
        }

        // Tuning Properties
        public static readonly DependencyProperty StickOffsetPercentProperty =
            DependencyProperty.Register(nameof(StickOffsetPercent), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.025, OnTuningChanged));

        /// <summary>
        /// Fraction of BaseImageSize used as the largest stick movement; the default 0.025 gives
        /// 25.6 pixels.
        /// </summary>
        public double StickOffsetPercent
        {
            get => (double)GetValue(StickOffsetPercentProperty);
            set => SetValue(StickOffsetPercentProperty, value);
        }

        public static readonly DependencyProperty TriggerOffsetPercentProperty =
            DependencyProperty.Register(nameof(TriggerOffsetPercent), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.03, OnTuningChanged));

        /// <summary>
        /// Fraction of BaseImageSize used as full trigger travel; the default 0.03 gives 30.72
        /// pixels.
        /// </summary>
        public double TriggerOffsetPercent
        {
            get => (double)GetValue(TriggerOffsetPercentProperty);
            set => SetValue(TriggerOffsetPercentProperty, value);
        }

        public static readonly DependencyProperty ControllerScaleProperty =
            DependencyProperty.Register(nameof(ControllerScale), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(1.0));

        /// <summary>
        /// Has no change callback and does not enter the offset calculation in this class.
        /// </summary>
        public double ControllerScale
        {
            get => (double)GetValue(ControllerScaleProperty);
            set => SetValue(ControllerScaleProperty, value);
        }

        public static readonly DependencyProperty ShowGyroInfoProperty =
            DependencyProperty.Register(nameof(ShowGyroInfo), typeof(bool), typeof(GamepadVisualizer), new PropertyMetadata(false));

        /// <summary>
        /// The gyro values and flags below have no callbacks here; they only store values for
        /// bindings.
        /// </summary>
        public bool ShowGyroInfo
        {
            get => (bool)GetValue(ShowGyroInfoProperty);
            set => SetValue(ShowGyroInfoProperty, value);
        }

        public static readonly DependencyProperty IsGyroActiveProperty =
            DependencyProperty.Register(nameof(IsGyroActive), typeof(bool), typeof(GamepadVisualizer), new PropertyMetadata(false));

        public bool IsGyroActive
        {
            get => (bool)GetValue(IsGyroActiveProperty);
            set => SetValue(IsGyroActiveProperty, value);
        }

        public static readonly DependencyProperty GyroPitchProperty =
            DependencyProperty.Register(nameof(GyroPitch), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));

        public double GyroPitch
        {
            get => (double)GetValue(GyroPitchProperty);
            set => SetValue(GyroPitchProperty, value);
        }

        public static readonly DependencyProperty GyroYawProperty =
            DependencyProperty.Register(nameof(GyroYaw), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));

        public double GyroYaw
        {
            get => (double)GetValue(GyroYawProperty);
            set => SetValue(GyroYawProperty, value);
        }

        public static readonly DependencyProperty GyroRollProperty =
            DependencyProperty.Register(nameof(GyroRoll), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));

        public double GyroRoll
        {
            get => (double)GetValue(GyroRollProperty);
            set => SetValue(GyroRollProperty, value);
        }

        // Gyro Triggers
        public static readonly DependencyProperty IsTapProperty =
            DependencyProperty.Register(nameof(IsTap), typeof(bool), typeof(GamepadVisualizer), new PropertyMetadata(false));

        /// <summary>
        /// Stored only; nothing in this class reads it.
        /// </summary>
        public bool IsTap
        {
            get => (bool)GetValue(IsTapProperty);
            set => SetValue(IsTapProperty, value);
        }

        public static readonly DependencyProperty IsShakeProperty =
            DependencyProperty.Register(nameof(IsShake), typeof(bool), typeof(GamepadVisualizer), new PropertyMetadata(false));

        public bool IsShake
        {
            get => (bool)GetValue(IsShakeProperty);
            set => SetValue(IsShakeProperty, value);
        }

        // Computed Properties for Binding
        // Left Stick
        public static readonly DependencyPropertyKey LeftStickOffsetXPropertyKey = DependencyProperty.RegisterReadOnly(nameof(LeftStickOffsetX), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        /// <summary>
        /// Bindings read through this public property; writes must go through the key, because
        /// SetValue with a read-only property's plain DependencyProperty throws.
        /// </summary>
        public static readonly DependencyProperty LeftStickOffsetXProperty = LeftStickOffsetXPropertyKey.DependencyProperty;

        /// <summary>
        /// Horizontal pixel shift of the left stick image, written only by UpdateOffsets.
        /// </summary>
        public double LeftStickOffsetX
        {
            get => (double)GetValue(LeftStickOffsetXProperty);
            set => SetValue(LeftStickOffsetXPropertyKey, value);
        }

        public static readonly DependencyPropertyKey LeftStickOffsetYPropertyKey = DependencyProperty.RegisterReadOnly(nameof(LeftStickOffsetY), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty LeftStickOffsetYProperty = LeftStickOffsetYPropertyKey.DependencyProperty;

        public double LeftStickOffsetY
        {
            get => (double)GetValue(LeftStickOffsetYProperty);
            set => SetValue(LeftStickOffsetYPropertyKey, value);
        }

        // Right Stick
        public static readonly DependencyPropertyKey RightStickOffsetXPropertyKey = DependencyProperty.RegisterReadOnly(nameof(RightStickOffsetX), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty RightStickOffsetXProperty = RightStickOffsetXPropertyKey.DependencyProperty;

        public double RightStickOffsetX
        {
            get => (double)GetValue(RightStickOffsetXProperty);
            set => SetValue(RightStickOffsetXPropertyKey, value);
        }

        public static readonly DependencyPropertyKey RightStickOffsetYPropertyKey = DependencyProperty.RegisterReadOnly(nameof(RightStickOffsetY), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty RightStickOffsetYProperty = RightStickOffsetYPropertyKey.DependencyProperty;

        public double RightStickOffsetY
        {
            get => (double)GetValue(RightStickOffsetYProperty);
            set => SetValue(RightStickOffsetYPropertyKey, value);
        }

        // Triggers
        public static readonly DependencyPropertyKey LeftTriggerOffsetPropertyKey = DependencyProperty.RegisterReadOnly(nameof(LeftTriggerOffset), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty LeftTriggerOffsetProperty = LeftTriggerOffsetPropertyKey.DependencyProperty;

        public double LeftTriggerOffset
        {
            get => (double)GetValue(LeftTriggerOffsetProperty);
            set => SetValue(LeftTriggerOffsetPropertyKey, value);
        }

        public static readonly DependencyPropertyKey RightTriggerOffsetPropertyKey = DependencyProperty.RegisterReadOnly(nameof(RightTriggerOffset), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty RightTriggerOffsetProperty = RightTriggerOffsetPropertyKey.DependencyProperty;

        public double RightTriggerOffset
        {
            get => (double)GetValue(RightTriggerOffsetProperty);
            set => SetValue(RightTriggerOffsetPropertyKey, value);
        }

        /// <summary>
        /// Shared callback for all six analog inputs; any single change recomputes every offset.
        /// </summary>
        static void OnInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viz = (GamepadVisualizer)d;
            viz.UpdateOffsets();
        }

        /// <summary>
        /// Lets a change to a travel percentage take effect at once, without waiting for new input.
        /// </summary>
        static void OnTuningChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viz = (GamepadVisualizer)d;
            viz.UpdateOffsets();
        }

        /// <summary>
        /// Scales the inputs by their travel. With LeftStickX 0.5, LeftStickY 1.0 and the default
        /// 0.025, the travel is 25.6, so the X offset is 12.8 and the Y offset is -25.6, which
        /// moves the stick up. RightTrigger 1.0 at 0.03 gives 30.72.
        /// </summary>
        private void UpdateOffsets()
        {
            // Sticks
            // 2.5% of 1024 = 25.6px max travel
            double maxStickTravel = BaseImageSize * StickOffsetPercent;

            LeftStickOffsetX = LeftStickX * maxStickTravel;
            // Negated so that pushing the stick up (positive Y) gives a negative canvas offset.
            LeftStickOffsetY = -LeftStickY * maxStickTravel; // Invert Y

            RightStickOffsetX = RightStickX * maxStickTravel;
            RightStickOffsetY = -RightStickY * maxStickTravel; // Invert Y

            // Triggers
            // 3% of 1024 = 30.7px travel
            double maxTriggerTravel = BaseImageSize * TriggerOffsetPercent;
            LeftTriggerOffset = LeftTrigger * maxTriggerTravel;
            RightTriggerOffset = RightTrigger * maxTriggerTravel;
        }

        /// <summary>
        /// Null until a layout has been deserialized, and also null when the file holds the JSON
        /// null literal.
        /// </summary>
        public GamepadLayout? CurrentLayout => _currentLayout;

        /// <summary>
        /// Tries a fixed absolute path first, then Data\gamepad_layout.json beside the executable.
        /// If neither exists, nothing changes and any previously loaded layout stays in place.
        /// Every exception is swallowed, so a bad file leaves the highlights where the XAML puts
        /// them.
        /// </summary>
        public void LoadLayout()
        {
            try
            {
                string jsonPath = @"D:\Develop-AI\AmdHandheldControl\MainApp\Data\gamepad_layout.json";
                if (!System.IO.File.Exists(jsonPath))
                {
                    // Fallback location, resolved against the application's base directory.
                    jsonPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "gamepad_layout.json");
                }

                if (System.IO.File.Exists(jsonPath))
                {
                    string json = System.IO.File.ReadAllText(jsonPath);
                    // Case-insensitive matching lets camelCase or PascalCase keys in the file fill
                    // the same properties.
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    _currentLayout = JsonSerializer.Deserialize<GamepadLayout>(json, options);
                    
                    if (_currentLayout != null)
                    {
                        // Replaced with an empty list so the Exists call here and the Find call in
                        // the drag handler don't fail on a null list.
                        if (_currentLayout.Elements == null)
                        {
                            _currentLayout.Elements = new List<LayoutElement>();
                        }
                        
                        // BtnGuide Patch (Legacy JSON compatibility)
                        if (!_currentLayout.Elements.Exists(e => e.Id == "BtnGuide"))
                        {
                            // Default position in layout coordinates; after the 112/212 shift
                            // applied below it lands at canvas (497, 462).
                            _currentLayout.Elements.Add(new LayoutElement
                            {
                                Id = "BtnGuide",
                                X = 385,
                                Y = 250,
                                Width = 60,
                                Height = 60
                            });
                        }
                    }

                    // Highlights are positioned only when both the element list and the
                    // FeedbackOverlay canvas are present.
                    if (_currentLayout?.Elements != null && FindName("FeedbackOverlay") is Canvas overlay)
                    {
                        foreach (var el in _currentLayout.Elements)
                        {
                            // Highlight elements are named after the layout Id with a "_Highlight"
                            // suffix; entries with no matching named element are skipped.
                            string hlName = $"{el.Id}_Highlight";
                            if (overlay.FindName(hlName) is FrameworkElement hl)
                            {
                                // A width or height of zero or less keeps the size set in XAML.
                                if (el.Width > 0) hl.Width = el.Width;
                                if (el.Height > 0) hl.Height = el.Height;

                                // Layout coordinates are measured from an origin 112 px right and
                                // 212 px down from the overlay's origin; the mouse-up handler
                                // subtracts the same numbers. For example, X = 385 becomes Left =
                                // 497.
                                double offsetX = 112;
                                double offsetY = 212;

                                Canvas.SetLeft(hl, el.X + offsetX);
                                Canvas.SetTop(hl, el.Y + offsetY);
                                // NaN clears any Right value from XAML, so the Left value set
                                // above decides the horizontal position.
                                Canvas.SetRight(hl, double.NaN); // Unset Right to maintain relative positioning if needed
                                
                                // In edit mode each highlight shows at 0.3 opacity and gets the
                                // drag handlers; otherwise it stays invisible until SetButtonState
                                // raises its opacity.
                                if (_currentLayout.EditMode)
                                {
                                    hl.Cursor = Cursors.Hand;
                                    hl.MouseLeftButtonDown += Control_MouseLeftButtonDown;
                                    hl.MouseLeftButtonUp += Control_MouseLeftButtonUp;
                                    hl.MouseMove += Control_MouseMove;
                                    hl.Opacity = 0.3;
                                }
                                else
                                {
                                    hl.Opacity = 0;
                                }
                                // Made visible even at zero opacity, so that only the opacity has
                                // to change when a button is pressed.
                                hl.Visibility = Visibility.Visible;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Ignore layout loading errors
            }
        }

        /// <summary>
        /// Drag state shared by the three mouse handlers; only one element is dragged at a time.
        /// </summary>
        private bool _isDragging;
        private FrameworkElement? _draggedElement;
        /// <summary>
        /// Point inside the element where the button went down, kept so the element doesn't jump to
        /// put its corner under the pointer.
        /// </summary>
        private Point _clickOffset;
        private GamepadLayout? _currentLayout;

        /// <summary>
        /// Capturing the mouse keeps move and up events coming to this element when the pointer
        /// leaves it. The high Z index draws it above its siblings.
        /// </summary>
        private void Control_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_currentLayout?.EditMode == true)
            {
                if (sender is FrameworkElement element)
                {
                    _isDragging = true;
                    _draggedElement = element;
                    _clickOffset = e.GetPosition(element);
                    element.CaptureMouse();
                    Panel.SetZIndex(element, 1000);
                }
            }
        }

        /// <summary>
        /// Places the element so the grab point follows the pointer. A press at (10, 5) inside the
        /// element with the pointer at (300, 200) on the overlay gives Left 290 and Top 195.
        /// </summary>
        private void Control_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isDragging && _draggedElement != null)
            {
                if (FindName("FeedbackOverlay") is not Canvas overlay) return;

                var p = e.GetPosition(overlay);
                
                // Canvas coordinates relative to overlay origin
                double newLeft = p.X - _clickOffset.X;
                double newTop = p.Y - _clickOffset.Y;

                Canvas.SetLeft(_draggedElement, newLeft);
                Canvas.SetTop(_draggedElement, newTop);
            }
        }

        /// <summary>
        /// Converts the dropped canvas position back to layout coordinates and saves the file after
        /// every drop. Left 497 becomes X 385.
        /// </summary>
        private void Control_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isDragging && _draggedElement != null)
            {
                _isDragging = false;
                _draggedElement.ReleaseMouseCapture();

                // Update model
                string name = _draggedElement.Name;
                // Recovers the layout Id from the element name by removing the suffix that
                // LoadLayout added.
                string id = name.Replace("_Highlight", "");
                
                // The drag handlers are attached only after Elements has been made non-null, so
                // the list exists here.
                var layoutEl = _currentLayout!.Elements.Find(x => x.Id == id);
                if (layoutEl != null)
                {
                    // Inverse of the load offsets
                    double offsetX = 112;
                    double offsetY = 212;

                    layoutEl.X = Canvas.GetLeft(_draggedElement) - offsetX;
                    layoutEl.Y = Canvas.GetTop(_draggedElement) - offsetY;
                    
                    SaveLayout();
                }
                
                // Cleared whether or not a matching layout entry was found, which ends the drag.
                _draggedElement = null;
            }
        }

        /// <summary>
        /// Writes indented JSON to the fixed absolute path only, not to the fallback path the
        /// layout may have been read from. Errors are ignored.
        /// </summary>
        private void SaveLayout()
        {
            try
            {
                if (_currentLayout == null) return;
                
                // Save to source
                string jsonPath = @"D:\Develop-AI\AmdHandheldControl\MainApp\Data\gamepad_layout.json";
                
                var options = new JsonSerializerOptions { WriteIndented = true };
                // Default options write the C# property names as they are; the case-insensitive
                // read in LoadLayout accepts them.
                string json = JsonSerializer.Serialize(_currentLayout, options);
                System.IO.File.WriteAllText(jsonPath, json);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Maps input names to highlight names. A press sets opacity 0.7; a release returns to 0.3
        /// in edit mode or 0 otherwise. If the overlay or the named element is missing, nothing
        /// happens. For example, "Back" goes to BtnSelect_Highlight.
        /// </summary>
        public void SetButtonState(string buttonId, bool pressed)
        {
            // Handle ID variations
            string hlName = buttonId;
            switch (buttonId)
            {
                case "ButtonA": hlName = "BtnA_Highlight"; break;
                case "ButtonB": hlName = "BtnB_Highlight"; break;
                case "ButtonX": hlName = "BtnX_Highlight"; break;
                case "ButtonY": hlName = "BtnY_Highlight"; break;
                case "DPadUp": hlName = "DpadU_Highlight"; break;
                case "DPadDown": hlName = "DpadD_Highlight"; break;
                case "DPadLeft": hlName = "DpadL_Highlight"; break;
                case "DPadRight": hlName = "DpadR_Highlight"; break;
                case "Start": hlName = "BtnStart_Highlight"; break;
                case "Back": hlName = "BtnSelect_Highlight"; break;
                case "LeftShoulder": hlName = "BtnL1_Highlight"; break;
                case "RightShoulder": hlName = "BtnR1_Highlight"; break;
                case "LeftThumb": hlName = "StickL_Highlight"; break;
                case "RightThumb": hlName = "StickR_Highlight"; break;
                // Both names drive the same highlight, the BtnGuide entry that LoadLayout adds
                // when the file lacks it.
                case "Guide":
                case "Home":
                    hlName = "BtnGuide_Highlight"; 
                    break;
                // Names that are already layout Ids only get the suffix, so "BtnL2" becomes
                // "BtnL2_Highlight".
                default: hlName = buttonId + "_Highlight"; break;
            }

            if (FindName("FeedbackOverlay") is Canvas overlay)
            {
                if (overlay.FindName(hlName) is FrameworkElement el)
                {

                    // Uses the same resting opacity that LoadLayout set, so a released button
                    // looks as it did before the press.
                    double baseOpacity = _currentLayout?.EditMode == true ? 0.3 : 0.0;
                    el.Opacity = pressed ? 0.7 : baseOpacity;
                }
            }
        }

        /// <summary>
        /// Shape of the layout JSON; the whole object is written back by SaveLayout, so fields that
        /// are never read here survive the save.
        /// </summary>
        public class GamepadLayout
        {
            public string? LayoutName { get; set; }
            /// <summary>
            /// Read from the file; it decides whether LoadLayout makes the highlights draggable.
            /// </summary>
            public bool EditMode { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public List<LayoutElement>? Elements { get; set; }
        }

        /// <summary>
        /// One highlight entry. X and Y are in layout coordinates, before the 112/212 shift, and
        /// Width or Height of zero or less keeps the XAML size.
        /// </summary>
        public class LayoutElement
        {
            public string? Id { get; set; }
            public string? Type { get; set; }
            public string? View { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
        }
    }
}
