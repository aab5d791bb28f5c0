using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Appunti condivisi fra cliente e tecnico (lato cliente). Durante la sessione cio' che il
// cliente copia va al tecnico: il testo come messaggio alla pagina, file e cartelle con
// FileTransfer. Cio' che il tecnico copia o incolla finisce negli Appunti del cliente.
// Tutto sul thread della finestra: gli Appunti lo richiedono.
internal class ClipboardSync
{
    public bool Active; // solo durante una sessione le copie del cliente partono

    private readonly Action<string> post;
    private readonly FileTransfer files;
    private string own; // cio' che abbiamo messo noi negli Appunti, da non rimandare indietro

    public ClipboardSync(Control ui, Action<string> post, FileTransfer files)
    {
        this.post = post;
        this.files = files;
    }

    /// <summary>WM_CLIPBOARDUPDATE: il cliente ha copiato qualcosa.</summary>
    public void OnClipboardChanged()
    {
        if (Active) SendCurrent(false);
    }

    /// <summary>I messaggi degli Appunti arrivati dalla pagina.</summary>
    public void Handle(Dictionary<string, object> m, string type)
    {
        switch (type)
        {
            case "clip-text":  SetText(Str(m, "text")); break;
            case "clip-paste": Paste(Str(m, "text"), Str(m, "batch")); break;
            case "clip-get":   if (Active) SendCurrent(true); break;
        }
    }

    /// <summary>Manda al tecnico cio' che c'e' negli Appunti: il testo come messaggio, file e
    /// cartelle con FileTransfer. Se l'abbiamo messo noi non riparte, a meno che la pagina lo chieda.</summary>
    private void SendCurrent(bool asked)
    {
        List<string> paths = null;
        string text = null;
        try
        {
            if (Clipboard.ContainsText()) text = Clipboard.GetText(); // una copia di file da Esplora risorse non ha testo
            else if (Clipboard.ContainsFileDropList())
            {
                paths = new List<string>();
                foreach (string p in Clipboard.GetFileDropList()) paths.Add(p);
            }
        }
        catch (ExternalException) { return; } // Appunti occupati da un altro programma
        if (paths == null && text == null) return;

        string seen = paths != null ? "F" + string.Join("\n", paths) : "T" + text;
        if (seen != own) own = null;
        else if (!asked) return;
        if (paths != null) files.SendFiles(paths);
        else post("{\"t\":\"clip\",\"text\":" + new JavaScriptSerializer().Serialize(text) + "}");
    }

    private void SetText(string text)
    {
        if (string.IsNullOrEmpty(text)) return; // SetText non accetta il testo vuoto
        own = "T" + text;
        Clipboard.SetText(text);
    }

    /// <summary>Il tecnico incolla: prima negli Appunti il suo testo o i file arrivati col gruppo.</summary>
    private void Paste(string text, string batch)
    {
        if (text != null) { SetText(text); return; }
        List<string> paths = files.TakeClipBatch(batch);
        if (paths.Count == 0) return;
        var list = new StringCollection();
        list.AddRange(paths.ToArray());
        own = "F" + string.Join("\n", paths);
        Clipboard.SetFileDropList(list);
    }

    private static string Str(Dictionary<string, object> d, string k)
    {
        object v; if (!d.TryGetValue(k, out v) || v == null) return null;
        return v.ToString();
    }
}
