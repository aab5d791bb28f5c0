using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ClipboardSyncTests
{
    // Sotto Mono WM_CLIPBOARDUPDATE non arriva: lo si consegna alla WndProc della finestra.
    static void Copied(Page p)
    {
        p.Ui(delegate
        {
            var m = Message.Create(p.Form.Handle, 0x031D, IntPtr.Zero, IntPtr.Zero);
            typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(p.Form, new object[] { m });
        });
    }

    static void Until(Page p, Func<bool> f) { Assert.True(SpinWait.SpinUntil(() => p.Ui(f), 5000)); }

    [Fact]
    public void ClipTextThenClipGetGivesTheSameTextBack()
    {
        using (var page = new Page())
        {
            page.Send("{\"t\":\"session\",\"active\":true}");
            page.Send("{\"t\":\"clip-text\",\"text\":\"Ciao è \\\"x\\\"\\nriga\"}");
            page.Send("{\"t\":\"clip-get\"}");
            Assert.Equal("{\"t\":\"clip\",\"text\":\"Ciao è \\\"x\\\"\\nriga\"}", page.Next("\"t\":\"clip\""));
        }
    }

    [Fact]
    public void OnlyTheCustomersCopiesDuringASessionAreSent()
    {
        using (var page = new Page())
        {
            page.Ui(() => Clipboard.SetText("fuori sessione"));
            Copied(page);
            page.Send("{\"t\":\"clip-get\"}");
            page.Send("{\"t\":\"session\",\"active\":true}");
            page.Send("{\"t\":\"clip-text\",\"text\":\"dal tecnico\"}");
            Until(page, () => Clipboard.GetText() == "dal tecnico");
            Copied(page); // la nostra copia non torna indietro
            page.Ui(() => Clipboard.SetText("dal cliente"));
            Copied(page);
            Assert.Equal("{\"t\":\"clip\",\"text\":\"dal cliente\"}", page.Next("\"t\":\"clip\""));
        }
    }

    [Fact]
    public void ClipPastePutsTextOrTheReceivedBatchOnTheClipboard()
    {
        using (var page = new Page())
        {
            page.Send("{\"t\":\"clip-paste\",\"text\":\"incolla\"}");
            Until(page, () => Clipboard.GetText() == "incolla");
            page.Send("{\"t\":\"fw-open\",\"id\":\"f1\",\"name\":\"nota.txt\",\"clip\":\"b1\"}");
            page.Send("{\"t\":\"fw-chunk\",\"id\":\"f1\",\"b64\":\"QUJD\"}");
            page.Send("{\"t\":\"fw-close\",\"id\":\"f1\"}");
            string done = page.Next("fw-done");
            page.Send("{\"t\":\"clip-paste\",\"batch\":\"altro\"}"); // gruppo mai arrivato: Appunti come prima
            page.Send("{\"t\":\"monitors\"}");
            page.Next("\"monitors\"");
            Assert.Equal("incolla", page.Ui(() => Clipboard.GetText()));
            page.Send("{\"t\":\"clip-paste\",\"batch\":\"b1\"}");
            Until(page, () => Clipboard.ContainsFileDropList());
            string path = page.Ui(() => Clipboard.GetFileDropList()[0]);
            Assert.Contains("\"path\":\"" + path.Replace("\\", "\\\\") + "\"", done);
            Assert.Equal("ABC", File.ReadAllText(path));
        }
    }

    [Fact]
    public void ACopiedFileGoesOutThroughFpickedAndFdata()
    {
        string file = Path.Combine(Path.GetTempPath(), "copiato-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(file, "ABC");
        using (var page = new Page())
        {
            page.Ui(delegate { var l = new StringCollection(); l.Add(file); Clipboard.SetFileDropList(l); });
            page.Send("{\"t\":\"session\",\"active\":true}");
            page.Send("{\"t\":\"monitors\"}");
            page.Next("\"monitors\"");
            Copied(page);
            Assert.Contains("\"name\":\"" + Path.GetFileName(file) + "\",\"size\":3", page.Next("\"fpicked\""));
            Assert.Contains("\"b64\":\"QUJD\"", page.Next("\"fdata\""));
            Assert.NotNull(page.Next("\"fdata-end\""));
        }
        File.Delete(file);
    }
}
