/*
 * Finds which application owns the foreground window and turns a change into a GameStatus, a
 * profile switch and a GameChanged event. DetectForegroundGame reads the window handle and owning
 * process id through user32 and remembers the last pair, so repeated calls for the same window
 * return null without further work. The program's own windows are skipped without being
 * remembered, while listed system and tool processes reset the profile manager to no game and are
 * remembered. Any other process is reported as a game.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;

namespace CoreService.Services;

public class GameDetectionService
{
    private readonly ILogger<GameDetectionService> _logger;
    private readonly GameProfileManager _profileManager;
    
    /// <summary>
    /// Together with _lastWindowHandle this forms the change check; both must match for a call to
    /// be skipped.
    /// </summary>
    private int _lastProcessId;
    
    public event EventHandler<GameStatus>? GameChanged;
    public GameStatus? LastValidGameStatus { get; private set; }

    private IntPtr _lastWindowHandle = IntPtr.Zero;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    public GameDetectionService(ILogger<GameDetectionService> logger, GameProfileManager profileManager)
    {
        _logger = logger;
        _profileManager = profileManager;
    }
    
    public GameStatus? DetectForegroundGame()
    {
        try
        {
            IntPtr hWnd = GetForegroundWindow();
            if (hWnd == IntPtr.Zero) return null;

            GetWindowThreadProcessId(hWnd, out uint pid);
            if (pid == 0) return null;

            // A new window of the same process has a different handle, so it still counts as a
            // change.
            if (hWnd == _lastWindowHandle && pid == _lastProcessId)
            {
                 return null; // No change
            }

            Process process;
            try
            {
                // GetProcessById throws ArgumentException when no process has this id, for example
                // when it exited between the two calls.
                process = Process.GetProcessById((int)pid);
            }
            catch (ArgumentException)
            {
                return null; // Process exited
            }
            
            var name = process.ProcessName;
            
            // Check if "Us"
            if (name.Equals("OverlayApp", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("MainApp", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Magpie", StringComparison.OrdinalIgnoreCase))
            {
                // Returning before the cache is updated means that switching from one of these
                // windows back to the previous app matches the cached pair and is not reported
                // again.
                return null;
            }
            
            // Check blacklist
            if (IsIgnoredProcess(name))
            {
                // Passing null tells the profile manager that no game is in front; caching the
                // window keeps this from repeating on every call.
                _profileManager.HandleGameChange(null);
                
                _lastWindowHandle = hWnd;
                _lastProcessId = (int)pid;
                return null;
            }

            _lastProcessId = (int)pid;
            _lastWindowHandle = hWnd;
            
            // Get details
            string? exePath = null;
            // MainModule can throw, for example for elevated or protected processes, so a status
            // is still built, with a null path.
            try { exePath = process.MainModule?.FileName; } catch (Exception ex) 
            {
                _logger.LogDebug($"Could not get executable path for {name}: {ex.Message}");
            }
            
            var status = new GameStatus
            {
                ProcessName = name,
                WindowTitle = process.MainWindowTitle,
                ExecutablePath = exePath,
                IsGame = true,
                ProcessId = (int)pid
            };

            _logger.LogInformation($"Detected foreground app: {name} (Title: {process.MainWindowTitle})");
            
            // The stored status is set first, then the profile is switched, then listeners are
            // notified, so handlers already see the updated LastValidGameStatus.
            LastValidGameStatus = status;
            _profileManager.HandleGameChange(name, exePath);
            GameChanged?.Invoke(this, status);
            
            return status;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error detecting foreground game");
            return null;
        }
    }
    
    /// <summary>
    /// Case-insensitive exact match against ProcessName, which has no '.exe' suffix; 'Discord'
    /// matches 'discord', but 'discord2' does not.
    /// </summary>
    private bool IsIgnoredProcess(string name)
    {
        var ignored = new[] { 
            "explorer", "taskmgr", "searchhost", "shellexperiencehost", 
            "applicationframehost", "systemsettings", "textinputhost", 
            "startmenuexperiencehost", "lockapp", "coreservice", "overlayapp", "mainapp",
            "devenv", "discord"
        };
        
        foreach (var ig in ignored)
        {
            if (name.Equals(ig, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}

/// <summary>
/// Snapshot of one foreground process; DetectForegroundGame never fills IconPath.
/// </summary>
public class GameStatus
{
    public string ProcessName { get; set; } = "";
    public string WindowTitle { get; set; } = "";
    public string? ExecutablePath { get; set; }
    public bool IsGame { get; set; }
    public string? IconPath { get; set; }
    public int ProcessId { get; set; }
}
