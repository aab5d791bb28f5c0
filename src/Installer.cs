/*
 * Copies the running exe into a per-machine folder under Program Files and wires it into Windows:
 * shortcuts, a service registered through ServiceRunner, and an uninstall entry whose
 * UninstallString runs the same exe with --uninstall. Install first stops the old service and
 * other copies, then overwrites the exe. It saves the company code from the installer's file name
 * before the identity is migrated and the service is started. Uninstall reverses these steps and
 * hands folder removal to a detached cmd process, because the exe cannot delete itself while it
 * runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

// Installazione "vera": l'app si copia in %ProgramFiles%\RemoteAssist, viene
// registrata in App e funzionalità (disinstallabile da lì)
// e si avvia da sola a ogni accensione del PC, anche prima del login.
internal static class Installer
{
    public const string AppName = "RemoteAssist";
    public const string Version = "1.4.12";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RemoteAssist";

    // A fine aggiornamento: se App e funzionalità mostra ancora la versione vecchia.
    public static void RefreshDisplayVersion()
    {
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(UninstallKey, true))
                if (k != null && (k.GetValue("DisplayVersion") as string) != Version)
                    k.SetValue("DisplayVersion", Version);
        }
        catch { }
    }

    public static string InstallDir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AppName); }
    }
    public static string OldInstallDir
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName); }
    }
    public static string InstalledExe
    {
        get { return Path.Combine(InstallDir, AppName + ".exe"); }
    }
    public static string OldInstalledExe { get { return Path.Combine(OldInstallDir, AppName + ".exe"); } }
    /// <summary>
    /// True when the running exe is either the Program Files copy or the old per-user copy. Both
    /// paths are normalised with GetFullPath and compared case-insensitively.
    /// </summary>
    public static bool RunningInstalled
    {
        get
        {
            try
            {
                string me = Path.GetFullPath(Application.ExecutablePath);
                return string.Equals(me, Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(me, Path.GetFullPath(OldInstalledExe), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }

    public static bool IsAdmin
    {
        get
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }
    }

    public static bool IsInstalled
    {
        get { return File.Exists(InstalledExe); }
    }

    /// <summary>
    /// Read from the file version resource of the installed exe, not from the registry. It is null
    /// when nothing is installed or the version can't be parsed, and InstalledIsNewer treats null
    /// as not newer.
    /// </summary>
    public static Version InstalledVersion
    {
        get
        {
            try
            {
                if (!IsInstalled) return null;
                return new Version(FileVersionInfo.GetVersionInfo(InstalledExe).FileVersion);
            }
            catch { return null; }
        }
    }
    // installata una versione più recente di questa (se la risorsa ha quattro parti, la quarta che
    // manca a Version conterebbe meno di .0)
    public static bool InstalledIsNewer
    {
        get
        {
            Version v = InstalledVersion;
            return v != null && v > new Version(Version + ".0");
        }
    }

    /// <summary>
    /// Refuses a downgrade by throwing before it touches anything. Program Files, the machine
    /// registry and the common shortcut folders need administrator rights, and failures there reach
    /// the caller as exceptions.
    /// </summary>
    public static void Install(string serverUrl)
    {
        if (InstalledIsNewer)
            throw new InvalidOperationException("È già installata la versione " + InstalledVersion + ", più recente di questa (" + Version + ").");
        Directory.CreateDirectory(InstallDir);
        // The service is removed and other running copies are killed first, because a running exe
        // locks its file and the overwriting File.Copy would fail. Each kill waits up to 5
        // seconds.
        ServiceRunner.UninstallService();
        foreach (Process p in Process.GetProcessesByName(AppName))
            if (p.Id != Process.GetCurrentProcess().Id)
                try { p.Kill(); p.WaitForExit(5000); } catch { }

        File.Copy(Application.ExecutablePath, InstalledExe, true);
        // il codice azienda (installer RemoteAssist_XYZ.exe) va salvato PRIMA di registrare il dispositivo
        Identity.SavePendingOrgCode(Path.GetFileName(Application.ExecutablePath));
        // Copies the per-user identity to the machine folder, so the service keeps the same ID
        // instead of enrolling a new one.
        Identity.MigrateUserToMachine();
        RemoveOldPerUserInstall();
        Program.ClearPaused();
        CreateShortcuts();
        ServiceRunner.InstallService(InstalledExe, serverUrl, 0);
        // CreateSubKey opens an existing key, so reinstalling overwrites the same values and does
        // not add a second entry.
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(UninstallKey))
        {
            k.SetValue("DisplayName", "RemoteAssist - Assistenza remota");
            k.SetValue("DisplayVersion", Version);
            k.SetValue("Publisher", "TelroRix");
            k.SetValue("DisplayIcon", InstalledExe);
            k.SetValue("UninstallString", "\"" + InstalledExe + "\" --uninstall");
            k.SetValue("InstallLocation", InstallDir);
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is in kilobytes: a 2,097,152-byte exe gives 2048.
            try { k.SetValue("EstimatedSize", (int)(new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord); }
            catch { }
        }
    }

    // se era già installato come prima (per-utente), va tolto, altrimenti due agent
    // con lo stesso id si strappano la sessione a vicenda
    private static void RemoveOldPerUserInstall()
    {
        try
        {
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true))
                if (run != null) run.DeleteValue(AppName, false);
        }
        catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        // Failures here, such as a file still in use, are ignored so that Install and Uninstall
        // carry on.
        try { if (Directory.Exists(OldInstallDir)) Directory.Delete(OldInstallDir, true); } catch { }
    }

    private static string[] ShortcutPaths()
    {
        return new[] {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), AppName + ".lnk"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), AppName + ".lnk"),
        };
    }

    public static void EnsureShortcuts()
    {
        // If any shortcut is missing, all of them are recreated once and the loop stops; existing
        // shortcuts are overwritten.
        foreach (string p in ShortcutPaths())
            if (!File.Exists(p)) { try { CreateShortcuts(); } catch { }  break; }
    }

    // COM late-bound
    private static void CreateShortcuts()
    {
        // Returns silently when WScript.Shell isn't registered. Each shortcut is tried on its own,
        // so one failing path doesn't skip the other.
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null) return;
        object shell = Activator.CreateInstance(shellType);
        foreach (string link in ShortcutPaths())
            try
            {
                object sc = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
                Type t = sc.GetType();
                t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { InstalledExe });
                t.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { InstallDir });
                t.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Assistenza remota" });
                t.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            catch { }
    }

    // servizio, icone, voce in App e funzionalità e cartelle dei dati
    public static void Uninstall()
    {
        ServiceRunner.UninstallService();
        foreach (string p in ShortcutPaths()) try { File.Delete(p); } catch { }
        RemoveOldPerUserInstall();
        try { Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false); } catch { }
        // si cancella se stessa dopo che l'exe si è chiuso (cmd sopravvive all'uscita)
        try
        {
            // The 3-second timeout lets this process exit and release its exe before rmdir runs.
            // The commands are chained with &, so each one runs even if an earlier one fails, and
            // the data folders go with the install folder.
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + InstallDir + "\" & rmdir /s /q \"" + Program.MachineDataDir + "\" & rmdir /s /q \"" + Program.UserDataDir + "\"");
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
        catch { }
    }
}
