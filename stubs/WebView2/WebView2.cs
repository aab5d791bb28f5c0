// Sostituto di Microsoft Edge WebView2 per le macchine senza Windows: il browser non c'e', la
// pagina la fa una persona (o un test) da standard input e output. Solo i membri che usano
// MainForm e WebView2Setup.
//   riga che comincia con {   messaggio dalla pagina (WebMessageReceived)
//   open <indirizzo>          window.open della pagina (NewWindowRequested)
//   go <indirizzo>            un collegamento seguito (NavigationStarting)
// PostWebMessageAsString scrive il messaggio come una riga; PostSharedBufferToScript scrive i suoi
// dati aggiuntivi e salva i byte del buffer nella cartella dei dati di WebView2:
// <cartella dati>/webview/shared-buffer.bin (webview-master/ per il master).
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions { }

    public class WebView2RuntimeNotFoundException : Exception { }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public enum CoreWebView2SharedBufferAccess { ReadOnly, ReadWrite }

    public class CoreWebView2Environment
    {
        internal string UserDataFolder;

        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
        {
            return "sostituto";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder ?? Path.GetTempPath() });
        }

        public CoreWebView2SharedBuffer CreateSharedBuffer(ulong size) { return new CoreWebView2SharedBuffer(size); }
    }

    public class CoreWebView2SharedBuffer : IDisposable
    {
        internal readonly byte[] Bytes;
        internal CoreWebView2SharedBuffer(ulong size) { Bytes = new byte[size]; }
        public ulong Size { get { return (ulong)Bytes.LongLength; } }
        public Stream OpenStream() { return new MemoryStream(Bytes, true); }
        public void Dispose() { }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
        public string Source { get; private set; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2
    {
        private readonly CoreWebView2Environment env;
        internal CoreWebView2(CoreWebView2Environment env) { this.env = env; Settings = new CoreWebView2Settings(); }

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }

        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri)
        {
            var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, start);
            if (start.Cancel) return;
            Source = uri;
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
        }

        public void PostWebMessageAsString(string message) { Console.Out.WriteLine(message); Console.Out.Flush(); }

        public void PostSharedBufferToScript(CoreWebView2SharedBuffer buffer, CoreWebView2SharedBufferAccess access, string additionalDataAsJson)
        {
            File.WriteAllBytes(Path.Combine(env.UserDataFolder, "shared-buffer.bin"), buffer.Bytes);
            PostWebMessageAsString(additionalDataAsJson);
        }

        /// <summary>Una riga della "pagina", sul thread della finestra.</summary>
        internal void Play(string line)
        {
            line = line.Trim();
            if (line.StartsWith("{"))
            {
                if (WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs(Source, line));
            }
            else if (line.StartsWith("open "))
            {
                var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = line.Substring(5).Trim() };
                if (NewWindowRequested != null) NewWindowRequested(this, e);
            }
            else if (line.StartsWith("go ")) Navigate(line.Substring(3).Trim());
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null) return Task.FromResult(0);
            CoreWebView2 = new CoreWebView2(environment);
            TextReader input = Console.In;
            var reader = new Thread(delegate()
            {
                string line;
                while ((line = input.ReadLine()) != null && !IsDisposed)
                {
                    string l = line;
                    try { BeginInvoke(new Action(delegate { CoreWebView2.Play(l); })); } catch { return; }
                }
            });
            reader.IsBackground = true; reader.Name = "webview2-stdin";
            reader.Start();
            return Task.FromResult(0);
        }
    }
}
