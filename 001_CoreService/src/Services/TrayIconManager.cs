/*
 * Hosted service that runs the tray UI on its own STA thread with a Windows Forms message loop, as
 * WinForms controls require. ExecuteAsync only starts that thread and returns a completed task, so
 * host startup never waits on the UI. The thread builds a TrayWindow whose exit action stops the
 * host, optionally shows the safe-mode alert, and then pumps messages until Application.Exit is
 * called, either from the host's stopping token or from the tray menu.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.SignalR;
using CoreService.Hubs;
using CoreService.Services.Translation;
using CoreService.Services;

namespace CoreService.Services
{
    public class TrayIconManager : BackgroundService
    {
        private readonly ILogger<TrayIconManager> _logger;
        private readonly IHostApplicationLifetime _appLifetime;
        private readonly IHubContext<TelemetryHub> _hubContext;
        private readonly TranslationRepository _translationRepo;
        private readonly ConfigService _configService;

        public TrayIconManager(
            ILogger<TrayIconManager> logger, 
            IHostApplicationLifetime appLifetime,
            IHubContext<TelemetryHub> hubContext,
            TranslationRepository translationRepo,
            ConfigService configService)
        {
            Console.WriteLine("[DEBUG] TrayIconManager Constructor executing...");
            _logger = logger;
            _appLifetime = appLifetime;
            _hubContext = hubContext;
            _translationRepo = translationRepo;
            _configService = configService;
            _logger.LogInformation("[DEBUG] TrayIconManager Constructor called");
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("[DEBUG] TrayIconManager StartAsync called (Override)");
            Console.WriteLine("[DEBUG] TrayIconManager StartAsync called (Override Console)");
            return base.StartAsync(cancellationToken);
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("[DEBUG] TrayIconManager ExecuteAsync called");
            Console.WriteLine("[DEBUG] TrayIconManager ExecuteAsync called (Console)");

            var thread = new Thread(() => InitializeTrayIcon(stoppingToken));
            // The apartment state has to be set before Start, or SetApartmentState throws.
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the process alive once the host has stopped.
            thread.IsBackground = true;
            thread.Start();

            return Task.CompletedTask;
        }

        private void InitializeTrayIcon(CancellationToken stoppingToken)
        {
            _logger.LogInformation("[DEBUG] InitializeTrayIcon thread started");
            try
            {
                // The registration turns host cancellation into Application.Exit, which ends
                // Application.Run below. The registration is removed when the using block exits.
                using (stoppingToken.Register(() => 
                {
                    _logger.LogInformation("[DEBUG] Stopping TrayIconManager...");
                    Application.Exit();
                }))
                {
                    using (var trayWindow = new TrayWindow(_logger, () => _appLifetime.StopApplication(), _hubContext, _translationRepo, _configService))
                    {
                        // A start in safe mode is told at once; the form offers to open MainApp,
                        // where it is unlocked.
                        if (_configService.IsSafeMode) new SafeModeAlertForm().Show();
                        // Application.Run with no form runs until Application.Exit is called, and
                        // the TrayWindow stays hidden meanwhile.
                        Application.Run();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the host keeps running without a tray icon.
                _logger.LogError(ex, "Failed to initialize Tray Icon");
            }
        }
    }
}
