using System.Collections.Concurrent;
using System.Text.Json;
using CoreService.GestureMapping;
using CoreService.Hubs;
using CoreService.Models;
using CoreService.VirtualInput;
using HidSharp;
using Microsoft.AspNetCore.SignalR;

namespace CoreService.Services.Input;

/// <summary>
/// The input pipeline: keeps one input provider per DS4 HID device, polls them about every 16 ms,
/// runs the first connected and enabled one through VControllerInputManager, hands the result to
/// the show-panel shortcuts, carries out the output mappings on it, and pushes the frames to the
/// input hub's clients at about 30 Hz.
/// </summary>
public class InputPipelineWorker : BackgroundService
{
    private const int UpdateIntervalMs = 16; // ~60Hz for input processing
    private const int BroadcastIntervalMs = 32; // ~30Hz for SignalR broadcast
    private const int VendorSony = 0x054C;

    private readonly ILogger<InputPipelineWorker> _logger;
    private readonly VControllerInputManager _inputManager;
    private readonly GlobalShortcutService _shortcuts;
    private readonly GamepadConfigService _gamepadConfig;
    private readonly IHubContext<InputHub> _hubContext;
    private readonly ILogger<GestureEngine> _gestureLogger;
    private readonly VControllerConfigManager _configManager;
    private readonly ConfigService _config;
    private readonly InputInjector _injector;
    private readonly ConcurrentDictionary<string, IInputProvider> _providers = new();
    // One engine per provider: an engine keeps the history of a single sensor stream.
    private readonly ConcurrentDictionary<string, GestureEngine> _gestures = new();
    private DateTime _lastBroadcast = DateTime.MinValue;
    // The keyboard (false) and mouse (true) actions of the output mappings held down now.
    private HashSet<(bool Mouse, string Action)> _held = new();

    /// <summary>
    /// The axis mapping the apps set for the sensor they show (SetSensorMapping); while null, each
    /// provider takes the mapping MainApp saved for it, or keeps its own axes.
    /// </summary>
    public GyroAxisMapping? SensorMapping { get; set; }

    public InputPipelineWorker(
        ILogger<InputPipelineWorker> logger,
        VControllerInputManager inputManager,
        GlobalShortcutService shortcuts,
        GamepadConfigService gamepadConfig,
        IHubContext<InputHub> hubContext,
        ILogger<GestureEngine> gestureLogger,
        VControllerConfigManager configManager,
        ConfigService config,
        InputInjector injector)
    {
        _logger = logger;
        _inputManager = inputManager;
        _shortcuts = shortcuts;
        _gamepadConfig = gamepadConfig;
        _hubContext = hubContext;
        _gestureLogger = gestureLogger;
        _configManager = configManager;
        _config = config;
        _injector = injector;
        config.ConfigUpdated += () => { foreach (var engine in _gestures.Values) SetThresholds(engine); };
    }

    public List<InputSource> GetInputSources() => _providers.Values.Select(p => new InputSource
    {
        Id = p.Id,
        Name = p.Name,
        Type = "Gamepad",
        IsEnabled = _inputManager.IsDeviceIdActive(p.Id),
        IsConnected = p.Poll().IsConnected,
        HasMotion = p.HasMotion
    }).ToList();

    public void AddProvider(IInputProvider provider)
    {
        _providers[provider.Id] = provider;
        SetActiveSources();
        _hubContext.Clients.All.SendAsync("InputSourcesChanged");
    }

    /// <summary>
    /// The providers held are the connected sources, as MainApp's vController page names them:
    /// each by its id, and as the "any" gamepad, gyro and accelerometer source it stands for.
    /// </summary>
    private void SetActiveSources() => _configManager.SetActiveSources(_providers.Values
        .SelectMany(p => p.HasMotion ? new[] { p.Id, "Gamepad_Any", "Gyro_Any", "Accel_Any" } : new[] { p.Id, "Gamepad_Any" }).ToList());

    private void RemoveProvider(string id)
    {
        if (!_providers.TryRemove(id, out var provider)) return;
        _gestures.TryRemove(id, out _);
        provider.Dispose();
        SetActiveSources();
        _hubContext.Clients.All.SendAsync("InputSourcesChanged");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ScanDevices();
        try
        {
            DeviceList.Local.Changed += (_, _) => ScanDevices();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HID device changes are not watched");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await ProcessFrameAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in input pipeline loop");
            }

            try
            {
                await Task.Delay(UpdateIntervalMs, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        foreach (var id in _providers.Keys) RemoveProvider(id);
        foreach (var action in _held) Press(action, false);
    }

    /// <summary>
    /// Opens a DS4InputProvider for each Sony HID device not yet known and drops those that are
    /// gone.
    /// </summary>
    private void ScanDevices()
    {
        List<HidDevice> devices;
        try
        {
            devices = DeviceList.Local.GetHidDevices(VendorSony).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "HID devices could not be listed");
            return;
        }

        foreach (var device in devices.Where(d => !_providers.ContainsKey(d.DevicePath)))
            AddProvider(new DS4InputProvider(device, _gamepadConfig));
        foreach (var id in _providers.Keys.Where(id => devices.All(d => d.DevicePath != id)))
            RemoveProvider(id);
    }

    /// <summary>
    /// One poll of every provider. The broadcasts (each provider's raw frame to its sensor
    /// subscribers, the active raw frame and the vController before and after the output mappings
    /// to all) go out at most every BroadcastIntervalMs.
    /// </summary>
    public async Task ProcessFrameAsync()
    {
        bool broadcast = (DateTime.Now - _lastBroadcast).TotalMilliseconds >= BroadcastIntervalMs;
        if (broadcast) _lastBroadcast = DateTime.Now;

        vController? active = null;
        foreach (var provider in _providers.Values)
        {
            var raw = ReadFrame(provider);
            if (broadcast) await _hubContext.Clients.Group(provider.Id).SendAsync("ReceiveSensorData", provider.Id, raw);
            if (active == null && raw.IsConnected && _inputManager.IsDeviceIdActive(provider.Id)) active = raw;
        }

        var output = _inputManager.Process(active);
        _shortcuts.Check(new List<vController> { output });
        var mapped = CarryOutOutputMappings(output);

        if (!broadcast) return;
        if (active != null) await _hubContext.Clients.All.SendAsync("ReceiveInputState", active);
        // MainApp's vController page shows and records the frame before the output mappings as its input side.
        await _hubContext.Clients.All.SendAsync("ReceiveVControllerInput", output);
        await _hubContext.Clients.All.SendAsync("ReceiveVControllerState", mapped);
    }

    /// <summary>
    /// The active output profile's mappings on the vController: each mapping whose trigger is
    /// active sets its GamepadAction's control with the trigger's value on the frame returned, and
    /// holds its keyboard and mouse actions down while the trigger is past half, as the switches
    /// allow. A control that no mapping names as trigger is sent out as itself.
    /// </summary>
    private vController CarryOutOutputMappings(vController output)
    {
        var config = _configManager.Config;
        var mapped = new vController
        {
            IsConnected = output.IsConnected, Sensors = output.Sensors, CustomValues = output.CustomValues,
            GyroX = output.GyroX, GyroY = output.GyroY, GyroZ = output.GyroZ, AccelX = output.AccelX, AccelY = output.AccelY, AccelZ = output.AccelZ,
            IsTap = output.IsTap, IsShake = output.IsShake, ActivateGyro = output.ActivateGyro, ToggleGyro = output.ToggleGyro, IsGyroActive = output.IsGyroActive
        };
        var held = new HashSet<(bool Mouse, string Action)>();
        foreach (var m in config.OutputMappings.Concat(VControllerConfigManager.Controls
            .Where(id => config.OutputMappings.All(o => o.TriggerId != id)).Select(id => new OutputMapping { TriggerId = id, GamepadAction = id })))
        {
            double value = _inputManager.GetGamepadValue(output, m.TriggerId);
            if (value <= 0) continue;
            if (config.IsEnabled && !string.IsNullOrEmpty(m.GamepadAction)) _inputManager.InjectProperty(mapped, m.GamepadAction, value);
            if (value <= 0.5) continue;
            if (config.EnableKeyboard && !string.IsNullOrEmpty(m.KeyboardAction)) held.Add((false, m.KeyboardAction));
            // MainApp's mouse actions Button_1 to Button_5 are the buttons; the others are no held press.
            if (config.EnableMouse && m.MouseAction is "Button_1" or "Button_2" or "Button_3" or "Button_4" or "Button_5") held.Add((true, m.MouseAction));
        }
        foreach (var action in held.Except(_held)) Press(action, true);
        foreach (var action in _held.Except(held)) Press(action, false);
        _held = held;
        return mapped;
    }

    /// <summary>
    /// Presses or releases a keyboard action (a key or "Ctrl+C", by the names the shortcuts read;
    /// one with a part that names no key is left out) or a mouse button.
    /// </summary>
    private void Press((bool Mouse, string Action) action, bool down)
    {
        if (action.Mouse)
        {
            _injector.SendMouseButton(action.Action[^1] - '0', down);
            return;
        }
        var keys = new List<ushort>();
        foreach (var part in action.Action.Split('+', StringSplitOptions.TrimEntries))
        {
            if (!GlobalShortcutService.TryParseKey(part, out int vk)) return;
            keys.Add((ushort)vk);
        }
        _injector.SendKeys(keys, down);
    }

    /// <summary>
    /// A copy of the provider's frame (Poll hands out the instance its reader thread keeps
    /// writing), with the sensor axes remapped and tap and shake detected from its motion.
    /// </summary>
    private vController ReadFrame(IInputProvider provider)
    {
        var raw = JsonSerializer.Deserialize<vController>(JsonSerializer.SerializeToUtf8Bytes(provider.Poll()))!;
        var s = raw.Sensors;
        if (!provider.HasMotion || s == null) return raw;

        var mapping = SensorMapping ?? _config.Config.Gyroscope.GyroProfiles.GetValueOrDefault(provider.Name);
        if (mapping != null)
        {
            // X, Y and Z are the provider's own pitch, yaw and roll axes.
            float Axis(string axis, bool inverted)
            {
                float value = axis?.ToUpper() switch { "X" => s.Pitch, "Y" => s.Yaw, "Z" => s.Roll, _ => 0f };
                return inverted ? -value : value;
            }
            (s.Pitch, s.Yaw, s.Roll) = (Axis(mapping.PitchAxis, mapping.PitchInverted), Axis(mapping.YawAxis, mapping.YawInverted), Axis(mapping.RollAxis, mapping.RollInverted));
        }

        var engine = _gestures.GetOrAdd(provider.Id, _ => SetThresholds(new GestureEngine(_gestureLogger)));
        var gestures = engine.DetectGestures(new ImuData
        {
            Acceleration = new ImuVector { X = s.AccelX, Y = s.AccelY, Z = s.AccelZ },
            AngularVelocity = new ImuVector { X = s.Pitch, Y = s.Yaw, Z = s.Roll }
        });
        raw.IsTap = s.IsTap = gestures.Contains(GestureType.SingleTap) || gestures.Contains(GestureType.DoubleTap);
        raw.IsShake = s.IsShake = gestures.Contains(GestureType.Shake);
        return raw;
    }

    /// <summary>
    /// Gives the engine the tap and shake thresholds the apps saved in config.json.
    /// </summary>
    private GestureEngine SetThresholds(GestureEngine engine)
    {
        var accel = _config.Config.Accelerometer;
        engine.SetThresholds((float)accel.Sensitivity, (float)accel.IdleThreshold, accel.TapWindow);
        return engine;
    }
}
