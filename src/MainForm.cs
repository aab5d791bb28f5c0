using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

class MainForm : Form
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;

    private readonly string url;
    private readonly string page;
    private readonly Uri origin;
    private readonly WebView2 web;
    private readonly InputInjector input = new InputInjector();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private readonly bool deviceMode;
    private readonly bool masterMode;
    private readonly bool startHidden;

    private ScreenCapture capture;
    private FileTransfer files;
    private ClipboardSync clip;
    private Updater updater;
    private Identity identity;
    private SessionBanner banner;
    private NotifyIcon tray;
    private bool reallyExit;
    private bool hiddenOnce;
    private bool initStarted;
    private int activeMonitor = -1;
    private Timer webViewRetry;
    private ChatPopup chatPopup;
    private bool balloonIsChat;
    private EventWaitHandle showEvent;
    private RegisteredWaitHandle showWait;
    private bool restarting;

    public MainForm(string url, string page, bool deviceMode, bool startHidden, bool masterMode = false)
    {
        this.url = url;
        this.page = page;
        this.deviceMode = deviceMode;
        this.masterMode = masterMode;
        this.startHidden = startHidden;
        origin = new Uri(url);

        Text = masterMode ? "RemoteAssist Master - Tecnico" : "RemoteAssist - Assistenza remota";
        ClientSize = masterMode ? new Size(1100, 760) : new Size(600, 820);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(15, 17, 23);
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        web = new WebView2 { Dock = DockStyle.Fill };
        Controls.Add(web);

        HandleCreated += async delegate { if (!initStarted) { initStarted = true; ListenShow(); await Init(); } };

        if (deviceMode) SetupTray();

        if (deviceMode && (Installer.RunningInstalled || Program.AllowUpdate))
            updater = new Updater(this, url, delegate { return banner != null; }, RelaunchInto, Program.UpdateCheckSeconds);
        if (deviceMode && (Installer.RunningInstalled || Program.AllowUpdate) && Program.Updated)
        {
            Updater.Log("avviata la versione " + Program.Version);
            Timer clean = new Timer { Interval = 60000 };
            clean.Tick += delegate { clean.Stop(); clean.Dispose(); Updater.CleanLeftovers(); };
            clean.Start();
        }
        if (masterMode && Program.Updated)
        {
            Updater.MasterLog("avviata la versione " + Program.Version);
            Timer mclean = new Timer { Interval = 60000 };
            mclean.Tick += delegate { mclean.Stop(); mclean.Dispose(); Updater.CleanMasterLeftovers(); };
            mclean.Start();
        }

        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            if (deviceMode && !reallyExit && e.CloseReason == CloseReason.UserClosing)
            {
                // La X non chiude: resto in ascolto, finestra nascosta, icona in tray.
                e.Cancel = true;
                Hide();
                balloonIsChat = false;
                if (tray != null) tray.ShowBalloonTip(3000, "RemoteAssist",
                    "Resto in ascolto qui. Doppio clic per riaprire.", ToolTipIcon.Info);
                return;
            }
            input.Stop();
            if (capture != null) capture.Stop();
            if (files != null) files.AbortAll();
            ShowBanner(false);
            if (tray != null) { tray.Visible = false; tray.Dispose(); }
        };
    }

    private async Task Init()
    {
        CoreWebView2Environment env;
        try
        {
            CoreWebView2Environment.SetLoaderDllFolderPath(Program.DataDir);
            env = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Program.DataDir, masterMode ? "webview-master" : "webview"), null);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex) { BeginInvoke(new Action(delegate { WebViewFailed(ex); })); return; }

        if (Program.ViaService) ServiceLog.Write("avviata come " + Environment.UserName
            + " | file ricevuti in: " + FileTransfer.ReceiveDir + " | incollati in: " + FileTransfer.ClipRoot);
        CoreWebView2 core = web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        if (Program.RunningAsSystem)
        {
            // Versione servizio: niente menu contestuale, scorciatoie del browser disattivate.
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
        }

        core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!IsOurs(e.Uri))
            {
                e.Cancel = true;
                OpenExternal(e.Uri);
            }
        };
        if (masterMode)
            core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                Uri u;
                // Una pagina del cruscotto che non si carica torna alla pagina di partenza, ma soltanto
                // col pannello predefinito e sul suo indirizzo diretto su Cloudflare.
                if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled
                    && Uri.TryCreate(core.Source, UriKind.Absolute, out u)
                    && u.Host == new Uri("https://support-relay.example").Host
                    && url == Program.DefaultUrl)
                    core.Navigate(url + page);
            };
        core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            if (masterMode && IsOurs(e.Uri))
            {
                // Dal cruscotto: pulsante "Assisti" su un device. Una finestra sua, stessa sessione
                // (stesso account Windows).
                try { System.Diagnostics.Process.Start(Application.ExecutablePath, "--master --no-update --url \"" + url + "\""); }
                catch { }
            }
            else OpenExternal(e.Uri);
        };

        if (!masterMode) capture = new ScreenCapture(this,
            delegate(long size) { return env.CreateSharedBuffer((ulong)size); },
            delegate(object buf) { core.PostSharedBufferToScript((CoreWebView2SharedBuffer)buf, CoreWebView2SharedBufferAccess.ReadOnly, "{\"t\":\"buffer\"}"); },
            delegate(string msg) { core.PostWebMessageAsString(msg); });
        files = new FileTransfer(this, delegate(string msg) { core.PostWebMessageAsString(msg); });
        if (masterMode) FileTransfer.CleanClipRoot(); // sul pc del tecnico solo cio' che scarica lui
        else
        {
            clip = new ClipboardSync(this, delegate(string msg) { core.PostWebMessageAsString(msg); }, files);
            NativeMethods.AddClipboardFormatListener(Handle);
        }

        core.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!IsOurs(e.Source)) return; // non do ascolto a messaggi da pagine fuori dal nostro dominio
            try
            {
                var m = json.Deserialize<Dictionary<string, object>>(e.TryGetWebMessageAsString());
                object t; string type = m.TryGetValue("t", out t) && t != null ? t.ToString() : "";
                switch (type)
                {
                    case "cap-start":    capture.Start(ToInt(m, "fps", 15), ToInt(m, "quality", 60)); break;
                    case "cap-stop":     capture.Stop(); break;
                    case "cap-ack":      capture.Ack(); break;
                    case "identity":     SendIdentity(core); break;
                    case "monitors":     SendMonitors(core); break;
                    case "monitor-set":  SetActiveMonitor(ToInt(m, "i", -1)); SendMonitors(core); break;
                    case "restart":      RestartPc(core); break;
                    case "netinfo":      if (deviceMode) SendNetInfo(core); break;
                    case "wol":          if (deviceMode) WakeNeighbors(m); break;
                    case "session":      ShowBanner(ToBool(m, "active")); clip.Active = ToBool(m, "active"); break;
                    case "notify":       NotifyChat(Str(m, "text")); break;
                    case "clip-paste":
                    case "clip-text":
                    case "clip-get":     if (clip != null) clip.Handle(m, type); break;
                    case "clip-commit":  if (masterMode) files.CommitClipboard(Str(m, "batch")); break;
                    case "fw-open": case "fw-chunk": case "fw-close": case "fw-abort": case "fabort-all": case "fpick":
                    case "fdata-ack": case "fopen-folder":
                        files.Handle(m, type); break;
                    default: input.Handle(m); break;
                }
            }
            catch { }
        };
        core.Navigate(url + page);
    }

    private void WebViewFailed(Exception ex)
    {
        bool missing = WebView2Setup.Missing();
        string detail = ex.GetType().Name + ": " + ex.Message + (missing ? " (WebView2 Runtime assente)" : "");
        if (Program.ViaService) ServiceLog.Write("avvio di WebView2 non riuscito: " + detail);
        Updater.Log("avvio di WebView2 non riuscito: " + detail);
        if (missing && Program.ViaService) { InstallWebView2(true); return; }
        if (missing)
        {
            if (!Program.ViaService && MessageBox.Show(
                    "Per funzionare RemoteAssist ha bisogno del componente Microsoft Edge WebView2, che su questo "
                  + "computer manca.\n\nLo scarico e lo installo adesso dal sito Microsoft? Ci vuole circa un minuto.",
                    "RemoteAssist", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            { InstallWebView2(false); return; }
        }
        else if (!Program.ViaService)
            MessageBox.Show("Impossibile avviare il componente Microsoft Edge WebView2.\n\n"
                + "Installa \"Microsoft Edge WebView2 Runtime\" dal sito Microsoft e riprova.\n\n"
                + ex.Message, "RemoteAssist", MessageBoxButtons.OK, MessageBoxIcon.Error);
        reallyExit = true; Close();
    }

    /// <summary>Installa il WebView2 Runtime, in silenzio se richiesto.</summary>
    private void InstallWebView2(bool silent)
    {
        if (silent && WebView2Setup.TriedRecently())
        {
            Updater.Log("WebView2 ancora assente dopo l'installazione: riprovo fra un'ora");
            ServiceLog.Write("WebView2 ancora assente dopo l'installazione: riprovo fra un'ora");
            RetryWebView2Later();
            return;
        }
        Thread t = new Thread(delegate()
        {
            string err = WebView2Setup.Install(silent);
            try { BeginInvoke(new Action(delegate { WebView2Installed(err, silent); })); } catch { }
        });
        t.IsBackground = true; t.Name = "webview2-setup";
        t.Start();
    }

    private void WebView2Installed(string err, bool silent)
    {
        if (err == null)
        {
            Updater.Log("WebView2 installato: riavvio");
            if (Program.ViaService) ServiceLog.Write("WebView2 installato: riavvio dell'app");
            reallyExit = true;
            if (!Program.ViaService)
            {
                Program.ReleaseSingleInstance();
                try { System.Diagnostics.Process.Start(Application.ExecutablePath, Program.RelaunchArgs(false)); } catch { }
            }
            Close();
            return;
        }
        Updater.Log("installazione di WebView2 non riuscita: " + err);
        if (Program.ViaService)
        {
            ServiceLog.Write("installazione di WebView2 non riuscita: " + err + " (riprovo fra un'ora)");
            RetryWebView2Later(); return;
        }
        MessageBox.Show("Non sono riuscito a installare Microsoft Edge WebView2:\n\n" + err
            + "\n\nScaricalo dal sito Microsoft (\"WebView2 Runtime\") e riapri RemoteAssist.",
            "RemoteAssist", MessageBoxButtons.OK, MessageBoxIcon.Error);
        reallyExit = true; Close();
    }

    /// <summary>Aspetto un'ora e riprovo l'installazione.</summary>
    private void RetryWebView2Later()
    {
        if (webViewRetry != null) return;
        webViewRetry = new Timer { Interval = 3600000 };
        webViewRetry.Tick += delegate
        {
            webViewRetry.Stop(); webViewRetry.Dispose(); webViewRetry = null;
            if (!WebView2Setup.Missing()) { reallyExit = true; Close(); return; } // c'è: il prossimo avvio è normale
            WebView2Setup.ForgetAttempt();
            InstallWebView2(true);
        };
        webViewRetry.Start();
    }

    /// <summary>L'updater ha preparato una versione nuova: nascondo questa, avvio quella e poi chiudo.
    /// Da servizio riavvio il servizio.</summary>
    private void RelaunchInto(string exe)
    {
        reallyExit = true;
        try { web.Dispose(); } catch { }
        if (tray != null) tray.Visible = false;
        Hide();
        Program.ReleaseSingleInstance();
        if (Program.ViaService)
        {
            Updater.Log("aggiornata: riavvio del servizio");
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe",
                "/c timeout /t 2 /nobreak >nul & sc stop " + ServiceRunner.Name + " & sc start " + ServiceRunner.Name)
                { CreateNoWindow = true, UseShellExecute = false }); }
            catch (Exception e) { Updater.Log("riavvio del servizio fallito: " + e.Message); }
            Close(); return;
        }
        System.Diagnostics.Process p = null;
        try { p = System.Diagnostics.Process.Start(exe, Program.RelaunchArgs(true)); }
        catch (Exception e) { Updater.Log("avvio nuova versione fallito: " + e.Message); }
        // Se la nuova si e' gia' spenta e la sostituzione torna indietro, riavvio la vecchia
        // prima di chiudere.
        Timer watch = new Timer { Interval = 20000 };
        watch.Tick += delegate
        {
            watch.Stop();
            bool dead = true;
            try { dead = p == null || p.HasExited; } catch { }
            if (dead && Updater.RollBack())
            {
                try { System.Diagnostics.Process.Start(exe, Program.RelaunchArgs(false)); } catch { }
            }
            Close();
        };
        watch.Start();
    }

    private void NotifyChat(string text)
    {
        if (!deviceMode || string.IsNullOrEmpty(text)) return;
        if (Visible && WindowState != FormWindowState.Minimized && Form.ActiveForm == this) return;
        if (chatPopup == null || chatPopup.IsDisposed)
            chatPopup = new ChatPopup(OpenChat);
        chatPopup.Add(text);
    }

    private void OpenChat()
    {
        if (chatPopup != null && !chatPopup.IsDisposed) chatPopup.Close();
        Restore();
        try { web.CoreWebView2.PostWebMessageAsString("{\"t\":\"show-chat\"}"); }
        catch { }
    }

    private static string Str(Dictionary<string, object> d, string k)
    {
        object v; if (!d.TryGetValue(k, out v) || v == null) return null;
        return v.ToString();
    }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_CLIPBOARDUPDATE && clip != null) clip.OnClipboardChanged();
        base.WndProc(ref m);
    }

    protected override void SetVisibleCore(bool value)
    {
        if (startHidden && !hiddenOnce)
        {
            hiddenOnce = true;
            if (!IsHandleCreated) CreateHandle(); // cosi' WebView2 parte comunque
            value = false;
        }
        base.SetVisibleCore(value);
    }

    private void SetupTray()
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Mostra RemoteAssist", null, delegate { Restore(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Esci", null, delegate
        {
            if (MessageBox.Show("Uscendo, il tuo tecnico non potrà collegarsi finché non riapri RemoteAssist "
                + "(dal menu Start o dall'icona sul Desktop).\n\nUscire?",
                "RemoteAssist", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            if (Program.ViaService)
            {
                try { Program.SetPaused(); }
                catch (Exception ex)
                {
                    MessageBox.Show("Non riesco a chiudere RemoteAssist:\n\n" + ex.Message,
                        "RemoteAssist", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            reallyExit = true;
            Close();
        });
        tray = new NotifyIcon
        {
            Icon = MakeIcon(),
            Text = "RemoteAssist - in ascolto",
            Visible = true,
            ContextMenuStrip = menu
        };
        tray.DoubleClick += delegate { Restore(); };
        tray.BalloonTipClicked += delegate { if (balloonIsChat) OpenChat(); else Restore(); };
        tray.BalloonTipClosed += delegate { balloonIsChat = false; };
    }

    private void Restore()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        try { NativeMethods.SetForegroundWindow(Handle); } catch { }
    }

    /// <summary>Quando l'evento di riapertura viene segnalato riporto in primo piano la finestra.</summary>
    private void ListenShow()
    {
        if (!deviceMode) return;
        showEvent = Program.CreateShowEvent();
        if (showEvent == null) return;
        showWait = ThreadPool.RegisterWaitForSingleObject(showEvent, delegate { try { if (!reallyExit && IsHandleCreated) BeginInvoke(new Action(Restore)); } catch { } }, null, -1, false);
    }

    private static Icon MakeIcon()
    {
        using (Bitmap bmp = new Bitmap(32, 32))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using (SolidBrush blu = new SolidBrush(Color.FromArgb(76, 141, 255)))
                g.FillEllipse(blu, 1, 1, 30, 30);
            using (Font f = new Font("Segoe UI", 15, FontStyle.Bold))
            using (SolidBrush bianco = new SolidBrush(Color.White))
            {
                StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString("R", f, bianco, new RectangleF(0, 0, 32, 32), sf);
            }
            return Icon.FromHandle(bmp.GetHicon());
        }
    }

    private static int ToInt(Dictionary<string, object> d, string k, int fallback)
    {
        object v; if (!d.TryGetValue(k, out v) || v == null) return fallback;
        try { return Convert.ToInt32(v); } catch { return fallback; }
    }

    private static bool ToBool(Dictionary<string, object> d, string k)
    {
        object v; if (!d.TryGetValue(k, out v) || v == null) return false;
        if (v is bool) return (bool)v;
        try { return Convert.ToInt32(v) != 0; } catch { return false; }
    }

    private void SendIdentity(CoreWebView2 core)
    {
        if (identity == null)
        {
            string err;
            identity = Identity.LoadOrCreate(url, out err);
            if (identity == null)
            {
                core.PostWebMessageAsString(json.Serialize(new Dictionary<string, object>
                {
                    { "t", "identity-error" }, { "message", err ?? "errore sconosciuto" }
                }));
                return;
            }
        }
        core.PostWebMessageAsString(identity.ToJson());
    }

    private void RestartPc(CoreWebView2 core)
    {
        if (!deviceMode || page == null || !page.StartsWith("/device") || restarting) return;
        restarting = true;
        bool viaService = Program.ViaService;
        Task.Run(delegate
        {
            string err = null;
            try
            {
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
                    "/r /t 10 /d p:0:0 /c \"Riavvio richiesto dal tecnico (RemoteAssist)\"")
                    { CreateNoWindow = true, UseShellExecute = false }))
                {
                    if (!p.WaitForExit(5000)) err = "Windows non ha risposto al comando di riavvio.";
                    else if (p.ExitCode != 0 && p.ExitCode != 1190) err = "Windows ha rifiutato il riavvio (codice " + p.ExitCode + ").";
                }
            }
            catch (Exception e) { err = e.Message; }
            if (Program.ViaService) ServiceLog.Write(err == null ? "riavvio del PC chiesto dal tecnico" : "riavvio non riuscito: " + err);
            try { BeginInvoke(new Action(delegate
            {
                if (err != null) restarting = false;
                try { core.PostWebMessageAsString(json.Serialize(err == null
                    ? new Dictionary<string, object> { { "t", "restart-ok" }, { "service", viaService } }
                    : new Dictionary<string, object> { { "t", "restart-err" }, { "message", err } })); }
                catch { }
            })); } catch { }
        });
    }

    private void SendNetInfo(CoreWebView2 core)
    {
        List<object> list = new List<object>();
        try
        {
            foreach (System.Net.NetworkInformation.NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                System.Net.NetworkInformation.NetworkInterfaceType t = ni.NetworkInterfaceType;
                bool wired = t == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet
                             || t == System.Net.NetworkInformation.NetworkInterfaceType.GigabitEthernet
                             || t == System.Net.NetworkInformation.NetworkInterfaceType.FastEthernetT;
                if (!wired && t != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211) continue;
                System.Net.NetworkInformation.IPInterfaceProperties ip = ni.GetIPProperties();
                bool hasGw = false;
                foreach (System.Net.NetworkInformation.GatewayIPAddressInformation g in ip.GatewayAddresses)
                    if (g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Address.Equals(System.Net.IPAddress.Any)) hasGw = true;
                if (!hasGw) continue; // indirizzi di virtualizzazione e simili: nessun gateway
                byte[] mac = ni.GetPhysicalAddress().GetAddressBytes();
                if (mac.Length != 6) continue;
                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ua in ip.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                    list.Add(new Dictionary<string, object>
                    {
                        { "mac", BitConverter.ToString(mac).Replace("-", "") },
                        { "ip", ua.Address.ToString() }, { "mask", ua.IPv4Mask.ToString() }
                    });
                }
                if (list.Count >= 8) break;
            }
        }
        catch { }
        core.PostWebMessageAsString(json.Serialize(new Dictionary<string, object>
            { { "t", "netinfo" }, { "list", list } }));
    }

    /// <summary>Magic packet a piu' giri verso i PC che il pannello mi indica, anche sugli indirizzi
    /// di broadcast ricevuti: sottoreti diverse non fanno passare il broadcast generale.</summary>
    private void WakeNeighbors(Dictionary<string, object> ev)
    {
        List<System.Net.IPAddress> targets;
        List<byte[]> packets = WakePackets(ev, out targets);
        if (packets.Count == 0) return;
        Task.Run(delegate
        {
            try
            {
                using (System.Net.Sockets.UdpClient udp = new System.Net.Sockets.UdpClient())
                {
                    udp.EnableBroadcast = true;
                    for (int round = 0; round < 3; round++)
                    {
                        foreach (byte[] pkt in packets)
                            foreach (System.Net.IPAddress tgt in targets)
                                foreach (int port in new[] { 9, 7 })
                                    try { udp.Send(pkt, pkt.Length, new System.Net.IPEndPoint(tgt, port)); } catch { }
                        Thread.Sleep(300);
                    }
                }
                if (Program.ViaService) ServiceLog.Write("Wake-On-LAN mandato per " + packets.Count + " scheda/e di un PC vicino");
            }
            catch (Exception e) { if (Program.ViaService) ServiceLog.Write("Wake-On-LAN non riuscito: " + e.Message); }
        });
    }

    /// <summary>I magic packet (al piu' 8 schede) e gli indirizzi a cui mandarli: il broadcast
    /// generale e al piu' 8 broadcast ricevuti.</summary>
    internal static List<byte[]> WakePackets(Dictionary<string, object> ev, out List<System.Net.IPAddress> targets)
    {
        List<byte[]> packets = new List<byte[]>();
        targets = new List<System.Net.IPAddress> { System.Net.IPAddress.Broadcast };
        object o;
        if (ev.TryGetValue("macs", out o) && o is System.Collections.IEnumerable && !(o is string))
            foreach (object mo in (System.Collections.IEnumerable)o)
            {
                string mh = (mo ?? "").ToString();
                if (mh.Length != 12 || !System.Text.RegularExpressions.Regex.IsMatch(mh, "^[0-9A-Fa-f]{12}$")) continue;
                byte[] pkt = new byte[102];
                for (int i = 0; i < 6; i++) pkt[i] = 0xFF;
                for (int r = 0; r < 16; r++)
                    for (int i = 0; i < 6; i++) pkt[6 + r * 6 + i] = Convert.ToByte(mh.Substring(i * 2, 2), 16);
                packets.Add(pkt);
                if (packets.Count >= 8) break;
            }
        System.Net.IPAddress tip;
        if (ev.TryGetValue("bcast", out o) && o is System.Collections.IEnumerable && !(o is string))
            foreach (object io in (System.Collections.IEnumerable)o)
            {
                if (System.Net.IPAddress.TryParse((io ?? "").ToString(), out tip)
                    && tip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                    && !targets.Contains(tip)) targets.Add(tip);
                if (targets.Count >= 9) break;
            }
        return packets;
    }

    private void SendMonitors(CoreWebView2 core)
    {
        Screen[] screens = Screen.AllScreens;
        List<object> list = new List<object>();
        for (int i = 0; i < screens.Length; i++)
        {
            Rectangle b = screens[i].Bounds;
            list.Add(new Dictionary<string, object>
            {
                { "i", i }, { "w", b.Width }, { "h", b.Height }, { "primary", screens[i].Primary }
            });
        }
        core.PostWebMessageAsString(json.Serialize(new Dictionary<string, object>
        {
            { "t", "monitors" }, { "list", list }, { "active", NormalizeMonitor(activeMonitor) }
        }));
    }

    private int NormalizeMonitor(int i)
    {
        Screen[] screens = Screen.AllScreens;
        if (i < 0 || i >= screens.Length) return Array.IndexOf(screens, Screen.PrimaryScreen);
        return i;
    }

    private void SetActiveMonitor(int i)
    {
        i = NormalizeMonitor(i);
        activeMonitor = i;
        if (capture != null) capture.SetScreen(i);
        input.SetScreen(i);
    }

    private void ShowBanner(bool active)
    {
        if (active)
        {
            if (banner != null && !banner.IsDisposed) return;
            banner = new SessionBanner(delegate
            {
                try { web.CoreWebView2.PostWebMessageAsString("{\"t\":\"kick\"}"); } catch { }
            });
            banner.Show();
            if (tray != null)
            {
                tray.Text = "RemoteAssist - sessione in corso";
                balloonIsChat = false;
                tray.ShowBalloonTip(5000, "Assistenza remota iniziata",
                    "Un tecnico è ora collegato a questo computer.", ToolTipIcon.Warning);
            }
        }
        else if (banner != null)
        {
            if (!banner.IsDisposed) banner.Close();
            banner = null;
            if (tray != null) tray.Text = "RemoteAssist - in ascolto";
        }
    }

    private bool IsOurs(string uri)
    {
        Uri u;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return false;
        if (u.Scheme == origin.Scheme && u.Host == origin.Host && u.Port == origin.Port) return true;
        // Col pannello predefinito vale anche il suo indirizzo diretto su Cloudflare.
        return url == Program.DefaultUrl && u.Scheme == "https" && u.IsDefaultPort
            && u.Host == new Uri("https://support-relay.example").Host;
    }

    private static void OpenExternal(string uri)
    {
        Uri u;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return;
        if (u.Scheme != "https" && u.Scheme != "http") return;
        if (Program.RunningAsSystem) // da SYSTEM il browser va aperto nella sessione dell'utente
        {
            ThreadPool.QueueUserWorkItem(delegate { InteractiveUser.Run("--come-utente url \"" + u.AbsoluteUri + "\"", 10000); });
            return;
        }
        try { System.Diagnostics.Process.Start(u.AbsoluteUri); } catch { }
    }
}
