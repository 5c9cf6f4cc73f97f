using Xunit;

namespace TORTELIN.Tests
{
    public class DashboardBridgeTests
    {
        // MainForm opens the dashboard page; a message from the page gets exactly one reply with its id.
        [Fact]
        public void DashboardMessageGetsOneReply() => Ui.Run(() =>
        {
            Ui.ShowMainForm();
            var dashboard = Ui.Dashboard();
            Assert.StartsWith(Ui.DashboardPrefix, dashboard.Source);
            Ui.Ask(dashboard, "{\"id\":\"1\",\"method\":\"state\"}");
            Ui.Pump(300);
            Assert.Single(Ui.Replies(dashboard, "1"));
        });
    }
}
