/*
 * Watches for two configurable shortcut combos, made of keyboard keys and gamepad inputs, and when
 * one becomes pressed it broadcasts "TogglePanel" to every SignalR client of InputHub. The combo
 * strings from ConfigService are parsed into virtual-key codes and gamepad input names at
 * construction and again on each ConfigUpdated event. A caller then invokes Check repeatedly with
 * the current controller snapshots. Keys are read straight from the OS through GetAsyncKeyState,
 * and gamepad inputs from those snapshots. Each combo fires once per press, and both combos share
 * a single 400 ms cooldown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using CoreService.Models;
using CoreService.Hubs;

namespace CoreService.Services.Input
{
    public class GlobalShortcutService
    {
        private readonly ConfigService _configService;
        private readonly IHubContext<InputHub> _hubContext;
        private readonly ILogger<GlobalShortcutService> _logger;

        // API to check key state
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);
        
        // Shortcut definitions
        private ShortcutDef _combo1;
        /// <summary>
        /// A null slot means that combo is disabled: its string was empty or held a part Parse
        /// could not map.
        /// </summary>
        private ShortcutDef _combo2;
        
        /// <summary>
        /// Per-combo latch, so a combo that stays held fires only once; it is cleared on the first
        /// Check call where the combo no longer matches.
        /// </summary>
        private bool _combo1Triggered = false;
        private bool _combo2Triggered = false;

        // Debounce to prevent instant toggle-off (High speed loop)
        private DateTime _lastTriggerTime = DateTime.MinValue;

        /// <summary>
        /// The config must already be loaded here, because UpdateConfig reads its combo strings
        /// straight away, before the handler is attached.
        /// </summary>
        public GlobalShortcutService(ConfigService configService, IHubContext<InputHub> hubContext, ILogger<GlobalShortcutService> logger)
        {
            _configService = configService;
            _hubContext = hubContext;
            _logger = logger;
            
            // Initial Load, and again on each reload (the apps edit the combos in config.json)
            UpdateConfig();
            configService.ConfigUpdated += UpdateConfig;
        }

        /// <summary>
        /// Both slots are re-parsed together, and a string that fails leaves its slot null until
        /// the next reload; the latches are kept as they were.
        /// </summary>
        public void UpdateConfig()
        {
            var cfg = _configService.Config;
            _combo1 = Parse(cfg.ShowPanelCombo1);
            _combo2 = Parse(cfg.ShowPanelCombo2);
            _logger.LogInformation($"[GlobalShortcutService] Config Updated. Combo1: {_combo1} (Raw: {cfg.ShowPanelCombo1}), Combo2: {_combo2} (Raw: {cfg.ShowPanelCombo2})");
        }

        private ShortcutDef Parse(string combo)
        {
            if (string.IsNullOrWhiteSpace(combo)) return null;
            
            var def = new ShortcutDef();
            // The negative lookbehind keeps an axis sign from being read as a separator, so
            // "Ctrl+LeftStick_X+" splits into "Ctrl" and "LeftStick_X+". A '+' that follows
            // "Stick_X" or "Stick_Y" with only spaces between is never a split point.
            var parts = Regex.Split(combo, @"(?<!Stick_[XY]\s*)\+", RegexOptions.IgnoreCase);
            foreach (var part in parts)
            {
                // Trimming allows spaced combos such as "Ctrl + A".
                var p = part.Trim();
                // Check if it is a Gamepad Code
                if (p.StartsWith("Gamepad_", StringComparison.OrdinalIgnoreCase) || 
                    p.StartsWith("LeftTrigger", StringComparison.OrdinalIgnoreCase) || 
                    p.StartsWith("RightTrigger", StringComparison.OrdinalIgnoreCase) ||
                    p.StartsWith("LeftStick_", StringComparison.OrdinalIgnoreCase) ||
                    p.StartsWith("RightStick_", StringComparison.OrdinalIgnoreCase))
                {
                    // A name CheckGamepadButtons does not know passes it even on a released pad.
                    if (CheckGamepadButtons(new vController(), new List<string> { p })) return null;
                    // Stored as written; CheckGamepadButtons compares names case-insensitively.
                    def.GamepadButtons.Add(p);
                }
                else
                {
                    // Keyboard Key: map common names to VK for global check.
                    if (TryParseKey(p, out var vk))
                    {
                        // Duplicates are kept, and "LeftCtrl+RightCtrl" gives 0x11 twice, so it
                        // matches whenever either Ctrl key alone is held.
                        def.Keys.Add(vk);
                    }
                    else return null;
                }
            }
            // A combo with a part that is not recognised, or with none at all, becomes null and is
            // then skipped by Check, so "Ctrl+Foo" never fires.
            return (def.Keys.Count > 0 || def.GamepadButtons.Count > 0) ? def : null;
        }

        /// <summary>
        /// Called on every poll. Because it is async void, the caller resumes at the first await
        /// that does not complete at once, so the next call can start while a send is still
        /// pending. Combo 1 is evaluated, and possibly sent, before combo 2.
        /// </summary>
        public async void Check(List<vController> controllers)
        {
            // Check Combo 1
            if (_combo1 != null)
            {
                bool match = CheckCombo(_combo1, controllers);
                if (match)
                {
                    if (!_combo1Triggered)
                    {
                        // Attempt Trigger with Debounce (400ms cooldown)
                        if ((DateTime.Now - _lastTriggerTime).TotalMilliseconds > 400)
                        {
                            // The latch is set only when the send actually goes ahead. Say the
                            // combo is released 100 ms after firing and pressed again at 200 ms:
                            // it is blocked by the cooldown and stays unlatched, so if still held
                            // at 450 ms it fires then.
                            _combo1Triggered = true;
                            _lastTriggerTime = DateTime.Now;
                            _logger.LogInformation("[GlobalShortcutService] Combo 1 Triggered! Sending ShowPanel.");
                            await SendCommand("TogglePanel");
                        }
                    }
                }
                else
                {
                    // Releasing the combo re-arms it for the next press.
                    _combo1Triggered = false;
                }
            }

            // Check Combo 2
            if (_combo2 != null)
            {
                bool match = CheckCombo(_combo2, controllers);
                if (match)
                {
                    if (!_combo2Triggered)
                    {
                        // _lastTriggerTime is shared with combo 1. If both combos match on the
                        // same poll, only combo 1 fires; combo 2 stays unlatched and fires on the
                        // first poll after 400 ms if it is still held, which toggles the panel a
                        // second time.
                        if ((DateTime.Now - _lastTriggerTime).TotalMilliseconds > 400)
                        {
                           _combo2Triggered = true;
                           _lastTriggerTime = DateTime.Now;
                           _logger.LogInformation("[GlobalShortcutService] Combo 2 Triggered! Sending ShowPanel.");
                           await SendCommand("TogglePanel");
                        }
                    }
                }
                else
                {
                     _combo2Triggered = false;
                }
            }
        }

        private async System.Threading.Tasks.Task SendCommand(string cmd)
        {
             try
             {
                 // Goes to every connected client as the "AppCommand" message, with the command
                 // string as its single argument.
                 await _hubContext.Clients.All.SendAsync("AppCommand", cmd);
             }
             catch (Exception ex)
             {
                 // The failure is only logged. The combo's latch is already set, so nothing is
                 // resent until the combo is released and pressed again.
                 _logger.LogError(ex, $"[GlobalShortcutService] Failed to send {cmd}.");
             }
        }

        /// <summary>
        /// True only when every key is currently down and every gamepad input in the combo is
        /// active on a single controller. A combo with only keys ignores the controllers, and one
        /// with only gamepad inputs skips the key loop.
        /// </summary>
        private bool CheckCombo(ShortcutDef def, List<vController> controllers)
        {
             // 1. Keyboard Check (Async Key State for Background)
             foreach (var vk in def.Keys)
             {
                 // 0x8000 = key is down
                 short state = GetAsyncKeyState(vk);
                 // The high bit of the result reports the key as down at the moment of the call.
                 // Each held key is logged at Information on every poll until a key that is up
                 // stops the loop.
                 if ((state & 0x8000) == 0) return false;
                 else _logger.LogInformation($"[CheckCombo] Key {vk} (0x{vk:X}) DETECTED DOWN!");
             }

             // 2. Gamepad Check
             if (def.GamepadButtons.Count > 0)
             {
                 bool gpMatch = false;
                 foreach (var c in controllers)
                 {
                     // All required inputs must be active on the same controller; inputs split
                     // across two pads do not combine.
                     if (CheckGamepadButtons(c, def.GamepadButtons))
                     {
                         gpMatch = true;
                         break; // Any available gamepad can trigger.
                     }
                 }
                 // With an empty controller list, any combo that names gamepad inputs fails here.
                 if (!gpMatch) return false;
             }

             _logger.LogTrace($"Combo Satisfied! Def: {def}");
             return true;
        }

        /// <summary>
        /// Walks the required names and returns false at the first one whose state on c is
        /// inactive. A name is tested against every condition, but only the condition with its
        /// exact name can fail it.
        /// </summary>
        private bool CheckGamepadButtons(vController c, List<string> requiredButtons)
        {
            // A name that matches none of the checks below counts as pressed; Parse turns a combo
            // holding such a name into none.
            foreach (var btn in requiredButtons)
            {
                // Map String to vController Property
                if (btn.Equals("Gamepad_A", StringComparison.OrdinalIgnoreCase) && !c.ButtonA) return false;
                if (btn.Equals("Gamepad_B", StringComparison.OrdinalIgnoreCase) && !c.ButtonB) return false;
                if (btn.Equals("Gamepad_X", StringComparison.OrdinalIgnoreCase) && !c.ButtonX) return false;
                if (btn.Equals("Gamepad_Y", StringComparison.OrdinalIgnoreCase) && !c.ButtonY) return false;
                
                if (btn.Equals("Gamepad_Start", StringComparison.OrdinalIgnoreCase) && !c.Start) return false;
                // "Gamepad_Select" and "Gamepad_Back" both map to c.Back
                if (btn.Equals("Gamepad_Select", StringComparison.OrdinalIgnoreCase) && !c.Back) return false;
                if (btn.Equals("Gamepad_Back", StringComparison.OrdinalIgnoreCase) && !c.Back) return false;
                if (btn.Equals("Gamepad_LB", StringComparison.OrdinalIgnoreCase) && !c.LeftShoulder) return false;
                if (btn.Equals("Gamepad_RB", StringComparison.OrdinalIgnoreCase) && !c.RightShoulder) return false;
                if (btn.Equals("Gamepad_L3", StringComparison.OrdinalIgnoreCase) && !c.LeftThumb) return false;
                if (btn.Equals("Gamepad_R3", StringComparison.OrdinalIgnoreCase) && !c.RightThumb) return false;
                if (btn.Equals("Gamepad_Guide", StringComparison.OrdinalIgnoreCase) && !c.Guide) return false;
                
                if (btn.Equals("Gamepad_DPadUp", StringComparison.OrdinalIgnoreCase) && !c.DPadUp) return false;
                if (btn.Equals("Gamepad_DPadDown", StringComparison.OrdinalIgnoreCase) && !c.DPadDown) return false;
                if (btn.Equals("Gamepad_DPadLeft", StringComparison.OrdinalIgnoreCase) && !c.DPadLeft) return false;
                if (btn.Equals("Gamepad_DPadRight", StringComparison.OrdinalIgnoreCase) && !c.DPadRight) return false;

                // Triggers
                if (btn.Equals("LeftTrigger", StringComparison.OrdinalIgnoreCase) && c.LeftTrigger <= 0.5f) return false;
                if (btn.Equals("RightTrigger", StringComparison.OrdinalIgnoreCase) && c.RightTrigger <= 0.5f) return false;

                // Sticks
                if (btn.Equals("LeftStick_X+", StringComparison.OrdinalIgnoreCase) && c.LeftStickX <= 16000) return false;
                if (btn.Equals("LeftStick_X-", StringComparison.OrdinalIgnoreCase) && c.LeftStickX >= -16000) return false;
                if (btn.Equals("LeftStick_Y+", StringComparison.OrdinalIgnoreCase) && c.LeftStickY <= 16000) return false;
                if (btn.Equals("LeftStick_Y-", StringComparison.OrdinalIgnoreCase) && c.LeftStickY >= -16000) return false;
                
                if (btn.Equals("RightStick_X+", StringComparison.OrdinalIgnoreCase) && c.RightStickX <= 16000) return false;
                if (btn.Equals("RightStick_X-", StringComparison.OrdinalIgnoreCase) && c.RightStickX >= -16000) return false;
                if (btn.Equals("RightStick_Y+", StringComparison.OrdinalIgnoreCase) && c.RightStickY <= 16000) return false;
                if (btn.Equals("RightStick_Y-", StringComparison.OrdinalIgnoreCase) && c.RightStickY >= -16000) return false;                
            }
            return true;
        }

        /// <summary>
        /// Tries these in order: modifiers, Enter and Esc, single letters and digits, F-keys,
        /// WpfKeyNames, then ConsoleKey. The first one that matches sets vk.
        /// </summary>
        internal static bool TryParseKey(string key, out int vk)
        {
            // Handle specific modifiers
            key = key.ToUpper();
            // Left and right variants collapse to the side-neutral code, which GetAsyncKeyState
            // reports as down when either side is held.
            if (key == "CTRL" || key == "LEFTCTRL" || key == "RIGHTCTRL") { vk = 0x11; return true; } 
            if (key == "SHIFT" || key == "LEFTSHIFT" || key == "RIGHTSHIFT") { vk = 0x10; return true; }
            if (key == "ALT" || key == "LEFTALT" || key == "RIGHTALT") { vk = 0x12; return true; }
            if (key == "WIN" || key == "LWIN" || key == "RWIN") { vk = 0x5B; return true; }
            
            // Common
            if (key == "ENTER") { vk = 0x0D; return true; }
            if (key == "ESC") { vk = 0x1B; return true; }
            
            // Alphanumeric (A-Z, 0-9)
            if (key.Length == 1 && char.IsLetterOrDigit(key[0])) 
            {
                // After upper-casing, the character code is the virtual-key code: "a" becomes 'A',
                // which is 0x41, and "7" becomes 0x37.
                vk = key[0];
                return true;
            }
            
            // F-Keys
            if (key.StartsWith("F") && int.TryParse(key.Substring(1), out int fnum) && fnum >= 1 && fnum <= 24)
            {
                // F5 gives 0x70 + 4 = 0x74. A lone "F" never reaches here, because the
                // single-letter check above already maps it to 0x46.
                vk = 0x70 + (fnum - 1); // VK_F1 ... VK_F24
                return true;
            }

            // Any other key under its WPF name, as MainApp's recorders write it (Space, Tab,
            // PageUp, OemComma, ...): System.ConsoleKey, whose values are the virtual-key codes,
            // has most of these names, WpfKeyNames the rest.
            if (WpfKeyNames.TryGetValue(key, out vk)) return true;
            // Enum.TryParse also accepts numeric text, and IsDefined keeps only values that name a
            // member. "65" is accepted as ConsoleKey.A, that is 0x41, while "300" is rejected.
            if (Enum.TryParse(key, true, out ConsoleKey consoleKey) && Enum.IsDefined(consoleKey) && consoleKey != 0)
            {
                vk = (int)consoleKey;
                return true;
            }
            
            // A failure makes Parse discard the whole combo.
            vk = 0;
            return false;
        }

        /// <summary>
        /// The WPF key names (Key.ToString(), both names where a key has two) that ConsoleKey spells
        /// otherwise or lacks, with their virtual-key codes.
        /// </summary>
        private static readonly Dictionary<string, int> WpfKeyNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Cancel"] = 0x03, ["Back"] = 0x08, ["Return"] = 0x0D, ["Capital"] = 0x14, ["CapsLock"] = 0x14,
            ["KanaMode"] = 0x15, ["HangulMode"] = 0x15, ["JunjaMode"] = 0x17, ["FinalMode"] = 0x18,
            ["HanjaMode"] = 0x19, ["KanjiMode"] = 0x19, ["ImeConvert"] = 0x1C, ["ImeNonConvert"] = 0x1D,
            ["ImeAccept"] = 0x1E, ["ImeModeChange"] = 0x1F, ["Space"] = 0x20, ["Prior"] = 0x21, ["Next"] = 0x22,
            ["Left"] = 0x25, ["Up"] = 0x26, ["Right"] = 0x27, ["Down"] = 0x28, ["Snapshot"] = 0x2C, ["Apps"] = 0x5D,
            ["NumLock"] = 0x90, ["Scroll"] = 0x91, ["MediaNextTrack"] = 0xB0, ["MediaPreviousTrack"] = 0xB1,
            ["MediaPlayPause"] = 0xB3, ["SelectMedia"] = 0xB5, ["LaunchApplication1"] = 0xB6, ["LaunchApplication2"] = 0xB7,
            ["OemSemicolon"] = 0xBA, ["OemQuestion"] = 0xBF, ["OemTilde"] = 0xC0, ["AbntC1"] = 0xC1, ["AbntC2"] = 0xC2,
            ["OemOpenBrackets"] = 0xDB, ["OemPipe"] = 0xDC, ["OemCloseBrackets"] = 0xDD, ["OemQuotes"] = 0xDE,
            ["OemBackslash"] = 0xE2, ["ImeProcessed"] = 0xE5, ["OemAttn"] = 0xF0, ["DbeAlphanumeric"] = 0xF0,
            ["OemFinish"] = 0xF1, ["DbeKatakana"] = 0xF1, ["OemCopy"] = 0xF2, ["DbeHiragana"] = 0xF2,
            ["OemAuto"] = 0xF3, ["DbeSbcsChar"] = 0xF3, ["OemEnlw"] = 0xF4, ["DbeDbcsChar"] = 0xF4,
            ["OemBackTab"] = 0xF5, ["DbeRoman"] = 0xF5, ["Attn"] = 0xF6, ["DbeNoRoman"] = 0xF6,
            ["DbeEnterWordRegisterMode"] = 0xF7, ["DbeEnterImeConfigureMode"] = 0xF8, ["EraseEof"] = 0xF9,
            ["DbeFlushString"] = 0xF9, ["DbeCodeInput"] = 0xFA, ["DbeNoCodeInput"] = 0xFB,
            ["DbeDetermineString"] = 0xFC, ["DbeEnterDialogConversionMode"] = 0xFD
        };

        /// <summary>
        /// One parsed combo. Keys holds virtual-key codes, and GamepadButtons holds input names as
        /// they appeared in the config; both lists must be fully satisfied for a match.
        /// </summary>
        private class ShortcutDef
        {
            public List<int> Keys { get; } = new();
            public List<string> GamepadButtons { get; } = new();
            
            /// <summary>
            /// Used only in the log messages of UpdateConfig and CheckCombo.
            /// </summary>
            public override string ToString()
            {
                return $"Keys:[{string.Join(",", Keys)}] Btns:[{string.Join(",", GamepadButtons)}]";
            }
        }
    }
}
