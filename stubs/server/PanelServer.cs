/*
 * Sostituto del server del pannello, per provare l'agente dove il server vero non c'è. Risponde su
 * 127.0.0.1 alle chiamate che l'agente fa: registrazione del dispositivo (Identity.Enroll),
 * collegamento a un'azienda (Identity.Join), versione pubblicata e eseguibili (Updater). Lo stato
 * sta in memoria e si perde all'uscita.
 *   mono server.exe --port 5080 --codes abcdefghjkmnpqrs,... --files <cartella> --version 1.4.13
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal class PanelServer
{
    // ID -> keyHash dei dispositivi registrati; ID -> codice azienda a cui sono collegati
    private readonly Dictionary<string, string> keyHashes = new Dictionary<string, string>();
    private readonly Dictionary<string, string> companies = new Dictionary<string, string>();
    private readonly HashSet<string> codes;
    private readonly string files, published;
    private readonly HttpListener listener = new HttpListener();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public PanelServer(IEnumerable<string> codes, string files, string version)
    {
        this.codes = new HashSet<string>(codes);
        this.files = files;
        // la versione si pubblica all'avvio: le impronte sono quelle dei file di quel momento
        published = json.Serialize(new Dictionary<string, object>
        {
            { "version", version },
            { "sha256", Hex(Path.Combine(files, "RemoteAssist.exe")) },
            { "masterSha256", Hex(Path.Combine(files, "RemoteAssist-Master.exe")) }
        });
    }

    private static int Main(string[] args)
    {
        int port = 5080;
        string codes = "", files = ".", version = "0.0.0";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--codes": codes = args[i + 1]; break;
                case "--files": files = args[i + 1]; break;
                case "--version": version = args[i + 1]; break;
                default: Console.Error.WriteLine("argomento sconosciuto: " + args[i]); return 2;
            }
        }
        new PanelServer(codes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), files, version).Start(port);
        Console.WriteLine("in ascolto su http://127.0.0.1:" + port);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public void Start(int port)
    {
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        var t = new Thread(delegate()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); }
                catch { return; }
                Handle(c);
            }
        });
        t.IsBackground = true;
        t.Start();
    }

    public void Stop() { listener.Close(); }

    private void Handle(HttpListenerContext c)
    {
        int status;
        byte[] body;
        try
        {
            string path = c.Request.Url.AbsolutePath;
            if (c.Request.HttpMethod == "POST" && (path == "/api/enroll" || path == "/api/device/join"))
            {
                Dictionary<string, object> m;
                using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                    m = json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                string text;
                lock (keyHashes) status = path == "/api/enroll" ? Enroll(m, out text) : Join(m, out text);
                body = Encoding.UTF8.GetBytes(text);
            }
            else if (path == "/agent-version.json")
            {
                status = 200;
                body = Encoding.UTF8.GetBytes(published);
                c.Response.ContentType = "application/json";
            }
            else if (path == "/RemoteAssist.exe" || path == "/RemoteAssist-Master.exe")
            {
                status = 200;
                body = File.ReadAllBytes(Path.Combine(files, path.Substring(1)));
                c.Response.ContentType = "application/octet-stream";
            }
            else
            {
                status = 404;
                body = Encoding.UTF8.GetBytes("non trovato");
            }
        }
        catch (Exception ex)
        {
            status = 500;
            body = Encoding.UTF8.GetBytes(ex.Message);
        }
        Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.PathAndQuery + " -> " + status);
        try
        {
            c.Response.StatusCode = status;
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
        catch { }
    }

    // /api/enroll {id, keyHash, passwordHash, name, orgCode?}
    private int Enroll(Dictionary<string, object> m, out string text)
    {
        string id = Str(m, "id"), org = Str(m, "orgCode");
        if (org != null && !codes.Contains(org)) { text = "codice azienda sconosciuto"; return 403; }
        if (keyHashes.ContainsKey(id)) { text = "ID " + id + " già registrato"; return 409; }
        keyHashes[id] = Str(m, "keyHash");
        if (org != null) companies[id] = org;
        text = "ok";
        return 200;
    }

    // /api/device/join {id, key, orgCode}; il codice vuoto verifica solo la chiave
    private int Join(Dictionary<string, object> m, out string text)
    {
        string id = Str(m, "id") ?? "", org = Str(m, "orgCode") ?? "";
        string hash;
        if (org != "" && !codes.Contains(org)) { text = "codice azienda sconosciuto"; return 404; }
        if (!keyHashes.TryGetValue(id, out hash) || hash != Sha256(Str(m, "key") ?? ""))
        {
            text = "ID o chiave non validi";
            return 403;
        }
        if (org != "") companies[id] = org;
        text = "ok";
        return 200;
    }

    private static string Str(Dictionary<string, object> m, string k)
    {
        object v;
        return m.TryGetValue(k, out v) ? v as string : null;
    }

    // come Identity.Sha256: base64url senza '='
    private static string Sha256(string text)
    {
        using (var sha = SHA256.Create())
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    // impronta esadecimale del file, come la confronta Updater; null se il file non c'è
    private static string Hex(string path)
    {
        if (!File.Exists(path)) return null;
        using (var fs = File.OpenRead(path)) using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
    }
}
