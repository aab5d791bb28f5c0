using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class ProgramTests
{
    static Program.Start Parse(string line)
    {
        return Program.Parse(Regex.Matches(line, "\"[^\"]*\"|\\S+").Cast<Match>().Select(m => m.Value.Trim('"')).ToArray());
    }

    [Fact]
    public void EachCommandLineGivesItsStart()
    {
        Assert.Equal(Program.Start.Setup, Parse(""));
        Assert.Equal(Program.Start.Agent, Parse("--una-volta"));
        Assert.Equal(Program.Start.Agent, Parse("--da-servizio --url http://127.0.0.1:9/"));
        Assert.True(Program.ViaService);
        Assert.Equal(Program.Start.Master, Parse("--master --no-update"));
        Assert.False(Program.ViaService);
        Assert.Equal(Program.Start.Uninstall, Parse("--uninstall"));
        Assert.Equal(Program.Start.Credentials, Parse("--credenziali f.json --macchina"));
        Assert.Equal(Program.Start.AsUser, Parse("--come-utente url --master"));
        Assert.Equal(Program.Start.Service, Parse("--servizio --url http://127.0.0.1:9"));
        Assert.Equal(Program.Start.Install, Parse("--installa --url http://127.0.0.1:9"));
        Parse("--una-volta --aggiornamenti --primo-controllo 5");
        Assert.True(Program.AllowUpdate);
        Assert.Equal(5, Program.UpdateCheckSeconds);
        Parse("--una-volta --primo-controllo x");
        Assert.False(Program.AllowUpdate);
        Assert.Equal(120, Program.UpdateCheckSeconds);
    }

    [Fact]
    public void RelaunchArgsStartTheSameModeAgain()
    {
        foreach (string line in new[] { "--master --no-update --url http://127.0.0.1:9", "--una-volta --aggiornamenti --url \"http://a b\"", "--da-servizio" })
        {
            Program.Start start = Parse(line);
            bool service = Program.ViaService, update = Program.AllowUpdate;
            string plain = Program.RelaunchArgs(false), again = Program.RelaunchArgs(true);
            Assert.Equal(start, Parse(plain));
            Assert.False(Program.Updated);
            Assert.Equal(start, Parse(again));
            Assert.True(Program.Updated);
            Assert.Equal(service, Program.ViaService);
            Assert.Equal(update, Program.AllowUpdate);
            Assert.Equal(plain, Program.RelaunchArgs(false));
        }
    }

    [Fact]
    public void SameServerComparesSchemeHostPortAndPath()
    {
        Assert.True(Program.SameServer("https://Support-Panel.example/", "https://support-panel.example"));
        Assert.True(Program.SameServer("https://support-panel.example:443", "https://support-panel.example"));
        Assert.True(Program.SameServer(null, "https://support-panel.example"));
        Assert.False(Program.SameServer("http://support-panel.example", "https://support-panel.example"));
        Assert.False(Program.SameServer("http://127.0.0.1:8080", "http://127.0.0.1:8081"));
        Assert.False(Program.SameServer("https://a.example/panel", "https://a.example/"));
    }
}
