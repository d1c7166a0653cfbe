/*
 * Starts a program as the user logged on to a Windows session and returns streams to the program's
 * standard input and output. Start takes that session's token and makes a primary copy. It builds
 * the user's environment, creates two anonymous pipes and launches the process on the interactive
 * desktop, where the process inherits its pipe ends. The parent keeps the other two ends as
 * streams. DisposeAsync closes the child's input first, waits for the child to exit and terminates
 * it if it doesn't.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Velvavel.Twain.Aux.Transport {
    /// <summary>
    /// Windows only: starts the host with the token of the user logged on to the given (or the
    /// active console) session, with its standard input and output on anonymous pipes.
    /// </summary>
    internal sealed class InteractiveSessionLauncher : IAuxTransport {
        private const uint MaximumAllowed=0x02000000, CreateUnicodeEnvironment=0x00000400, CreateNoWindow=0x08000000, StartfUseStdHandles=0x00000100, HandleFlagInherit=1;
        /// <summary>
        /// Process handle from CreateProcessAsUser, closed in DisposeAsync.
        /// </summary>
        private readonly IntPtr _process;

        private InteractiveSessionLauncher(IntPtr process, Stream input, Stream output) {
            _process=process;
            Input=input;
            Output=output;
        }

        public Stream Input { get; }
        public Stream Output { get; }

        public static IAuxTransport Start(string path, string workingDirectory, string arguments, int? sessionId) {
            string fullPath=Path.GetFullPath(path);
            uint session=sessionId.HasValue ? (uint)sessionId.Value : WTSGetActiveConsoleSessionId();
            IntPtr token=IntPtr.Zero, primary=IntPtr.Zero, environment=IntPtr.Zero;
            IntPtr stdinRead=IntPtr.Zero, stdinWrite=IntPtr.Zero, stdoutRead=IntPtr.Zero, stdoutWrite=IntPtr.Zero;
            try {
                // Each failed call throws Win32Exception, which takes the last Win32 error; the
                // finally block still closes whatever handles were already open.
                if(!WTSQueryUserToken(session, out token)) throw new Win32Exception();
                // The session token is duplicated with MaximumAllowed access into the token that
                // CreateEnvironmentBlock and CreateProcessAsUser receive.
                if(!DuplicateTokenEx(token, MaximumAllowed, IntPtr.Zero, 2, 1, out primary)) throw new Win32Exception();
                // InheritHandle makes all four pipe handles inheritable, so the child can receive
                // its two ends.
                var attributes=new SecurityAttributes { Length=Marshal.SizeOf<SecurityAttributes>(), InheritHandle=true };
                if(!CreatePipe(out stdinRead, out stdinWrite, ref attributes, 0) || !CreatePipe(out stdoutRead, out stdoutWrite, ref attributes, 0)) throw new Win32Exception();
                // The parent's ends are made non-inheritable. If the child held the write end of
                // its own stdin, closing Output would never signal end of input to it.
                SetHandleInformation(stdinWrite, HandleFlagInherit, 0);
                SetHandleInformation(stdoutRead, HandleFlagInherit, 0);
                if(!CreateEnvironmentBlock(out environment, primary, false)) throw new Win32Exception();
                // The winsta0\default desktop is the interactive one; StartfUseStdHandles makes
                // the child use the pipe ends as stdin and stdout.
                var startup=new StartupInfo { Size=Marshal.SizeOf<StartupInfo>(), Desktop="winsta0\\default", Flags=StartfUseStdHandles, StdInput=stdinRead, StdOutput=stdoutWrite };
                // The path is quoted so that spaces in it survive; the arguments are appended
                // unchanged.
                string commandLine="\""+fullPath+"\" "+(arguments??string.Empty);
                // A blank working directory falls back to the executable's folder.
                string directory=string.IsNullOrWhiteSpace(workingDirectory) ? Path.GetDirectoryName(fullPath) : workingDirectory;
                // Passing true for inheritHandles hands the inheritable pipe ends to the child;
                // CreateUnicodeEnvironment matches the block that CreateEnvironmentBlock built.
                if(!CreateProcessAsUser(primary, null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, true, CreateUnicodeEnvironment|CreateNoWindow, environment, directory, ref startup, out ProcessInformation information)) throw new Win32Exception();
                // The primary thread's handle is not needed, so it is closed at once.
                CloseHandle(information.Thread);
                var input=new FileStream(new SafeFileHandle(stdoutRead, true), FileAccess.Read);
                var output=new FileStream(new SafeFileHandle(stdinWrite, true), FileAccess.Write);
                // The parent's ends now belong to the SafeFileHandles, so these variables are
                // zeroed to keep the finally block from closing them. The child's ends are still
                // closed there, which leaves the child as their only holder.
                stdoutRead=stdinWrite=IntPtr.Zero;
                return new InteractiveSessionLauncher(information.Process, input, output);
            } finally {
                foreach(IntPtr handle in new[] { token, primary, stdinRead, stdinWrite, stdoutRead, stdoutWrite }) {
                    if(handle!=IntPtr.Zero) CloseHandle(handle);
                }
                if(environment!=IntPtr.Zero) DestroyEnvironmentBlock(environment);
            }
        }

        public async ValueTask DisposeAsync() {
            // Dispose errors are swallowed so cleanup always reaches CloseHandle.
            try { Output.Dispose(); } catch { }
            // Closing Output gives the child end of input, and the child gets 5000 ms to exit.
            // WaitForSingleObject returns 0 once it has; any other result, a timeout or a failure,
            // terminates it with exit code 1.
            if(await Task.Run(()=>WaitForSingleObject(_process, 5000)).ConfigureAwait(false)!=0) {
                TerminateProcess(_process, 1);
            }
            try { Input.Dispose(); } catch { }
            CloseHandle(_process);
        }

        /// <summary>
        /// These structs follow the Win32 SECURITY_ATTRIBUTES, STARTUPINFOW and PROCESS_INFORMATION
        /// layouts field for field; their own sizes go into Length and Size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SecurityAttributes {
            public int Length;
            public IntPtr Descriptor;
            public bool InheritHandle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        private struct StartupInfo {
            public int Size;
            public string Reserved, Desktop, Title;
            public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute;
            public uint Flags;
            public short ShowWindow, Reserved2;
            public IntPtr Reserved3, StdInput, StdOutput, StdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation {
            public IntPtr Process, Thread;
            public int ProcessId, ThreadId;
        }

        [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll", SetLastError=true)] private static extern bool WTSQueryUserToken(uint session, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError=true)] private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonationLevel, int tokenType, out IntPtr newToken);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool CreatePipe(out IntPtr read, out IntPtr write, ref SecurityAttributes attributes, int size);
        [DllImport("kernel32.dll", SetLastError=true)] private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);
        [DllImport("userenv.dll", SetLastError=true)] private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
        [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(IntPtr environment);
        /// <summary>CreateProcessAsUserW may write into its command line, so it gets a writable buffer.</summary>
        [DllImport("advapi32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(
            IntPtr token,
            string application,
            StringBuilder commandLine,
            IntPtr processAttributes,
            IntPtr threadAttributes,
            bool inheritHandles,
            uint flags,
            IntPtr environment,
            string directory,
            ref StartupInfo startup,
            out ProcessInformation information);

        [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr process, uint exitCode);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    }
}
