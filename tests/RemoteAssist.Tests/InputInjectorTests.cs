using System.Collections.Generic;
using System.Drawing;
using Xunit;
using N = NativeMethods;

public class InputInjectorTests
{
    static Dictionary<string, object> M(string t, string k = null, object v = null)
    {
        var m = new Dictionary<string, object> { { "t", t } };
        if (k != null) m[k] = v;
        return m;
    }

    [Fact]
    public void CornersOfTheChosenScreenLandOnItsCorners()
    {
        // Due schermi: il principale a destra, l'altro a sinistra e piu' in basso.
        Rectangle desk = new Rectangle(-1280, 0, 3200, 1080);
        foreach (Rectangle s in new[] { new Rectangle(0, 0, 1920, 1080), new Rectangle(-1280, 56, 1280, 1024) })
            foreach (int fx in new[] { 0, 1 })
                foreach (int fy in new[] { 0, 1 })
                {
                    var m = M("mm", "x", fx);
                    m["y"] = fy;
                    N.INPUT e = new InputInjector().Events(m, s, desk)[0];
                    Assert.Equal(N.MOUSEEVENTF_MOVE | N.MOUSEEVENTF_ABSOLUTE | N.MOUSEEVENTF_VIRTUALDESK, e.u.mi.dwFlags);
                    Assert.InRange(e.u.mi.dx, 0, 65535);
                    Assert.InRange(e.u.mi.dy, 0, 65535);
                    // Windows porta n al pixel inizio + n * larghezza / 65536.
                    Assert.Equal(fx == 0 ? s.Left : s.Right - 1, desk.Left + e.u.mi.dx * desk.Width / 65536);
                    Assert.Equal(fy == 0 ? s.Top : s.Bottom - 1, desk.Top + e.u.mi.dy * desk.Height / 65536);
                }
    }

    [Fact]
    public void KeysAndTextGiveKeyboardEvents()
    {
        var inj = new InputInjector();
        Rectangle r = new Rectangle(0, 0, 800, 600);
        N.INPUT down = inj.Events(M("kd", "k", 65), r, r)[0];
        N.INPUT up = inj.Events(M("ku", "k", 65), r, r)[0];
        Assert.Equal(N.INPUT_KEYBOARD, down.type);
        Assert.Equal(65, down.u.ki.wVk);
        Assert.Equal(0u, down.u.ki.dwFlags);
        Assert.Equal(65, up.u.ki.wVk);
        Assert.Equal(N.KEYEVENTF_KEYUP, up.u.ki.dwFlags);
        // Le frecce sono tasti estesi.
        Assert.Equal(N.KEYEVENTF_EXTENDEDKEY, inj.Events(M("kd", "k", 0x25), r, r)[0].u.ki.dwFlags);

        var text = inj.Events(M("txt", "text", "è!"), r, r);
        Assert.Equal(4, text.Count);
        Assert.Equal(new[] { 'è', 'è', '!', '!' }, text.ConvertAll(e => (char)e.u.ki.wScan).ToArray());
        Assert.All(text, e => Assert.Equal(0, e.u.ki.wVk));
        Assert.Equal(N.KEYEVENTF_UNICODE, text[0].u.ki.dwFlags);
        Assert.Equal(N.KEYEVENTF_UNICODE | N.KEYEVENTF_KEYUP, text[1].u.ki.dwFlags);
        Assert.Empty(inj.Events(M("ignoto"), r, r));
    }

    [Fact]
    public void StopReleasesWhatIsStillHeld()
    {
        var inj = new InputInjector();
        Rectangle r = new Rectangle(0, 0, 800, 600);
        inj.Events(M("kd", "k", 17), r, r);
        inj.Events(M("kd", "k", 16), r, r);
        inj.Events(M("ku", "k", 16), r, r);
        inj.Events(M("md", "b", 2), r, r);
        inj.Events(M("md", "b", 0), r, r);
        inj.Events(M("mu", "b", 0), r, r);
        var rel = inj.Release();
        Assert.Equal(2, rel.Count);
        Assert.Equal(N.MOUSEEVENTF_RIGHTUP, rel[0].u.mi.dwFlags);
        Assert.Equal(17, rel[1].u.ki.wVk);
        Assert.Equal(N.KEYEVENTF_KEYUP, rel[1].u.ki.dwFlags);
        Assert.Empty(inj.Release());
    }

    [Fact]
    public void KeyDownFromThePageIsReleasedAtTheEnd()
    {
        using (var page = new Page())
        {
            page.Send("{\"t\":\"kd\",\"k\":17}");
            page.Send("{\"t\":\"monitors\"}");
            Assert.NotNull(page.Next("\"monitors\""));
            var inj = page.Field<InputInjector>("input");
            var rel = page.Ui(() => inj.Release());
            Assert.Equal(17, Assert.Single(rel).u.ki.wVk);
        }
    }
}
