/*
 * Builds CoreService's input side in-process: a ConfigService, the vController config manager, the
 * shortcut service, the pipeline worker and InputHub. All of them share one recording hub context,
 * so every SignalR broadcast lands in a single list. Tests call hub methods as a client would,
 * then feed frames from fake providers. Frames go through ProcessFrameAsync or straight into
 * VControllerInputManager.Process. The tests then assert on the recorded messages, the manager's
 * live config and the JSON files written to the shared ApplicationData folder. xUnit makes a new
 * instance per test, so each test gets fresh services and a cleared message list, and Dispose
 * releases the ConfigService afterwards.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text.Json;
using CoreService.GestureMapping;
using CoreService.Hubs;
using CoreService.Models;
using CoreService.Services;
using CoreService.Services.Audio;
using CoreService.Services.Input;
using CoreService.VirtualInput;
using HidSharp;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging.Abstractions;

namespace Suite.Tests.CoreService;

/// <summary>
/// The input hub and pipeline, joined as Program.cs joins them, with a fake provider for the
/// DS4 device and recording fakes for SignalR.
/// </summary>
[Collection(CoreServiceFiles.Name)]
public class InputTests : IDisposable
{
    /// <summary>
    /// Created before the constructor body runs. Dispose releases it after each test, since the
    /// next test's ConfigService uses the same folder and lock file.
    /// </summary>
    private readonly ConfigService _config = new(NullLogger<ConfigService>.Instance);
    /// <summary>
    /// One recording context is handed to the config manager, the shortcuts and the pipeline alike,
    /// so Count and Last see messages from all three.
    /// </summary>
    private readonly RecordingHubContext<InputHub> _sent = new();
    /// <summary>
    /// Stands in for the hub's Groups, so the group joins made by SubscribeToSensor can be checked.
    /// </summary>
    private readonly RecordingGroups _groups = new();
    private readonly VControllerConfigManager _manager;
    private readonly GlobalShortcutService _shortcuts;
    private readonly VControllerInputManager _inputManager;
    private readonly InputPipelineWorker _pipeline;
    private readonly InputHub _hub;

    public InputTests()
    {
        // The keyboard combo of the defaults would poll user32; a gamepad-only combo does not.
        _config.Config.ShowPanelCombo1 = "Gamepad_Back+Gamepad_Start";
        // The manager gets the recording context, so its config broadcasts are recorded with the
        // rest.
        _manager = new VControllerConfigManager(NullLogger.Instance, _sent);
        // Each test starts from the default config, whatever an earlier one saved.
        _manager.UpdateConfig(new VControllerConfig());
        _inputManager = InputManagerWithoutWpf(_manager);
        _shortcuts = new GlobalShortcutService(_config, _sent, NullLogger<GlobalShortcutService>.Instance);
        // The pipeline gets the same config manager the hub changes, so hub calls alter what
        // ProcessFrameAsync maps and sends.
        _pipeline = new InputPipelineWorker(NullLogger<InputPipelineWorker>.Instance, _inputManager, _shortcuts,
            new GamepadConfigService(), _sent, NullLogger<GestureEngine>.Instance, _manager, _config, new InputInjector());
        // Context supplies the caller's connection id, conn-1, which SubscribeToSensor adds to a
        // group.
        _hub = new InputHub(_manager, _pipeline) { Context = new Caller(), Groups = _groups };
        // Anything broadcast during setup is dropped here, so each test counts only the messages
        // its own calls cause.
        _sent.Sent.Clear();
    }

    /// <summary>
    /// Runs after each test, so the ConfigService's files are free for the next test in the
    /// collection.
    /// </summary>
    public void Dispose() => _config.Dispose();

    /// <summary>
    /// VControllerInputManager's constructor makes a cache keyed by WPF's Key, which needs the
    /// Windows Desktop runtime; so the manager is made without it and given what the constructor
    /// sets. Its Process needs no WPF type while no key part or keyboard source is in play (see
    /// FrameConfig).
    /// </summary>
    private static VControllerInputManager InputManagerWithoutWpf(VControllerConfigManager manager)
    {
        // GetUninitializedObject allocates the object with every field at its default and runs no
        // constructor, so each field that Process reads must be set below.
        var inputManager = (VControllerInputManager)RuntimeHelpers.GetUninitializedObject(typeof(VControllerInputManager));
        // Sets a private instance field by name. A renamed field makes GetField return null, and
        // the ! turns that into a NullReferenceException during setup.
        void Set(string field, object value) =>
            typeof(VControllerInputManager).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(inputManager, value);
        Set("_configManager", manager);
        Set("_soundService", new SoundService(NullLogger<SoundService>.Instance));
        Set("_lastActiveCustoms", new HashSet<string>());
        // The field's declared type is used, so whatever collection it is gets a new empty
        // instance through its parameterless constructor, without the test naming that type.
        var activatorCache = typeof(VControllerInputManager).GetField("_activatorCache", BindingFlags.NonPublic | BindingFlags.Instance)!;
        activatorCache.SetValue(inputManager, Activator.CreateInstance(activatorCache.FieldType));
        return inputManager;
    }

    /// <summary>
    /// A config for frames through Process: an enabled Gamepad group and the mappings that repair
    /// adds.
    /// </summary>
    private void FrameConfig() => _manager.UpdateConfig(new VControllerConfig
    {
        Mappings = new List<InputMapping> { new() { VControlId = "Button_A", GamepadValue = "Button_A" } },
        SourceGroups = new List<InputSourceGroup> { new() { Name = "Gamepad", IsEnabled = true } }
    });

    /// <summary>
    /// Writes config.json as another app saves it and loads it, then puts the file back.
    /// </summary>
    private async Task WithConfigJson(string json, Func<Task> test)
    {
        // The same folder and file name ConfigService reads. A test writing here must leave the
        // file as it found it, hence the copy taken first.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl", "config.json");
        // A null here records that no file existed, so the finally deletes the written file
        // instead of restoring contents.
        var before = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            File.WriteAllText(file, json);
            // Loaded explicitly, so the service picks up the file written just above before the
            // test body runs.
            _config.LoadConfig();
            await test();
        }
        finally
        {
            if (before == null) File.Delete(file); else File.WriteAllText(file, before);
        }
    }

    /// <summary>
    /// Counts recorded broadcasts by method name, across every service that shares the context.
    /// </summary>
    private int Count(string method) => _sent.Sent.Count(m => m.Method == method);
    /// <summary>
    /// Takes the last argument of the most recent message with that method name and casts it. Last
    /// throws if no such message was sent, which fails the test.
    /// </summary>
    private T Last<T>(string method) => (T)_sent.Sent.Last(m => m.Method == method).Args.Last()!;

    [Fact]
    public void Output_profiles_are_saved_activated_and_deleted_over_the_hub()
    {
        // A fresh Guid keeps the profile apart from any profile already saved on disk.
        var profile = new OutputProfile
        {
            Id = Guid.NewGuid().ToString(),
            Name = "Racing",
            Mappings = new List<OutputMapping> { new OutputMapping { TriggerId = "Button_A", KeyboardAction = "Space" } }
        };

        // The profile is saved first, so the id passed next names an existing profile.
        _hub.SaveOutputProfile(profile);
        _hub.SetActiveOutputProfile(profile.Id);

        Assert.Contains(_hub.GetOutputProfiles(), p => p.Id == profile.Id);
        Assert.Equal(profile.Id, _manager.Config.ActiveOutputProfileId);
        // The overlay reads the broadcast config by its file's names (OutputMappings, TriggerId).
        var update = Last<JsonElement>("VControllerConfigUpdated");
        Assert.Equal("Space", update.GetProperty("OutputMappings")[0].GetProperty("KeyboardAction").GetString());
        // Both the profile and the choice are kept on disk.
        var reloaded = new VControllerConfigManager(NullLogger.Instance, _sent);
        Assert.Equal(profile.Id, reloaded.Config.ActiveOutputProfileId);

        _hub.DeleteOutputProfile(profile.Id);

        Assert.DoesNotContain(_hub.GetOutputProfiles(), p => p.Id == profile.Id);
        // The active profile falls back to an existing one (a Default profile is made if needed).
        Assert.Contains(_hub.GetOutputProfiles(), p => p.Id == _manager.Config.ActiveOutputProfileId);
    }

    [Fact]
    public void Sources_and_groups_set_over_the_hub_decide_the_active_sources()
    {
        // Starts from the default config and appends two groups. Pads is enabled with one enabled
        // source. Keyboard is not set enabled, so its source becomes active only once the group
        // is.
        var config = new VControllerConfig();
        config.SourceGroups.Add(new InputSourceGroup
        {
            Name = "Pads", IsEnabled = true,
            Sources = new List<VControllerInputSource> { new() { Id = "pad-1", Type = "Gamepad", IsEnabled = true } }
        });
        config.SourceGroups.Add(new InputSourceGroup
        {
            Name = "Keyboard",
            Sources = new List<VControllerInputSource> { new() { Id = "System Keyboard", Type = "Keyboard", IsEnabled = true } }
        });
        _hub.UpdateVControllerConfig(config);

        // Exactly one InputSourcesChanged after the first change shows the new set is broadcast
        // once.
        _hub.SetActiveSources(new List<string> { "pad-1" });
        Assert.Contains("pad-1", _manager.ActiveSources);
        Assert.Equal(1, Count("InputSourcesChanged"));

        // The apps answer InputSourcesChanged by pushing the same sources back: no new message.
        _hub.SetActiveSources(new List<string> { "pad-1" });
        Assert.Equal(1, Count("InputSourcesChanged"));

        // Disabling the source and then enabling the Keyboard group each change the active set,
        // which brings the count from 1 to 3.
        _hub.SetSourceEnabled("pad-1", false);
        Assert.DoesNotContain("pad-1", _manager.ActiveSources);
        _hub.SetGroupEnabled("Keyboard", true);
        Assert.Contains("System Keyboard", _manager.ActiveSources);
        Assert.Equal(3, Count("InputSourcesChanged"));

        // The overlay reads SourceGroups, Name and IsEnabled by these names.
        var groups = _hub.GetVControllerConfig().GetProperty("SourceGroups").EnumerateArray();
        Assert.Contains(groups, g => g.GetProperty("Name").GetString() == "Keyboard" && g.GetProperty("IsEnabled").GetBoolean());
    }

    [Fact]
    public void MainApp_output_switches_sent_over_the_hub_stay_in_the_file_it_reads()
    {
        // MainApp's client sends its config camelCased; the hub binds it case-insensitively.
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Only the two switches are set to false. EnableMouse is left unset, and the file read
        // back must still hold it as true.
        var sent = JsonSerializer.Serialize(new global::MainApp.Models.VControllerConfig { IsEnabled = false, EnableKeyboard = false }, web);
        _hub.UpdateVControllerConfig(JsonSerializer.Deserialize<VControllerConfig>(sent, web)!);

        // The manager's saved file is read with MainApp's own model and default System.Text.Json
        // options, which match property names case-sensitively. So the saved names must match
        // MainApp's exactly.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl", "vcontroller_config.json");
        var read = JsonSerializer.Deserialize<global::MainApp.Models.VControllerConfig>(File.ReadAllText(file))!;
        Assert.False(read.IsEnabled);
        Assert.False(read.EnableKeyboard);
        Assert.True(read.EnableMouse);
    }

    [Fact]
    public void Gyro_and_accelerometer_settings_are_set_over_the_hub()
    {
        // SetGyroEnabled below turns this same group off, so it is switched on here to make the
        // later false check mean something.
        _hub.SetGroupEnabled("Gyroscope", true);
        _hub.SetGyroAlwaysOn(true);
        Assert.True(_manager.Config.GyroAlwaysOn);
        Assert.True(Last<JsonElement>("VControllerConfigUpdated").GetProperty("GyroAlwaysOn").GetBoolean());

        _hub.SetGyroEnabled(false);
        Assert.False(_manager.Config.SourceGroups.Single(g => g.Name == "Gyroscope").IsEnabled);
        // The switch is kept in the file.
        Assert.False(new VControllerConfigManager(NullLogger.Instance, _sent).Config.SourceGroups.Single(g => g.Name == "Gyroscope").IsEnabled);

        // The two arguments set the tap and shake actions. "None" for shake leaves no Accel_Shake
        // mapping at all, rather than storing a None action.
        _hub.SetAccelQuickActions("Button_A", "None");
        Assert.Equal("Button_A", _manager.Config.OutputMappings.Single(m => m.TriggerId == "Accel_Tap").GamepadAction);
        Assert.DoesNotContain(_manager.Config.OutputMappings, m => m.TriggerId == "Accel_Shake");

        var gyroProfile = new OutputProfile
        {
            Id = Guid.NewGuid().ToString(), Name = "Aim",
            Mappings = new List<OutputMapping> { new() { TriggerId = "Gyro_Yaw+", MouseAction = "MoveRight" } }
        };
        _hub.SaveOutputProfile(gyroProfile);
        // The profile maps a gyro axis to the mouse and is listed as gyro-ready. It is deleted
        // afterwards so it stays out of the saved profiles that later tests read.
        Assert.Contains(_hub.GetGyroReadyProfiles(), p => p.Id == gyroProfile.Id);
        _hub.DeleteOutputProfile(gyroProfile.Id);
    }

    [Fact]
    public async Task A_subscribed_sensor_gets_its_frames_remapped_with_tap_detected()
    {
        // FrameConfig may broadcast the config update, so the list is cleared to count only what
        // adding the provider sends.
        FrameConfig();
        _sent.Sent.Clear();
        var pad = new FakeProvider("pad-motion");
        pad.Frame.Sensors = new vSensors { Pitch = 10, Yaw = 20, Roll = 30, AccelZ = 3f };
        _pipeline.AddProvider(pad);
        // The new pad, and the change of the active sources it brings.
        Assert.Equal(2, Count("InputSourcesChanged"));
        var source = Assert.Single(_hub.GetGamepads());
        Assert.Equal(("pad-motion", true), (source.Id, source.HasMotion));
        // MainApp's gamepad list reads each pad's name as displayName.
        var sent = JsonSerializer.SerializeToElement(source, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Assert.Equal("Test pad", sent.GetProperty("displayName").GetString());

        // Subscribing joins the caller's connection to a group named after the sensor id.
        // ReceiveSensorData is then sent to that group.
        await _hub.SubscribeToSensor("pad-motion");
        // The input is pitch 10, yaw 20, roll 30, read as X, Y and Z. Pitch takes Z inverted
        // (-30), yaw takes X (10) and roll takes Y (20), giving the expected (-30, 10, 20).
        _hub.SetSensorMapping(new GyroAxisMapping { PitchAxis = "Z", YawAxis = "X", RollAxis = "Y", PitchInverted = true });
        // One frame is enough: the pipeline polls the provider, remaps its sensors and sends the
        // result to the group.
        await _pipeline.ProcessFrameAsync();

        Assert.Contains(("conn-1", "pad-motion"), _groups.Added);
        Assert.Contains("pad-motion", _sent.SentToGroups);
        var data = _sent.Sent.Single(m => m.Method == "ReceiveSensorData");
        Assert.Equal("pad-motion", data.Args[0]);
        var sensors = ((vController)data.Args[1]!).Sensors!;
        Assert.Equal((-30f, 10f, 20f), (sensors.Pitch, sensors.Yaw, sensors.Roll));
        // 3 g is a spike past the tap threshold.
        Assert.True(sensors.IsTap);
        // The provider's own frame is left as it was.
        Assert.Equal(10f, pad.Frame.Sensors.Pitch);
    }

    [Fact]
    public void A_double_tap_whose_spike_lasts_two_samples_is_no_new_single_tap()
    {
        var engine = new GestureEngine(NullLogger<GestureEngine>.Instance);
        engine.SetThresholds(1.4f, 0.5f, 400);
        var spike = new ImuData { Acceleration = new ImuVector { Z = 3f } };

        // The same spike is fed three times. The first gives a single tap, the second, 100 ms
        // later, a double tap, and the third gives nothing, so a spike lasting past the double tap
        // is not counted again.
        Assert.Equal(GestureType.SingleTap, Assert.Single(engine.DetectGestures(spike)));
        Thread.Sleep(100);
        Assert.Equal(GestureType.DoubleTap, Assert.Single(engine.DetectGestures(spike)));
        Assert.Empty(engine.DetectGestures(spike));
    }

    [Fact]
    public async Task The_pipeline_maps_a_provider_frame_broadcasts_it_and_sends_the_shortcut()
    {
        // The shortcut service reads the Back+Start combo set in the constructor. Holding both in
        // the frame is what makes the pipeline send TogglePanel.
        _shortcuts.UpdateConfig();
        FrameConfig();
        var pad = new FakeProvider("Gamepad_Test");
        pad.Frame.ButtonA = true;
        pad.Frame.Back = true;
        pad.Frame.Start = true;
        pad.Frame.LeftThumb = true;
        _pipeline.AddProvider(pad);
        // Making the pad an active source lets its raw frame go out as ReceiveInputState. The
        // disabled-provider test sees no such message.
        _hub.SetActiveSources(new List<string> { "Gamepad_Test" });

        await _pipeline.ProcessFrameAsync();

        Assert.True(Last<vController>("ReceiveInputState").ButtonA);
        var mapped = Last<vController>("ReceiveVControllerState");
        // The mapped frame keeps all four held buttons, though FrameConfig maps only A.
        Assert.True(mapped.ButtonA && mapped.Back && mapped.Start && mapped.LeftThumb);
        Assert.Equal("TogglePanel", Last<string>("AppCommand"));
    }

    [Fact]
    public Task A_combo_another_app_saves_in_config_json_is_the_one_checked() =>
        WithConfigJson("""{ "ShowPanelCombo1": "Gamepad_Guide" }""", () =>
        {
            // Check is called directly, without the pipeline. The Guide-only frame matches the
            // combo read from the written file.
            _shortcuts.Check(new List<vController> { new() { IsConnected = true, Guide = true } });

            Assert.Equal("TogglePanel", Last<string>("AppCommand"));
            return Task.CompletedTask;
        });

    [Fact]
    public void Key_names_the_recorders_write_are_read_and_a_combo_with_an_unknown_part_never_fires()
    {
        var names = new[] { "Space", "Tab", "PageUp", "Next", "OemComma", "Return", "D5", "Capital", "F9" };
        // TryParseKey returns the Windows virtual-key code for each name. The projection puts -1
        // for a rejected name, which would fail the comparison.
        Assert.Equal(new[] { 0x20, 0x09, 0x21, 0x22, 0xBC, 0x0D, 0x35, 0x14, 0x78 },
            names.Select(n => GlobalShortcutService.TryParseKey(n, out int vk) ? vk : -1));
        Assert.False(GlobalShortcutService.TryParseKey("Foo", out _));

        // Each combo holds one part that does not parse. With A pressed, the second combo's known
        // part matches, yet neither combo may fire.
        _config.Config.ShowPanelCombo1 = "Ctrl+Foo";
        _config.Config.ShowPanelCombo2 = "Gamepad_A+Gamepad_Foo";
        _shortcuts.UpdateConfig();
        _shortcuts.Check(new List<vController> { new() { IsConnected = true, ButtonA = true } });

        Assert.Equal(0, Count("AppCommand"));
    }

    [Fact]
    public Task Axis_mapping_and_tap_threshold_saved_in_config_json_reach_the_pipeline() =>
        WithConfigJson("""
            { "ShowPanelCombo1": "Gamepad_Guide", "Accelerometer": { "Sensitivity": 2.5 },
              "Gyroscope": { "GyroProfiles": { "Test pad": { "PitchAxis": "Z", "YawAxis": "X", "RollAxis": "Y", "PitchInverted": true } } } }
            """, async () =>
        {
            // FrameConfig sets the manager's config. The axis mapping and the accelerometer
            // sensitivity come from the config.json written above, where the gyro profile is keyed
            // by the provider's name, "Test pad".
            FrameConfig();
            var pad = new FakeProvider("pad-motion");
            pad.Frame.Sensors = new vSensors { Pitch = 10, Yaw = 20, Roll = 30, AccelZ = 3f };
            _pipeline.AddProvider(pad);
            await _hub.SubscribeToSensor("pad-motion");

            await _pipeline.ProcessFrameAsync();
            var sensors = ((vController)_sent.Sent.Last(m => m.Method == "ReceiveSensorData").Args[1]!).Sensors!;
            Assert.Equal((-30f, 10f, 20f), (sensors.Pitch, sensors.Yaw, sensors.Roll));
            // 3 g is no tap above the saved 2.5 g, but is one once the apps save 1.5 g.
            Assert.False(sensors.IsTap);

            // Saved and reloaded through ConfigService, as another app would change it, so the
            // pipeline must pick up the new threshold from the service.
            _config.Config.Accelerometer.Sensitivity = 1.5;
            _config.SaveConfig();
            _config.LoadConfig();
            await Task.Delay(40);
            // The second frame carries the same 3 g spike, and only the lowered threshold differs.
            await _pipeline.ProcessFrameAsync();
            Assert.True(((vController)_sent.Sent.Last(m => m.Method == "ReceiveSensorData").Args[1]!).Sensors!.IsTap);
        });

    [Fact]
    public void A_DS4_stick_inside_the_deadzone_its_profile_saves_reads_0()
    {
        // Written before the provider is made, so the profile for the fake's path "ds4-test" is
        // there when the provider reads it. The finally removes the file.
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AmdHandheldControl", "gamepad_profiles.json");
        File.WriteAllText(file, """[ { "HidPath": "ds4-test", "LeftStick": { "Deadzone": 0.2 } } ]""");
        try
        {
            // USB report 0x01: left stick 20 counts right of centre (0.16), right stick full right, A.
            var report = new byte[64];
            (report[0], report[1], report[2], report[3], report[4], report[5]) = (0x01, 148, 128, 255, 128, 0x28);
            using var pad = new DS4InputProvider(new FakeHidDevice(report), new GamepadConfigService());

            // The first 99 reports calibrate the gyro and leave the frame as it was.
            Assert.True(SpinWait.SpinUntil(() => pad.Poll().ButtonA, 5000));
            // 148 is 20 counts right of the 128 centre, about 0.16 of full travel. That is inside
            // the 0.2 deadzone, so the processed axis reads 0.
            Assert.Equal(0, pad.Poll().LeftStickX);
            // 255 is 127 above centre, close to the 32767 full scale, hence the loose bound.
            Assert.True(pad.Poll().RightStickX > 32000);
            // MainApp's stick calibration reads the stick as read, beside the processed value.
            Assert.Equal(20 * 256, pad.Poll().RawLeftStickX);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void Activators_read_tap_stick_clicks_and_triggers_and_clear_a_raw_trigger_they_claim()
    {
        // Each custom control's Activator joins its parts with "+". Raw uses the LeftTriggerRaw
        // part, which the final trigger check depends on.
        _manager.UpdateConfig(new VControllerConfig
        {
            Mappings = new List<InputMapping> { new() { VControlId = "Button_A", GamepadValue = "Button_A" } },
            SourceGroups = new List<InputSourceGroup> { new() { Name = "Gamepad", IsEnabled = true }, new() { Name = "Accelerometer", IsEnabled = true } },
            CustomControls = new List<CustomControl>
            {
                new() { Name = "BackTap", Activator = "Back+Tap", Passthrough = true },
                new() { Name = "Triggers", Activator = "LeftTrigger+RightTrigger", Passthrough = true },
                new() { Name = "Click", Activator = "LStick_Click+Back", Passthrough = true },
                new() { Name = "Raw", Activator = "Back+LeftTriggerRaw" }
            }
        });
        // Accel_Any is made active beside the pad, so the Tap part can be read.
        _hub.SetActiveSources(new List<string> { "Gamepad_Test", "Accel_Any" });
        var frame = new vController { IsConnected = true, Back = true, LeftThumb = true, LeftTrigger = 0.5f, RawLeftTrigger = 0.5f, RightTrigger = 0.8f };

        var output = _inputManager.Process(frame);
        Assert.False(output.CustomValues.ContainsKey("BackTap"));
        // With the triggers at 0.5 and 0.8, Triggers reads 0.5. Click reads a full 1.0 from the
        // held stick click and Back, and Raw reads the raw 0.5. BackTap is absent while IsTap is
        // false.
        Assert.Equal((0.5, 1.0, 0.5), (output.CustomValues["Triggers"], output.CustomValues["Click"], output.CustomValues["Raw"]));
        // "Raw" claims the left trigger, so its mapping does not pass it on; the right one goes out.
        Assert.Equal((0f, 0.8f), (output.LeftTrigger, output.RightTrigger));

        // The same frame with IsTap set completes Back+Tap.
        frame.IsTap = true;
        Assert.True(_inputManager.Process(frame).CustomValues.ContainsKey("BackTap"));
    }

    [Fact]
    public void The_gyro_sensitivity_is_applied_once()
    {
        var config = new VControllerConfig
        {
            Mappings = new List<InputMapping> { new() { VControlId = "RightStick_Y+", GyroValue = "Gyro_X+" } },
            SourceGroups = new List<InputSourceGroup> { new() { Name = "Gamepad", IsEnabled = true }, new() { Name = "Gyroscope", IsEnabled = true } },
            GyroAlwaysOn = true
        };
        // Halves the gyro's effect. The expected value is 0.5 × 32767 = 16383.5, cast to 16383,
        // while applying the factor twice would give about 8191.
        config.Gyroscope.SensitivityX = 0.5;
        _manager.UpdateConfig(config);
        // Gyro_Any is made active, so the Gyro_X+ part can drive the right stick.
        _hub.SetActiveSources(new List<string> { "Gamepad_Test", "Gyro_Any" });

        // A pitch of 90 degrees is full scale.
        var output = _inputManager.Process(new vController { IsConnected = true, Sensors = new vSensors { Pitch = 90 } });

        Assert.Equal((short)(0.5 * 32767), output.RightStickY);
    }

    [Fact]
    public async Task With_no_app_connected_a_pad_MainApp_listed_drives_the_vcontroller()
    {
        // The sources as MainApp's vController page saves them, the pad under its HID path.
        const string path = @"\\?\hid#vid_054c&pid_05c4#1";
        _manager.UpdateConfig(new VControllerConfig
        {
            Mappings = new List<InputMapping> { new() { VControlId = "Button_A", GamepadValue = "Button_A" } },
            SourceGroups = new List<InputSourceGroup>
            {
                new() { Name = "Gamepad", IsEnabled = true, Sources = new List<VControllerInputSource> { new() { Id = "Gamepad_Any", IsEnabled = true }, new() { Id = path, IsEnabled = true } } }
            }
        });
        // The provider's id is the same HID path listed as a source.
        var pad = new FakeProvider(path);
        pad.Frame.ButtonA = true;
        _pipeline.AddProvider(pad);

        // No client has set active sources, so the pad counts only through the saved source list.
        await _pipeline.ProcessFrameAsync();

        Assert.True(Last<vController>("ReceiveVControllerState").ButtonA);
    }

    [Fact]
    public async Task The_broadcast_frame_is_built_from_the_output_mappings_and_the_input_side_gets_the_frame_before_them()
    {
        FrameConfig();
        _hub.SetGroupEnabled("Accelerometer", true);
        // Added straight to the live config, bypassing the hub. A goes out as B, and normalized X
        // acceleration goes out as X.
        _manager.Config.OutputMappings.Add(new OutputMapping { TriggerId = "Button_A", GamepadAction = "Button_B" });
        _manager.Config.OutputMappings.Add(new OutputMapping { TriggerId = "Accel_X_Norm", GamepadAction = "Button_X" });
        // The tap's quick action becomes Y.
        _hub.SetAccelQuickActions("Button_Y", "None");
        var pad = new FakeProvider("Gamepad_Out");
        pad.Frame.ButtonA = true;
        pad.Frame.Start = true;
        // 3 g is a tap; a sudden 1 g sideways is linear acceleration.
        pad.Frame.Sensors = new vSensors { AccelX = 1f, AccelZ = 3f };
        _pipeline.AddProvider(pad);

        await _pipeline.ProcessFrameAsync();

        var sent = Last<vController>("ReceiveVControllerState");
        // Start has no output mapping and goes out as itself.
        Assert.Equal((false, true, true, true, true), (sent.ButtonA, sent.ButtonB, sent.ButtonX, sent.ButtonY, sent.Start));
        // MainApp's input side and custom control recorder read the frame before the mappings.
        var input = Last<vController>("ReceiveVControllerInput");
        Assert.Equal((true, false), (input.ButtonA, input.ButtonB));
    }

    [Fact]
    public async Task A_provider_that_is_not_enabled_does_not_drive_the_vcontroller()
    {
        FrameConfig();
        // The pad's source is listed but disabled.
        _manager.Config.SourceGroups[0].Sources.Add(new VControllerInputSource { Id = "Gamepad_Off", IsEnabled = false });
        var pad = new FakeProvider("Gamepad_Off");
        pad.Frame.ButtonA = true;
        _pipeline.AddProvider(pad);

        await _pipeline.ProcessFrameAsync();

        Assert.Equal(0, Count("ReceiveInputState"));
        // A vController state is still broadcast, but without the pad's A.
        Assert.False(Last<vController>("ReceiveVControllerState").ButtonA);
    }

    /// <summary>
    /// A DS4 whose stream hands out the same input report, one about every millisecond.
    /// </summary>
    private sealed class FakeHidDevice(byte[] report) : HidDevice
    {
        /// <summary>
        /// The saved gamepad profile is looked up under this path, matching the HidPath written in
        /// the deadzone test.
        /// </summary>
        public override string DevicePath => "ds4-test";
        public override int VendorID => 0x054C;
        public override int ProductID => 0x05C4;
        public override int ReleaseNumberBcd => 0;
        public override int GetMaxInputReportLength() => report.Length;
        public override int GetMaxOutputReportLength() => 32;
        public override int GetMaxFeatureReportLength() => 0;
        public override string GetFileSystemName() => DevicePath;
        public override string GetFriendlyName() => "Test DS4";
        /// <summary>
        /// Each open returns a new stream over the same report array.
        /// </summary>
        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new Stream(this, report);

        private sealed class Stream(HidDevice device, byte[] report) : HidStream(device)
        {
            public override int ReadTimeout { get; set; }
            public override int WriteTimeout { get; set; }
            public override void GetFeature(byte[] buffer, int offset, int count) { }
            public override void SetFeature(byte[] buffer, int offset, int count) { }
            public override void Write(byte[] buffer, int offset, int count) { }
            /// <summary>
            /// Sleeps 1 ms per read so a reading loop does not spin, then copies the whole report
            /// whatever count asks for. CopyTo throws if the buffer past offset is shorter than the
            /// report.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                Thread.Sleep(1);
                report.CopyTo(buffer, offset);
                return report.Length;
            }
        }
    }

    private sealed class FakeProvider(string id) : IInputProvider
    {
        public string Id => id;
        public string Name => "Test pad";
        public bool HasMotion => true;
        /// <summary>
        /// Poll hands back this one object every time, so a test can change it after the provider
        /// is added. The sensor test checks the pipeline leaves it unchanged.
        /// </summary>
        public vController Frame { get; } = new() { IsConnected = true };
        public vController Poll() => Frame;
        public void Dispose() { }
    }

    private sealed class RecordingGroups : IGroupManager
    {
        public List<(string Connection, string Group)> Added { get; } = new();
        public Task AddToGroupAsync(string connectionId, string groupName, CancellationToken cancellationToken = default)
        {
            Added.Add((connectionId, groupName));
            return Task.CompletedTask;
        }
        public Task RemoveFromGroupAsync(string connectionId, string groupName, CancellationToken cancellationToken = default)
        {
            // Removes the matching pair, so a join followed by a leave leaves no entry.
            Added.Remove((connectionId, groupName));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Gives the hub a fixed connection id, no user and no claims, and an empty item bag and
    /// feature set.
    /// </summary>
    private sealed class Caller : HubCallerContext
    {
        public override string ConnectionId => "conn-1";
        public override string? UserIdentifier => null;
        public override ClaimsPrincipal? User => null;
        public override IDictionary<object, object?> Items { get; } = new Dictionary<object, object?>();
        public override IFeatureCollection Features { get; } = new FeatureCollection();
        public override CancellationToken ConnectionAborted => CancellationToken.None;
        public override void Abort() { }
    }
}
