/*
 * Mirrors a controller state pushed over the App.SignalR connection onto the Visualizer control.
 * The page attaches its handler to VControllerStateReceived when it is loaded and detaches it when
 * it is unloaded, so it gets updates only while shown. Each state arrives as a JsonElement and is
 * read on the UI thread by local helpers that try the PascalCase property name, then its camelCase
 * form, and fall back to false or 0. The config button starts a separate executable and asks
 * ActionDispatcher to hide the panel.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using OverlayApp.Services;
using OverlayApp.Helpers;

namespace OverlayApp.Pages;

public partial class ControllerPage : Page
{
    public ControllerPage()
    {
        InitializeComponent();
        Loaded += ControllerPage_Loaded;
        Unloaded += ControllerPage_Unloaded;
    }

    private void ControllerPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (App.SignalR != null)
        {
            App.SignalR.VControllerStateReceived += OnVControllerStateReceived;
        }
    }

    private void ControllerPage_Unloaded(object sender, RoutedEventArgs e)
    {
        if (App.SignalR != null)
        {
            App.SignalR.VControllerStateReceived -= OnVControllerStateReceived;
        }
    }

    /// <summary>
    /// Dispatcher.Invoke blocks the calling thread until the update below has run on the UI thread.
    /// Any payload that is not a JsonElement is dropped without touching the visualizer.
    /// </summary>
    private void OnVControllerStateReceived(object state)
    {
        // Dispatch to UI thread
        Dispatcher.Invoke(() =>
        {
            if (Visualizer == null) return;

            System.Text.Json.JsonElement root;
            // Starts as default and is assigned only by the TryGetProperty calls further down;
            // GetSensorsDouble reads it, so it is called only after those calls find an object.
            System.Text.Json.JsonElement sensorsProp = default;
            if (state is System.Text.Json.JsonElement elem)
            {
                root = elem;
            }
            else return;

    double lx = GetDouble("LeftStickX");
    double ly = GetDouble("LeftStickY");
    double lt = GetDouble("LeftTrigger");
    
    // Stick axes are divided by 32767, so a raw 32767 becomes 1.0 and -16384 about -0.5; triggers
    // are passed through unscaled.
    Visualizer.LeftStickX = lx / 32767.0;
    Visualizer.LeftStickY = ly / 32767.0;
    Visualizer.RightStickX = GetDouble("RightStickX") / 32767.0;
    Visualizer.RightStickY = GetDouble("RightStickY") / 32767.0;
    Visualizer.LeftTrigger = lt;
    Visualizer.RightTrigger = GetDouble("RightTrigger");

    bool GetBool(string propName)
    {
        // A Number counts as pressed only above 0.5, so 1 is true and 0.5 is false. If the exact
        // name holds another kind, such as a string, the camelCase name is tried next.
        if (root.TryGetProperty(propName, out var val)) {
            if (val.ValueKind == System.Text.Json.JsonValueKind.True) return true;
            if (val.ValueKind == System.Text.Json.JsonValueKind.False) return false;
            if (val.ValueKind == System.Text.Json.JsonValueKind.Number) return val.GetDouble() > 0.5;
        }
        
        // Try camelCase if the property is missing
        string camelCase = char.ToLower(propName[0]) + propName.Substring(1);
        // Only the first character is lowered, so "DPadUp" is looked up as "dPadUp"; a name
        // missing in both forms reads as not pressed.
        if (root.TryGetProperty(camelCase, out val)) {
            if (val.ValueKind == System.Text.Json.JsonValueKind.True) return true;
            if (val.ValueKind == System.Text.Json.JsonValueKind.False) return false;
            if (val.ValueKind == System.Text.Json.JsonValueKind.Number) return val.GetDouble() > 0.5;
        }
        
        return false;
    }

    double GetDouble(string propName)
    {
        // A missing or non-numeric value in both spellings gives 0.0, which leaves that axis
        // centred.
        if (root.TryGetProperty(propName, out var val) && val.ValueKind == System.Text.Json.JsonValueKind.Number) return val.GetDouble();
        string camelCase = char.ToLower(propName[0]) + propName.Substring(1);
        if (root.TryGetProperty(camelCase, out val) && val.ValueKind == System.Text.Json.JsonValueKind.Number) return val.GetDouble();
        return 0.0;
    }

    double GetSensorsDouble(string propName)
    {
        if (sensorsProp.TryGetProperty(propName, out var val) && val.ValueKind == System.Text.Json.JsonValueKind.Number) return val.GetDouble();
        string camelCase = char.ToLower(propName[0]) + propName.Substring(1);
        if (sensorsProp.TryGetProperty(camelCase, out val) && val.ValueKind == System.Text.Json.JsonValueKind.Number) return val.GetDouble();
        return 0.0;
    }

    Visualizer.SetButtonState("ButtonA", GetBool("ButtonA"));
    Visualizer.SetButtonState("ButtonB", GetBool("ButtonB"));
    Visualizer.SetButtonState("ButtonX", GetBool("ButtonX"));
    Visualizer.SetButtonState("ButtonY", GetBool("ButtonY"));

    Visualizer.SetButtonState("DPadUp", GetBool("DPadUp"));
    Visualizer.SetButtonState("DPadDown", GetBool("DPadDown"));
    Visualizer.SetButtonState("DPadLeft", GetBool("DPadLeft"));
    Visualizer.SetButtonState("DPadRight", GetBool("DPadRight"));

    Visualizer.SetButtonState("Start", GetBool("Start"));
    Visualizer.SetButtonState("Back", GetBool("Back"));
    Visualizer.SetButtonState("Guide", GetBool("Guide"));
    
    Visualizer.SetButtonState("LeftShoulder", GetBool("LeftShoulder"));
    Visualizer.SetButtonState("RightShoulder", GetBool("RightShoulder"));

    Visualizer.SetButtonState("LeftThumb", GetBool("LeftThumb"));
    Visualizer.SetButtonState("RightThumb", GetBool("RightThumb"));

    double pitch = 0, yaw = 0, roll = 0;
    // "sensors" is tried only when "Sensors" is absent; a value that is not an object leaves all
    // three angles at 0.
    if (root.TryGetProperty("Sensors", out sensorsProp) || root.TryGetProperty("sensors", out sensorsProp)) {
        if (sensorsProp.ValueKind == System.Text.Json.JsonValueKind.Object) {
            pitch = GetSensorsDouble("Pitch");
            yaw = GetSensorsDouble("Yaw");
            roll = GetSensorsDouble("Roll");
        }
    }

    // Angles are divided by 180 and clamped to -1..1: pitch 90 gives 0.5, while yaw and roll are
    // sign-inverted, so yaw 90 gives -0.5 and roll -270 gives 1.5, clamped to 1.0.
    Visualizer.GyroPitch = Math.Clamp(pitch / 180.0, -1.0, 1.0);
    Visualizer.GyroYaw = Math.Clamp(yaw / -180.0, -1.0, 1.0);
    Visualizer.GyroRoll = Math.Clamp(roll / -180.0, -1.0, 1.0);

    Visualizer.IsGyroActive = GetBool("ActivateGyro") || GetBool("ToggleGyro");

    }); // End Dispatcher.Invoke
    }

    /// <summary>
    /// Starts the MainApp.exe beside the overlay's own exe, else falls back to launching
    /// MainApp.exe through the shell. HidePanel runs only if Process.Start did not throw. Any
    /// exception is swallowed and the panel stays open.
    /// </summary>
    private void BtnOpenConfig_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string configAppPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MainApp.exe");
            if (System.IO.File.Exists(configAppPath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = configAppPath, UseShellExecute = true });
                OverlayApp.Services.ActionDispatcher.Instance.Execute("HidePanel");
            }
            else
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "MainApp.exe", UseShellExecute = true });
                OverlayApp.Services.ActionDispatcher.Instance.Execute("HidePanel");
            }
        }
        catch (Exception)
        {
            // ignorar
        }
    }
}
