using System;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Web.WebView2.Core;

internal static class WebView2Setup
{
    // Bootstrapper ufficiale, stesso collegamento che WebView2 pubblica: pesa
    // pochi MB e scarica a seconda dell'architettura della macchina.
    private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    // Segnaposto dell'ultimo tentativo: senza, una macchina senza rete
    // ricomincerebbe a tentare (e a sporcare il log) a ogni apertura.
    private static string AttemptPath
    {
        get { return Path.Combine(Program.DataDir, "webview2-install.txt"); }
    }

    // True se Edge WebView2 (il browser in cui l'agente mostra la dashboard)
    // non è installato. Non è un prerequisito di Windows: su Windows 10
    // recenti c'è di serie, su molte macchine no, e senza non c'è finestra.
    public static bool Missing()
    {
        // Il loader di WebView2 si cerca nella cartella dati del programma.
        try { CoreWebView2Environment.SetLoaderDllFolderPath(Program.DataDir); }
        catch { }
        try { return String.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString(null, null)); }
        catch (WebView2RuntimeNotFoundException) { return true; }
        catch { return false; } // non capiamo perché non risponde: non installiamo a cascata
    }

    // True se l'installazione è stata tentata nell'ultima ora: così non si
    // insiste a scaricare, ma si riprova da soli dopo un po'.
    public static bool TriedRecently()
    {
        try { return DateTime.Now - File.GetLastWriteTime(AttemptPath) < TimeSpan.FromMinutes(60); }
        catch { return false; }
    }

    public static void ForgetAttempt()
    {
        try { File.Delete(AttemptPath); } catch { }
    }

    // null se Edge WebView2 è finalmente presente; altrimenti il motivo per
    // cui l'installazione non è riuscita (niente rete, Windows che la rifiuta, ecc.).
    public static string Install(bool silent)
    {
        string workDir = null;
        try
        {
            // Segnato prima di provare: se l'installatore ci lascia le penne
            // (o il processo stesso cade), il segnaposto c'è lo stesso e non
            // si ricomincia a scaricare da soli a ogni ora.
            try { File.WriteAllText(AttemptPath, DateTime.Now.ToString("s")); } catch { }
            // Privata: l'eseguibile che scarichiamo finisce per girare con i
            // privilegi del servizio, quindi in una cartella scrivibile dagli
            // altri utenti (l'%TEMP% condiviso) si sostituirebbe tra il
            // download e l'avvio.
            workDir = MakePrivateDir();
            string setup = Path.Combine(workDir, "MicrosoftEdgeWebview2Setup.exe");
            Updater.Log("scarico WebView2 da Microsoft");
            using (var wc = new WebClient())
                wc.DownloadFile(BootstrapperUrl, setup);

            string why;
            if (!Firma.Valida(setup, "Microsoft Corporation", out why))
                return "installatore scartato, " + why;

            // Evergreen: Microsoft mantiene il runtime aggiornato da solo.
            using (var p = Process.Start(new ProcessStartInfo(setup, silent ? "/silent /install" : "/install")
            {
                UseShellExecute = false,
                CreateNoWindow = silent,   // nessuna finestra se silenzioso
            }))
            {
                if (!p.WaitForExit(900000)) return "l'installazione non è finita in 15 minuti";
                Updater.Log("installatore di WebView2 finito, codice " + p.ExitCode);
                if (Missing()) return "installatore finito (codice 0x" + p.ExitCode.ToString("X8") + ") ma WebView2 ancora assente";
            }
            return null;
        }
        catch (Exception e) { return e.Message; }
        finally
        {
            if (workDir != null) try { Directory.Delete(workDir, true); } catch { }
        }
    }

    // Cartella dell'installatore visibile solo a SYSTEM, agli amministratori e
    // a chi l'ha creata: la protezione sta in quelli, non nel percorso, che
    // comunque è imprevedibile.
    private static string MakePrivateDir()
    {
        string dir = Path.Combine(Path.GetTempPath(),
                                  "RemoteAssist-webview2-" + Guid.NewGuid().ToString("N"));
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false); // niente ereditarietà dal genitore
        FileSystemRights rights = FileSystemRights.FullControl;
        InheritanceFlags flags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        SecurityIdentifier[] chi =
        {
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            WindowsIdentity.GetCurrent().User,
        };
        foreach (SecurityIdentifier sid in chi)
            security.AddAccessRule(new FileSystemAccessRule(sid, rights, flags,
                PropagationFlags.None, AccessControlType.Allow));
        Directory.CreateDirectory(dir, security);
        return dir;
    }

}
