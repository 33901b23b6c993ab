/*
 * Shows live accelerometer readings for a motion-capable input source picked in a combo box, and
 * lets the user tune tap sensitivity, idle threshold and tap window. A GyroGamepadMapper raises
 * AccelDataReceived for each sample, and the handler moves it to the UI thread to update axis
 * text, a magnitude circle drawn against a sensitivity circle, and the tap and shake LEDs. Slider
 * values come from ConfigService and are written back when a thumb drag ends. A ConfigChanged
 * event reloads them while _isInitializing is set, so the value-changed handlers skip. An optional
 * overlay circle follows virtual controller state that arrives as JSON over SignalR.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives; 
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using MainApp.Services;
using MainApp.Controls;

namespace MainApp.Pages
{
    public partial class AccelPage : Page
    {
        /// <summary>
        /// Created in the constructor, disposed and set to null in OnUnloaded, and re-created on
        /// the next Loaded, so code outside those paths checks it for null.
        /// </summary>
        private GyroGamepadMapper _gamepadMapper;
        /// <summary>
        /// Set while LoadSettings assigns slider values, so the ValueChanged handlers return early
        /// instead of redoing the text and circle work that LoadSettings already does.
        /// </summary>
        private bool _isInitializing = true;
        private const float GravityAlpha = 0.98f; 

        // Track selected sensor ID for logging
        private string _currentSensorId;

        public AccelPage()
        {
            InitializeComponent();

            // DragCompleted bubbles up from each slider's Thumb, so the config is written once
            // when a drag ends rather than on every intermediate value.
            TapSensitivitySlider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(OnSliderDragCompleted));
            IdleThresholdSlider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(OnSliderDragCompleted));
            TapWindowSlider.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(OnSliderDragCompleted));

            _gamepadMapper = new GyroGamepadMapper();
            _gamepadMapper.Enable(); 
            _gamepadMapper.AccelDataReceived += OnAccelDataReceived;
            ConfigService.Instance.ConfigChanged += OnConfigChanged;
            
            // Runs with _isInitializing still true, so slider ValueChanged events raised by these
            // assignments are ignored.
            LoadSettings();
            _isInitializing = false;
            
            this.Loaded += async (s, e) => 
            {
               // Unloading disposed the mapper; a page shown again gets a new one, whose target
               // LoadSensors sets through the sensor selection.
               if (_gamepadMapper == null)
               {
                   _gamepadMapper = new GyroGamepadMapper();
                   _gamepadMapper.Enable();
                   _gamepadMapper.AccelDataReceived += OnAccelDataReceived;
               }
               // Sensors load before the InputSourcesChanged subscription, so the first list comes
               // from this call rather than from the event.
               await LoadSensors();
               App.SignalR.InputSourcesChanged += OnInputSourcesChanged;
            };
            // Loaded subscribes again each time the page is shown, so this removal keeps a
            // re-shown page from holding two InputSourcesChanged handlers.
            this.Unloaded += (s, e) => 
            {
                App.SignalR.InputSourcesChanged -= OnInputSourcesChanged;
            };
            
            this.Unloaded += OnUnloaded; // Keep existing Unloaded for AccelPage specific cleanup
        }

        private void OnConfigChanged()
        {
            // Invoke runs the reload synchronously on the UI thread that owns the sliders; the
            // flag is raised around it for the same reason as in the constructor.
            Dispatcher.Invoke(() =>
            {
                _isInitializing = true;
                LoadSettings();
                _isInitializing = false;
            });
        }
        
        private async void OnInputSourcesChanged()
        {
            // Marshals the reload onto the UI thread because LoadSensors sets ItemsSource and the
            // selection on the combo box.
            await Dispatcher.InvokeAsync(async () => await LoadSensors());
        }

        /// <summary>
        /// Keeps only sources with HasMotion and picks the target in this order: LastAccelId, then
        /// _currentSensorId, then the first source. With sources A and B and LastAccelId "B", B is
        /// selected. With LastAccelId "C", index 0 is selected and A is stored. An empty list
        /// leaves nothing selected.
        /// </summary>
        private async Task LoadSensors()
        {
            try 
            {
                var sensors = (await App.SignalR.GetInputSources()).Where(s => s.HasMotion).ToList();
                SensorSelectionCombo.ItemsSource = sensors;

                if (sensors.Count > 0)
                {
                    // Restore selection from UiStateService or current state
                    string targetId = !string.IsNullOrEmpty(UiStateService.LastAccelId) ? UiStateService.LastAccelId :
                                    (!string.IsNullOrEmpty(_currentSensorId) ? _currentSensorId : sensors[0].Id);
                    
                    var match = sensors.FirstOrDefault(s => s.Id == targetId);
                    if (match != null)
                    {
                        SensorSelectionCombo.SelectedItem = match;
                    }
                    else
                    {
                        // Default to first if previous selection lost
                        SensorSelectionCombo.SelectedIndex = 0;
                        UiStateService.LastAccelId = sensors[0].Id;
                    }
                }
            }
            catch (Exception ex)
            {
               // On failure the combo box keeps its previous items and selection.
               AppLogger.Log("[AccelPage] Failed to load sensors: " + ex.Message);
            }
        }

        /// <summary>
        /// Unsubscribes from the previous sensor before storing and subscribing to the new one, so
        /// at most one sensor subscription is kept by this page. A selection that is not an
        /// InputSource, such as a cleared one, changes nothing.
        /// </summary>
        private async void OnSensorSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SensorSelectionCombo.SelectedItem is InputSource source)
            {
                // Unsubscribe from previous if valid
                if (_currentSensorId != null)
                {
                     await App.SignalR.UnsubscribeFromSensor(_currentSensorId);
                }

                _currentSensorId = source.Id;
                UiStateService.LastAccelId = source.Id; // Persist selection
                
                if (_gamepadMapper != null)
                {
                    // The mapper can be null between unload and the next load; LoadSensors then
                    // sets the target through this handler once a new mapper exists.
                    _gamepadMapper.SetTargetSensor(source.Id);
                }
                
                // Subscribe to new sensor to receive data
                await App.SignalR.SubscribeToSensor(source.Id);
            }
        }

        /// <summary>
        /// Copies the Accelerometer config into the sliders and their labels: sensitivity and idle
        /// threshold to one decimal in g, window as whole ms.
        /// </summary>
        private void LoadSettings()
        {
            var settings = ConfigService.Instance.Config.Accelerometer;

            TapSensitivitySlider.Value = settings.Sensitivity;
            if (TapSensitivityText != null) TapSensitivityText.Text = $"{settings.Sensitivity:F1} g";

            IdleThresholdSlider.Value = settings.IdleThreshold;
            if (IdleThresholdText != null) IdleThresholdText.Text = $"{settings.IdleThreshold:F1} g";

            TapWindowSlider.Value = settings.TapWindow;
            if (TapWindowText != null) TapWindowText.Text = $"{settings.TapWindow:F0} ms";
            
            // Called directly because OnTapSensitivityChanged skips while _isInitializing is set.
            UpdateThresholdCircle((float)settings.Sensitivity);
        }

        /// <summary>
        /// Disposes the mapper and clears the field so the next Loaded builds a fresh one. It also
        /// drops the vSensor overlay subscription.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (_gamepadMapper != null)
            {
                _gamepadMapper.AccelDataReceived -= OnAccelDataReceived;
                _gamepadMapper.Dispose();
                _gamepadMapper = null!;
            }
            App.SignalR.VControllerStateReceived -= OnVSensorDataReceived;
        }

        private void OnAccelDataReceived(float x, float y, float z, bool isTap, bool isShake, string sourceId)
        {
            // Samples can still arrive while the process shuts down, when no Application exists to
            // dispatch to.
            if (System.Windows.Application.Current == null) return; // Guard against process shutdown

            // Invoke blocks the mapper's calling thread until the UI has been updated for this
            // sample.
            Dispatcher.Invoke(() =>
            {
                AccelXText.Text = $"{x:F2} g";
                AccelYText.Text = $"{y:F2} g";
                AccelZText.Text = $"{z:F2} g";

                // Deviation from 1 g at rest, with a 0.05 g dead band. For (0, 0, 1.03) the
                // magnitude is 1.03 and the deviation 0.03, which becomes 0. For (0, 0, 2) the
                // deviation is 1.0.
                float magnitude = (float)Math.Sqrt(x * x + y * y + z * z);
                float restMagnitude = 1.0f;
                float dynamicMagnitude = Math.Abs(magnitude - restMagnitude);
                if (dynamicMagnitude < 0.05f) dynamicMagnitude = 0f;

                AccelMagnitudeText.Text = $"Magnitude: {magnitude:F2} g";
                
                // The circle colour compares against the live slider value, not the saved config.
                float sensitivity = (float)TapSensitivitySlider.Value;
                UpdateMagnitudeCircle(dynamicMagnitude, sensitivity);

                // A tap starts a timed LED pulse, while the shake LED follows the flag on every
                // sample.
                if (isTap) TriggerSingleTap();
                ActivateShake(isShake);
                
                AccelStatusText.Text = "Accelerometer: Active";
                AccelStatusText.Foreground = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#2E7D32")
                );
            });
        }

        /// <summary>
        /// 3 g fills the 300 px canvas and the circle stays centred. A value of 1.5 gives 150 px at
        /// offset 75. Below the sensitivity the fill runs from white toward red: with sensitivity 2
        /// and magnitude 1 the ratio is 0.5, giving (255, 127, 127). At or above the sensitivity
        /// the fill is green. A sensitivity of 0 is always green, because the magnitude is never
        /// negative.
        /// </summary>
        private void UpdateMagnitudeCircle(float magnitude, float sensitivity)
        {
            double maxSize = 300;
            double scale = Math.Min(magnitude / 3.0f, 1f);
            double size = scale * maxSize;
            
            if (MagCircle != null)
            {
                MagCircle.Width = size;
                MagCircle.Height = size;
                Canvas.SetLeft(MagCircle, (300 - size) / 2);
                Canvas.SetTop(MagCircle, (300 - size) / 2);

                if (magnitude < sensitivity)
                {
                    float grayscale = Math.Min(magnitude / sensitivity, 1f);
                    byte redWhiteValue = 255;
                    byte greenBlueValue = (byte)(255 * (1f - grayscale));
                    MagCircle.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(redWhiteValue, greenBlueValue, greenBlueValue));
                }
                else
                {
                    MagCircle.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 255, 0));
                }
            }
        }

        /// <summary>
        /// Uses the same 3 g to 300 px scale as the magnitude circle, so a sample reaching the
        /// sensitivity is drawn at least as large as this ring.
        /// </summary>
        private void UpdateThresholdCircle(float sensitivity)
        {
            double maxSize = 300;
            double scale = Math.Min(sensitivity / 3.0f, 1f);
            double size = scale * maxSize;
            
            if (SensCircle != null)
            {
                SensCircle.Width = size;
                SensCircle.Height = size;
                Canvas.SetLeft(SensCircle, (300 - size) / 2);
                Canvas.SetTop(SensCircle, (300 - size) / 2);
            }
        }

        private void TriggerSingleTap()
        {
            SingleTapLED.Background = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString("#5B4FE9")
            );
            // Each tap starts its own 300 ms timer. With overlapping taps, the first timer to fire
            // turns the LED grey.
            DispatcherTimer timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            timer.Tick += (s, e) =>
            {
                SingleTapLED.Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#404040")
                );
                // Stopping inside Tick makes the timer fire once.
                timer.Stop();
            };
            timer.Start();
        }

        private void ActivateShake(bool isActive)
        {
            if (isActive)
            {
                 ShakeLED.Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#5B4FE9")
                );
            }
            else
            {
                 ShakeLED.Background = new SolidColorBrush(
                        (Color)ColorConverter.ConvertFromString("#404040")
                    );
            }
        }

        #region Tuning Events

        /// <summary>
        /// Updates only the label and threshold circle; the value is saved when a drag completes.
        /// </summary>
        private void OnTapSensitivityChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            if (TapSensitivityText != null) 
                TapSensitivityText.Text = $"{e.NewValue:F1} g";
            
            UpdateThresholdCircle((float)e.NewValue);
        }

        private void OnIdleThresholdChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            if (IdleThresholdText != null) 
                IdleThresholdText.Text = $"{e.NewValue:F1} g";
        }

        private void OnTapWindowChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing) return;
            if (TapWindowText != null) 
                TapWindowText.Text = $"{e.NewValue:F0} ms";
        }

        /// <summary>
        /// Saves all three slider values, whichever slider was dragged. The tap window is truncated
        /// toward zero, so 249.7 is stored as 249.
        /// </summary>
        private void OnSliderDragCompleted(object sender, DragCompletedEventArgs e)
        {
            var settings = ConfigService.Instance.Config.Accelerometer;
            
            settings.Sensitivity = TapSensitivitySlider.Value;
            settings.IdleThreshold = IdleThresholdSlider.Value;
            settings.TapWindow = (int)TapWindowSlider.Value;
            
            ConfigService.Instance.SaveConfig();
        }

        #endregion

        #region vSensor Visualization

        /// <summary>
        /// The card's checked state switches both the overlay's visibility and the SignalR
        /// subscription that feeds it.
        /// </summary>
        private void OnShowVSensorChanged(object sender, RoutedEventArgs e)
        {
            if (sender is SettingsCard card)
            {
                if (card.IsChecked)
                {
                    VSensorCircle.Visibility = System.Windows.Visibility.Visible;
                    // Use Faster SignalR Event Subscription
                    App.SignalR.VControllerStateReceived += OnVSensorDataReceived;
                }
                else
                {
                    VSensorCircle.Visibility = System.Windows.Visibility.Collapsed;
                    App.SignalR.VControllerStateReceived -= OnVSensorDataReceived;
                    AppLogger.Log("[AccelPage] Disabled vSensor Overlay");
                }
            }
        }

        /// <summary>
        /// The state is cast to a JsonElement; a failed cast or any parse error is swallowed by the
        /// catch, and no circle update happens. A "sensors" or "Sensors" object is read as values
        /// already in g. Otherwise the top-level fields are read as raw shorts scaled by 1/8192, so
        /// a raw 8192 becomes 1.0 g.
        /// </summary>
        private void OnVSensorDataReceived(object state)
        {
             if (System.Windows.Application.Current == null) return;
             
             try 
             {
                 var el = (System.Text.Json.JsonElement)state;
                 float x = 0, y = 0, z = 0;
                 bool found = false;
                 
                 if (el.ValueKind == System.Text.Json.JsonValueKind.Object)
                 {
                     // Check for "sensors" wrapper
                     if (el.TryGetProperty("sensors", out var sensors) || el.TryGetProperty("Sensors", out sensors))
                     {
                         // A "sensors" property that is not an object falls through to the flat
                         // raw read below.
                         if (sensors.ValueKind == System.Text.Json.JsonValueKind.Object)
                         {
                             x = Get(sensors, "AccelX");
                             y = Get(sensors, "AccelY");
                             z = Get(sensors, "AccelZ");
                             found = true;
                         }
                     }

                     // Fallback to flat structure or Raw
                     if (!found)
                     {
                         // Fallback for raw values without scale
                         float rawScale = 1.0f / 8192.0f;
                         
                         // When a field is missing or not a number, GetShort returns 0. The
                         // service sends no sensors and zero raw values while no motion source is
                         // active: a magnitude of 0 is no data and draws no deviation.
                         x = GetShort(el, "AccelX") * rawScale;
                         y = GetShort(el, "AccelY") * rawScale;
                         z = GetShort(el, "AccelZ") * rawScale;
                         found = true;
                     }
                 }
                
                 // Set for every JSON object, so only a non-object state skips the update.
                 if (found)
                 {
                      // Dynamic Magnitude Calculation (Shake)
                      float totalMag = (float)Math.Sqrt(x * x + y * y + z * z);
                      float restMag = 1.0f;
                      // Calculate deviation from 1g (Gravity)
                      float dynMag = totalMag == 0 ? 0 : Math.Abs(totalMag - restMag);
                      
                      // Logs only when the current time falls in the first 50 ms of a second,
                      // sampling the large deviations rather than logging each one.
                      if (dynMag > 0.50f)
                      {
                          // Log huge deviations
                          if (DateTime.Now.Millisecond < 50) AppLogger.Log($"[AccelPage] HIGH DEVIATION: Mag={totalMag:F2}, Ref={restMag:F2}, Delta={dynMag:F2}. Values: {x:F2},{y:F2},{z:F2}");
                      }

                      // Same 0.05 g dead band as the live accelerometer circle.
                      if (dynMag < 0.05f) dynMag = 0f;
                      
                      // The overlay belongs to the UI thread, so the resize is dispatched there.
                      Dispatcher.Invoke(() => UpdateVSensorCircle(dynMag));
                 }
             }
             catch {}
        }

        /// <summary>
        /// Same 3 g to 300 px scale and centring as the other circles, so the three can be compared
        /// directly. The overlay has no colour change.
        /// </summary>
        private void UpdateVSensorCircle(float magnitude)
        {
             double maxSize = 300;
             double scale = Math.Min(magnitude / 3.0f, 1f); // Scale visually
             double size = scale * maxSize;
             
             if (VSensorCircle != null)
             {
                 VSensorCircle.Width = size;
                 VSensorCircle.Height = size;
                 Canvas.SetLeft(VSensorCircle, (300 - size) / 2);
                 Canvas.SetTop(VSensorCircle, (300 - size) / 2);
             }
        }

        /// <summary>
        /// Tries the camelCase name first, so "AccelX" is looked up as "accelX", then the name as
        /// given, and returns 0 when neither exists. A non-numeric value makes GetDouble throw. The
        /// name must be non-empty.
        /// </summary>
        internal static float Get(System.Text.Json.JsonElement el, string name)
        {
            // Prefer camelCase, then the name as given
            string camelName = char.ToLower(name[0]) + name.Substring(1);
            if (el.TryGetProperty(camelName, out var prop)) return (float)prop.GetDouble();
            if (el.TryGetProperty(name, out prop)) return (float)prop.GetDouble();
            return 0f;
        }

        /// <summary>
        /// Returns 0 when the field is missing or not a JSON number. GetInt16 throws on fractional
        /// or out-of-range numbers, which the caller's catch swallows.
        /// </summary>
        internal static short GetShort(System.Text.Json.JsonElement el, string name)
        {
            string camelName = char.ToLower(name[0]) + name.Substring(1);
            if (el.TryGetProperty(camelName, out var prop) && prop.ValueKind == System.Text.Json.JsonValueKind.Number) return prop.GetInt16();
            if (el.TryGetProperty(name, out prop) && prop.ValueKind == System.Text.Json.JsonValueKind.Number) return prop.GetInt16();
            return 0;
        }
        #endregion
    }
}
