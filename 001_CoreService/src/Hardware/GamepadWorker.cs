/*
 * Runs as a hosted background loop that polls the gamepad about every 16 ms. Each connected state
 * goes to RemapEngine, and the returned actions are carried out through InputInjector. The state
 * is then pushed to all SignalR clients as "ReceiveGamepadState". Broadcasts are throttled against
 * lastBroadcast: at least 32 ms apart while connected and at least 1000 ms apart while
 * disconnected. GamepadMonitor is initialized once before the loop, and cancellation of
 * stoppingToken during a send or the delay ends the loop.
 */
using CoreService.Hardware;
using CoreService.Remapping;
using CoreService.VirtualInput;
using Microsoft.AspNetCore.SignalR;
using CoreService.Hubs;
using CoreService.Models;

namespace CoreService.Hardware
{
    public class GamepadWorker : BackgroundService
    {
        private readonly ILogger<GamepadWorker> _logger;
        private readonly GamepadMonitor _gamepadMonitor;
        private readonly RemapEngine _remapEngine;
        private readonly InputInjector _inputInjector;
        private readonly IHubContext<TelemetryHub> _hubContext;
        
        /// <summary>
        /// The delay follows each cycle's work, so the real period is 16 ms plus processing time.
        /// </summary>
        private const int UpdateIntervalMs = 16; // ~60Hz for input processing
        private const int BroadcastIntervalMs = 32; // ~30Hz for SignalR broadcast

        public GamepadWorker(
            ILogger<GamepadWorker> logger,
            GamepadMonitor gamepadMonitor,
            RemapEngine remapEngine,
            InputInjector inputInjector,
            IHubContext<TelemetryHub> hubContext)
        {
            _logger = logger;
            _gamepadMonitor = gamepadMonitor;
            _remapEngine = remapEngine;
            _inputInjector = inputInjector;
            _hubContext = hubContext;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("GamepadWorker started");
            
            await _gamepadMonitor.InitializeAsync();
            
            // Starting at MinValue makes the first check pass, so the first state is sent on the
            // first cycle whether or not a pad is connected.
            var lastBroadcast = DateTime.MinValue;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Get current gamepad state
                    var state = _gamepadMonitor.GetCurrentState();

                    // Process remapping
                    if (state.IsConnected)
                    {
                        // Actions run synchronously in the returned order before the broadcast, so
                        // slow injection delays the next poll.
                        var actions = _remapEngine.ProcessInput(state);
                        foreach (var action in actions)
                        {
                            ExecuteAction(action);
                        }
                    }

                    // Broadcast state to UI clients at 30Hz
                    // Always broadcast even when disconnected so UI knows context
                    if ((DateTime.Now - lastBroadcast).TotalMilliseconds >= BroadcastIntervalMs)
                    {
                        // Both intervals are measured from the same timestamp. A disconnect right
                        // after a send is therefore reported only once a full second has passed
                        // since that send.
                        if (state.IsConnected)
                        {
                            await _hubContext.Clients.All.SendAsync(
                                "ReceiveGamepadState",
                                state,
                                stoppingToken);
                            lastBroadcast = DateTime.Now;
                        }
                        else
                        {
                            // Send disconnect state at 1Hz to avoid flooding but keep UI updated
                            if ((DateTime.Now - lastBroadcast).TotalMilliseconds >= 1000)
                            {
                                await _hubContext.Clients.All.SendAsync(
                                    "ReceiveGamepadState",
                                    state,
                                    stoppingToken);
                                lastBroadcast = DateTime.Now;
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Reached when SendAsync is cancelled through stoppingToken. Other errors are
                    // logged, and the loop carries on after the usual delay.
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in GamepadWorker loop");
                }

                // Wait for next cycle with cancellation support
                try
                {
                    await Task.Delay(UpdateIntervalMs, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }


        /// <summary>
        /// Each action has its own try, so a failing action is logged and the rest of the batch
        /// still runs.
        /// </summary>
        private void ExecuteAction(RemapAction action)
        {
            try
            {
                switch (action.Type)
                {
                    case ActionType.Keyboard:
                        _inputInjector.SendKeyPress((ushort)action.KeyCode);
                        break;
                    // Only MouseButton 1 passes true to SendMouseClick; every other value,
                    // including 2, passes false.
                    case ActionType.MouseButton:
                        // Left click (1) or Right click (2)
                        _inputInjector.SendMouseClick(action.MouseButton == 1);
                        break;
                    // MouseMove, and any action type without a case, does nothing.
                    case ActionType.MouseMove:
                        // Mouse movement is not handled here
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing action");
            }
        }
    }
}
