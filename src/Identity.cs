/*
 * Keeps the device identity, a 9-digit ID with a 32-character key and a reusable password, in a
 * DPAPI-encrypted JSON file. When no stored identity fits, it enrolls a new one with the server.
 * LoadOrCreate reuses an identity stored for the same server. When a company code is pending, it
 * first tries to join that ID to the company and enrolls fresh IDs only if the server answers 403.
 * The code travels from the installer name to org-code.txt and is deleted once the server gives a
 * definite answer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Identità del dispositivo: ID a 9 cifre e password riutilizzabile
internal class Identity
{
    /// <summary>
    /// 32 characters, lowercase letters and digits without l, o, 0 and 1. Since 256 is a multiple
    /// of 32, byte % 32 picks each character equally often. OrgCodeRe uses the same set.
    /// </summary>
    private const string Alphabet = "abcdefghijkmnpqrstuvwxyz23456789";
    private static readonly string IdentityFile = Path.Combine(Program.DataDir, "identity.dat");
    private static readonly string OrgCodeFile = Path.Combine(Program.MachineDataDir, "org-code.txt");
    // il codice azienda è nel NOME dell'installer
    private static readonly Regex OrgCodeRe = new Regex(@"^RemoteAssist_([a-km-np-z2-9]{16})\b", RegexOptions.IgnoreCase);

    public string Id;
    public string Key;
    public string Password;
    public string Name;
    public string Server;

    /// <summary>
    /// Returns null with error set when no identity could be obtained. A pending code of "" still
    /// counts as pending: the stored identity is re-checked with an empty code, and new enrollments
    /// omit orgCode.
    /// </summary>
    public static Identity LoadOrCreate(string serverUrl, out string error)
    {
        error = null;
        Identity id = Load();
        string org = PendingOrgCode();
        if (id != null && Program.SameServer(id.Server, serverUrl))
        {
            if (org == null)
                return id;
            // verifica la chiave: se è dell'azienda, il server ricollega la voce
            string rej;
            int r = id.Join(serverUrl, org, out rej);
            Updater.Log("controllo dopo l'installazione: risposta " + r + " " + (rej ?? "ok"));
            // 403 means the server refused to tie this key to the company, so a new ID is
            // enrolled. Any other answer keeps the old identity. The code file is cleared only for
            // 200–499 except 429, so 404 clears it, while 0, 503 or 429 keep it for the next
            // start.
            if (r != 403)
            {
                if (r >= 200 && r < 500 && r != 429) ClearPendingOrgCode();
                return id;
            }
        }
        // Up to three random IDs are tried. The loop continues only when the rejection text
        // contains "registrato", which marks an ID already in use; any other rejection, or none,
        // ends it with that text as the error.
        for (int i = 0; i < 3; i++)
        {
            var n = new Identity
            {
                Id = RandomDigits(9),
                Key = RandomString(32),
                Password = RandomString(4) + "-" + RandomString(4),
                Name = Environment.MachineName,
                Server = serverUrl
            };
            string rej;
            if (n.Enroll(serverUrl, org == "" ? null : org, out rej))
            {
                Updater.Log("registrato come nuovo PC " + n.Id + (string.IsNullOrEmpty(org) ? "" : " nella rubrica dell'azienda"));
                n.Save();
                ClearPendingOrgCode();
                return n;
            }
            if (rej == null || rej.IndexOf("registrato", StringComparison.OrdinalIgnoreCase) < 0)
            {
                error = rej;
                return null;
            }
        }
        error = "Impossibile registrare il dispositivo.";
        return null;
    }

    // RemoteAssist_<codice>.exe -> salva il codice; altrimenti lo toglie
    public static void SavePendingOrgCode(string exeName)
    {
        Match m = OrgCodeRe.Match(exeName ?? "");
        try
        {
            Directory.CreateDirectory(Program.MachineDataDir);
            // A plain installer writes an empty file, which overrides a code left by an earlier
            // one. For example, RemoteAssist_ABCDEFGHJKMNPQRS.exe stores abcdefghjkmnpqrs.
            File.WriteAllText(OrgCodeFile, m.Success ? m.Groups[1].Value.ToLowerInvariant() : "");
        }
        catch { }
    }
    // null: nessun codice in attesa
    static string PendingOrgCode()
    {
        try
        {
            if (!File.Exists(OrgCodeFile)) return null;
            string c = File.ReadAllText(OrgCodeFile).Trim();
            // The content is re-validated with the same regex, so a damaged or edited file is
            // ignored. "" is returned as is.
            return c == "" || OrgCodeRe.IsMatch("RemoteAssist_" + c) ? c : null;
        }
        catch { return null; }
    }
    static void ClearPendingOrgCode() { try { File.Delete(OrgCodeFile); } catch { } }

    // collega l'ID già registrato al codice azienda
    int Join(string serverUrl, string orgCode, out string error)
    {
        // The key itself is sent here, while Enroll sends only hashes of the key and password.
        string body = "{\"id\":\"" + Id + "\",\"key\":\"" + Escape(Key) + "\",\"orgCode\":\"" + orgCode + "\"}";
        return Post(serverUrl + "/api/device/join", body, out error);
    }

    bool Enroll(string serverUrl, string orgCode, out string error)
    {
        string body = "{\"id\":\"" + Id + "\",\"keyHash\":\"" + Sha256(Key) + "\",\"passwordHash\":\"" + Sha256(Password) + "\",\"name\":\"" + Escape(Name) + "\"" +
            (orgCode != null ? ",\"orgCode\":\"" + orgCode + "\"" : "") + "}";
        // Success is exactly 200. Any other status, including other 2xx codes, counts as failure.
        return Post(serverUrl + "/api/enroll", body, out error) == 200;
    }
    /// <summary>
    /// Returns the HTTP status, or 0 when no response arrived (a 15-second timeout or a connection
    /// error). For error statuses, the response body is put in error.
    /// </summary>
    static int Post(string url, string body, out string error)
    {
        error = null;
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Timeout = 15000;
            byte[] data = Encoding.UTF8.GetBytes(body);
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            using (var resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode;
        }
        catch (WebException ex)
        {
            var resp = ex.Response as HttpWebResponse;
            // When ex.Response is null, this line throws and the catch falls back to the exception
            // message.
            try { using (var r = new StreamReader(ex.Response.GetResponseStream())) error = r.ReadToEnd(); }
            catch { error = ex.Message; }
            return resp != null ? (int)resp.StatusCode : 0;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return 0;
        }
    }

    // LocalMachine quando gira come SYSTEM (servizio), altrimenti CurrentUser
    static DataProtectionScope Scope
    {
        get { return Program.RunningAsSystem ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser; }
    }
    static Identity Load()
    {
        return LoadFrom(IdentityFile, Scope);
    }

    /// <summary>
    /// Any failure gives null: a missing file, the wrong DPAPI scope or user, bad JSON, or a
    /// missing key. LoadOrCreate then enrolls a new identity. Server is optional, so older files
    /// load with Server null.
    /// </summary>
    static Identity LoadFrom(string path, DataProtectionScope scope)
    {
        try
        {
            if (!File.Exists(path)) return null;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, scope);
            var ser = new JavaScriptSerializer();
            var d = ser.Deserialize<System.Collections.Generic.Dictionary<string, object>>(Encoding.UTF8.GetString(plain));
            return new Identity { Id = (string)d["Id"], Key = (string)d["Key"], Password = (string)d["Password"], Name = (string)d["Name"], Server = (d.ContainsKey("Server") ? (string)d["Server"] : null) };
        }
        catch
        {
            return null;
        }
    }

    void Save()
    {
        var ser = new JavaScriptSerializer();
        string json = ser.Serialize(new System.Collections.Generic.Dictionary<string, object>
        {
            { "Id", Id }, { "Key", Key }, { "Password", Password }, { "Name", Name }, { "Server", Server }
        });
        WriteProtected(IdentityFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, Scope));
    }

    // come SYSTEM il file viene ricreato in CreateNew con ACL ristrette
    static void WriteProtected(string path, byte[] data)
    {
        // As SYSTEM, the file is deleted and recreated with CreateNew, so the ACL from
        // Program.SecretFileSecurity is applied when it is created. If the delete fails, CreateNew
        // throws and Save fails.
        if (!Program.RunningAsSystem)
        {
            File.WriteAllBytes(path, data);
            return;
        }
        try { if (File.Exists(path)) File.Delete(path); } catch { }
        using (var fs = new FileStream(path, FileMode.CreateNew, FileSystemRights.WriteData,
                                       FileShare.None, 4096, FileOptions.None, Program.SecretFileSecurity()))
            fs.Write(data, 0, data.Length);
    }

    // copia l'identità per-utente nella cartella di macchina (DPAPI LocalMachine)
    public static bool MigrateUserToMachine()
    {
        try
        {
            string src = Path.Combine(Program.UserDataDir, "identity.dat");
            string dst = Path.Combine(Program.MachineDataDir, "identity.dat");
            // Never replaces an existing machine identity. Returns false when one exists or when
            // there is nothing to read.
            if (File.Exists(dst)) return false;
            Identity id = LoadFrom(src, DataProtectionScope.CurrentUser);
            if (id == null) return false;
            var ser = new JavaScriptSerializer();
            string json = ser.Serialize(new System.Collections.Generic.Dictionary<string, object>
            {
                { "Id", id.Id }, { "Key", id.Key }, { "Password", id.Password }, { "Name", id.Name }, { "Server", id.Server }
            });
            Directory.CreateDirectory(Program.MachineDataDir);
            // Decrypted with the current user's key and re-encrypted with the machine key, so it
            // has to run in that user's process.
            byte[] protData = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.LocalMachine);
            try { if (File.Exists(dst)) File.Delete(dst); } catch { }
            using (var fs = new FileStream(dst, FileMode.CreateNew, FileSystemRights.WriteData,
                                           FileShare.None, 4096, FileOptions.None, Program.SecretFileSecurity()))
                fs.Write(protData, 0, protData.Length);
            return true;
        }
        catch { return false; }
    }

    // --credenziali <file>: dump JSON in chiaro. Con --macchina legge SOLO il file di macchina
    public static int DumpTo(string path, bool soloMacchina)
    {
        // Returns 0 when the file is written, 2 when the elevated start fails with a Win32 error,
        // and 3 otherwise. The machine file is tried only for admins or SYSTEM, and a plain user
        // relaunches this exe elevated with the same arguments. The key is never written.
        Identity id = soloMacchina ? null
            : LoadFrom(Path.Combine(Program.UserDataDir, "identity.dat"), DataProtectionScope.CurrentUser);
        if (id == null && (Program.RunningAsSystem || Installer.IsAdmin))
            id = LoadFrom(Path.Combine(Program.MachineDataDir, "identity.dat"), DataProtectionScope.LocalMachine);
        if (id == null)
        {
            if (!Installer.IsAdmin && !Program.RunningAsSystem) return DumpElevated(path, soloMacchina);
            return 3;
        }
        try
        {
            var ser = new JavaScriptSerializer();
            File.WriteAllText(path, ser.Serialize(new System.Collections.Generic.Dictionary<string, object>
            {
                { "id", id.Id }, { "password", id.Password }, { "name", id.Name }
            }), new UTF8Encoding(false));
            return 0;
        }
        catch { return 3; }
    }
    static int DumpElevated(string path, bool soloMacchina)
    {
        var psi = new ProcessStartInfo(Application.ExecutablePath,
            "--credenziali \"" + path + "\"" + (soloMacchina ? " --macchina" : ""));
        psi.UseShellExecute = true; psi.Verb = "runas"; psi.WindowStyle = ProcessWindowStyle.Hidden;
        try
        {
            Process p = Process.Start(psi);
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception) { return 2; }
        catch { return 3; }
    }

    public string ToJson()
    {
        var ser = new JavaScriptSerializer();
        return ser.Serialize(new System.Collections.Generic.Dictionary<string, object>
        {
            { "t", "identity" }, { "id", Id }, { "key", Key }, { "password", Password }, { "name", Name }
        });
    }

    /// <summary>
    /// Drops backslashes and quotes instead of escaping them, keeping the hand-built JSON well
    /// formed: My"PC is sent as MyPC.
    /// </summary>
    static string Escape(string s) { return (s ?? "").Replace("\\", "").Replace("\"", ""); }

    static byte[] RandomBytes(int n)
    {
        var b = new byte[n];
        using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(b);
        return b;
    }
    static string RandomDigits(int n)
    {
        byte[] b = RandomBytes(n);
        var sb = new StringBuilder();
        sb.Append((char)('1' + (b[0] % 9)));       // prima cifra mai zero
        for (int i = 1; i < n; i++) sb.Append((char)('0' + (b[i] % 10)));
        return sb.ToString();
    }
    static string RandomString(int n)
    {
        byte[] b = RandomBytes(n);
        var sb = new StringBuilder();
        for (int i = 0; i < n; i++) sb.Append(Alphabet[b[i] % Alphabet.Length]);
        return sb.ToString();
    }
    public static string Sha256(string text)
    {
        using (var sha = SHA256.Create())
        {
            byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            // Base64url without padding: the 32 hash bytes give 43 characters.
            return Convert.ToBase64String(h).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
    }
}
