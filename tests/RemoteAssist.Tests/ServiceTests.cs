// Il servizio e l'utente interattivo: l'aiutante --come-utente, la scelta di riavviare l'agente.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class ServiceTests
{
    const string Dialog = "Scegli il file da inviare al tecnico";

    static string Xdotool(string args)
    {
        var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o.Trim(); }
    }

    [Fact]
    public void AsUserFilePrintsTheChosenFile()
    {
        string chosen = Path.GetTempFileName();
        // la finestra di Mono riapre l'ultima cartella: se non c'è più si ferma su un avviso
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mono", "mwf_config"));
        var psi = new ProcessStartInfo(typeof(Program).Assembly.Location, "--come-utente file") { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(psi))
        {
            for (int i = 0; i < 300 && Xdotool("search --name \"" + Dialog + "\"") == ""; i++) Thread.Sleep(100);
            Thread.Sleep(1000);
            Xdotool("type " + chosen);
            Xdotool("key Return");
            if (!p.WaitForExit(60000)) p.Kill();
            Assert.Equal(chosen, p.StandardOutput.ReadToEnd().Trim());
        }
        File.Delete(chosen);
    }

    [Fact]
    public void ServiceStartsTheAgentOnlyWhenNotPausedNoneRunningAndAConsoleSession()
    {
        try
        {
            Program.SetPaused(); // "Esci" dell'agente
            Assert.False(ServiceRunner.ShouldStart(Program.Paused, false, 1));
            Program.ClearPaused(); // riaperta dal collegamento
            Assert.True(ServiceRunner.ShouldStart(Program.Paused, false, 1));
            Assert.False(ServiceRunner.ShouldStart(false, true, 1));
            Assert.False(ServiceRunner.ShouldStart(false, false, 0xFFFFFFFF));
        }
        finally { Program.ClearPaused(); }
    }
}
