/*
 * Launches child processes through the Win32 CreateProcess API by P/Invoke and, for RunCommand,
 * captures what they print. RunCommand creates two anonymous pipes, lets the child inherit only
 * their write ends as stdout and stderr, drains the read ends on pool tasks through ReadPipe,
 * waits up to a timeout, and returns the exit code with both texts. StartProcess either hands
 * URL-like or colon-bearing targets to Process.Start with shell execute, or starts the child with
 * CreateProcess and returns without waiting. The three structs are marshalled sequentially, so
 * their field order must match the Win32 layouts.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CoreService.Helpers
{
    public static class ProcessHelper
    {
        /// <summary>
        /// With no CharSet given, the string arguments and the string fields of STARTUPINFO marshal
        /// as ANSI. SetLastError = true lets Marshal.GetLastWin32Error read the failure code after
        /// a false return.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CreateProcess(
            string? lpApplicationName,
            string? lpCommandLine,
            ref SECURITY_ATTRIBUTES lpProcessAttributes,
            ref SECURITY_ATTRIBUTES lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            nint lpEnvironment,
            string? lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// An nSize of 0 asks for the system's default pipe buffer size.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CreatePipe(out nint hReadPipe, out nint hWritePipe, ref SECURITY_ATTRIBUTES lpPipeAttributes, int nSize);

        /// <summary>
        /// RunCommand uses this to clear HANDLE_FLAG_INHERIT on the read ends, so the child
        /// inherits only the write ends.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetHandleInformation(nint hObject, int dwMask, int dwFlags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(nint hObject);

        /// <summary>
        /// This is a blocking, non-overlapped read. It waits for data and fails or returns zero
        /// bytes once every write handle of the pipe is closed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(nint hFile, byte[] lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, nint lpOverlapped);

        /// <summary>
        /// RunCommand compares the return value with 0 (signalled) and 258 (timed out).
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int WaitForSingleObject(nint hHandle, int dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(nint hProcess, out uint lpExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(nint hProcess, uint uExitCode);

        /// <summary>
        /// These values match the Win32 flag values that are passed in STARTUPINFO.dwFlags,
        /// SetHandleInformation and dwCreationFlags.
        /// </summary>
        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const int STARTF_USESTDHANDLES = 0x00000100;
        private const int STARTF_FORCEOFFFEEDBACK = 0x00000080;
        private const int SW_HIDE = 0;
        private const int HANDLE_FLAG_INHERIT = 0x00000001;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const uint DETACHED_PROCESS = 0x00000008;

        /// <summary>
        /// nLength must be set to the marshalled size before each call. bInheritHandle marshals as
        /// a 4-byte Win32 BOOL.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public nint lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>
        /// cb must equal Marshal.SizeOf of this struct. The hStd* fields are only honoured when
        /// STARTF_USESTDHANDLES is set in dwFlags.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public nint lpReserved2;
            public nint hStdInput;
            public nint hStdOutput;
            public nint hStdError;
        }

        /// <summary>
        /// CreateProcess fills this struct. Both handles belong to the caller and must be closed,
        /// which both methods below do.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            public nint hProcess;
            public nint hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Returns (exit code, stdout, stderr). On a timeout it returns -1, empty output and
        /// "Process timed out." in the error text. It throws when a pipe or the process cannot be
        /// created. timeoutMs goes straight to WaitForSingleObject, so -1 means wait forever.
        /// </summary>
        public static (int ExitCode, string Output, string Error) RunCommand(string fileName, string arguments, int timeoutMs = 5000)
        {
            // Quoting keeps a path with spaces as one token, e.g. C:\My Tools\x.exe with "/a"
            // becomes "C:\My Tools\x.exe" /a. The arguments are appended verbatim, so the caller
            // must quote them.
            string cmdLine = $"\"{fileName}\" {arguments}";
            
            // bInheritHandle = true makes both pipe ends inheritable when they are created. The
            // same struct is reused for the process and thread attributes in the CreateProcess
            // call.
            SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
            sa.nLength = Marshal.SizeOf(typeof(SECURITY_ATTRIBUTES));
            sa.bInheritHandle = true;
            sa.lpSecurityDescriptor = IntPtr.Zero;

            // Every handle starts at Zero, so the finally block closes only the handles that were
            // actually created and not yet handed off.
            IntPtr hStdOutRead = IntPtr.Zero;
            IntPtr hStdOutWrite = IntPtr.Zero;
            IntPtr hStdErrRead = IntPtr.Zero;
            IntPtr hStdErrWrite = IntPtr.Zero;

            try
            {
                // The order matters: the pipe is created inheritable, and then its read end is
                // made non-inheritable before CreateProcess runs.
                if (!CreatePipe(out hStdOutRead, out hStdOutWrite, ref sa, 0))
                    throw new Exception("Stdout pipe creation failed");
                if (!SetHandleInformation(hStdOutRead, HANDLE_FLAG_INHERIT, 0))
                    throw new Exception("Stdout SetHandleInformation failed");

                if (!CreatePipe(out hStdErrRead, out hStdErrWrite, ref sa, 0))
                    throw new Exception("Stderr pipe creation failed");
                if (!SetHandleInformation(hStdErrRead, HANDLE_FLAG_INHERIT, 0))
                    throw new Exception("Stderr SetHandleInformation failed");

                // No stdin handle is given, so the child has no usable standard input.
                STARTUPINFO si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                si.hStdError = hStdErrWrite;
                si.hStdOutput = hStdOutWrite;
                si.hStdInput = IntPtr.Zero;
                si.dwFlags = STARTF_USESHOWWINDOW | STARTF_USESTDHANDLES | STARTF_FORCEOFFFEEDBACK;
                si.wShowWindow = SW_HIDE;

                PROCESS_INFORMATION pi = new PROCESS_INFORMATION();
                // bInheritHandles must be true, or the write ends would not reach the child.
                bool success = CreateProcess(
                    null,
                    cmdLine,
                    ref sa,
                    ref sa,
                    true,
                    CREATE_NO_WINDOW | DETACHED_PROCESS,
                    IntPtr.Zero,
                    null,
                    ref si,
                    out pi);

                if (!success)
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new Exception($"CreateProcess failed with error {err}");
                }

                // The parent must drop its own copies of the write ends, or the readers would
                // never see end-of-pipe and would block forever. Setting the variables to Zero
                // keeps the finally block from closing them a second time.
                CloseHandle(hStdOutWrite); hStdOutWrite = IntPtr.Zero;
                CloseHandle(hStdErrWrite); hStdErrWrite = IntPtr.Zero;

                var stdOutBuilder = new System.Text.StringBuilder();
                var stdErrBuilder = new System.Text.StringBuilder();
                // Both pipes are drained on worker threads while the child runs, so it never
                // blocks on a full pipe. Each worker owns its read end and closes it when done.
                nint outRead = hStdOutRead, errRead = hStdErrRead;
                // Zeroing the locals hands ownership to the workers, so the finally block cannot
                // close a handle that is still being read.
                hStdOutRead = IntPtr.Zero; hStdErrRead = IntPtr.Zero;
                var stdOutTask = System.Threading.Tasks.Task.Run(() => ReadPipe(outRead));
                var stdErrTask = System.Threading.Tasks.Task.Run(() => ReadPipe(errRead));
                
                // Wait with timeout
                int waitResult = WaitForSingleObject(pi.hProcess, timeoutMs);
                // A child still running at the timeout is ended, so its pipes close and the
                // readers end; their output is dropped.
                if (waitResult == 258) TerminateProcess(pi.hProcess, uint.MaxValue); // WAIT_TIMEOUT

                // A wait result other than 0 or 258 leaves the exit code at 0 and both strings
                // empty.
                uint exitCode = 0;
                if (waitResult == 0) // WAIT_OBJECT_0
                {
                    GetExitCodeProcess(pi.hProcess, out exitCode);
                    // Result blocks until each reader reaches end-of-pipe and returns its
                    // accumulated text.
                    stdOutBuilder.Append(stdOutTask.Result);
                    stdErrBuilder.Append(stdErrTask.Result);
                }
                else if (waitResult == 258) // WAIT_TIMEOUT
                {
                    // On timeout the returned exit code is -1 once cast to int.
                    exitCode = uint.MaxValue;
                    stdErrBuilder.AppendLine("Process timed out.");
                }

                CloseHandle(pi.hProcess);
                CloseHandle(pi.hThread);

                return ((int)exitCode, stdOutBuilder.ToString(), stdErrBuilder.ToString());
            }
            finally
            {
                // This block only closes pipe handles that were left open after an exception, for
                // example when the second CreatePipe call fails.
                if (hStdOutRead != IntPtr.Zero) CloseHandle(hStdOutRead);
                if (hStdOutWrite != IntPtr.Zero) CloseHandle(hStdOutWrite);
                if (hStdErrRead != IntPtr.Zero) CloseHandle(hStdErrRead);
                if (hStdErrWrite != IntPtr.Zero) CloseHandle(hStdErrWrite);
            }
        }

        /// <summary>
        /// Reads in 4096-byte chunks until ReadFile fails or returns zero bytes, and decodes each
        /// chunk on its own as UTF-8.
        /// </summary>
        private static string ReadPipe(nint hRead)
        {
            var builder = new System.Text.StringBuilder();
            byte[] buffer = new byte[4096];
            int bytesRead;
            try
            {
                while (ReadFile(hRead, buffer, buffer.Length, out bytesRead, IntPtr.Zero) && bytesRead > 0)
                {
                    builder.Append(System.Text.Encoding.UTF8.GetString(buffer, 0, bytesRead));
                }
            }
            finally
            {
                CloseHandle(hRead);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Fire-and-forget launch: the child is never waited on and no output is captured.
        /// </summary>
        public static void StartProcess(string fileName, string arguments = "", bool useShellExecute = true)
        {
            // Special handling for things that SHOULD use the shell (URLs, Files with assoc)
            if (useShellExecute && (fileName.StartsWith("http") || fileName.EndsWith(".txt") || fileName.Contains(":")))
            {
                 // Fallback to standard Process.Start for these cases
                 var psi = new ProcessStartInfo();
                 // The shell route catches any name that starts with http, ends with .txt or
                 // contains a colon. For example, C:\Tools\a.exe contains ':', so every absolute
                 // drive path takes this branch when useShellExecute is true. Only colon-free
                 // names, or any name with useShellExecute false, reach CreateProcess below.
                 psi.FileName = fileName;
                 psi.Arguments = arguments;
                 psi.UseShellExecute = true;
                 Process.Start(psi);
                 return;
            }

            // With empty arguments only the quoted name is used, so no trailing space is added.
            string cmdLine = string.IsNullOrEmpty(arguments) 
                ? $"\"{fileName}\"" 
                : $"\"{fileName}\" {arguments}";

            var si = new STARTUPINFO();
            si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
            // Only the feedback flag is set, so the child gets default window behaviour and
            // inherits no standard handles.
            si.dwFlags = STARTF_FORCEOFFFEEDBACK;

            var pi = new PROCESS_INFORMATION();
            var sa = new SECURITY_ATTRIBUTES(); 
            sa.nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(sa);

            // A failed start throws, as the shell route's Process.Start does.
            bool success = CreateProcess(
                null,
                cmdLine,
                ref sa,
                ref sa,
                false,
                0,
                IntPtr.Zero,
                null,
                ref si,
                out pi);

            if (!success)
            {
                int err = Marshal.GetLastWin32Error();
                throw new Exception($"CreateProcess failed with error {err}");
            }

            if (pi.hProcess != IntPtr.Zero)
            {
                 // We can close process handles immediately as we don't need to track it
                 CloseHandle(pi.hProcess);
                 CloseHandle(pi.hThread);
            }
        }
    }
}
