/*
 * The start: reads the command line and opens the window, the service or the helper that the
 * arguments ask for. It also holds what the other files share: the data folders, the identity of
 * the process (SYSTEM or a user), the single-instance mutex with its show event, and the pause
 * mark that tells the service not to start the agent again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

internal static class Program
{
    public const string DefaultUrl = "https://support-panel.example";
    private const string InstanceName = @"Local\RemoteAssist";
    private const string ShowEventName = @"Local\RemoteAssist-mostra";

    public static string Version { get { return Installer.Version; } }
    public static string MachineDataDir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteAssist"); }
    }
    public static string UserDataDir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RemoteAssist"); }
    }
    public static string DataDir { get { return RunningAsSystem ? MachineDataDir : UserDataDir; } }
    private static string PausedPath { get { return Path.Combine(MachineDataDir, "in-pausa.txt"); } }

    public static bool ViaService;       // avviata dal servizio (--da-servizio)
    public static bool AllowUpdate;      // anche una copia non installata cerca aggiornamenti (--aggiornamenti)
    public static int UpdateCheckSeconds = 120; // primo controllo (--primo-controllo <secondi>)
    public static bool Updated;          // questo avvio segue un aggiornamento (--aggiornata)

    private static string serverUrl = DefaultUrl;
    private static bool master, noUpdate, once;
    private static Mutex instance;
    private static bool? system;

    /// <summary>LocalSystem (S-1-5-18). Dove WindowsIdentity.User non c'è (Mono) è false.</summary>
    public static bool RunningAsSystem
    {
        get
        {
            if (system == null)
            {
                try { system = WindowsIdentity.GetCurrent().User.IsWellKnown(WellKnownSidType.LocalSystemSid); }
                catch { system = false; }
            }
            return system.Value;
        }
    }

    /// <summary>Gli avvii che la riga di comando può chiedere.</summary>
    internal enum Start { AsUser, Service, Uninstall, Credentials, Master, Install, Setup, Agent }

    private static string credenziali, comeUtente, comeUtenteArg;
    private static bool macchina;

    /// <summary>Legge la riga di comando e dice quale avvio chiede.</summary>
    internal static Start Parse(string[] args)
    {
        Start start = Start.Agent;
        serverUrl = DefaultUrl; credenziali = comeUtente = comeUtenteArg = null; UpdateCheckSeconds = 120;
        master = noUpdate = once = macchina = ViaService = AllowUpdate = Updated = false;
        for (int i = 0; i < args.Length; i++)
        {
            string next = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--url": if (next != null) { serverUrl = next.TrimEnd('/'); i++; } break;
                case "--master": master = true; break;
                case "--no-update": noUpdate = true; break;
                case "--uninstall": start = Start.Uninstall; break;
                case "--credenziali": credenziali = next; start = Start.Credentials; i++; break;
                case "--macchina": macchina = true; break;
                case "--come-utente":
                    comeUtente = next; comeUtenteArg = i + 2 < args.Length ? args[i + 2] : null;
                    return Start.AsUser;
                case "--servizio": start = Start.Service; break;
                case "--installa": start = Start.Install; break;
                case "--una-volta": once = true; break;
                case "--da-servizio": ViaService = true; break;
                case "--aggiornamenti": AllowUpdate = true; break;
                case "--aggiornata": Updated = true; break;
                case "--primo-controllo":
                    int s; if (int.TryParse(next, out s) && s > 0) { UpdateCheckSeconds = s; i++; }
                    break;
            }
        }
        if (start != Start.Agent) return start;
        if (master) return Start.Master;
        return Installer.RunningInstalled || ViaService || once ? Start.Agent : Start.Setup;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        Start start = Parse(args);
        try { Directory.CreateDirectory(DataDir); } catch { }
        if (ViaService && Updater.HasPending) Updated = true;
        switch (start)
        {
            case Start.AsUser: return AsUser(comeUtente, comeUtenteArg);
            case Start.Service: ServiceRunner.RunService(serverUrl); return 0;
            case Start.Uninstall: return Uninstall(args);
            case Start.Credentials: return Identity.DumpTo(credenziali, macchina);
        }

        WriteWebView2Loader();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (start == Start.Master)
        {
            if (!noUpdate && Updater.MasterPreflight(serverUrl)) return 0; // è partita la versione nuova
            Application.Run(new MainForm(serverUrl, "/", false, false, true));
            return 0;
        }
        if (start == Start.Install) return InstallAndRun();
        if (start == Start.Setup)
        {
            SetupForm.Choice choice;
            using (var setup = new SetupForm()) { setup.ShowDialog(); choice = setup.Result; }
            if (choice == SetupForm.Choice.None) return 0;
            if (choice == SetupForm.Choice.Install)
            {
                if (Installer.IsAdmin) return InstallAndRun();
                return RunElevated("--installa --url \"" + serverUrl + "\"");
            }
            once = true;
        }
        bool installed = !once;
        if (installed && !ViaService) ClearPaused(); // riaperta dal collegamento: il servizio la riavvia
        if (!TakeSingleInstance()) return 0;
        if (installed && !ViaService && ServiceRunner.IsRunning)
        {
            ReleaseSingleInstance(); // l'agente lo avvia il servizio, nella sessione dell'utente
            return 0;
        }
        if (installed)
        {
            Installer.EnsureShortcuts();
            if (Updated) Installer.RefreshDisplayVersion();
        }
        Application.Run(new MainForm(serverUrl, "/device", true, ViaService));
        ReleaseSingleInstance();
        return 0;
    }

    // Program Files, il registro di macchina e il servizio: servono i diritti di amministratore.
    // Un consenso rifiutato finisce qui.
    private static int RunElevated(string args)
    {
        var psi = new ProcessStartInfo(Application.ExecutablePath, args);
        psi.UseShellExecute = true; psi.Verb = "runas";
        try { Process.Start(psi); } catch { }
        return 0;
    }

    /// <summary>--uninstall da "App e funzionalità" gira con i diritti dell'utente: si rilancia come
    /// amministratore con gli stessi argomenti.</summary>
    private static int Uninstall(string[] args)
    {
        if (!Installer.IsAdmin) return RunElevated("\"" + string.Join("\" \"", args) + "\"");
        try { Installer.Uninstall(); }
        catch (Exception ex)
        {
            MessageBox.Show("Disinstallazione non riuscita:\n\n" + ex.Message, "RemoteAssist",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        return 0;
    }

    /// <summary>L'exe per Windows porta il loader di WebView2 di ogni architettura come risorsa:
    /// quello del processo va nella cartella dati, dove MainForm e WebView2Setup lo cercano, se manca
    /// o è diverso. Il sostituto non ne ha.</summary>
    private static void WriteWebView2Loader()
    {
        string name = "WebView2Loader." + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant() + ".dll";
        using (Stream res = typeof(Program).Assembly.GetManifestResourceStream(name))
        {
            if (res == null) return;
            var copy = new MemoryStream();
            res.CopyTo(copy);
            byte[] loader = copy.ToArray();
            string path = Path.Combine(DataDir, "WebView2Loader.dll");
            try
            {
                if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(loader))
                    File.WriteAllBytes(path, loader);
            }
            catch { } // in uso da un'altra copia avviata
        }
    }

    private static int InstallAndRun()
    {
        try { Installer.Install(serverUrl); }
        catch (Exception ex)
        {
            MessageBox.Show("Installazione non riuscita:\n\n" + ex.Message, "RemoteAssist",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
        try { Process.Start(Installer.InstalledExe, "--url \"" + serverUrl + "\""); } catch { }
        return 0;
    }

    /// <summary>--come-utente: quello che dal servizio va fatto nella sessione dell'utente.</summary>
    private static int AsUser(string what, string arg)
    {
        try
        {
            switch (what)
            {
                case "url":
                    Uri u;
                    if (Uri.TryCreate(arg, UriKind.Absolute, out u) && (u.Scheme == "https" || u.Scheme == "http"))
                        Process.Start(u.AbsoluteUri);
                    return 0;
                case "file":
                    string path = FileTransfer.ChooseFile();
                    if (path != null) Console.WriteLine(path);
                    return 0;
                case "cartella":
                    Directory.CreateDirectory(FileTransfer.ReceiveDir);
                    Process.Start(FileTransfer.ReceiveDir);
                    return 0;
            }
        }
        catch (Exception e) { Console.Error.WriteLine(e.Message); }
        return 1;
    }

    /// <summary>Gli argomenti che riavviano questa stessa modalità.</summary>
    public static string RelaunchArgs(bool updated)
    {
        string a = master ? "--master" + (noUpdate ? " --no-update" : "") : once ? "--una-volta" : "";
        if (ViaService) a += " --da-servizio";
        if (AllowUpdate) a += " --aggiornamenti";
        a += " --url \"" + serverUrl + "\"";
        if (updated) a += " --aggiornata";
        return a.Trim();
    }

    /// <summary>Una sola finestra dell'agente: la seconda copia la riporta in primo piano ed esce.</summary>
    internal static bool TakeSingleInstance()
    {
        bool created = false;
        try { instance = new Mutex(true, InstanceName, out created); }
        catch (UnauthorizedAccessException) { } // la tiene l'agente avviato dal servizio (SYSTEM)
        if (created) return true;
        instance = null;
        EventWaitHandle show;
        if (EventWaitHandle.TryOpenExisting(ShowEventName, out show))
            using (show) show.Set();
        return false;
    }

    public static void ReleaseSingleInstance()
    {
        if (instance == null) return;
        try { instance.ReleaseMutex(); } catch { }
        instance.Dispose();
        instance = null;
    }

    /// <summary>L'evento che una seconda copia segnala; null se questa copia non è l'unica.</summary>
    public static EventWaitHandle CreateShowEvent()
    {
        if (instance == null) return null;
        bool created;
        try
        {
            // l'agente è SYSTEM, chi lo riapre è l'utente: deve poterlo segnalare
            var sec = new EventWaitHandleSecurity();
            sec.AddAccessRule(new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, AccessControlType.Allow));
            return new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName, out created, sec);
        }
        catch (NotImplementedException) { }
        catch (Exception) { return null; }
        try { return new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName); }
        catch { return null; }
    }

    public static bool Paused { get { return File.Exists(PausedPath); } }

    /// <summary>"Esci" dell'agente avviato dal servizio: il servizio non lo riavvia.</summary>
    public static void SetPaused()
    {
        Directory.CreateDirectory(MachineDataDir);
        File.WriteAllText(PausedPath, DateTime.Now.ToString("s"));
        try
        {
            // lo toglie l'utente quando riapre RemoteAssist dal collegamento
            FileSecurity fs = File.GetAccessControl(PausedPath);
            fs.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.Modify, AccessControlType.Allow));
            File.SetAccessControl(PausedPath, fs);
        }
        catch { }
    }

    public static void ClearPaused()
    {
        try { File.Delete(PausedPath); } catch { }
    }

    /// <summary>Due indirizzi dello stesso server (schema, host, porta e percorso, maiuscole a parte).
    /// Un file d'identità di una versione vecchia non ha il server (null): vale per questo.</summary>
    public static bool SameServer(string a, string b)
    {
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return true;
        return string.Equals(NormalizeServer(a), NormalizeServer(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeServer(string s)
    {
        Uri u;
        if (!Uri.TryCreate(s.Trim(), UriKind.Absolute, out u)) return s.Trim().TrimEnd('/');
        return u.Scheme + "://" + u.Host + ":" + u.Port + u.AbsolutePath.TrimEnd('/');
    }

    /// <summary>Accesso solo a SYSTEM e agli amministratori, senza ereditarietà.</summary>
    public static FileSecurity SecretFileSecurity()
    {
        var s = new FileSecurity();
        s.SetAccessRuleProtection(true, false);
        foreach (WellKnownSidType t in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            s.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(t, null), FileSystemRights.FullControl, AccessControlType.Allow));
        return s;
    }
}
