/*
 * Builds the local web service: it registers the services in the container, maps the controllers
 * and three SignalR hubs, then runs the startup steps in a fixed order before serving. The machine
 * info goes into the config first. The hardware controller and the fan service are then
 * initialized one after the other, while the external tools start on a worker thread. TDP control
 * is started with the shutdown token and stopped when the app stops, system monitoring starts, and
 * two singletons are built early for their constructors' work. Hosted services start only with
 * RunAsync, after all of this.
 */
using CoreService.GestureMapping;
using CoreService.Hardware;
using CoreService.Hubs;
using CoreService.Remapping;
using CoreService.Services;
using CoreService.Services.Audio;
using CoreService.Services.Input;
using CoreService.Services.Tdp;
using CoreService.Services.Tdp.Modes;
using CoreService.Services.Tools;
using CoreService.Services.Translation;
using CoreService.VirtualInput;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
// Both apps call the service here.
builder.WebHost.UseUrls("http://localhost:5000");

builder.Services.AddControllers();
builder.Services.AddSignalR();

// Configuration, machine and hardware
builder.Services.AddSingleton<ConfigService>();
builder.Services.AddSingleton<DeviceDictionaryService>();
builder.Services.AddSingleton<MachineInfoService>();
builder.Services.AddSingleton<CoreService.Hardware.HardwareController>();
// Resolves the interface to the very instance registered just above; registering it as an
// interface and type pair instead would give the container a second, separate HardwareController.
builder.Services.AddSingleton<IHardwareController>(sp => sp.GetRequiredService<CoreService.Hardware.HardwareController>());
builder.Services.AddSingleton<FanControlService>();
builder.Services.AddSingleton<SystemControlService>();
builder.Services.AddSingleton<IconExtractionService>();

// TDP: the service and its six modes
builder.Services.AddSingleton<TdpProfileManager>();
// Six registrations under one interface: a consumer asking for IEnumerable<ITdpController> gets
// all of them in this order, while one asking for a single ITdpController gets only the last,
// MultiTdpMode.
builder.Services.AddSingleton<ITdpController, FixedTdpMode>();
builder.Services.AddSingleton<ITdpController, SmartTdpMode>();
builder.Services.AddSingleton<ITdpController, GradientTdpMode>();
builder.Services.AddSingleton<ITdpController, AdaptiveTdpMode>();
builder.Services.AddSingleton<ITdpController, PkgFollowTdpMode>();
builder.Services.AddSingleton<ITdpController, MultiTdpMode>();
builder.Services.AddSingleton<TdpControlService>();

// Games, profiles and external tools
builder.Services.AddSingleton<MagpieConfigInjector>();
builder.Services.AddSingleton<RTSSIntegrationService>();
builder.Services.AddSingleton<ExternalToolsManager>();
builder.Services.AddSingleton<GameProfileManager>();
builder.Services.AddSingleton<GameDetectionService>();
builder.Services.AddSingleton<SettingsService>();

// Input, voice, sound and translations
builder.Services.AddSingleton<InputInjector>();
builder.Services.AddSingleton<RemapEngine>();
builder.Services.AddSingleton<GamepadMonitor>();
builder.Services.AddSingleton<GamepadConfigService>();
builder.Services.AddSingleton<DeviceConfigService>();
builder.Services.AddSingleton<VControllerConfigService>();
builder.Services.AddSingleton<GlobalShortcutService>();
builder.Services.AddSingleton<GestureEngine>();
builder.Services.AddSingleton<VoiceMonitor>();
builder.Services.AddSingleton<VoiceCommandService>();
builder.Services.AddSingleton<SoundService>();
builder.Services.AddSingleton<KeyboardHookService>();
builder.Services.AddSingleton<TranslationRepository>();
// These two take a plain ILogger, which the container does not hand out by itself.
builder.Services.AddSingleton(sp => new VControllerConfigManager(
    sp.GetRequiredService<ILoggerFactory>().CreateLogger<VControllerConfigManager>(),
    sp.GetRequiredService<IHubContext<InputHub>>()));
builder.Services.AddSingleton(sp => new VControllerInputManager(
    sp.GetRequiredService<ILoggerFactory>().CreateLogger<VControllerInputManager>(),
    sp.GetRequiredService<SoundService>(),
    sp.GetRequiredService<VControllerConfigManager>(),
    sp.GetRequiredService<KeyboardHookService>()));
// The input pipeline: one instance serves the input hub and runs as a hosted service.
builder.Services.AddSingleton<InputPipelineWorker>();
// The factory hands the host the same singleton; AddHostedService<InputPipelineWorker>() alone
// would build another instance, and the one running the loop would not be the one other services
// resolve.
builder.Services.AddHostedService(sp => sp.GetRequiredService<InputPipelineWorker>());

builder.Services.AddHostedService<TrayIconManager>();
builder.Services.AddHostedService<GamepadWorker>();
builder.Services.AddHostedService<TelemetryWorker>();

var app = builder.Build();

app.MapControllers();
app.MapHub<TelemetryHub>("/telemetryHub");
app.MapHub<InputHub>("/inputHub");
app.MapHub<TranslationHub>("/translationHub");

var services = app.Services;
var configService = services.GetRequiredService<ConfigService>();
configService.UpdateMachineConfig(services.GetRequiredService<MachineInfoService>().GetMachineInfo());

// Awaited in turn, so the fan service starts only after the hardware controller has finished
// initializing.
await services.GetRequiredService<CoreService.Hardware.HardwareController>().InitializeAsync();
await services.GetRequiredService<FanControlService>().InitializeAsync();
// May ask the user, in a message box, to download missing tools: not awaited, so the service
// starts meanwhile.
_ = Task.Run(() => services.GetRequiredService<ExternalToolsManager>().InitializeAsync());

var tdpControl = services.GetRequiredService<TdpControlService>();
await tdpControl.StartAsync(app.Lifetime.ApplicationStopping);
// Blocks the stopping callback until StopAsync has completed.
app.Lifetime.ApplicationStopping.Register(() => tdpControl.StopAsync().GetAwaiter().GetResult());

services.GetRequiredService<SystemControlService>().StartMonitoring();
// Its constructor loads vcontroller_config.json (LoadConfigFromFile).
services.GetRequiredService<VControllerConfigManager>();
// Its constructor subscribes to profile changes.
services.GetRequiredService<SettingsService>();

// Starts the hosted services, the input pipeline among them, and serves requests until the app is
// stopped.
await app.RunAsync();
