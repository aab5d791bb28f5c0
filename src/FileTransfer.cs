using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;            
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Trasferimento file fra tecnico e cliente. Dimensione illimitata: i dati viaggiano a
/// blocchi, finestra mobile — il mittente tiene al massimo Window blocchi non ancora
/// confermati dal destinatario e ne manda un altro solo quando arriva la conferma
/// (fdata-ack). Così il driver WebSocket del browser non accumula niente in memoria,
/// qualunque sia la dimensione del file. In ricezione il blocco viene scritto
/// direttamente su disco al suo arrivo: il programma occupa sempre la stessa quantità
/// di memoria.
///
/// Verso il cliente il file finisce nella cartella "RemoteAssist" dei Download.
/// Verso il tecnico si sceglie con la finestra di scelta del cliente.
///
/// Se RemoteAssist gira come servizio (SYSTEM), la finestra di scelta e l'apertura della
/// cartella passano per la sessione dell'utente.
/// </summary>
class FileTransfer {
  const int ChunkSize = 64 * 1024;
  const int Window = 16;           // blocchi senza conferma concessi al mittente

  readonly Dictionary<string, FileStream> open = new Dictionary<string, FileStream>();
  SemaphoreSlim slots = new SemaphoreSlim(Window, Window);

  readonly Control ui;
  readonly Action<string> post;    // manda un messaggio al browser
  volatile bool sending;           // verso il tecnico
  bool picking;                    // c'è già una finestra di scelta aperta

  public FileTransfer(Control ui, Action<string> post) {
    this.ui = ui;
    this.post = post;
  }

  /// <summary>Dove finiscono i file in arrivo: Download/RemoteAssist.</summary>
  public static string ReceiveDir {
    get { return Path.Combine(InteractiveUser.DownloadsDir(), "RemoteAssist"); }
  }

  /* Solo il nome del file, senza caratteri non ammessi: mai vuoto, al più 120 caratteri. */
  static string SafeName(string name) {
    string clean = Path.GetFileName(name ?? "");
    foreach (char c in Path.GetInvalidFileNameChars()) clean = clean.Replace(c, '_');
    clean = clean.Trim();
    if (clean.Length == 0 || clean == "." || clean == "..") clean = "file";
    if (clean.Length > 120) clean = clean.Substring(0, 120);
    return clean;
  }

  /* La sottocartella di un elemento trascinato, relativa a chi ha mandato
     (es. "Documenti/Bilanci/anno 2025"). Ogni pezzo è passato per SafeName e i pezzi
     vuoti, "." e ".." si saltano, quindi niente può uscire dalla cartella in cui cade. */
  static string SafeRelDir(string rel) {
    if (string.IsNullOrEmpty(rel)) return "";
    string[] parts = rel.Replace('\\', '/').Split('/');
    var safe = new List<string>();
    for (int n = 0; n < parts.Length - 1; n++) {  // l'ultimo è il nome del file
      string p = parts[n].Trim();
      if (p.Length == 0 || p == "." || p == "..") continue;
      string name = SafeName(parts[n]);
      if (name.Length > 0) safe.Add(name);
    }
    return safe.Count == 0 ? "" : Path.Combine(safe.ToArray());
  }

  /* Cartella dei file destinati agli appunti: sotto i dati della macchina se gira come
     servizio, altrimenti nella Temp dell'utente. */
  public static string ClipRoot {
    get {
      if (!Program.RunningAsSystem) return Path.Combine(Path.GetTempPath(), "RemoteAssist", "clip");
      return Path.Combine(Program.MachineDataDir, "clip");
    }
  }

  /* Percorso libero nella cartella: se il nome c'è già si aggiunge " (2)", " (3)"… */
  static string UniquePath(string dir, string name) {
    string path = Path.Combine(dir, name);
    if (!File.Exists(path)) return path;
    string stem = Path.GetFileNameWithoutExtension(name);
    string ext = Path.GetExtension(name);
    for (int n = 2; n < 10000; n++) {
      path = Path.Combine(dir, stem + " (" + n + ")" + ext);
      if (!File.Exists(path)) return path;
    }
    return Path.Combine(dir, stem + " " + Guid.NewGuid().ToString("N").Substring(0, 6) + ext);
  }

  readonly Dictionary<string, List<string>> clipBatches = new Dictionary<string, List<string>>();
  readonly Dictionary<string, string> clipOf = new Dictionary<string, string>();   // file in corso → gruppo degli appunti
  readonly Dictionary<string, string> clipItem = new Dictionary<string, string>(); // file in corso → elemento da mettere negli appunti

  public List<string> TakeClipBatch(string batch) {
    lock (open) {
      List<string> paths;
      if (batch != null && clipBatches.TryGetValue(batch, out paths)) { clipBatches.Remove(batch); return paths; }
      return new List<string>();
    }
  }

  /* Mette negli Appunti gli elementi arrivati del gruppo; se gli Appunti sono occupati
     riprova qualche volta. */
  public void CommitClipboard(string batch) {
    List<string> paths = TakeClipBatch(batch);
    var sc = new System.Collections.Specialized.StringCollection();
    foreach (string p in paths) if (File.Exists(p) || Directory.Exists(p)) sc.Add(p);
    if (sc.Count == 0) return;
    ui.BeginInvoke(new Action(() => {
      for (int tries = 0; tries < 5; tries++) {
        try { Clipboard.SetFileDropList(sc); break; }
        catch (ExternalException) { Thread.Sleep(50); }
      }
    }));
  }

  /* Cancella le cartelle degli appunti più vecchie di un giorno. */
  public static void CleanClipRoot() {
    try {
      if (!Directory.Exists(ClipRoot)) return;
      foreach (string d in Directory.GetDirectories(ClipRoot)) {
        if (Directory.GetCreationTimeUtc(d) < DateTime.UtcNow.AddDays(-1)) {
          try { Directory.Delete(d, true); } catch {}
        }
      }
    } catch {}
  }

  /* Messaggi dei file arrivati dal browser. */
  public void Handle(Dictionary<string, object> ev, string type) {
    switch (type) {
      case "fw-open":      OpenWrite(Str(ev, "id"), Str(ev, "name"), Str(ev, "clip"), Str(ev, "rel")); break;
      case "fw-chunk":     WriteChunk(Str(ev, "id"), Str(ev, "b64")); break;
      case "fw-close":     CloseWrite(Str(ev, "id")); break;
      case "fw-abort":     Abort(Str(ev, "id")); break;
      case "fabort-all":   AbortAll(); break;
      case "fpick":        Pick(); break;
      case "fdata-ack":    try { slots.Release(); } catch (SemaphoreFullException) {} break;
      case "fopen-folder": OpenFolder(); break;
    }
  }

  void OpenWrite(string id, string name, string clip, string rel) {
    try {
      string dir, sub; name = SafeName(name);
      if (clip != null) { clip = SafeName(clip); dir = Path.Combine(ClipRoot, clip); }
      else dir = ReceiveDir;
      sub = SafeRelDir(rel); // la sottocartella dell'elemento, se veniva da una cartella trascinata
      string baseDir = dir;
      if (sub.Length > 0) dir = Path.Combine(dir, sub);
      Directory.CreateDirectory(dir);
      string path = UniquePath(dir, name);
      string item;
      if (sub.Length > 0) item = Path.Combine(baseDir, sub.Split(Path.DirectorySeparatorChar)[0]);
      else item = path;
      lock (open) {
        if (open.ContainsKey(id)) { try { open[id].Dispose(); } catch {} open.Remove(id); }
        open[id] = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        if (clip != null) clipOf[id] = clip;
        clipItem[id] = item;
      }
      Send("{\"t\":\"fw-ok\",\"id\":" + J(id) + ",\"path\":" + J(path) + "}");
    } catch (Exception e) {
      Send("{\"t\":\"fw-err\",\"id\":" + J(id) + ",\"message\":" + J(e.Message) + "}");
    }
  }

  void WriteChunk(string id, string b64) {
    try {
      FileStream fs;
      lock (open) { if (!open.TryGetValue(id, out fs)) return; }
      byte[] bytes = Convert.FromBase64String(b64 ?? "");
      fs.Write(bytes, 0, bytes.Length);
    } catch (Exception e) {
      Abort(id);
      Send("{\"t\":\"fw-err\",\"id\":" + J(id) + ",\"message\":" + J(e.Message) + "}");
    }
  }

  void CloseWrite(string id) {
    string path = null;
    lock (open) {
      FileStream fs;
      if (open.TryGetValue(id, out fs)) {
        path = fs.Name;
        try { fs.Dispose(); } catch {}
        open.Remove(id);
        string item; if (!clipItem.TryGetValue(id, out item)) item = path;
        clipItem.Remove(id);
        string batch;
        if (clipOf.TryGetValue(id, out batch)) {
          clipOf.Remove(id);
          List<string> list;
          if (!clipBatches.TryGetValue(batch, out list)) clipBatches[batch] = list = new List<string>();
          if (!list.Contains(item)) list.Add(item);
        }
      }
    }
    if (path != null) Send("{\"t\":\"fw-done\",\"id\":" + J(id) + ",\"path\":" + J(path) + "}");
  }

  void Abort(string id) {
    lock (open) {
      FileStream fs;
      if (!open.TryGetValue(id, out fs)) return;
      string path = fs.Name;
      try { fs.Dispose(); } catch {}
      open.Remove(id);
      clipOf.Remove(id);
      clipItem.Remove(id);
      try { File.Delete(path); } catch {}
    }
  }

  /* Ferma l'invio in corso, sblocca chi attende una conferma e interrompe tutte le ricezioni. */
  public void AbortAll() {
    sending = false;
    try { slots.Release(Window); } catch (SemaphoreFullException) {}
    List<string> ids;
    lock (open) { ids = new List<string>(open.Keys); }
    foreach (var id in ids) Abort(id);
  }

  void Pick() {
    if (sending) return;
    // Il lato cliente è il servizio (SYSTEM): la finestra va nella sessione dell'utente.
    // Il percorso scelto torna a questo processo e parte l'invio.
    if (Program.RunningAsSystem) {
      if (picking) return;
      picking = true;
      var t = new Thread(() => {
        string path = null;
        try { path = InteractiveUser.Run("--come-utente file", 600000); }
        finally { picking = false; }
        path = (path ?? "").Trim();
        if (path.Length == 0) { Send("{\"t\":\"fpick-cancel\"}"); return; }
        try { ui.BeginInvoke(new Action(() => StartSend(path))); } catch {}
      });
      t.IsBackground = true; t.Name = "file-pick";
      t.Start();
      return;
    }
    ui.BeginInvoke(new Action(() => {
      string path = ChooseFile();
      if (path == null) { Send("{\"t\":\"fpick-cancel\"}"); return; }
      StartSend(path);
    }));
  }

  /* La finestra di scelta del file da mandare al tecnico: il percorso, null se annullata. */
  public static string ChooseFile() {
    string path = null;
    using (var dlg = new OpenFileDialog()) {
      dlg.Title = "Scegli il file da inviare al tecnico";
      dlg.CheckFileExists = true;
      if (dlg.ShowDialog() == DialogResult.OK) path = dlg.FileName;
    }
    return path;
  }

  void StartSend(string path) {
    SendFiles(new List<string> { path });
  }

  public void SendFiles(List<string> paths) {
    if (sending || paths.Count == 0) return;
    sending = true;
    slots = new SemaphoreSlim(Window, Window);
    var t = new Thread(() => {
      try {
        foreach (string p in paths) {
          if (!sending) break;
          if (Directory.Exists(p)) SendFolder(p); else SendLoop(p, null);
        }
      } finally { sending = false; }
    });
    t.IsBackground = true; t.Name = "file-send";
    t.Start();
  }

  /* Una cartella mandata per intero: ogni file porta con sé il percorso relativo alla
     cartella di partenza, anche attraverso più cartelle annidate, così chi riceve
     ricostruisce la cartella. I file si leggono come l'utente. */
  void SendFolder(string root) {
    root = root.TrimEnd('\\', '/');
    string label = Path.GetFileName(root);
    if (string.IsNullOrEmpty(label)) label = "cartella";
    var files = new List<string>();
    using (InteractiveUser.Impersonate()) ListFiles(root, files);
    foreach (string f in files) {
      if (!sending) break;
      string rel = label + "/" + f.Substring(root.Length).TrimStart('\\').Replace('\\', '/');
      SendLoop(f, rel);
    }
  }

  /* I reparse point non si attraversano: sono le cartelle speciali che si ripresentano a
     sé stesse e la ricorsione non avrebbe fine. */
  public static void ListFiles(string dir, List<string> into) {
    try { into.AddRange(Directory.GetFiles(dir)); } catch {}
    string[] subs;
    try { subs = Directory.GetDirectories(dir); } catch { return; }
    foreach (string s in subs) {
      try { if ((File.GetAttributes(s) & FileAttributes.ReparsePoint) != 0) continue; }
      catch { continue; }
      ListFiles(s, into);
    }
  }

  /* rel: percorso relativo se il file fa parte di una cartella, null per un file singolo. */
  void SendLoop(string path, string rel) {
    string id = Guid.NewGuid().ToString("N");
    try {
      FileStream fs;
      using (InteractiveUser.Impersonate())
        fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
      using (fs) {
        Send("{\"t\":\"fpicked\",\"id\":" + J(id) + ",\"name\":" + J(Path.GetFileName(path)) + ",\"size\":" + fs.Length + (rel != null ? ",\"rel\":" + J(rel) : "") + "}");
        byte[] buf = new byte[ChunkSize];
        int n;
        while (sending && (n = fs.Read(buf, 0, buf.Length)) > 0) {
          if (!slots.Wait(30000)) { sending = false; break; }
          if (!sending) break;
          string b64 = Convert.ToBase64String(buf, 0, n);
          Send("{\"t\":\"fdata\",\"id\":" + J(id) + ",\"b64\":\"" + b64 + "\"}");
        }
      }
      if (sending) Send("{\"t\":\"fdata-end\",\"id\":" + J(id) + "}");
    } catch (Exception e) {
      Send("{\"t\":\"fpick-err\",\"message\":" + J(e.Message) + "}");
    }
  }

  void OpenFolder() {
    try {
      Directory.CreateDirectory(ReceiveDir);
      if (Program.RunningAsSystem) {
        ThreadPool.QueueUserWorkItem(_ => InteractiveUser.Run("--come-utente cartella", 10000));
        return;
      }
      Process.Start("explorer.exe", "\"" + ReceiveDir + "\"");
    } catch {}
  }

  /* L'invio tocca la finestra: qui si passa per il suo thread. */
  void Send(string json) {
    try { ui.BeginInvoke(new Action(() => post(json))); } catch {}
  }

  /* Il valore di una chiave del messaggio come testo. */
  static string Str(Dictionary<string, object> d, string k) {
    object v; return (d.TryGetValue(k, out v) && v != null) ? v.ToString() : null; // un campo che non c'è o non ha un valore
  }

  /* Stringa fra virgolette, con i caratteri speciali protetti, per il JSON da rispedire al browser. */
  static string J(string s) {
    return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(s ?? "");
  }

}
