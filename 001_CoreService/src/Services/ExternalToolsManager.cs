/*
 * Keeps two helper executables in a tools folder beside the running program, offers to download
 * missing ones over HTTP, and starts, stops and restarts the Magpie process. InitializeAsync runs
 * first: if rtss-cli is present it only records paths, otherwise it asks the user through a
 * message box, downloads, then records paths. UpdateConfig writes the executables it finds into
 * the shared ConfigService as paths relative to the base directory. MagpieExePath reads that
 * setting back, so launches, stops and profile injections all target the same executable.
 * RestartMagpieWithConfig passes a game's display settings to MagpieConfigInjector before
 * relaunching, so Magpie starts with the new profile.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CoreService.Services.Tools;
using System.Diagnostics;

using System.Windows.Forms;

namespace CoreService.Services;

/// <summary>
/// Manages external helper tools (RTSS-CLI, Magpie) - direct download, no Admin required
/// </summary>
public class ExternalToolsManager
{
    private readonly ILogger<ExternalToolsManager> _logger;
    private readonly ConfigService _configService;

    /// <summary>
    /// Default locations under the base directory, computed once in the constructor; _magpieExePath
    /// is only used when no Magpie path is configured.
    /// </summary>
    private readonly string _toolsDir;
    private readonly string _rtssCliPath;
    private readonly string _magpieDir;
    private readonly string _magpieExePath;
    private readonly MagpieConfigInjector _magpieInjector;

    public ExternalToolsManager(ILogger<ExternalToolsManager> logger, ConfigService configService, MagpieConfigInjector magpieInjector)
    {
        _logger = logger;
        _configService = configService;
        _magpieInjector = magpieInjector;

        _toolsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
        _rtssCliPath = Path.Combine(_toolsDir, "rtss-cli", "rtss-cli.exe");
        _magpieDir = Path.Combine(_toolsDir, "Magpie");
        _magpieExePath = Path.Combine(_magpieDir, "Magpie.exe");
    }

    /// <summary>
    /// The Magpie chosen on MainApp's External tools page (relative to this folder), else tools\Magpie
    /// </summary>
    private string MagpieExePath => string.IsNullOrEmpty(_configService.Config.ExternalTools.MagpiePath)
        ? _magpieExePath : Path.GetFullPath(_configService.Config.ExternalTools.MagpiePath, AppDomain.CurrentDomain.BaseDirectory);

    /// <summary>
    /// Check and download external tools if missing
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            // Presence of the file alone counts as installed; its contents are not checked.
            bool missingRtssCli = !File.Exists(_rtssCliPath);
            bool missingMagpie = false;

            if (!missingRtssCli && !missingMagpie)
            {
                // Update config to ensure path is correct relative to executable
                UpdateConfig();
                return;
            }
            
            // Ask User for Permission
            var missingList = "";
            if (missingRtssCli) missingList += "- RTSS-Cli\n";
            if (missingMagpie) missingList += "- Magpie\n";

            string message = $"Esta aplicación utiliza herramientas externas para ofrecer todas las funcionalidades:\n\n{missingList}" +
                             $"\n¿Desea descargar las herramientas faltantes ahora?";

            // ServiceNotification lets the box appear on the active desktop even when this process
            // has no visible window; the call blocks until the user answers.
            var result = MessageBox.Show(message, "Herramientas Externas Faltantes",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);

            if (result == DialogResult.OK)
            {
                // Each download logs its own failure instead of throwing, so UpdateConfig still
                // runs afterwards and records only files that now exist.
                await DownloadToolsAsync(missingRtssCli, missingMagpie);
                UpdateConfig();
            }
            else
            {
                _logger.LogWarning("User cancelled external tools download.");
            }
        }
        catch (Exception ex)
        {
            // Any failure, including one from the dialog, is logged and swallowed, so startup
            // continues without the tools.
            _logger.LogError(ex, "Error initializing external tools");
        }
    }

    /// <summary>
    /// Download tools directly via HTTP
    /// </summary>
    private async Task DownloadToolsAsync(bool downloadRtssCli, bool downloadMagpie)
    {
        // One client serves both downloads and is disposed when the method returns.
        using var client = new HttpClient();
        
        // GitHub requires User-Agent
        client.DefaultRequestHeaders.Add("User-Agent", "AmdHandheldControl");

        if (downloadRtssCli)
        {
            // Each tool has its own try block, so an rtss-cli failure does not stop the Magpie
            // download.
            try
            {
                _logger.LogInformation("Downloading rtss-cli...");
                var dir = Path.GetDirectoryName(_rtssCliPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir!);
                
                // Direct download from GitHub (rtss-cli v1.0.0)
                string url = "https://github.com/xanderfrangos/rtss-cli/releases/download/v1.0.0/rtss-cli.exe";
                
                // The whole file is buffered in memory and then written in one step, replacing any
                // earlier file at that path.
                var bytes = await client.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(_rtssCliPath, bytes);
                _logger.LogInformation("rtss-cli downloaded.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to download rtss-cli");
            }
        }

        if (downloadMagpie)
        {
            try
            {
                _logger.LogInformation("Downloading Magpie...");
                if (!Directory.Exists(_magpieDir)) Directory.CreateDirectory(_magpieDir);
                
                // We need to find the latest release asset using GitHub API to get the exact x64 zip name/url
                string apiUrl = "https://api.github.com/repos/Blinue/Magpie/releases/latest";
                string json = await client.GetStringAsync(apiUrl);
                
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                string? downloadUrl = null;

                // Takes the first asset whose name ends in .zip and contains x64 but not arm64;
                // given 'Magpie-arm64.zip' and then 'Magpie-x64.zip', the second is picked.
                var assets = doc.RootElement.GetProperty("assets").EnumerateArray();
                foreach (var asset in assets)
                {
                    string name = asset.GetProperty("name").GetString() ?? "";
                    // Magpie zip usually contains "Magpie" and "x64" and ends with .zip
                    if (name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) && 
                        name.Contains("x64", StringComparison.OrdinalIgnoreCase) && 
                        !name.Contains("arm64", StringComparison.OrdinalIgnoreCase))
                    {
                        downloadUrl = asset.GetProperty("browser_download_url").GetString();
                        break;
                    }
                }

                if (string.IsNullOrEmpty(downloadUrl))
                {
                    _logger.LogError("Could not find suitable Magpie release (x64 zip).");
                    // Returning here ends the whole method, which skips nothing else because
                    // Magpie is the last tool handled.
                    return;
                }

                // The archive is saved in the tools folder, next to the Magpie folder rather than
                // inside it.
                string zipPath = Path.Combine(_toolsDir, "Magpie.zip");
                var bytes = await client.GetByteArrayAsync(downloadUrl);
                await File.WriteAllBytesAsync(zipPath, bytes);

                _logger.LogInformation("Extracting Magpie...");
                // Passing true overwrites files left by an earlier extraction instead of throwing
                // on them.
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, _magpieDir, true);
                File.Delete(zipPath); // Cleanup zip
                
                _logger.LogInformation("Magpie installed.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to download Magpie");
            }
        }
    }

    /// <summary>
    /// Launch Magpie (must be called to enable it)
    /// </summary>
    public void LaunchMagpie()
    {
        // Without forcing, an already running Magpie is left alone.
        LaunchMagpieInternal(false);
    }

    private void LaunchMagpieInternal(bool forceRestart)
    {
        var magpieExePath = MagpieExePath;
        if (File.Exists(magpieExePath))
        {
            try
            {
                // Matching is by the process name taken from the configured file name, so any
                // running process with that name counts, whatever folder it was started from.
                var magpieProcessName = Path.GetFileNameWithoutExtension(magpieExePath);
                var existing = Process.GetProcessesByName(magpieProcessName);
                
                if (existing.Length > 0)
                {
                    if (forceRestart)
                    {
                        _logger.LogInformation("Restarting Magpie...");
                        foreach(var p in existing) 
                        {
                            // Each kill waits up to one second so the old instance can exit before
                            // the new one starts; errors on a single process are ignored.
                            try { p.Kill(); p.WaitForExit(1000); } catch {}
                        }
                        // Fall through to start
                    }
                    else
                    {
                        _logger.LogInformation("Magpie is already running.");
                        return;
                    }
                }
                // Start Magpie HIDDEN (No window shown)
                var psi = new ProcessStartInfo
                {
                    FileName = magpieExePath,
                    WorkingDirectory = Path.GetDirectoryName(magpieExePath),
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                
                // The Hidden window style is applied through the shell because UseShellExecute is
                // true.
                Process.Start(psi);
                _logger.LogInformation("Magpie launched successfully (Hidden).");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to launch Magpie.");
            }
        }
        else
        {
             // A missing executable is only logged; callers get no error.
             _logger.LogWarning($"Magpie executable not found at: {magpieExePath}");
        }
    }

    /// <summary>
    /// Stop all running Magpie instances
    /// </summary>
    public void StopMagpie()
    {
        try 
        {
            // Uses the same configured file name as LaunchMagpieInternal, so it stops the same
            // processes that method would find.
            var magpieProcessName = Path.GetFileNameWithoutExtension(MagpieExePath);
            var existing = Process.GetProcessesByName(magpieProcessName);
            foreach(var p in existing) 
            {
                try 
                { 
                    p.Kill(); 
                    p.WaitForExit(100); // Wait for termination, prevents race conditions on restart
                } 
                catch {}
            }
            // Logs only when something was found, so calls with no Magpie running leave no entry.
            if (existing.Length != 0) _logger.LogInformation("Magpie stopped.");
        }
        catch (Exception ex) 
        { 
            _logger.LogError(ex, "Failed to stop Magpie."); 
        }
    }

    /// <summary>
    /// Writes the game's display settings into the configuration of the Magpie at MagpieExePath and
    /// force-restarts it only when the injector reports success; gamePath may be null and is passed
    /// through unchanged.
    /// </summary>
    public void RestartMagpieWithConfig(CoreService.Models.GameDisplaySettings settings, string? gamePath)
    {
        _logger.LogInformation("Applying Magpie Config for: " + gamePath);

        // 1. Inject Profile into the config of the Magpie that is launched (FIRST)
        bool injected = _magpieInjector.InjectProfile(settings, gamePath, MagpieExePath);

        if (injected)
        {
            // 2. Restart Magpie (ONLY if injected, preventing side-effects for non-game profiles)
            LaunchMagpieInternal(true);
        }
    }

    /// <summary>
    /// Records the tool paths it finds in the config relative to the base directory, and saves only
    /// when a value actually changed.
    /// </summary>
    private void UpdateConfig()
    {
        bool changed = false;
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;

        // Assumes baseDir ends with a separator: with baseDir 'C:\App\' (length 7) and fullPath
        // 'C:\App\tools\rtss-cli\rtss-cli.exe', Substring(6) keeps '\tools\rtss-cli\rtss-cli.exe'
        // and the result is '.\tools\rtss-cli\rtss-cli.exe'. Paths outside baseDir come back
        // unchanged and absolute.
        string GetRelativePath(string fullPath)
        {
             if (fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                 return "." + fullPath.Substring(baseDir.Length - 1); // Remove the final slash from baseDir to keep the path relative e.g. ".\tools\..."
             return fullPath;
        }

        if (File.Exists(_rtssCliPath))
        {
            string rel = GetRelativePath(_rtssCliPath);
            // Adds '.\' only to a path that is neither rooted nor already starting with a dot;
            // results built by GetRelativePath already start with '.', so they pass through
            // unchanged.
            if (!Path.IsPathRooted(rel) && !rel.StartsWith(".")) rel = ".\\" + rel;

            if (_configService.Config.ExternalTools.RtssCliPath != rel)
            {
                _configService.Config.ExternalTools.RtssCliPath = rel;
                changed = true;
            }
        }

        // A Magpie chosen in MainApp is kept; tools\Magpie fills in only when none is set
        if (File.Exists(_magpieExePath) && string.IsNullOrEmpty(_configService.Config.ExternalTools.MagpiePath))
        {
             string rel = GetRelativePath(_magpieExePath);
            if (!Path.IsPathRooted(rel) && !rel.StartsWith(".")) rel = ".\\" + rel;

            if (_configService.Config.ExternalTools.MagpiePath != rel)
            {
                _configService.Config.ExternalTools.MagpiePath = rel;
                changed = true;
            }
        }
        
        if (changed)
        {
            _configService.SaveConfig();
            _logger.LogInformation("External tools config updated (Relative Paths).");
        }
    }
}
