/*
 * Turns command strings into side effects. "Key:", "Launch:" and "Media:" commands become
 * synthesized keyboard input, a process launch or a media key. Strings that look like paths or web
 * addresses are launched, and anything else is raised through OnAction for UI subscribers. Key
 * macros are parsed step by step into virtual-key codes and sent with keybd_event, sleeping
 * between steps on the calling thread. The delay between macro steps is read from ConfigService's
 * current config on each macro run.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Threading;

namespace OverlayApp.Services
{
    public class ActionDispatcher
    {
        private static ActionDispatcher? _instance;
        /// <summary>
        /// Created lazily on first access; the constructor is private, so this is the only
        /// instance.
        /// </summary>
        public static ActionDispatcher Instance => _instance ?? (_instance = new ActionDispatcher());

        /// <summary>
        /// Receives every command that matched no prefix and no path pattern, including "ExitApp",
        /// which subscribers see before shutdown begins.
        /// </summary>
        public event Action<string>? OnAction;

        private ActionDispatcher() { }

        public void Execute(string command)
        {
            // Prefixes are tested before the path checks, so "Launch:C:\Tools\a.exe" is launched
            // by the Launch branch with the prefix stripped, and "Key:Run.exe" is sent as keys,
            // not launched.
            if (string.IsNullOrEmpty(command) || command == "None") return;

            // Prefixed commands
            if (command.StartsWith("Key:"))
            {
                // Each substring offset equals its prefix length: "Key:" is 4, "Launch:" 7,
                // "Media:" 6.
                string keys = command.Substring(4);
                SendKeys(keys);
                return;
            }
            if (command.StartsWith("Launch:"))
            {
                string app = command.Substring(7);
                LaunchApp(app);
                return;
            }
            if (command.StartsWith("Media:"))
            {
                string media = command.Substring(6);
                HandleMediaCommand(media);
                return;
            }

            // Handle String directly if it's a path (e.g. dragged exe)
            if (command.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || 
                command.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) || 
                command.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || 
                command.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ||
                command.Contains(":\\") ||
                command.StartsWith("http"))
            {
                // Any string ending in one of these extensions, containing a drive separator such
                // as "D:\" or starting with "http" is handed to the shell, which opens it with its
                // associated handler.
                LaunchApp(command);
                return;
            }

            // Pass to UI for window actions (Toggle, Close, etc.)
            OnAction?.Invoke(command);

            // Special Cases
            if (command == "ExitApp")
            {
                // Runs after OnAction, so UI handlers have already reacted to "ExitApp".
                ShutdownApplication();
            }
        }

        // Kept out of Execute so that Execute loads no WPF assembly until ExitApp is dispatched.
        private static void ShutdownApplication() => System.Windows.Application.Current.Shutdown();

        private void SendKeys(string keys)
        {
            try
            {
                // An exception stops the macro at the failing step; keys already sent stay sent.
                ExecuteMacro(keys);
            }
            catch (Exception)
            {
                // Ignore failures
            }
        }


        /// <summary>
        /// Example: "Type:Hi, Wait:200, (Ctrl+S), Enter" types H and i, waits 200 ms, presses
        /// Ctrl+S, then Enter, with the configured delay after every step except the Wait.
        /// </summary>
        private void ExecuteMacro(string macro)
        {
            // Format: "Key1, (Key2+Key3), Wait:100, Key4"
            var steps = macro.Split(',', StringSplitOptions.RemoveEmptyEntries);
            
            // Delay between steps
            int delayMs = ConfigService.Instance.Config.SendKeysDelayMs;

            // Splitting on commas means no step can contain a comma: "Type:Hello, World" becomes
            // "Type:Hello" and "World", and the second falls through to raw typing because it is
            // no key name.
            foreach (var stepRaw in steps)
            {
                var step = stepRaw.Trim();
                if (string.IsNullOrEmpty(step)) continue;
                
                bool skipDelay = false;

                // 1. Wait Command: "Wait:1000"
                if (step.StartsWith("Wait:", StringComparison.OrdinalIgnoreCase))
                {
                    skipDelay = true; // Wait IS the delay
                    // A non-numeric wait such as "Wait:abc" sleeps for nothing, yet still
                    // suppresses the step delay.
                    if (int.TryParse(step.Substring(5), out int waitMs))
                    {
                        Thread.Sleep(waitMs);
                    }
                }
                // 2. Type Command: "Type:Hello World"
                else if (step.StartsWith("Type:", StringComparison.OrdinalIgnoreCase))
                {
                    string text = step.Substring(5);
                    foreach(char c in text)
                    {
                        // Simple char mapping
                        TypeChar(c);
                    }
                }
                // 3. Chord Command: "(Ctrl+C)"
                else if (step.StartsWith("(") && step.EndsWith(")"))
                {
                   // Parts that TryParseKey rejects are dropped, so "(Ctrl+Foo)" presses only
                   // Ctrl, and "()" sends nothing.
                   var keys = step.Substring(1, step.Length - 2).Split('+');
                   var vks = new System.Collections.Generic.List<ushort>();
                   foreach(var k in keys)
                   {
                       if (TryParseKey(k.Trim(), out ushort vk)) vks.Add(vk);
                   }
                   
                   // Press down all
                   foreach(var vk in vks) SendKeyDown(vk);
                   // Release all in reverse order
                   vks.Reverse();
                   // Releasing in reverse keeps modifiers held until the last key is up:
                   // (Ctrl+Shift+T) goes down Ctrl, Shift, T and up T, Shift, Ctrl.
                   foreach(var vk in vks) SendKeyUp(vk);
                }
                // 4. Simple Key: "Enter"
                else if (TryParseKey(step, out ushort singleVk))
                {
                    // Single-character steps also land here, because TryParseKey maps one
                    // character through VkKeyScan, so "a" is a plain key press without Shift.
                    SendKeyPress(singleVk);
                }
                else 
                {
                    // Type raw text
                    foreach(char c in step)
                    {
                        // Reached for multi-character steps that are no key name, such as "hello".
                        TypeChar(c);
                    }
                }
                
                // Apply global delay if not skipped by Wait command
                if (!skipDelay && delayMs > 0)
                {
                    // Also applied after steps that sent nothing.
                    Thread.Sleep(delayMs);
                }
            }
        }

        private void LaunchApp(string path)
        {
            try
            {
                // UseShellExecute lets the shell resolve shortcuts, documents, URLs and programs
                // on the search path such as "osk.exe"; launch failures are swallowed.
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception)
            {
                // Ignore failures
            }
        }

        private void HandleMediaCommand(string cmd)
        {
             // Send VK codes for media
             byte vk = 0;
             // Matching is exact and case-sensitive; unknown names leave vk at 0 and send nothing.
             switch (cmd)
             {
                 case "PlayPause": vk = 0xB3; break;
                 case "Next": vk = 0xB0; break;
                 case "Previous": vk = 0xB1; break;
                 case "VolumeUp": vk = 0xAF; break;
                 case "VolumeDown": vk = 0xAE; break;
                 case "Mute": vk = 0xAD; break;
             }
             
             if (vk != 0)
             {
                 // Each media key is sent as a down event followed by an up event.
                 keybd_event(vk, 0, 0, 0);
                 keybd_event(vk, 0, 2, 0); // KeyUp
             }
        }

        // --- Native Fallback ---
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, int dwExtraInfo);

        [DllImport("user32.dll")]
        private static extern short VkKeyScan(char ch);

        /// <summary>
        /// Matches names case-insensitively by uppercasing first; returns false with vk 0 for
        /// anything not mapped.
        /// </summary>
        private bool TryParseKey(string key, out ushort vk)
        {
            vk = 0;
            key = key.ToUpper();
            
            // Map common names
            if (key == "CTRL") vk = 0x11;
            else if (key == "SHIFT") vk = 0x10;
            else if (key == "ALT") vk = 0x12;
            else if (key == "WIN") vk = 0x5B;
            
            else if (key == "ENTER" || key == "RETURN") vk = 0x0D;
            else if (key == "ESC") vk = 0x1B;
            else if (key == "TAB") vk = 0x09;
            else if (key == "SPACE") vk = 0x20;
            else if (key == "BACKSPACE") vk = 0x08;
            else if (key == "DEL" || key == "DELETE") vk = 0x2E;
            else if (key == "UP") vk = 0x26;
            else if (key == "DOWN") vk = 0x28;
            else if (key == "LEFT") vk = 0x25;
            else if (key == "RIGHT") vk = 0x27;
            
            // Single char fallback (A-Z, 0-9)
            else if (key.Length == 1)
            {
                // Because the key was uppercased, 'a' arrives as 'A'; masking to the low byte
                // drops VkKeyScan's shift-state bits, so the result is the base key without
                // modifiers.
                char c = key[0];
                // Use VkKeyScan for robust mapping
                short short_vk = VkKeyScan(c);
                // VkKeyScan returns -1 when the character has no key on the current layout; then
                // only letters and digits fall back to their character code.
                if (short_vk != -1)
                {
                    // VkKeyScan returns val | (shift_state << 8)
                    // We generally want the base key. If 'A' returns 0x41, that's VK_A.
                    vk = (ushort)(short_vk & 0x00FF);
                }
                else
                {
                    // Fallback
                    if (char.IsLetterOrDigit(c)) vk = (ushort)c; 
                }
            }
            
            return vk != 0;
        }

        private void SendKeyDown(ushort vk)
        {
            // The ushort is cast to byte; every code produced in this class fits in the low byte.
            keybd_event((byte)vk, 0, 0, 0);
        }

        private void SendKeyUp(ushort vk)
        {
            keybd_event((byte)vk, 0, 2, 0); // KEYEVENTF_KEYUP = 2
        }

        private void SendKeyPress(ushort vk)
        {
            SendKeyDown(vk);
            SendKeyUp(vk);
        }

        private void TypeChar(char c)
        {
            short scan = VkKeyScan(c);
            if (scan == -1)
            {
                // Retries through TryParseKey, which tries the uppercased character and then
                // letters and digits by character code; any other character is skipped silently.
                if (TryParseKey(c.ToString(), out ushort fallbackVk)) SendKeyPress(fallbackVk);
                return;
            }
            // Bit 0x0100 of VkKeyScan's result means Shift is needed, so for '!' on a US layout
            // Shift is held around a press of the '1' key.
            bool shift = (scan & 0x0100) != 0;
            if (shift) SendKeyDown(0x10);
            SendKeyPress((ushort)(scan & 0x00FF));
            if (shift) SendKeyUp(0x10);
        }
    }
}
