using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Xunit;

// I lavori che erano già interi nel primo commit, uniti da Program e dalle classi mancanti.
public class JobsTests
{
    static string Open(Page page, string id, string name, string rel = null)
    {
        page.Send("{\"t\":\"fw-open\",\"id\":\"" + id + "\",\"name\":\"" + name + "\"" + (rel == null ? "" : ",\"rel\":\"" + rel + "\"") + "}");
        string ok = page.Next("\"fw-ok\"");
        Assert.Contains(id, ok);
        return ok.Substring(ok.IndexOf("\"path\":\"") + 8).TrimEnd('}', '"').Replace("\\/", "/");
    }

    [Fact]
    public void FilesToTheCustomerLandInDownloadsWithTheirFolders()
    {
        string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
        using (var page = new Page())
        {
            string a = Open(page, "1", tag + ".txt");
            page.Send("{\"t\":\"fw-chunk\",\"id\":\"1\",\"b64\":\"" + Convert.ToBase64String(new byte[] { 65, 66 }) + "\"}");
            page.Send("{\"t\":\"fw-close\",\"id\":\"1\"}");
            Assert.NotNull(page.Next("\"fw-done\""));
            // la cartella Download dell'utente (InteractiveUser.DownloadsDir)
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "RemoteAssist", tag + ".txt"), a);
            Assert.Equal("AB", File.ReadAllText(a));
            string b = Open(page, "2", tag + ".txt");
            Assert.Equal(Path.Combine(FileTransfer.ReceiveDir, tag + " (2).txt"), b);
            page.Send("{\"t\":\"fw-abort\",\"id\":\"2\"}");
            string c = Open(page, "3", "c.txt", tag + "/sub/c.txt");
            Assert.Equal(Path.Combine(FileTransfer.ReceiveDir, tag, "sub", "c.txt"), c);
            string d = Open(page, "4", "../../" + tag + ".txt", "../../" + tag + "/../x.txt");
            Assert.StartsWith(FileTransfer.ReceiveDir + Path.DirectorySeparatorChar, Path.GetFullPath(d));
            page.Send("{\"t\":\"fabort-all\"}");
            page.Ui(delegate { });
            System.Threading.Thread.Sleep(300);
            Assert.False(File.Exists(b));
            Assert.False(File.Exists(c));
            File.Delete(a);
            Directory.Delete(Path.Combine(FileTransfer.ReceiveDir, tag), true);
        }
    }

    [Fact]
    public void FilesFromTheCustomerKeepAtMostSixteenChunksUnacknowledged()
    {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, new byte[20 * 64 * 1024]);
        using (var page = new Page())
        {
            var files = page.Field<FileTransfer>("files");
            files.SendFiles(new List<string> { path });
            Assert.Contains("\"size\":1310720", page.Next("\"fpicked\""));
            for (int i = 0; i < 16; i++) Assert.NotNull(page.Next("\"fdata\""));
            Assert.Null(page.Next("\"fdata\"", 800));
            page.Send("{\"t\":\"fdata-ack\"}");
            Assert.NotNull(page.Next("\"fdata\""));
            page.Send("{\"t\":\"fabort-all\"}");
            Assert.Null(page.Next("\"fdata-end\"", 1500));
        }
        File.Delete(path);
    }

    [Fact]
    public void SessionBannerShowsAndGoesAndTerminaKicks()
    {
        using (var page = new Page())
        {
            var tray = page.Field<NotifyIcon>("tray");
            page.Send("{\"t\":\"session\",\"active\":true}");
            page.Send("{\"t\":\"monitors\"}");
            page.Next("\"monitors\"");
            SessionBanner banner = page.Ui(() => Application.OpenForms.OfType<SessionBanner>().Single());
            Assert.True(page.Ui(() => banner.Visible));
            Assert.Equal("RemoteAssist - sessione in corso", page.Ui(() => tray.Text));
            page.Ui(delegate { banner.Controls.OfType<Button>().Single().PerformClick(); });
            Assert.NotNull(page.Next("{\"t\":\"kick\"}"));
            page.Send("{\"t\":\"session\",\"active\":false}");
            page.Send("{\"t\":\"monitors\"}");
            page.Next("\"monitors\"");
            Assert.True(page.Ui(() => banner.IsDisposed));
            Assert.Equal("RemoteAssist - in ascolto", page.Ui(() => tray.Text));
        }
    }

    [Fact]
    public void RestartIsAnsweredOnlyOnTheDevicePage()
    {
        using (var page = new Page("/altro"))
        {
            page.Send("{\"t\":\"restart\"}");
            Assert.Null(page.Next("\"restart-", 1500));
        }
        using (var page = new Page())
        {
            page.Send("{\"t\":\"restart\"}");
            Assert.NotNull(page.Next("{\"t\":\"restart-err\",\"message\":"));
        }
    }

    [Fact]
    public void NetInfoListsCardsAndWakeOnLanBuildsPacketsAndTargets()
    {
        using (var page = new Page())
        {
            page.Send("{\"t\":\"netinfo\"}");
            string info = page.Next("\"netinfo\"");
            Assert.Matches("^\\{\"t\":\"netinfo\",\"list\":\\[(\\{\"mac\":\"[0-9A-F]{12}\",\"ip\":\"[0-9.]+\",\"mask\":\"[0-9.]+\"\\},?)*\\]\\}$", info);
        }
        var ev = new Dictionary<string, object>
        {
            { "macs", new object[] { "0011223344AA", "nothex000000", "00112233", null } },
            { "bcast", new object[] { "192.168.9.255", "192.168.9.255", "::1", "x" } }
        };
        List<IPAddress> targets;
        List<byte[]> packets = MainForm.WakePackets(ev, out targets);
        byte[] p = Assert.Single(packets);
        Assert.Equal(102, p.Length);
        Assert.True(p.Take(6).All(x => x == 0xFF));
        for (int r = 0; r < 16; r++) Assert.Equal(new byte[] { 0, 0x11, 0x22, 0x33, 0x44, 0xAA }, p.Skip(6 + r * 6).Take(6));
        Assert.Equal(new[] { IPAddress.Broadcast, IPAddress.Parse("192.168.9.255") }, targets);
        ev["macs"] = Enumerable.Repeat("0011223344AA", 12).ToArray();
        ev["bcast"] = Enumerable.Range(1, 12).Select(i => "10.0." + i + ".255").ToArray();
        Assert.Equal(8, MainForm.WakePackets(ev, out targets).Count);
        Assert.Equal(9, targets.Count);
        Assert.Equal(IPAddress.Broadcast, targets[0]);
        Assert.Empty(MainForm.WakePackets(new Dictionary<string, object> { { "macs", "0011223344AA" } }, out targets));
    }

    [Fact]
    public void NavigationStaysOnThePanelAndForeignMessagesAreIgnored()
    {
        using (var page = new Page())
        {
            var core = page.Ui(() => page.Field<Microsoft.Web.WebView2.WinForms.WebView2>("web").CoreWebView2);
            page.Send("go https://elsewhere.example/x");
            page.Send("go http://127.0.0.1:9/device/2");
            page.Send("{\"t\":\"monitors\"}");
            Assert.NotNull(page.Next("\"monitors\""));
            Assert.Equal("http://127.0.0.1:9/device/2", page.Ui(() => core.Source));
            page.Ui(delegate { core.GetType().GetProperty("Source").SetValue(core, "https://elsewhere.example/"); });
            page.Send("{\"t\":\"monitors\"}");
            Assert.Null(page.Next("\"monitors\"", 1000));
        }
    }

    [Fact]
    public void WindowHidesToTrayAndComesBackFromMenuAndSecondStart()
    {
        Assert.True(Program.TakeSingleInstance());
        try
        {
            using (var page = new Page())
            {
                var tray = page.Field<NotifyIcon>("tray");
                page.Ui(delegate { page.Form.Close(); });
                Assert.False(page.Ui(() => page.Form.Visible || page.Form.IsDisposed));
                page.Ui(delegate { tray.ContextMenuStrip.Items[0].PerformClick(); });
                Assert.True(page.Ui(() => page.Form.Visible));
                page.Ui(delegate { page.Form.Hide(); });
                Assert.False(Program.TakeSingleInstance());
                System.Threading.Thread.Sleep(500);
                Assert.True(page.Ui(() => page.Form.Visible));
            }
        }
        finally { Program.ReleaseSingleInstance(); }
    }
}
