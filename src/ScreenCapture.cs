using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

// Condivisione dello schermo: cattura lo schermo scelto, lo codifica in JPEG e lo passa alla
// pagina in un buffer condiviso di WebView2, seguito dal messaggio {"t":"frame","size","w","h"}.
// Un fotogramma alla volta: il successivo parte solo dopo la conferma della pagina (cap-ack).
// Cattura e codifica girano sul thread del timer; i buffer passano per il thread della finestra.
internal class ScreenCapture
{
    private readonly Control ui;
    private readonly Func<long, object> createBuffer;
    private readonly Action<object> postBuffer;
    private readonly Action<string> post;
    private readonly System.Threading.Timer timer;
    private readonly ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), c => c.FormatID == ImageFormat.Jpeg.Guid);
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private volatile int interval;     // ms fra un fotogramma e l'altro
    private volatile int quality;
    private volatile int screen = -1;  // indice in Screen.AllScreens; -1 = schermo principale
    private volatile bool running;
    private bool inFlight;             // un fotogramma aspetta la conferma della pagina
    private long lastSent;
    private CoreWebView2SharedBuffer buffer; // l'ultimo mandato

    public ScreenCapture(Control ui, Func<long, object> createBuffer, Action<object> postBuffer, Action<string> post)
    {
        this.ui = ui;
        this.createBuffer = createBuffer;
        this.postBuffer = postBuffer;
        this.post = post;
        timer = new System.Threading.Timer(Shoot);
    }

    // Avvia la condivisione; se e' gia' avviata prende solo i nuovi fps e qualita'.
    public void Start(int fps, int quality)
    {
        interval = 1000 / Math.Max(1, fps);
        this.quality = quality;
        if (running) return;
        running = true;
        inFlight = false;
        timer.Change(0, Timeout.Infinite);
    }

    public void Stop()
    {
        running = false;
        timer.Change(Timeout.Infinite, Timeout.Infinite);
        if (buffer != null) { buffer.Dispose(); buffer = null; }
    }

    // La pagina ha mostrato il fotogramma: il prossimo, rispettando gli fps.
    public void Ack()
    {
        if (!running || !inFlight) return;
        inFlight = false;
        long wait = interval - (clock.ElapsedMilliseconds - lastSent);
        timer.Change(Math.Max(0, wait), Timeout.Infinite);
    }

    // Dal prossimo fotogramma.
    public void SetScreen(int i)
    {
        screen = i;
    }

    private void Shoot(object state)
    {
        try
        {
            Screen[] all = Screen.AllScreens;
            int i = screen;
            Rectangle b = i >= 0 && i < all.Length ? all[i].Bounds : Screen.PrimaryScreen.Bounds;
            byte[] data;
            using (var bmp = new Bitmap(b.Width, b.Height))
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                using (var ms = new MemoryStream())
                using (var p = new EncoderParameters(1))
                {
                    p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)quality);
                    bmp.Save(ms, jpeg, p);
                    data = ms.ToArray();
                }
            }
            ui.BeginInvoke(new Action(() => Send(data, b.Width, b.Height)));
        }
        catch
        {
            // Schermo non leggibile (es. desktop protetto): salto il fotogramma e vado avanti.
            if (running) timer.Change(interval, Timeout.Infinite);
        }
    }

    // Sul thread della finestra: buffer nuovo (libero il precedente), poi il messaggio che lo descrive.
    private void Send(byte[] data, int w, int h)
    {
        if (!running || inFlight) return; // fermata nel frattempo, o un fotogramma e' gia' in viaggio
        if (buffer != null) buffer.Dispose();
        buffer = (CoreWebView2SharedBuffer)createBuffer(data.Length);
        using (Stream s = buffer.OpenStream()) s.Write(data, 0, data.Length);
        postBuffer(buffer);
        post("{\"t\":\"frame\",\"size\":" + data.Length + ",\"w\":" + w + ",\"h\":" + h + "}");
        inFlight = true;
        lastSent = clock.ElapsedMilliseconds;
    }
}
