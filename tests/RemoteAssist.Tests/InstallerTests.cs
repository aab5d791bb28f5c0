using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Qui Program Files è "" (Mono): l'installata è RemoteAssist/RemoteAssist.exe nella cartella corrente.
public class InstallerTests : IDisposable
{
    public void Dispose() { try { Directory.Delete(Installer.InstallDir, true); } catch { } }

    static void PutInstalled(string version)
    {
        Directory.CreateDirectory(Installer.InstallDir);
        if (version == null) { File.Copy(typeof(Program).Assembly.Location, Installer.InstalledExe, true); return; }
        var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = Installer.InstalledExe };
        CompilerResults r = CodeDomProvider.CreateProvider("CSharp").CompileAssemblyFromSource(options,
            "[assembly: System.Reflection.AssemblyFileVersion(\"" + version + "\")] class P { static void Main() { } }");
        Assert.Empty(r.Errors);
    }

    [Fact]
    public void InstallRefusesADowngradeBeforeTouchingAnything()
    {
        PutInstalled(null);
        Assert.False(Installer.InstalledIsNewer);
        PutInstalled("1.4.12.0"); // la stessa versione, con quattro parti
        Assert.False(Installer.InstalledIsNewer);
        PutInstalled("1.5.0.0");
        Assert.True(Installer.InstalledIsNewer);
        DateTime before = File.GetLastWriteTimeUtc(Installer.InstalledExe);
        var e = Assert.Throws<InvalidOperationException>(() => Installer.Install("http://127.0.0.1:9"));
        Assert.Contains("1.5.0.0", e.Message);
        Assert.Equal(before, File.GetLastWriteTimeUtc(Installer.InstalledExe));
    }

    [Fact]
    public void SetupFormTextsAndButtonsGiveTheChoice()
    {
        foreach (bool installed in new[] { false, true })
        {
            if (installed) PutInstalled(null);
            foreach (int button in new[] { -1, 0, 1 })
                using (var f = new SetupForm())
                {
                    Button[] buttons = f.Controls.OfType<Button>().ToArray();
                    string texts = string.Join("|", f.Controls.Cast<Control>().Select(c => c.Text));
                    Assert.Contains(installed ? "Aggiorna RemoteAssist" : "Installa RemoteAssist", texts);
                    Assert.Contains(installed ? "Aggiorna e avvia" : "Installa su questo computer", texts);
                    Assert.Contains("Solo questa volta", texts);
                    f.Show();
                    if (button >= 0) buttons[button].PerformClick();
                    Assert.Equal(button == 0 ? SetupForm.Choice.Install : button == 1 ? SetupForm.Choice.Once : SetupForm.Choice.None, f.Result);
                }
        }
    }
}
