/*
 * Exercises the start, stop and stop-all monitoring commands from the desktop and mobile monitor
 * forms against an order page opened first, reading the T_APM_TRACE rows and the host's output
 * lines. It then calls ApmConfig directly to check how trace ids are kept per database, user and
 * page. The form tests depend on call order: a trace exists only after FOPENAPM, and stop or
 * stop-all clears the page's trace id.
 */
using System;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Apm;
using Kingdee.BOS.Host;
using Kingdee.BOS.ServiceHelper;
using Xunit;

namespace Apm.Tests
{
    public class APMMonitorTests
    {
        /// <summary>
        /// The column name is joined into the SQL text, so callers pass only fixed column names;
        /// the test reads a NULL FENDTIME back as null.
        /// </summary>
        private static string Trace(FormRuntime host, string column, string traceId)
        {
            return DBServiceHelper.ExecuteScalar<string>(host.Context, "SELECT " + column + " FROM T_APM_TRACE WHERE FTRACEID = @ID", null,
                new SqlParam("@ID", KDDbType.String, traceId));
        }

        /// <summary>
        /// Counts all trace rows in the table, so the expected 1 and 2 cover every start made in
        /// the test.
        /// </summary>
        private static int Traces(FormRuntime host)
        {
            return DBServiceHelper.ExecuteScalar<int>(host.Context, "SELECT COUNT(1) FROM T_APM_TRACE", 0);
        }

        [Fact]
        public void StartStopAndStopAllOnTheDesktopForm()
        {
            var host = TestHost.Start();
            // The order page is opened before the monitor form, and its TraceId is what the start
            // and stop commands set and clear.
            var page = host.Open("DEMO_Order");
            host.Open("BOS_APMMonitor");
            Assert.Contains("[BOS_APMMonitor] control FOPENAPM text=开启", host.Lines);
            Assert.Equal("[BOS_APMMonitor] control FSTOPAPM enabled=False", host.Lines.Last(l => l.Contains("FSTOPAPM enabled")));

            host.Click("FOPENAPM");
            var traceId = page.TraceId;
            Assert.Contains("[DEMO_Order] message(Advise): 已经开启监控", host.Lines);
            Assert.Equal(1, Traces(host));
            Assert.Equal("16394", Trace(host, "FUSERID", traceId));
            // The desktop form records client type "4"; the mobile test expects "8" for the same
            // start.
            Assert.Equal("4", Trace(host, "FCLIENTTYPE", traceId));
            var begin = Trace(host, "FBEGINTIME", traceId);
            Assert.NotNull(begin);
            Assert.Null(Trace(host, "FENDTIME", traceId));
            Assert.Equal("[BOS_APMMonitor] control FOPENAPM enabled=False", host.Lines.Last(l => l.Contains("FOPENAPM enabled")));
            Assert.Equal("[BOS_APMMonitor] control FSTOPAPM enabled=True", host.Lines.Last(l => l.Contains("FSTOPAPM enabled")));

            host.Click("FSHOWLOG");
            Assert.Contains(host.Lines, l => l.StartsWith("[BOS_APMMonitor] show BOS_APMLogShow Default ApmTraceId=" + traceId + " StopApm=1"));
            Assert.Equal("BOS_APMLogShow", host.Current.FormId);
            host.Close();

            host.Click("FSTOPAPM");
            Assert.Equal(1, Traces(host));
            // Stopping updates the existing row: the count stays 1 and the begin time is
            // unchanged, while FENDTIME gets a value.
            Assert.Equal(begin, Trace(host, "FBEGINTIME", traceId));
            Assert.NotNull(Trace(host, "FENDTIME", traceId));
            Assert.Equal("", page.TraceId);
            Assert.Null(ApmConfig.FindTraceId(host.Context.DBId, host.Context.UserId, page.PageId));
            Assert.Contains("[DEMO_Order] message(Advise): 已经停止监控", host.Lines);

            host.Click("FOPENAPM");
            var second = page.TraceId;
            Assert.NotEqual(traceId, second);
            host.Click("FSTOPALLAPM");
            Assert.Contains("[DEMO_Order] message(Advise): 已经停止所有监控", host.Lines);
            // Stop-all clears the page's trace id but, as asserted here, leaves the second trace
            // without an end time.
            Assert.Null(Trace(host, "FENDTIME", second));
            Assert.Equal("", page.TraceId);

            // Only lines written after this point are checked, so a stop with no running trace
            // must write neither a message nor a trace-id line; the two starts leave two trace
            // rows.
            var count = host.Lines.Count;
            host.Click("FSTOPAPM");
            Assert.DoesNotContain(host.Lines.Skip(count), l => l.Contains("message") || l.Contains("trace id"));
            Assert.Equal(2, Traces(host));
        }

        [Fact]
        public void StartStopAndStopAllOnTheMobileForm()
        {
            var host = TestHost.Start();
            var page = host.Open("DEMO_Order");
            var form = host.Open("BOS_MobAPMMonitor");
            host.Click("FOPENAPM");
            var traceId = page.TraceId;
            // On the mobile form the trace id is mirrored into the FTraceId model field, the
            // result shows as a notification, and buttons are shown or hidden instead of enabled
            // or disabled.
            Assert.Equal(traceId, form.Model.GetValue("FTraceId"));
            Assert.Equal("8", Trace(host, "FCLIENTTYPE", traceId));
            Assert.Contains("[BOS_MobAPMMonitor] notification(Notice): 已经开启监控", host.Lines);
            Assert.Equal("[BOS_MobAPMMonitor] control FSTOPAPM visible=True", host.Lines.Last(l => l.Contains("FSTOPAPM")));

            host.Click("FSTOPAPM");
            Assert.NotNull(Trace(host, "FENDTIME", traceId));
            Assert.Equal("", form.Model.GetValue("FTraceId"));
            Assert.Equal("[BOS_MobAPMMonitor] control FOPENAPM visible=True", host.Lines.Last(l => l.Contains("FOPENAPM")));

            host.Click("FOPENAPM");
            host.Click("FSTOPALLAPM");
            Assert.Contains("[BOS_MobAPMMonitor] notification(Notice): 已经停止所有监控", host.Lines);
            Assert.Equal("", form.Model.GetValue("FTraceId"));
            Assert.Null(Trace(host, "FENDTIME", page.TraceId));
        }

        [Fact]
        public void PagesAndUsersAreKeptApartAndStopAllEndsOnlyThatUsersPages()
        {
            // Entries are keyed by database id, user id and page id: page a holds T1, T3 and T4
            // under different users and databases, and user 3 finds nothing.
            string a = Guid.NewGuid().ToString(), b = Guid.NewGuid().ToString();
            ApmConfig.OpenApm("db", "1");
            ApmConfig.SetPageTraceId("db", 1, a, "T1");
            ApmConfig.SetPageTraceId("db", 1, b, "T2");
            ApmConfig.SetPageTraceId("db", 2, a, "T3");
            ApmConfig.SetPageTraceId("other", 1, a, "T4");
            Assert.Equal("T1", ApmConfig.FindTraceId("db", 1, a));
            Assert.Equal("T3", ApmConfig.FindTraceId("db", 2, a));
            Assert.Null(ApmConfig.FindTraceId("db", 3, a));

            // StopApm returns true only when it removes an entry, so a second call on the same
            // page returns false and page b keeps its entry.
            Assert.True(ApmConfig.StopApm("db", "1", a));
            Assert.False(ApmConfig.StopApm("db", "1", a));
            Assert.Equal("T2", ApmConfig.FindTraceId("db", 1, b));

            // StopAllApm removes every page of database "db" and user 1, including page b, while
            // user 2 and database "other" keep theirs; with nothing left the next call returns
            // false.
            Assert.True(ApmConfig.StopAllApm("db", "1", a));
            Assert.Null(ApmConfig.FindTraceId("db", 1, b));
            Assert.Equal("T3", ApmConfig.FindTraceId("db", 2, a));
            Assert.Equal("T4", ApmConfig.FindTraceId("other", 1, a));
            Assert.False(ApmConfig.StopAllApm("db", "1", a));
        }
    }
}
