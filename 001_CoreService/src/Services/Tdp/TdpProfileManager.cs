/*
 * Keeps a list of named TDP profiles in the shared config and maps between those profiles and
 * positions within a min-to-max TDP range. When the list is empty, construction fills it with five
 * defaults. Otherwise, construction replaces any stored profile whose ratios are near zero or out
 * of order with the default of the same name, and saves the config when anything changed. Each
 * profile covers a fractional band of the range, from MinPct to MaxPct. The query methods turn a
 * TDP into a band, turn a band back into TDP values, and return per-profile power ratios and
 * limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CoreService.Models;

namespace CoreService.Services.Tdp
{
    public class TdpProfileManager
    {
        private readonly ConfigService _configService;

        public TdpProfileManager(ConfigService configService)
        {
            _configService = configService;
            // Runs once at construction, so later edits to the config are not checked again here.
            InitializeProfiles();
        }

        private void InitializeProfiles()
        {
            // Load Profiles from Config or Init Defaults
            if (_configService.Config.TdpProfiles == null || !_configService.Config.TdpProfiles.Any())
            {
                // The five bands cover 0 to 1 with small gaps between them, such as 0.20 to 0.21,
                // which GetProfileForTdp resolves by nearest midpoint.
                _configService.Config.TdpProfiles = new List<TdpProfileConfig>
                {
                    // Explicit ratios for fine control and safety:
                    // StapmRatio = Target Power Ratio (Control Output)
                    // SlowRatio = Slow Limit Ratio (Cap Output)
                    // FastRatio = Fast Limit Ratio (Cap Output)
                    
                    new TdpProfileConfig { Name = "Super Eco", MinPct = 0.00, MaxPct = 0.20, StapmRatio = 0.70, SlowRatio = 1.00, FastRatio = 1.00, TempLimit = 75, GpuFreq = 400, ApuRatio = 1.2 },
                    new TdpProfileConfig { Name = "Eco",       MinPct = 0.21, MaxPct = 0.40, StapmRatio = 0.85, SlowRatio = 1.00, FastRatio = 1.25, TempLimit = 80, GpuFreq = 800, ApuRatio = 1.3 },
                    new TdpProfileConfig { Name = "Balanced",  MinPct = 0.41, MaxPct = 0.60, StapmRatio = 1.00, SlowRatio = 1.00, FastRatio = 1.50, TempLimit = 85, GpuFreq = 1200, ApuRatio = 1.5 },
                    new TdpProfileConfig { Name = "Performance", MinPct = 0.61, MaxPct = 0.80, StapmRatio = 1.00, SlowRatio = 1.00, FastRatio = 1.75, TempLimit = 90, GpuFreq = 0, ApuRatio = 1.75 },
                    new TdpProfileConfig { Name = "Turbo",     MinPct = 0.81, MaxPct = 1.00, StapmRatio = 1.00, SlowRatio = 1.00, FastRatio = 2.00, TempLimit = 95, GpuFreq = 0, ApuRatio = 2.0 }
                };
                // Saved at once so the defaults are on disk even if nothing else changes (not in safe mode,
                // where SaveConfig writes nothing).
                _configService.SaveConfig();
            }
            else
            {
                // Migration: Ensure loaded profiles have valid ratios and correct hierarchy
                bool changed = false;
                // Replacements come from this separate list of the same five entries, so each
                // fixed slot gets a new object.
                var defs = GetDefaultProfiles();
                
                for (int i = 0; i < _configService.Config.TdpProfiles.Count; i++)
                {
                    var p = _configService.Config.TdpProfiles[i];
                    bool needsFix = false;
                    
                    // Check for empty/zero ratios (Bad JSON or old version)
                    if (p.StapmRatio <= 0.01 || p.SlowRatio <= 0.01 || p.FastRatio <= 0.01) needsFix = true;
                    // Check hierarchy
                    if (p.StapmRatio > (p.SlowRatio + 0.01)) needsFix = true; // StapmTarget cannot exceed SlowLimit
                    if (p.SlowRatio > (p.FastRatio + 0.01)) needsFix = true;   // SlowLimit cannot exceed FastLimit
                    // Example: FastRatio 1.75 with ApuRatio 1.5 is flagged, since 1.5 is below
                    // 1.74; an ApuRatio of 0.1 or less skips this check.
                    if (p.ApuRatio > 0.1 && p.ApuRatio < (p.FastRatio - 0.01)) needsFix = true; // ApuRatio must cap FastRatio if enabled
                    
                    if (needsFix)
                    {
                        // Find default for this name
                        var def = defs.FirstOrDefault(d => d.Name == p.Name);
                        // Names are compared case-sensitively here, and a profile whose name
                        // matches no default stays as stored even when it is flagged.
                        if (def != null)
                        {
                            _configService.Config.TdpProfiles[i] = def;
                            changed = true;
                        }
                    }
                }
                
                if (changed) _configService.SaveConfig();
            }
        }

        private List<TdpProfileConfig> GetDefaultProfiles()
        {
            return new List<TdpProfileConfig>
            {
                new TdpProfileConfig { Name = "Super Eco", MinPct = 0.00, MaxPct = 0.20, StapmRatio = 0.70, SlowRatio = 1.00, FastRatio = 1.00, TempLimit = 75, GpuFreq = 400, ApuRatio = 1.2 },
                new TdpProfileConfig { Name = "Eco",       MinPct = 0.21, MaxPct = 0.40, StapmRatio = 0.85, SlowRatio = 1.00, FastRatio = 1.25, TempLimit = 80, GpuFreq = 800, ApuRatio = 1.3 },
                new TdpProfileConfig { Name = "Balanced",  MinPct = 0.41, MaxPct = 0.60, StapmRatio = 1.00, SlowRatio = 1.00, FastRatio = 1.50, TempLimit = 85, GpuFreq = 1200, ApuRatio = 1.5 },
                new TdpProfileConfig { Name = "Performance", MinPct = 0.61, MaxPct = 0.80, StapmRatio = 1.00, SlowRatio = 1.00, FastRatio = 1.75, TempLimit = 90, GpuFreq = 0, ApuRatio = 1.75 },
                new TdpProfileConfig { Name = "Turbo",     MinPct = 0.81, MaxPct = 1.00, StapmRatio = 1.00, SlowRatio = 1.00, FastRatio = 2.00, TempLimit = 95, GpuFreq = 0, ApuRatio = 2.0 }
            };
        }

        public List<TdpProfileConfig> GetProfiles() => _configService.Config.TdpProfiles;

        public TdpProfileConfig GetProfileForTdp(int currentTdp, int minTdp, int maxTdp)
        {
            var profiles = _configService.Config.TdpProfiles;
            // An empty or missing list yields a freshly constructed profile rather than null.
            if (profiles == null || !profiles.Any()) return new TdpProfileConfig();

            // A zero or inverted range has no position, so the first profile is returned.
            if (maxTdp <= minTdp)
                return profiles.FirstOrDefault();

            double range = maxTdp - minTdp;
            double pct = (double)(currentTdp - minTdp) / range;
            // Clamped to 0..1. Example: min 5000, max 30000 and current 20000 give 0.6, which
            // falls inside Balanced (0.41 to 0.60).
            pct = Math.Max(0.0, Math.Min(1.0, pct));

            // Find matching profile
            foreach (var p in profiles)
            {
                // The first match in list order wins, so overlapping bands resolve to the earlier
                // profile.
                if (pct >= p.MinPct && pct <= p.MaxPct)
                    return p;
            }

            // Fallback
            return profiles.OrderBy(p => Math.Abs(pct - ((p.MinPct + p.MaxPct)/2.0))).First();
        }

        /// <summary>
        /// Returns the TDP at the midpoint of the named band, truncated to an int. Example:
        /// Balanced over 5000..30000 gives 5000 + 25000 × 0.505 = 17625. An unknown name returns
        /// minTdp.
        /// </summary>
        public int GetDefaultTdpForProfile(string profileName, int minTdp, int maxTdp)
        {
            var profile = _configService.Config.TdpProfiles.FirstOrDefault(p => 
                p.Name.Equals(profileName, StringComparison.OrdinalIgnoreCase));
                
            if (profile == null) return minTdp;
            
            double range = maxTdp - minTdp;
            double mid = (profile.MinPct + profile.MaxPct) / 2.0;
            return (int)(minTdp + (range * mid));
        }

        public bool ShouldEnableBoost(int currentTdp, int minTdp, int maxTdp)
        {
            if (maxTdp <= minTdp) return false;
            double range = maxTdp - minTdp;
            // Unlike GetProfileForTdp, pct is not clamped here, and a value equal to the threshold
            // does not enable boost. Example: with BoostThreshold 70 over 5000..30000, 22500 gives
            // exactly 0.7 and the method returns false.
            double pct = (double)(currentTdp - minTdp) / range;
            
            // Boost Threshold is stored as 0-100% (e.g. 70)
            double threshold = _configService.Config.Performance.BoostThreshold / 100.0;
            return pct > threshold;
        }

        public int GetProfileMinTdp(string profileName, int minTdp, int maxTdp)
        {
             var p = _configService.Config.TdpProfiles.FirstOrDefault(x => x.Name.Equals(profileName, StringComparison.OrdinalIgnoreCase));
             // An unknown name falls back to the edge of the whole range: minTdp here and maxTdp
             // in GetProfileMaxTdp.
             if (p == null) return minTdp;
             // Example: Eco over 5000..30000 gives 5000 + 25000 × 0.21 = 10250.
             return (int)(minTdp + ((maxTdp - minTdp) * p.MinPct));
        }

        public int GetProfileMaxTdp(string profileName, int minTdp, int maxTdp)
        {
             var p = _configService.Config.TdpProfiles.FirstOrDefault(x => x.Name.Equals(profileName, StringComparison.OrdinalIgnoreCase));
             if (p == null) return maxTdp;
             // Turbo, with MaxPct 1.00, gives maxTdp itself.
             return (int)(minTdp + ((maxTdp - minTdp) * p.MaxPct));
        }

        public ProfileBehavior GetProfileBehavior(string profileName)
        {
            var p = _configService.Config.TdpProfiles.FirstOrDefault(x => x.Name.Equals(profileName, StringComparison.OrdinalIgnoreCase));
            if (p != null) return new ProfileBehavior 
            { 
                StapmRatio = p.StapmRatio, 
                SlowRatio = p.SlowRatio, 
                FastRatio = p.FastRatio,
                TempLimit = p.TempLimit, 
                GpuFreq = p.GpuFreq,
                ApuRatio = p.ApuRatio
            };
            
            // An unknown name gets ratios of 1.0 rather than null, so callers always receive a
            // usable behavior.
            return new ProfileBehavior { StapmRatio = 1.0, SlowRatio = 1.0, FastRatio = 1.0, TempLimit = 85, GpuFreq = 0, ApuRatio = 1.5 };
        }
    }
}
