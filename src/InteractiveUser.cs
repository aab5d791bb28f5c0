/*
 * L'utente seduto al PC, visto dall'agente. Avviato dal servizio, l'agente è SYSTEM: la cartella
 * Download, le finestre per l'utente (scelta del file, cartella, browser) e la lettura dei suoi
 * file passano per l'utente della sessione della console. Fuori dal servizio è l'utente stesso.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

internal static class InteractiveUser
{
    private static readonly Guid DownloadsFolder = new Guid("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>La cartella Download: la propria; da SYSTEM quella dell'utente della console.</summary>
    public static string DownloadsDir()
    {
        IntPtr token = IntPtr.Zero;
        try
        {
            if (Program.RunningAsSystem) UserToken(out token);
            IntPtr path;
            if (SHGetKnownFolderPath(DownloadsFolder, 0, token, out path) == 0)
            {
                try { return Marshal.PtrToStringUni(path); }
                finally { Marshal.FreeCoTaskMem(path); }
            }
        }
        catch (DllNotFoundException) { }        // Mono: shell32 non c'è
        catch (EntryPointNotFoundException) { }
        finally { if (token != IntPtr.Zero) CloseHandle(token); }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    /// <summary>Da SYSTEM avvia questo exe con args come l'utente della console, aspetta al massimo
    /// timeoutMs e dà quello che ha scritto; null se non è partito o non ha finito in tempo (allora
    /// lo chiude).</summary>
    public static string Run(string args, int timeoutMs)
    {
        IntPtr token, env = IntPtr.Zero, read = IntPtr.Zero, write = IntPtr.Zero, process = IntPtr.Zero;
        if (!UserToken(out token)) return null; // nessuno ha fatto l'accesso
        try
        {
            var sa = new SecurityAttributes { nLength = Marshal.SizeOf(typeof(SecurityAttributes)), bInheritHandle = true };
            if (!CreateEnvironmentBlock(out env, token, false) || !CreatePipe(out read, out write, ref sa, 0)) return null;
            SetHandleInformation(read, HandleFlagInherit, 0); // all'aiutante va solo l'estremo in scrittura
            process = StartAs(token, args, env, write);
            CloseHandle(write);
            write = IntPtr.Zero;
            using (var output = new StreamReader(new FileStream(new SafeFileHandle(read, true), FileAccess.Read), Console.OutputEncoding))
            {
                read = IntPtr.Zero;
                Task<string> text = output.ReadToEndAsync();
                bool done = WaitForSingleObject(process, (uint)timeoutMs) == 0;
                if (!done) TerminateProcess(process, 1);
                return done && text.Wait(2000) ? text.Result : null; // quello che ha scritto, se ha finito in tempo
            }
        }
        catch (Win32Exception) { return null; }
        finally
        {
            foreach (IntPtr h in new[] { token, read, write, process })
                if (h != IntPtr.Zero) CloseHandle(h);
            if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
        }
    }

    /// <summary>Da SYSTEM fa le veci dell'utente della console finché non lo si chiude; altrimenti null.</summary>
    public static IDisposable Impersonate()
    {
        IntPtr token;
        if (!Program.RunningAsSystem || !UserToken(out token)) return null;
        try
        {
            using (var user = new WindowsIdentity(token)) return user.Impersonate();
        }
        finally { CloseHandle(token); }
    }

    private static bool UserToken(out IntPtr token)
    {
        return WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token);
    }

    /// <summary>Avvia questo exe con il token dato, sul desktop interattivo della sua sessione;
    /// stdout, se non è zero, riceve quello che scrive. Dà l'handle del processo.</summary>
    internal static IntPtr StartAs(IntPtr token, string args, IntPtr env, IntPtr stdout)
    {
        string exe = typeof(InteractiveUser).Assembly.Location;
        var si = new StartupInfo();
        si.cb = Marshal.SizeOf(typeof(StartupInfo));
        si.lpDesktop = @"winsta0\default";
        if (stdout != IntPtr.Zero) { si.dwFlags = StartfUseStdHandles; si.hStdOutput = stdout; }
        ProcessInformation pi;
        if (!CreateProcessAsUser(token, exe, new StringBuilder("\"" + exe + "\" " + args), IntPtr.Zero, IntPtr.Zero,
                stdout != IntPtr.Zero, CreateUnicodeEnvironment, env, Path.GetDirectoryName(exe), ref si, out pi))
            throw new Win32Exception();
        CloseHandle(pi.hThread);
        return pi.hProcess;
    }

    private const int HandleFlagInherit = 1;
    private const int StartfUseStdHandles = 0x100;
    private const uint CreateUnicodeEnvironment = 0x400;

    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public int nLength;
        public IntPtr lpSecurityDescriptor;
        public bool bInheritHandle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out IntPtr path);

    [DllImport("kernel32.dll")]
    internal static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);

    [DllImport("userenv.dll")]
    private static extern bool DestroyEnvironmentBlock(IntPtr env);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out IntPtr read, out IntPtr write, ref SecurityAttributes sa, int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(IntPtr handle, int mask, int flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUser(IntPtr token, string application, StringBuilder commandLine,
        IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr env,
        string directory, ref StartupInfo si, out ProcessInformation pi);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint WaitForSingleObject(IntPtr handle, uint ms);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool TerminateProcess(IntPtr process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr handle);
}
