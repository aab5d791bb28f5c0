using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Aggiornamento automatico: ogni sei ore si legge dal server la versione pubblicata; se è
/// più nuova si scarica, se ne verificano impronta e firma e si sostituisce l'eseguibile.
/// </summary>
class Updater {
  static readonly TimeSpan Every = TimeSpan.FromHours(6);

  public static string ExePath { get { return Application.ExecutablePath; } }
  static string OldPath { get { return ExePath + ".old"; } }
  static string NewPath { get { return ExePath + ".new"; } }
  static string LogPath { get { return Path.Combine(Program.DataDir, "update.log"); } }
  static string PendingPath { get { return Path.Combine(Program.DataDir, "update-pending.txt"); } }

  public static bool HasPending { get { try { return File.Exists(PendingPath); } catch { return false; } } }
  static string SkipPath { get { return Path.Combine(Program.DataDir, "update-skip.txt"); } }

  readonly Control ui;
  readonly string server;
  readonly Func<bool> busy;
  readonly Action<string> relaunch;
  readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
  bool running; // un solo controllo alla volta

  public Updater(Control ui, string server, Func<bool> busy, Action<string> relaunch, int firstCheckSeconds) {
    this.ui = ui;
    this.server = server.TrimEnd('/');
    this.busy = busy;
    this.relaunch = relaunch;
    timer.Interval = Math.Max(1, firstCheckSeconds) * 1000;
    timer.Tick += (s, e) => { timer.Interval = (int)Every.TotalMilliseconds; Check(); };
    timer.Start();
  }

  /// <summary>Gli scarti del giro precedente: l'eseguibile vecchio e l'eventuale prova.</summary>
  public static void CleanLeftovers() {
    foreach (string leftover in new[] { OldPath, NewPath, ExePath + ".broken", PendingPath }) {
      try { if (File.Exists(leftover)) File.Delete(leftover); } catch {}
    }
  }

  public static void Log(string msg) {
    try { File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg + "\r\n"); } catch {}
  }

  void Check() {
    if (running) return;
    if (busy()) { timer.Interval = 60000; return; } // assistenza in corso: si riprova tra un minuto
    running = true;
    var t = new Thread(delegate() {
      string ready = null;
      try { ready = Download(); }
      catch (Exception e) { Log("controllo fallito: " + e.Message); }
      try { ui.BeginInvoke(new Action(delegate() { running = false; if (ready != null) Apply(ready); })); }
      catch (Exception e) { running = false; Log("ritorno alla finestra fallito: " + e.Message); }
    });
    t.IsBackground = true;
    t.Name = "updater";
    t.Start();
  }

  /// <summary>Scarica la versione pubblicata se è più nuova di quella in uso e non è stata
  /// scartata; la restituisce solo se impronta e firma tornano.</summary>
  string Download() {
    string meta;
    using (var wc = new WebClient()) {
      wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
      meta = wc.DownloadString(server + "/agent-version.json?t=" + DateTime.UtcNow.Ticks);
    }
    var js = new JavaScriptSerializer();
    var info = js.Deserialize<System.Collections.Generic.Dictionary<string, object>>(meta);
    string ver = info.ContainsKey("version") ? info["version"] as string : null;
    string sha = info.ContainsKey("sha256") ? info["sha256"] as string : null;
    if (ver == null || sha == null) return null;
    if (new Version(ver) <= new Version(Program.Version)) return null;
    // L'ha già scartata una copia passata: non la rimette
    try { if (File.ReadAllText(SkipPath).Trim() == ver) return null; } catch {}
    Log("nuova versione " + ver + " (installata " + Program.Version + "), scarico");
    using (var wc = new WebClient()) wc.DownloadFile(server + "/RemoteAssist.exe?v=" + ver, NewPath);
    string got;
    using (var fs = File.OpenRead(NewPath)) using (var sha2 = SHA256.Create())
      got = BitConverter.ToString(sha2.ComputeHash(fs)).Replace("-", "");
    if (!string.Equals(got, sha, StringComparison.OrdinalIgnoreCase)) {
      Log("impronta errata, scartato (" + got + " invece di " + sha + ")");
      File.Delete(NewPath);
      return null;
    }
    string why;
    if (!Firma.Valida(NewPath, out why)) {
      Log("firma non valida, scartato (" + why + ")");
      File.Delete(NewPath);
      return null;
    }
    return ver;
  }

  void Apply(string ver) {
    if (busy()) { timer.Interval = 60000; return; }
    try {
      if (File.Exists(OldPath)) File.Delete(OldPath);
      File.Move(ExePath, OldPath);
      File.Move(NewPath, ExePath);
    } catch (Exception e) {
      Log("sostituzione fallita: " + e.Message);
      // se l'eseguibile manca, rimettiamo l'originale a posto
      try { if (!File.Exists(ExePath) && File.Exists(OldPath)) File.Move(OldPath, ExePath); } catch {}
      return;
    }
    try { File.WriteAllText(PendingPath, ver); } catch {}
    Log("sostituito con " + ver + ", riavvio");
    relaunch(ExePath);
  }

  /// <summary>La nuova copia non è partita: si torna a quella di prima e la versione
  /// scartata non si riscarica. La copia cattiva resta sul disco per analizzarla più tardi.</summary>
  public static bool RollBack() {
    try {
      if (!File.Exists(OldPath)) return false;
      string broken = ExePath + ".broken";
      if (File.Exists(broken)) File.Delete(broken);
      File.Move(ExePath, broken);          // la nuova si sposta di lato, non si cancella
      File.Move(OldPath, ExePath);
      try { File.Copy(PendingPath, SkipPath, true); } catch {}
      Log("la nuova versione non è partita: ripristinata la precedente");
      return true;
    } catch (Exception e) { Log("ripristino fallito: " + e.Message); return false; }
  }

  // ------------------------------------------------------------------ master

  static string MasterLogPath { get { return Path.Combine(Program.DataDir, "master-update.log"); } }
  static string MasterSkipPath { get { return Path.Combine(Program.DataDir, "master-update-skip.txt"); } }

  public static void MasterLog(string msg) {
    try { Directory.CreateDirectory(Program.DataDir); File.AppendAllText(MasterLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + msg + "\r\n"); } catch {}
  }

  public static void CleanMasterLeftovers() {
    foreach (string leftover in new string[] { OldPath, NewPath, ExePath + ".broken" }) {
      try { if (File.Exists(leftover)) File.Delete(leftover); } catch {}
    }
  }

  /// <summary>Aggiornamento prima che la finestra master esista.</summary>
  public static bool MasterPreflight(string server) {
    server = server.TrimEnd('/');
    string ver;
    try {
      string meta;
      using (var wc = new QuickClient(5000)) {
        wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        meta = wc.DownloadString(server + "/agent-version.json?t=" + DateTime.UtcNow.Ticks);
      }
      var js = new JavaScriptSerializer();
      var info = js.Deserialize<System.Collections.Generic.Dictionary<string, object>>(meta);
      ver = info.ContainsKey("version") ? info["version"] as string : null;
      string mSha = info.ContainsKey("masterSha256") ? info["masterSha256"] as string : null;
      if (ver == null || mSha == null) return false;
      if (new Version(ver) <= new Version(Program.Version)) return false;
      try { if (File.ReadAllText(MasterSkipPath).Trim() == ver) return false; } catch {}
      MasterLog("nuova versione " + ver + " (in uso " + Program.Version + "), scarico");
      using (var wc = new QuickClient(30000)) {
        wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
        wc.DownloadFile(server + "/RemoteAssist-Master.exe?v=" + ver, NewPath);
      }
      string got;
      using (var fs = File.OpenRead(NewPath)) using (var sha2 = SHA256.Create())
        got = BitConverter.ToString(sha2.ComputeHash(fs)).Replace("-", "");
      if (!string.Equals(got, mSha, StringComparison.OrdinalIgnoreCase)) {
        MasterLog("impronta errata, scartato (" + got + " invece di " + mSha + ")");
        File.Delete(NewPath);
        return false;
      }
      string why;
      if (!Firma.Valida(NewPath, out why)) {
        MasterLog("firma non valida, scartato (" + why + ")");
        File.Delete(NewPath);
        return false;
      }
      // La sostituzione sta nello stesso try/catch: se fallisce si resta sulla versione in uso.
      if (File.Exists(OldPath)) File.Delete(OldPath);
      File.Move(ExePath, OldPath);
      File.Move(NewPath, ExePath);
    } catch (Exception e) {
      MasterLog("aggiornamento non riuscito, resto su " + Program.Version + ": " + e.Message);
      // se l'eseguibile non c'è, tornare a quello vecchio
      try { if (!File.Exists(ExePath) && File.Exists(OldPath)) File.Move(OldPath, ExePath); } catch {}
      try { if (File.Exists(NewPath)) File.Delete(NewPath); } catch {}
      return false;
    }
    MasterLog("sostituito con " + ver + ", avvio la versione nuova");
    Process p = null;
    try { p = Process.Start(ExePath, Program.RelaunchArgs(true)); }
    catch (Exception e) { MasterLog("avvio della nuova fallito: " + e.Message); }
    // La nuova è cattiva se non parte o se esce entro 15 secondi con un codice diverso da zero.
    bool bad = p == null;
    if (!bad) { try { bad = p.WaitForExit(15000) && p.ExitCode != 0; } catch { bad = false; } }
    if (!bad) return true;
    MasterRollBack(ver);
    return false;
  }

  /// <summary>La nuova versione del master non è partita: si torna a quella di prima.</summary>
  static bool MasterRollBack(string ver) {
    try {
      if (!File.Exists(OldPath)) return false;
      string broken = ExePath + ".broken";
      if (File.Exists(broken)) File.Delete(broken);
      File.Move(ExePath, broken);
      File.Move(OldPath, ExePath);
      // la versione scartata non si riscarica al prossimo avvio del master
      try { File.WriteAllText(MasterSkipPath, ver); } catch {}
      MasterLog("la " + ver + " non è partita: ripristinata la " + Program.Version);
      return true;
    } catch (Exception e) { MasterLog("ripristino fallito: " + e.Message); return false; }
  }

  /// <summary>WebClient con un tempo limite per la richiesta e per la lettura.</summary>
  class QuickClient : WebClient {
    readonly int ms;
    public QuickClient(int ms) { this.ms = ms; }
    protected override WebRequest GetWebRequest(Uri address) {
      WebRequest r = base.GetWebRequest(address);
      if (r != null) r.Timeout = ms;
      var h = r as HttpWebRequest;
      if (h != null) h.ReadWriteTimeout = ms;
      return r;
    }
  }
}
