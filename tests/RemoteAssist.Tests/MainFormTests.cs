using Xunit;

public class MainFormTests
{
    [Fact]
    public void MonitorsMessageIsAnsweredWithTheScreens()
    {
        using (var page = new Page())
        {
            page.Send("{\"t\":\"monitors\"}");
            string m = page.Next("\"monitors\"");
            Assert.NotNull(m);
            Assert.Contains("\"primary\":true", m);
        }
    }
}
