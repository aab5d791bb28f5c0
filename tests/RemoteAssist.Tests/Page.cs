// La pagina dei test: una MainForm sul suo thread, col sostituto di WebView2, che riceve righe
// come da standard input e raccoglie quelle che scrive.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

class Page : IDisposable
{
    readonly BlockingCollection<string> input = new BlockingCollection<string>();
    readonly BlockingCollection<string> output = new BlockingCollection<string>();
    readonly Thread thread;
    public MainForm Form;

    public Page(string page = "/device", bool device = true, bool master = false, string url = "http://127.0.0.1:9")
    {
        Console.SetIn(new Feed(input));
        Console.SetOut(new Lines(output));
        var ready = new ManualResetEventSlim();
        thread = new Thread(delegate()
        {
            Form = new MainForm(url, page, device, false, master);
            Form.Shown += delegate { ready.Set(); };
            Application.Run(Form);
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        Assert.True(ready.Wait(20000), "la finestra non si è aperta");
    }

    /// <summary>Una riga della pagina: un messaggio, "open …" o "go …".</summary>
    public void Send(string line) { input.Add(line); }

    /// <summary>La prossima riga scritta che contiene il testo dato; null se non arriva in tempo.</summary>
    public string Next(string contains, int ms = 5000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        string line;
        while (output.TryTake(out line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            if (line.Contains(contains)) return line;
        return null;
    }

    /// <summary>Una porta libera su 127.0.0.1.</summary>
    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>Un campo privato della finestra.</summary>
    public T Field<T>(string name)
    {
        return (T)typeof(MainForm).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Form);
    }

    public T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }
    public void Ui(Action a) { Form.Invoke(a); }

    public void Dispose()
    {
        try { Ui(delegate { Application.ExitThread(); }); } catch { }
        thread.Join(10000);
    }

    class Feed : TextReader
    {
        readonly BlockingCollection<string> lines;
        public Feed(BlockingCollection<string> lines) { this.lines = lines; }
        public override string ReadLine() { return lines.Take(); }
    }

    class Lines : TextWriter
    {
        readonly BlockingCollection<string> lines;
        readonly StringBuilder sb = new StringBuilder();
        public Lines(BlockingCollection<string> lines) { this.lines = lines; }
        public override Encoding Encoding { get { return Encoding.UTF8; } }
        public override void Write(char c)
        {
            if (c == '\n') { lines.Add(sb.ToString().TrimEnd('\r')); sb.Clear(); }
            else sb.Append(c);
        }
        public override void WriteLine(string s) { Write(s); Write('\n'); }
    }
}
