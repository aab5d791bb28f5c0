using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ChatPopupTests
{
    [Fact]
    public void NotifyWhileHiddenShowsOnePopupThatOpensTheChat()
    {
        using (var page = new Page())
        {
            page.Ui(() => page.Form.Hide());
            page.Send("{\"t\":\"notify\",\"text\":\"primo\"}");
            page.Send("{\"t\":\"notify\",\"text\":\"secondo\"}");
            page.Send("{\"t\":\"notify\",\"text\":\"\"}");
            page.Send("{\"t\":\"monitors\"}");
            Assert.NotNull(page.Next("\"monitors\""));

            ChatPopup[] popups = page.Ui(() => Application.OpenForms.OfType<ChatPopup>().Where(f => f.Visible).ToArray());
            Assert.Single(popups);
            string shown = page.Ui(() => string.Join("|", popups[0].Controls.OfType<Label>().Select(l => l.Text)));
            Assert.EndsWith("|primo\nsecondo", shown);

            page.Ui(() => popups[0].Controls.OfType<Button>().Single().PerformClick());
            Assert.NotNull(page.Next("\"show-chat\""));
            Assert.True(page.Ui(() => page.Form.Visible));
            Assert.True(page.Ui(() => popups[0].IsDisposed));
        }
    }
}
