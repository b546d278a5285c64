/*
 * Drives the monitor-parameter form through the test host and checks ApmConfig.MonitorParas under
 * a key of database id, underscore and user id: Cancel stores nothing, OK stores the values for
 * the current user only, and another user opening the form sees the default.
 */
using Kingdee.BOS.Apm;
using Xunit;

namespace Apm.Tests
{
    public class APMMonitorParaTests
    {
        [Fact]
        public void OkStoresTheParametersForThisUserAndCancelStoresNothing()
        {
            var host = TestHost.Start();
            var key = host.Context.DBId + "_" + host.Context.UserId;
            // Cleared first so the Cancel check cannot see an entry left by another test.
            ApmConfig.MonitorParas.Clear();
            host.Open("DEMO_Order");
            host.Open("BOS_APMMonitorPara");
            host.Set("FMinTime", "300");
            host.Click("FCancel");
            Assert.False(ApmConfig.MonitorParas.ContainsKey(key));

            host.Open("BOS_APMMonitorPara");
            host.Set("FOnlyCurrentForm", "true");
            host.Set("FMinTime", "300");
            host.Click("FOK");
            Assert.Equal(300, ApmConfig.MonitorParas[key].MinTimeConsuming);
            Assert.True(ApmConfig.MonitorParas[key].OnlySaveCurrentForm);
            Assert.Equal("DEMO_Order", host.Current.FormId);

            host.User(100);
            host.Open("BOS_APMMonitorPara");
            Assert.Equal(0m, host.Current.Model.GetValue("FMinTime"));
            host.Close();
            host.User(16394);
            host.Open("BOS_APMMonitorPara");
            Assert.Equal(300m, host.Current.Model.GetValue("FMinTime"));
        }
    }
}
