/*
 * Keeps a list of output profiles in memory, loaded once from a JSON file in the user's
 * application data folder when the manager is built. Reads and changes all go through one lock,
 * and each change that alters the list rewrites the file while still holding it. Load and save
 * failures are only written to the console, and the list in memory stays as it was.
 */
using System.Text.Json;
using CoreService.Models;

namespace CoreService.Services.Input;

/// <summary>
/// Keeps the output profiles in output_profiles.json beside vcontroller_config.json. Every change
/// writes the whole list back.
/// </summary>
public class OutputProfileManager
{
    private readonly string _filePath;
    private readonly object _lock = new();
    private List<OutputProfile> _profiles = new();

    public OutputProfileManager()
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _filePath = Path.Combine(appData, "AmdHandheldControl", "output_profiles.json");
        try
        {
            // A missing file leaves the list empty, as does a file holding JSON null; a file that
            // fails to parse is logged, and the next save then writes over it.
            if (File.Exists(_filePath))
                _profiles = JsonSerializer.Deserialize<List<OutputProfile>>(File.ReadAllText(_filePath)) ?? new();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[OutputProfileManager] Failed to load profiles: {ex.Message}");
        }
    }

    public List<OutputProfile> GetProfiles()
    {
        // A copy of the list, so callers can enumerate it outside the lock; the profiles in it are
        // still the stored objects.
        lock (_lock) return _profiles.ToList();
    }

    public OutputProfile? GetProfile(string id)
    {
        lock (_lock) return _profiles.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>
    /// Replaces the profile with the same Id, or adds it; a profile without an Id gets one.
    /// </summary>
    public void SaveProfile(OutputProfile profile)
    {
        lock (_lock)
        {
            if (string.IsNullOrEmpty(profile.Id)) profile.Id = Guid.NewGuid().ToString();
            int index = _profiles.FindIndex(p => p.Id == profile.Id);
            if (index >= 0) _profiles[index] = profile;
            else _profiles.Add(profile);
            Save();
        }
    }

    public void DeleteProfile(string id)
    {
        lock (_lock)
        {
            if (_profiles.RemoveAll(p => p.Id == id) > 0) Save();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_profiles, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[OutputProfileManager] Failed to save profiles: {ex.Message}");
        }
    }
}
