using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ScreenCaptureTests
{
    static readonly string Bin = Path.Combine(Program.DataDir, "webview", "shared-buffer.bin");
    static readonly Size Primary = Screen.PrimaryScreen.Bounds.Size;

    // Il fotogramma annunciato: le misure dette alla pagina e quelle del JPEG nel buffer.
    static int AssertFrame(string frame)
    {
        Assert.NotNull(frame);
        byte[] jpg = File.ReadAllBytes(Bin);
        Assert.Contains("\"size\":" + jpg.Length + ",\"w\":" + Primary.Width + ",\"h\":" + Primary.Height, frame);
        using (var img = Image.FromStream(new MemoryStream(jpg)))
        {
            Assert.Equal(Primary, img.Size);
            Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, img.RawFormat.Guid);
        }
        return jpg.Length;
    }

    [Fact]
    public void CapStartSendsAJpegOfTheScreenOneFramePerAckUntilStop()
    {
        using (var page = new Page())
        {
            File.Delete(Bin);
            Thread.Sleep(1000); // lo schermo fermo: la differenza fra i due fotogrammi e' la qualita'
            page.Send("{\"t\":\"cap-start\",\"fps\":30,\"quality\":100}");
            int first = AssertFrame(page.Next("\"frame\""));
            Assert.Null(page.Next("\"frame\"", 800)); // niente senza conferma
            page.Send("{\"t\":\"cap-start\",\"fps\":20,\"quality\":5}"); // gia' avviata: nessun fotogramma in piu'
            Assert.Null(page.Next("\"frame\"", 800));
            page.Send("{\"t\":\"cap-ack\"}");
            Assert.True(AssertFrame(page.Next("\"frame\"")) < first); // la nuova qualita'

            // Stop a cattura in corso: quel fotogramma non parte, ne' altri dopo una conferma.
            page.Ui(() => { page.Field<ScreenCapture>("capture").Ack(); Thread.Sleep(500); page.Field<ScreenCapture>("capture").Stop(); });
            page.Send("{\"t\":\"cap-ack\"}");
            Assert.Null(page.Next("\"frame\"", 1000));
        }
    }

    [Fact]
    public void MonitorSetPicksTheScreenAndAMissingScreenFallsBackToThePrimary()
    {
        using (var page = new Page())
        {
            page.Send("{\"t\":\"monitor-set\",\"i\":0}");
            Assert.Contains("\"active\":0", page.Next("\"monitors\""));
            page.Send("{\"t\":\"cap-start\",\"fps\":30,\"quality\":60}");
            AssertFrame(page.Next("\"frame\""));
            // Schermo staccato durante la condivisione: il prossimo fotogramma e' del principale.
            page.Ui(() => page.Field<ScreenCapture>("capture").SetScreen(Screen.AllScreens.Length));
            page.Send("{\"t\":\"cap-ack\"}");
            AssertFrame(page.Next("\"frame\""));
        }
    }
}
