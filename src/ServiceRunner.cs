/*
 * Il servizio di Windows "RemoteAssist" (LocalSystem, avvio automatico, riavviato se cade): la
 * registrazione e la rimozione per l'Installer, e il servizio stesso, che tiene un agente aperto
 * come SYSTEM nella sessione della console, anche prima del login. Lo riavvia quando finisce,
 * salvo la pausa di "Esci", lo sposta quando cambia la sessione e lo chiude quando si ferma.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

internal static class ServiceRunner
{
    public const string Name = "RemoteAssist";
    private const uint NoSession = 0xFFFFFFFF; // nessuna sessione collegata alla console

    /// <summary>Il servizio installato e avviato. Dove non c'è un gestore dei servizi (Mono) è false.</summary>
    public static bool IsRunning
    {
        get
        {
            try
            {
                using (var sc = new ServiceController(Name)) return sc.Status == ServiceControllerStatus.Running;
            }
            catch { return false; }
        }
    }

    /// <summary>Registra il servizio per exe e serverUrl, al posto di quello che c'è, e lo avvia.
    /// firstCheckSeconds: il primo controllo degli aggiornamenti dell'agente (--primo-controllo);
    /// 0 lascia quello predefinito.</summary>
    public static void InstallService(string exe, string serverUrl, int firstCheckSeconds)
    {
        UninstallService();
        string bin = "\"" + exe + "\" --servizio --url \"" + serverUrl + "\"";
        if (firstCheckSeconds > 0) bin += " --primo-controllo " + firstCheckSeconds;
        IntPtr scm = OpenSCManager(null, null, ScManagerAllAccess);
        if (scm == IntPtr.Zero) throw new Win32Exception();
        try
        {
            IntPtr service = CreateService(scm, Name, "RemoteAssist - Assistenza remota", ServiceAllAccess,
                ServiceWin32OwnProcess, ServiceAutoStart, ServiceErrorNormal, bin, null, IntPtr.Zero, null, null, null);
            if (service == IntPtr.Zero) throw new Win32Exception();
            // se il processo cade: riavvio dopo 5 s, 5 s e poi un minuto; il conto si azzera dopo un giorno
            int[] actions = { ScActionRestart, 5000, ScActionRestart, 5000, ScActionRestart, 60000 };
            GCHandle pin = GCHandle.Alloc(actions, GCHandleType.Pinned);
            try
            {
                var failure = new FailureActions { ResetPeriod = 86400, Actions = 3, ActionList = pin.AddrOfPinnedObject() };
                if (!ChangeServiceConfig2(service, ServiceConfigFailureActions, ref failure)) throw new Win32Exception();
            }
            finally
            {
                pin.Free();
                CloseServiceHandle(service);
            }
        }
        finally { CloseServiceHandle(scm); }
        ServiceLog.Write("servizio installato: " + bin);
        using (var sc = new ServiceController(Name)) sc.Start();
    }

    /// <summary>Ferma e rimuove il servizio; se non c'è non fa niente.</summary>
    public static void UninstallService()
    {
        using (var sc = new ServiceController(Name))
        {
            ServiceControllerStatus status;
            try { status = sc.Status; }
            catch (InvalidOperationException) { return; } // non è installato
            catch (NotImplementedException) { return; }   // nessun gestore dei servizi (Mono)
            if (status != ServiceControllerStatus.Stopped)
            {
                if (status != ServiceControllerStatus.StopPending) sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }
        IntPtr scm = OpenSCManager(null, null, ScManagerAllAccess);
        if (scm == IntPtr.Zero) throw new Win32Exception();
        try
        {
            IntPtr service = OpenService(scm, Name, Delete);
            if (service == IntPtr.Zero) throw new Win32Exception();
            try { if (!DeleteService(service)) throw new Win32Exception(); }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(scm); }
        ServiceLog.Write("servizio rimosso");
    }

    /// <summary>Avvio con --servizio: da qui è il gestore dei servizi a chiamare.</summary>
    public static void RunService(string serverUrl)
    {
        ServiceBase.Run(new Service(serverUrl));
    }

    /// <summary>Se il servizio deve avviare l'agente: non è in pausa ("Esci"), non ce n'è già uno
    /// e la console ha una sessione.</summary>
    internal static bool ShouldStart(bool paused, bool agentRunning, uint session)
    {
        return !paused && !agentRunning && session != NoSession;
    }

    // il servizio vero e proprio
    private sealed class Service : ServiceBase
    {
        private readonly string serverUrl;
        private readonly object gate = new object();
        private Timer timer;
        private IntPtr agent;       // il processo dell'agente; zero se non c'è
        private uint agentSession;
        private bool stopping;

        public Service(string serverUrl)
        {
            this.serverUrl = serverUrl;
            ServiceName = Name;
            CanStop = true;
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            ServiceLog.Write("servizio avviato (versione " + Program.Version + ", " + serverUrl + ")");
            timer = new Timer(delegate { Check(); }, null, 0, 3000);
        }

        protected override void OnStop()
        {
            lock (gate)
            {
                stopping = true;
                timer.Dispose();
                EndAgent();
            }
            ServiceLog.Write("servizio fermato");
        }

        protected override void OnSessionChange(SessionChangeDescription change)
        {
            ServiceLog.Write("cambio di sessione: " + change.Reason + " (sessione " + change.SessionId + ")");
            Check();
        }

        // ogni 3 secondi e a ogni cambio di sessione
        private void Check()
        {
            lock (gate)
            {
                if (stopping) return;
                uint session = InteractiveUser.WTSGetActiveConsoleSessionId();
                if (agent != IntPtr.Zero && InteractiveUser.WaitForSingleObject(agent, 0) == 0)
                {
                    uint code;
                    GetExitCodeProcess(agent, out code);
                    InteractiveUser.CloseHandle(agent);
                    agent = IntPtr.Zero;
                    ServiceLog.Write("l'agente è terminato (codice " + code + ")" + (Program.Paused ? ": in pausa, non lo riavvio" : ""));
                }
                if (agent != IntPtr.Zero && agentSession != session)
                {
                    ServiceLog.Write("la console è passata dalla sessione " + agentSession + " alla " + session);
                    EndAgent();
                }
                if (ShouldStart(Program.Paused, agent != IntPtr.Zero, session)) StartAgent(session);
            }
        }

        // l'agente come SYSTEM nella sessione: il token del servizio, copiato e spostato lì
        private void StartAgent(uint session)
        {
            IntPtr own = IntPtr.Zero, token = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(GetCurrentProcess(), TokenDuplicate | TokenQuery, out own)
                    || !DuplicateTokenEx(own, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out token)
                    || !SetTokenInformation(token, TokenSessionId, ref session, sizeof(uint)))
                    throw new Win32Exception();
                agent = InteractiveUser.StartAs(token, "--da-servizio --url \"" + serverUrl + "\" --primo-controllo "
                    + Program.UpdateCheckSeconds, IntPtr.Zero, IntPtr.Zero);
                agentSession = session;
                ServiceLog.Write("agente avviato nella sessione " + session);
            }
            catch (Win32Exception e) { ServiceLog.Write("avvio dell'agente nella sessione " + session + " non riuscito: " + e.Message); }
            finally
            {
                if (own != IntPtr.Zero) InteractiveUser.CloseHandle(own);
                if (token != IntPtr.Zero) InteractiveUser.CloseHandle(token);
            }
        }

        private void EndAgent()
        {
            if (agent == IntPtr.Zero) return;
            InteractiveUser.TerminateProcess(agent, 0);
            InteractiveUser.WaitForSingleObject(agent, 5000);
            InteractiveUser.CloseHandle(agent);
            agent = IntPtr.Zero;
            ServiceLog.Write("agente chiuso nella sessione " + agentSession);
        }
    }

    private const uint ScManagerAllAccess = 0xF003F, ServiceAllAccess = 0xF01FF, Delete = 0x10000;
    private const uint ServiceWin32OwnProcess = 0x10, ServiceAutoStart = 2, ServiceErrorNormal = 1;
    private const uint ServiceConfigFailureActions = 2;
    private const int ScActionRestart = 1;
    private const uint TokenDuplicate = 0x2, TokenQuery = 0x8, MaximumAllowed = 0x2000000;
    private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FailureActions
    {
        public int ResetPeriod;
        public string RebootMessage, Command;
        public int Actions;
        public IntPtr ActionList; // SC_ACTION: tipo e attesa in millisecondi
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenSCManager(string machine, string database, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateService(IntPtr scm, string name, string displayName, uint access, uint type,
        uint start, uint errorControl, string binaryPath, string group, IntPtr tagId, string dependencies,
        string account, string password);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr scm, string name, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr service);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ChangeServiceConfig2(IntPtr service, uint level, ref FailureActions info);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(IntPtr handle);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr process, out uint code);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int infoClass, ref uint info, int length);
}
