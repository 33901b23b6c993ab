/*
 * Draws live gamepad input over a controller image. Each stick, trigger or tuning-percentage
 * change runs UpdateOffsets, which recomputes all six pixel offsets into read-only dependency
 * properties. On Loaded, LoadLayout reads a JSON layout, adds a Guide entry when it is missing,
 * and places each element's highlight on the FeedbackOverlay canvas at zero opacity.
 * SetButtonState then maps a button Id to a highlight name and changes only that element's
 * opacity. Two converters turn a sensor value into an indicator position or bar width, or into a
 * below-zero flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OverlayApp.UserControls
{
    public partial class GamepadVisualizer : UserControl
    {
        // 画像の基準高さ(100%拡大時)、Height値によるスケーリングが行われる前の画像本来の大きさ
        private const double BaseImageSize = 1024.0;

        // ドラッグ状態管理
        private bool _isDragging = false;
        private FrameworkElement? _draggedElement;
        private Point _clickOffset;
        /// <summary>
        /// Set by LoadLayout from the parsed JSON and exposed through CurrentLayout; it stays null
        /// until a layout file is found and parsed to a non-null object.
        /// </summary>
        private GamepadLayout? _currentLayout;

        // プロパティ定義
        public static readonly DependencyProperty BodyImageSourceProperty =
            DependencyProperty.Register(nameof(BodyImageSource), typeof(ImageSource), typeof(GamepadVisualizer),
            new PropertyMetadata(new BitmapImage(new Uri("pack://application:,,,/Resources/Images/GamepadWhite/vController.png"))));

        /// <summary>
        /// Every stick and trigger property shares OnInputChanged, so assigning any one value
        /// immediately recomputes all offsets.
        /// </summary>
        public static readonly DependencyProperty LeftStickXProperty =
            DependencyProperty.Register(nameof(LeftStickX), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0, OnInputChanged));
        public static readonly DependencyProperty LeftStickYProperty =
            DependencyProperty.Register(nameof(LeftStickY), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0, OnInputChanged));
        public static readonly DependencyProperty RightStickXProperty =
            DependencyProperty.Register(nameof(RightStickX), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0, OnInputChanged));
        public static readonly DependencyProperty RightStickYProperty =
            DependencyProperty.Register(nameof(RightStickY), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0, OnInputChanged));
        public static readonly DependencyProperty LeftTriggerProperty =
            DependencyProperty.Register(nameof(LeftTrigger), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0, OnInputChanged));
        public static readonly DependencyProperty RightTriggerProperty =
            DependencyProperty.Register(nameof(RightTrigger), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0, OnInputChanged));

        /// <summary>
        /// The thumb-press flags have no change callback, so setting them affects neither the
        /// offsets nor the highlights handled in this class.
        /// </summary>
        public static readonly DependencyProperty LeftThumbProperty =
            DependencyProperty.Register(nameof(LeftThumb), typeof(bool), typeof(GamepadVisualizer), new PropertyMetadata(false));
        public static readonly DependencyProperty RightThumbProperty =
            DependencyProperty.Register(nameof(RightThumb), typeof(bool), typeof(GamepadVisualizer), new PropertyMetadata(false));

        // ジャイロ・センサー関連
        public static readonly DependencyProperty IsGyroActiveProperty =
            DependencyProperty.Register(nameof(IsGyroActive), typeof(bool), typeof(GamepadVisualizer), new PropertyMetadata(false));

        /// <summary>
        /// The gyro, tap and shake properties are plain storage without callbacks; nothing in this
        /// class reads them.
        /// </summary>
        public static readonly DependencyProperty ShowGyroInfoProperty =
            DependencyProperty.Register(nameof(ShowGyroInfo), typeof(bool), typeof(GamepadVisualizer), new PropertyMetadata(false));

        public static readonly DependencyProperty GyroPitchProperty =
            DependencyProperty.Register(nameof(GyroPitch), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty GyroYawProperty =
            DependencyProperty.Register(nameof(GyroYaw), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty GyroRollProperty =
            DependencyProperty.Register(nameof(GyroRoll), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty IsTapProperty =
            DependencyProperty.Register(nameof(IsTap), typeof(bool), typeof(GamepadVisualizer), new PropertyMetadata(false));
        public static readonly DependencyProperty IsShakeProperty =
            DependencyProperty.Register(nameof(IsShake), typeof(bool), typeof(GamepadVisualizer), new PropertyMetadata(false));

        // チューニング・スケール設定用
        public static readonly DependencyProperty StickOffsetPercentProperty =
            DependencyProperty.Register(nameof(StickOffsetPercent), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.025, OnTuningChanged));
        /// <summary>
        /// Both percentages are fractions of BaseImageSize: the trigger default 0.03 gives 1024 ×
        /// 0.03 = 30.72 px at full press, and the stick default 0.025 gives 25.6 px at full
        /// deflection; changing either reruns UpdateOffsets via OnTuningChanged.
        /// </summary>
        public static readonly DependencyProperty TriggerOffsetPercentProperty =
            DependencyProperty.Register(nameof(TriggerOffsetPercent), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.03, OnTuningChanged));
        /// <summary>
        /// ControllerScale has no callback and is not part of the offset calculation, so the
        /// offsets stay in unscaled image pixels whatever its value.
        /// </summary>
        public static readonly DependencyProperty ControllerScaleProperty =
            DependencyProperty.Register(nameof(ControllerScale), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(1.0));

        // 計算済みオフセットプロパティ
        public static readonly DependencyPropertyKey LeftStickOffsetXPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(LeftStickOffsetX), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        /// <summary>
        /// Writing this value needs the key, which the matching property setter passes to SetValue;
        /// this public DependencyProperty is the identifier used for reading.
        /// </summary>
        public static readonly DependencyProperty LeftStickOffsetXProperty = LeftStickOffsetXPropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey LeftStickOffsetYPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(LeftStickOffsetY), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty LeftStickOffsetYProperty = LeftStickOffsetYPropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey RightStickOffsetXPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(RightStickOffsetX), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty RightStickOffsetXProperty = RightStickOffsetXPropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey RightStickOffsetYPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(RightStickOffsetY), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty RightStickOffsetYProperty = RightStickOffsetYPropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey LeftTriggerOffsetPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(LeftTriggerOffset), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty LeftTriggerOffsetProperty = LeftTriggerOffsetPropertyKey.DependencyProperty;

        public static readonly DependencyPropertyKey RightTriggerOffsetPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(RightTriggerOffset), typeof(double), typeof(GamepadVisualizer), new PropertyMetadata(0.0));
        public static readonly DependencyProperty RightTriggerOffsetProperty = RightTriggerOffsetPropertyKey.DependencyProperty;

        // プロパティ実体
        public ImageSource BodyImageSource { get => (ImageSource)GetValue(BodyImageSourceProperty); set => SetValue(BodyImageSourceProperty, value); }
        public double LeftStickX { get => (double)GetValue(LeftStickXProperty); set => SetValue(LeftStickXProperty, value); }
        public double LeftStickY { get => (double)GetValue(LeftStickYProperty); set => SetValue(LeftStickYProperty, value); }
        public double RightStickX { get => (double)GetValue(RightStickXProperty); set => SetValue(RightStickXProperty, value); }
        public double RightStickY { get => (double)GetValue(RightStickYProperty); set => SetValue(RightStickYProperty, value); }
        public double LeftTrigger { get => (double)GetValue(LeftTriggerProperty); set => SetValue(LeftTriggerProperty, value); }
        public double RightTrigger { get => (double)GetValue(RightTriggerProperty); set => SetValue(RightTriggerProperty, value); }
        public bool LeftThumb { get => (bool)GetValue(LeftThumbProperty); set => SetValue(LeftThumbProperty, value); }
        public bool RightThumb { get => (bool)GetValue(RightThumbProperty); set => SetValue(RightThumbProperty, value); }
        
        public bool IsGyroActive { get => (bool)GetValue(IsGyroActiveProperty); set => SetValue(IsGyroActiveProperty, value); }
        public bool ShowGyroInfo { get => (bool)GetValue(ShowGyroInfoProperty); set => SetValue(ShowGyroInfoProperty, value); }
        public double GyroPitch { get => (double)GetValue(GyroPitchProperty); set => SetValue(GyroPitchProperty, value); }
        public double GyroYaw { get => (double)GetValue(GyroYawProperty); set => SetValue(GyroYawProperty, value); }
        public double GyroRoll { get => (double)GetValue(GyroRollProperty); set => SetValue(GyroRollProperty, value); }
        public bool IsTap { get => (bool)GetValue(IsTapProperty); set => SetValue(IsTapProperty, value); }
        public bool IsShake { get => (bool)GetValue(IsShakeProperty); set => SetValue(IsShakeProperty, value); }
        
        public double StickOffsetPercent { get => (double)GetValue(StickOffsetPercentProperty); set => SetValue(StickOffsetPercentProperty, value); }
        public double TriggerOffsetPercent { get => (double)GetValue(TriggerOffsetPercentProperty); set => SetValue(TriggerOffsetPercentProperty, value); }
        public double ControllerScale { get => (double)GetValue(ControllerScaleProperty); set => SetValue(ControllerScaleProperty, value); }

        /// <summary>
        /// These setters write through the property keys, and UpdateOffsets is the only code here
        /// that assigns them.
        /// </summary>
        public double LeftStickOffsetX { get => (double)GetValue(LeftStickOffsetXProperty); set => SetValue(LeftStickOffsetXPropertyKey, value); }
        public double LeftStickOffsetY { get => (double)GetValue(LeftStickOffsetYProperty); set => SetValue(LeftStickOffsetYPropertyKey, value); }
        public double RightStickOffsetX { get => (double)GetValue(RightStickOffsetXProperty); set => SetValue(RightStickOffsetXPropertyKey, value); }
        public double RightStickOffsetY { get => (double)GetValue(RightStickOffsetYProperty); set => SetValue(RightStickOffsetYPropertyKey, value); }
        public double LeftTriggerOffset { get => (double)GetValue(LeftTriggerOffsetProperty); set => SetValue(LeftTriggerOffsetPropertyKey, value); }
        public double RightTriggerOffset { get => (double)GetValue(RightTriggerOffsetProperty); set => SetValue(RightTriggerOffsetPropertyKey, value); }

        public GamepadVisualizer()
        {
            InitializeComponent();
            // Loading runs on each Loaded event rather than once; because WPF raises Loaded every
            // time the control joins a visual tree, re-adding it re-reads the file and resets
            // every highlight to transparent.
            this.Loaded += (s, e) => LoadLayout();
        }

        /// <summary>
        /// Ignores which property changed and recomputes every offset, which is only a handful of
        /// multiplications.
        /// </summary>
        private static void OnInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GamepadVisualizer)d).UpdateOffsets();
        }

        /// <summary>
        /// Does the same work as OnInputChanged for the two percentage properties.
        /// </summary>
        private static void OnTuningChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GamepadVisualizer)d).UpdateOffsets();
        }

        /// <summary>
        /// Each offset is input × BaseImageSize × percentage; for example LeftStickX = 0.5 with the
        /// default 0.025 gives 0.5 × 25.6 = 12.8 px. Inputs are not clamped, so larger magnitudes
        /// scale proportionally.
        /// </summary>
        private void UpdateOffsets()
        {
            // スティックのオフセット計算
            double stickPxOffset = (BaseImageSize) * StickOffsetPercent;
            LeftStickOffsetX = LeftStickX * stickPxOffset;
            // With the default tuning, LeftStickY = 1 yields −25.6, moving the stick image up
            // because screen Y grows downward.
            LeftStickOffsetY = -LeftStickY * stickPxOffset; // Y軸は上が正なので反転
            RightStickOffsetX = RightStickX * stickPxOffset;
            RightStickOffsetY = -RightStickY * stickPxOffset;

            // トリガーのオフセット計算（縮み方向）
            double triggerPxOffset = (BaseImageSize) * TriggerOffsetPercent;
            // LeftTrigger = 1 gives 30.72 px with the default tuning, and 0 leaves the trigger at
            // rest.
            LeftTriggerOffset = LeftTrigger * triggerPxOffset;
            RightTriggerOffset = RightTrigger * triggerPxOffset;
        }

        #region Layout Management

        /// <summary>
        /// Null until LoadLayout parses a file; callers receive the same instance, including any
        /// Guide entry added in memory.
        /// </summary>
        public GamepadLayout? CurrentLayout => _currentLayout;

        public void LoadLayout()
        {
            // Any exception from file access or parsing ends the load quietly; highlights already
            // positioned before the failure keep their new placement.
            try
            {
                // 開発時はソースディレクトリのファイルを優先して読み込む
                string path = @"D:\Develop-AI\AmdHandheldControl\MainApp\Data\gamepad_layout.json";
                
                if (!File.Exists(path))
                {
                    // 見つからない場合は出力ディレクトリを探す
                    path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "gamepad_layout.json");
                }

                // If neither file exists, _currentLayout and all highlights keep their previous
                // state.
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                    // Deserialize returns null for a JSON literal null, and it throws
                    // JsonException for malformed text, which the catch absorbs.
                    _currentLayout = JsonSerializer.Deserialize<GamepadLayout>(json, options);

                    if (_currentLayout != null)
                    {
                        // Guideボタンが存在しない場合は強制的に追加（既存のJSONファイルを上書きせずにメモリ上で補完）
                        if (_currentLayout.Elements == null) _currentLayout.Elements = new List<LayoutElement>();
                        // The Id comparison is exact and case-sensitive, so an entry with Id
                        // "btnguide" does not count as present.
                        if (!_currentLayout.Elements.Exists(e => e.Id == "BtnGuide"))
                        {
                            // The added entry is in image coordinates, so it lands at canvas
                            // position (385 + 112, 250 + 212) = (497, 462).
                            _currentLayout.Elements.Add(new LayoutElement { Id = "BtnGuide", X = 385, Y = 250, Width = 60, Height = 60 });
                        }
                    }

                    // ハイライト要素にレイアウト情報を適用
                    if (_currentLayout?.Elements != null && FeedbackOverlay != null)
                    {
                        // Elements whose Id has no matching named highlight are skipped; a null Id
                        // searches for the bare name "_Highlight".
                        foreach (var el in _currentLayout.Elements)
                        {
                            // 命名規則: {ID}_Highlight
                            string highlightName = el.Id + "_Highlight";
                            var uiEl = FeedbackOverlay.FindName(highlightName) as FrameworkElement;

                            if (uiEl != null)
                            {
                                // 幅と高さの調整
                                if (el.Width > 0) uiEl.Width = el.Width;
                                // A zero or negative size in the JSON keeps the size the element
                                // already has.
                                if (el.Height > 0) uiEl.Height = el.Height;

                                // 座標の調整 (Canvasの左上からの絶対配置)
                                // 座標系変換ロジック (Designer基準: (0,0)にImageが原点)
                                // Designer Pos = Image Pos + (112, 212)
                                double offsetX = 112; 
                                // Layout X and Y are measured from the image origin, and adding
                                // (112, 212) converts them to canvas coordinates: X = 100, Y = 50
                                // becomes Left 212, Top 262.
                                double offsetY = 212;

                                Canvas.SetLeft(uiEl, el.X + offsetX);
                                Canvas.SetTop(uiEl, el.Y + offsetY);
                                
                                // Right指定の解除
                                Canvas.SetRight(uiEl, double.NaN);
                                
                                // 初期状態では透明にしておき、入力時に表示する
                                uiEl.Opacity = 0;
                                // The element is made visible but transparent, so SetButtonState
                                // only has to change Opacity to show or hide it.
                                uiEl.Visibility = Visibility.Visible;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unknown Ids and missing elements do nothing. The method relies on LoadLayout having set
        /// Visibility, because only Opacity changes here: 0.7 when pressed and 0 when released.
        /// </summary>
        public void SetButtonState(string buttonId, bool pressed)
        {
            // IDマッピング (GamepadLayout.IdはSettingsWindowで定義された "ButtonA", "DPadUp" 等のIDを使用)
            // それをハイライト表示名 "BtnA_Highlight", "DpadU_Highlight" に変換する
            string targetName = buttonId;
            // Input Ids differ from highlight names: "ButtonA" becomes "BtnA_Highlight", "Back"
            // becomes "BtnSelect_Highlight", and both "Guide" and "Home" reach the same highlight.
            switch (buttonId)
            {
                case "ButtonA": targetName = "BtnA_Highlight"; break;
                case "ButtonB": targetName = "BtnB_Highlight"; break;
                case "ButtonX": targetName = "BtnX_Highlight"; break;
                case "ButtonY": targetName = "BtnY_Highlight"; break;
                case "DPadUp": targetName = "DpadU_Highlight"; break;
                case "DPadDown": targetName = "DpadD_Highlight"; break;
                case "DPadLeft": targetName = "DpadL_Highlight"; break;
                case "DPadRight": targetName = "DpadR_Highlight"; break;
                case "Start": targetName = "BtnStart_Highlight"; break;
                case "Back": targetName = "BtnSelect_Highlight"; break;
                case "LeftShoulder": targetName = "BtnL1_Highlight"; break;
                case "RightShoulder": targetName = "BtnR1_Highlight"; break;
                case "LeftThumb": targetName = "StickL_Highlight"; break;
                case "RightThumb": targetName = "StickR_Highlight"; break;
                case "Guide": case "Home": targetName = "BtnGuide_Highlight"; break;
                // Any other Id, such as a layout Id like "BtnGuide", gets the suffix appended
                // directly.
                default:
                    // 標準ID以外の場合、"_Highlight" を付けて試行
                    targetName = buttonId + "_Highlight"; 
                    break;
            }

            if (FeedbackOverlay != null)
            {
                // FindName returns null when the name is not registered, which the check below
                // skips.
                var el = FeedbackOverlay.FindName(targetName) as FrameworkElement;
                if (el != null)
                {
                    el.Opacity = pressed ? 0.7 : 0.0; // 押されていたら半透明で表示
                }
            }
        }
        #endregion

        // レイアウト定義クラス
        public class GamepadLayout
        {
            /// <summary>
            /// Property names match JSON keys without regard to case because LoadLayout sets
            /// PropertyNameCaseInsensitive.
            /// </summary>
            public string? LayoutName { get; set; }
            public bool EditMode { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            /// <summary>
            /// Null when the JSON lacks the key; LoadLayout replaces null with an empty list before
            /// adding the Guide entry.
            /// </summary>
            public List<LayoutElement>? Elements { get; set; }
        }

        public class LayoutElement
        {
            /// <summary>
            /// The Id plus "_Highlight" names the overlay element that LoadLayout positions.
            /// </summary>
            public string? Id { get; set; }
            public string? Type { get; set; } // "Label", "Button", etc.
            public string? View { get; set; } // "Gamepad", "Overlay"
            
            /// <summary>
            /// X and Y are relative to the controller image, not the canvas; LoadLayout adds (112,
            /// 212) to them.
            /// </summary>
            public double X { get; set; }
            public double Y { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
        }
    }

    // センサーデータを正規化して表示制御するための変換クラス
    public class SensorNormalizationConverter : IMultiValueConverter
    {
        // values[0]: Value (-1.0 to 1.0)
        // values[1]: SourceWidth (Sensor Box Width, e.g. 100)
        // parameter: "Position" or "BarWidth"
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A null array, a short array or a non-double value returns 0.0; a boxed int or float
            // also fails the double test.
            if (values == null || values.Length < 2) return 0.0;

            double val;
            if (values[0] is double v) val = v;
            else return 0.0;

            double boxWidth;
            if (values[1] is double w) boxWidth = w;
            else return 0.0;

            // The mode is compared as an exact, case-sensitive string. For "BarWidth" with box
            // 100, val −0.6 gives 0.6 × 50 = 30, dropping the sign.
            string? mode = parameter as string;

            // Widths below 10 are rejected because the Position clamp's upper bound, boxWidth −
            // 10, would fall below its lower bound of 0, and Math.Clamp throws when max < min.
            if (boxWidth < 10) return 0.0; // 計算不能な場合

            // With box 100: val 0 gives 50 − 5 = 45, centring a 10 px indicator; val 1 gives 95,
            // clamped to 90; val −1 gives −5, clamped to 0.
            if (mode == "Position")
            {
                // (Val + 1) / 2 で 0.0~1.0 に正規化し、ボックス幅を掛けて座標に
                // インジケータ(10px幅)が右にはみ出さないようにClamp処理
                return Math.Clamp(((val + 1.0) / 2.0 * boxWidth) - 5, 0, boxWidth - 10);
            }
            else if (mode == "BarWidth")
            {
                // |Val| * (BoxWidth / 2)
                // 最大1.0で、ボックス半分の幅になる
                return Math.Abs(val) * (boxWidth / 2.0);
            }

            // A null or unrecognised parameter reaches this line.
            return 0.0;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // One-way only; a two-way binding through this converter throws when it writes back.
            throw new NotSupportedException();
        }
    }
    /// <summary>
    /// Returns true only for a boxed double below zero; zero, positive values, NaN, null and any
    /// other type give false.
    /// </summary>
    public class LessThanZeroConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double d)
            {
                return d < 0;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
