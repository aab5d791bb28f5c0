using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Aggiornamenti contro stubs/server. Updater lavora accanto all'eseguibile in uso: qui è una copia
// vera in una cartella di prova, con i dati a parte (XDG_DATA_HOME).
public class UpdaterTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "ra-upd-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter requests = new StringWriter();
    string App { get { return Path.Combine(dir, "app", "RemoteAssist.exe"); } }
    string Pub(string name) { return Path.Combine(dir, "pub", name); }
    string Data(string name) { return Path.Combine(dir, "data", "RemoteAssist", name); }

    public UpdaterTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(App));
        Directory.CreateDirectory(Path.GetDirectoryName(Pub("x")));
        Directory.CreateDirectory(Path.GetDirectoryName(Data("x")));
        File.Copy(typeof(Program).Assembly.Location, App);
        File.Copy(App, Pub("RemoteAssist.exe"));
        File.Copy(App, Pub("RemoteAssist-Master.exe"));
        Console.SetOut(requests); // le richieste che il server riceve
    }

    public void Dispose() { try { Directory.Delete(dir, true); } catch { } }

    static ProcessStartInfo Start(string exe, string args, string data)
    {
        var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        psi.EnvironmentVariables["XDG_DATA_HOME"] = data;
        return psi;
    }

    /// <summary>Avvia la copia contro un server che pubblica version; dà registro e richieste
    /// quando contengono until.</summary>
    string Run(string version, string args, string log, string until, bool changeAfterPublishing = false)
    {
        int port = Page.FreePort();
        var server = new PanelServer(new string[0], Pub(""), version);
        server.Start(port);
        if (changeAfterPublishing) File.AppendAllText(Pub(args.Contains("--master") ? "RemoteAssist-Master.exe" : "RemoteAssist.exe"), "x");
        string text = "";
        requests.GetStringBuilder().Clear();
        using (Process p = Process.Start(Start(App, args + " --url http://127.0.0.1:" + port, Path.Combine(dir, "data"))))
        {
            for (int i = 0; i < 150 && !text.Contains(until); i++)
            {
                Thread.Sleep(200);
                try { text = File.ReadAllText(Data(log)) + requests; } catch { text = requests.ToString(); }
            }
            Thread.Sleep(1000);
            p.Kill();
        }
        server.Stop();
        try { text = File.ReadAllText(Data(log)) + requests; } catch { text = requests.ToString(); }
        Assert.Contains(until, text);
        Assert.False(File.Exists(App + ".new"));
        return text;
    }

    [Fact]
    public void AgentThrowsAwayAWrongHashStopsAtTheSignatureAndLeavesAnOlderVersion()
    {
        const string agent = "--una-volta --aggiornamenti --primo-controllo 1";
        Run("1.4.13", agent, "update.log", "impronta errata", true);
        Run("1.4.13", agent, "update.log", "firma non valida");
        Assert.DoesNotContain("/RemoteAssist.exe?v=", Run("1.4.12", agent, "update.log", "agent-version.json"));
        Assert.Equal(File.ReadAllBytes(typeof(Program).Assembly.Location), File.ReadAllBytes(App));
    }

    [Fact]
    public void MasterPreflightChecksHashAndSignatureAndLeavesAnOlderVersion()
    {
        Run("1.4.13", "--master", "master-update.log", "impronta errata", true);
        Run("1.4.13", "--master", "master-update.log", "firma non valida");
        Assert.DoesNotContain("/RemoteAssist-Master.exe?v=", Run("1.4.11", "--master", "master-update.log", "agent-version.json"));
        Assert.Equal(File.ReadAllBytes(typeof(Program).Assembly.Location), File.ReadAllBytes(App));
    }

    [Fact]
    public void WindowsExeAloneLoadsWebView2AndReplacesAStaleLoaderInTheDataFolder()
    {
        // l'exe per Windows che .ci/run costruisce in src/bin/Windows, solo nella sua cartella
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "src", "bin", "Windows", "RemoteAssist.exe"), App, true);
        File.WriteAllText(Data("WebView2Loader.dll"), "vecchio");
        Run("1.4.12", "--una-volta", "update.log", "avvio di WebView2 non riuscito: EntryPointNotFoundException: LoadLibrary");
        Assert.Equal("MZ", File.ReadAllText(Data("WebView2Loader.dll")).Substring(0, 2));
    }

    [Fact]
    public void RollBackAndCleanLeftoversWorkBesideTheExe()
    {
        // il programma in uso è un piccolo RemoteAssist.exe che chiama il metodo vero di Updater
        string exe = Path.Combine(dir, "drv", "RemoteAssist.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe));
        CompilerResults r = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(
            new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe + ".d" },
            "class D { static void Main(string[] a) { System.Console.Write(System.Reflection.Assembly.LoadFrom(a[0]).GetType(\"Updater\").GetMethod(a[1]).Invoke(null, null)); } }");
        Assert.Empty(r.Errors);
        File.Move(exe + ".d", exe); // un altro nome d'assembly, o LoadFrom darebbe questo
        Func<string, string> call = method =>
        {
            using (Process p = Process.Start(Start(exe, "\"" + typeof(Program).Assembly.Location + "\" " + method, Path.Combine(dir, "data"))))
                return p.StandardOutput.ReadToEnd();
        };
        Assert.Equal("False", call("RollBack"));
        foreach (string f in new[] { exe + ".old", exe + ".new", exe + ".broken", Data("update-pending.txt") }) File.WriteAllText(f, "1.4.13");
        call("CleanLeftovers");
        Assert.Equal(new[] { exe }, Directory.GetFiles(Path.GetDirectoryName(exe)));
        Assert.False(File.Exists(Data("update-pending.txt")));
        byte[] running = File.ReadAllBytes(exe);
        File.WriteAllText(exe + ".old", "vecchia");
        File.WriteAllText(Data("update-pending.txt"), "1.4.13");
        Assert.Equal("True", call("RollBack"));
        Assert.Equal("vecchia", File.ReadAllText(exe));
        Assert.Equal(running, File.ReadAllBytes(exe + ".broken"));
        Assert.Equal("1.4.13", File.ReadAllText(Data("update-skip.txt")));
    }
}
