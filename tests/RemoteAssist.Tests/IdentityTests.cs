// L'identità del dispositivo contro il server sostituto (stubs/server) o un ascoltatore del test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

public class IdentityTests : IDisposable
{
    const string Code = "abcdefghjkmnpqrs";
    static readonly string IdFile = Path.Combine(Program.DataDir, "identity.dat");
    static readonly string OrgFile = Path.Combine(Program.MachineDataDir, "org-code.txt");
    readonly int port = Page.FreePort();
    readonly string url;
    PanelServer server;

    public IdentityTests()
    {
        url = "http://127.0.0.1:" + port;
        Dispose();
        Directory.CreateDirectory(Program.DataDir);
        server = new PanelServer(new[] { Code }, ".", "1.0");
        server.Start(port);
    }

    public void Dispose()
    {
        if (server != null) server.Stop();
        File.Delete(IdFile);
        File.Delete(OrgFile);
    }

    Identity Load(out string err) { return Identity.LoadOrCreate(url, out err); }

    [Fact]
    public void IdentityMessageAnswersWithTheEnrolledId()
    {
        using (var page = new Page(url: url))
        {
            page.Send("{\"t\":\"identity\"}");
            string m = page.Next("\"t\":\"identity\"", 20000);
            Assert.Matches("\"id\":\"[1-9][0-9]{8}\"", m);
            Assert.True(File.Exists(IdFile));
        }
    }

    [Fact]
    public void StoredIdIsReusedAndJoinsTheCompanyOrIsReplaced()
    {
        string err;
        Identity a = Load(out err);
        Assert.Matches("^[1-9][0-9]{8}$", a.Id);
        Identity b = Load(out err);
        Assert.Equal(a.Id + a.Key + a.Password, b.Id + b.Key + b.Password);

        // 200: stesso ID, codice consumato
        Identity.SavePendingOrgCode("RemoteAssist_" + Code.ToUpperInvariant() + ".exe");
        Assert.Equal(a.Id, Load(out err).Id);
        Assert.False(File.Exists(OrgFile));

        // il server non conosce più l'ID: 403, si registra un ID nuovo nell'azienda
        server.Stop();
        server = new PanelServer(new[] { Code }, ".", "1.0");
        server.Start(port);
        Identity.SavePendingOrgCode("RemoteAssist_" + Code + ".exe");
        Identity c = Load(out err);
        Assert.NotEqual(a.Id, c.Id);
        Assert.False(File.Exists(OrgFile));
        Assert.Equal(c.Id, Load(out err).Id);

        // codice sconosciuto a un PC nuovo: il testo del rifiuto è l'errore
        File.Delete(IdFile);
        Identity.SavePendingOrgCode("RemoteAssist_zzzzzzzzzzzzzzzz.exe");
        Assert.Null(Load(out err));
        Assert.Equal("codice azienda sconosciuto", err);
    }

    [Fact]
    public void TakenIdIsRetriedAndA503KeepsTheCode()
    {
        server.Stop();
        server = null;
        var bodies = new List<string>();
        var l = new HttpListener();
        l.Prefixes.Add(url + "/");
        l.Start();
        var t = new Thread(delegate()
        {
            try
            {
                foreach (int status in new[] { 409, 200, 503 })
                {
                    HttpListenerContext c = l.GetContext();
                    bodies.Add(new StreamReader(c.Request.InputStream).ReadToEnd());
                    byte[] b = Encoding.UTF8.GetBytes("ID già registrato");
                    c.Response.StatusCode = status;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }
            catch { } // chiuso a test fallito
        });
        t.IsBackground = true;
        t.Start();
        try
        {
            string err;
            Identity a = Load(out err);
            Identity.SavePendingOrgCode("RemoteAssist_" + Code + ".exe");
            Assert.Equal(a.Id, Load(out err).Id);
            Assert.True(t.Join(5000));
            Assert.DoesNotContain(a.Id, bodies[0]);
            Assert.Contains("\"id\":\"" + a.Id + "\"", bodies[1]);
            Assert.Contains("\"key\":\"" + a.Key + "\",\"orgCode\":\"" + Code + "\"", bodies[2]);
            Assert.Equal(Code, File.ReadAllText(OrgFile));
        }
        finally { l.Close(); }
    }

    [Fact]
    public void CredenzialiWritesTheStoredIdentityWithoutTheKey()
    {
        string err, path = Path.GetTempFileName();
        Identity a = Load(out err);
        Assert.Equal(0, Identity.DumpTo(path, false));
        var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        File.Delete(path);
        Assert.Equal(new object[] { a.Id, a.Password, a.Name }, new[] { d["id"], d["password"], d["name"] });
        Assert.False(d.ContainsKey("key"));
    }
}
