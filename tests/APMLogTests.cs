/*
 * Drives the trace viewer, the trace list and the summary service against one seeded set of trace
 * tables. Each test first calls Trace to insert traces T1 and T0 through SQL, may add rows with
 * the Page, Request and Log helpers, and then either opens a form on the host or queries
 * MonitorRequestServiceHelper directly. Assertions read the host's output lines and the current
 * form's data object. Row numbers in those lines are zero-based: clicking row 0 of the page entry
 * selects P1, and P2 shows as row 1.
 */
using System.IO;
using System.Linq;
using Kingdee.BOS.Apm.ServiceHelper;
using Kingdee.BOS.Host;
using Xunit;

namespace Apm.Tests
{
    public class APMLogTests
    {
        private static void Page(FormRuntime host, string trace, string page, string time)
        {
            // Form id and name are fixed, so the pages of a trace differ only by id, trace and
            // time.
            host.RunSql(string.Format("INSERT INTO T_APM_TRACEPAGE VALUES ('{0}', '{1}', 'DEMO_Order', '演示订单', '2025-03-02 {2}')", page, trace, time));
        }

        /// <summary>A request; finished when it has an end time.</summary>
        private static void Request(FormRuntime host, string id, string page, string name, string begin, double ms, bool finished = true)
        {
            // An unfinished request gets a NULL end time but keeps its millisecond cost, and the
            // viewer's request filter keeps it whatever that cost is: the 2500 ms R2 survives a
            // 3000 ms minimum.
            host.RunSql(string.Format("INSERT INTO T_APM_TRACEREQUEST VALUES ('{0}', '{1}', 'A', '{2}', '2025-03-02 {3}', {4}, {5})",
                id, page, name, begin, finished ? "'2025-03-02 23:00:00'" : "NULL", ms));
        }

        private static void Log(FormRuntime host, string id, string path, string request, string method, double ms, bool sql = false, bool finished = true)
        {
            // The path holds the call nesting, as L1/L2 sits under L1, and the viewer lists logs
            // in path order. The sql flag marks a SQL call, which the summary counts, and an
            // unfinished log keeps a NULL end time.
            host.RunSql(string.Format("INSERT INTO T_APM_TRACELOG VALUES ('{0}', NULL, '{1}', '{2}', 'C', '{3}', {4}, '2025-03-02 10:00:00', {5}, NULL, '{6}')",
                id, path, request, method, ms, finished ? "'2025-03-02 10:00:01'" : "NULL", sql ? "1" : "0"));
        }

        /// <summary>Trace T1: page P1 with a 500 ms request and a running one, page P2 with a 1500 ms one.</summary>
        private static FormRuntime Trace()
        {
            var host = TestHost.Start();
            // T0 starts with no pages; later tests give it page P0 so that its requests supply the
            // normal times.
            host.RunSql("INSERT INTO T_APM_TRACE VALUES ('T1', '2025-03-02 10:00:00', NULL, 16394, '4'); INSERT INTO T_APM_TRACE VALUES ('T0', '2025-03-01 10:00:00', NULL, 16394, '4')");
            Page(host, "T1", "P1", "10:00:00");
            Page(host, "T1", "P2", "10:00:05");
            Request(host, "R1", "P1", "保存", "10:00:01", 500);
            Request(host, "R2", "P1", "提交", "10:00:02", 2500, false);
            Request(host, "R3", "P2", "审核", "10:00:06", 1500);
            Log(host, "L2", "L1/L2", "R1", "Save", 120, true);
            Log(host, "L1", "L1", "R1", "Load", 30);
            Log(host, "L3", "L3", "R1", "Check", 400);
            // L0 is unfinished, so the log filter keeps it despite its 10 ms.
            Log(host, "L0", "L0", "R1", "Wait", 10, false, false);
            return host;
        }

        private static object[] Rows(FormRuntime host, string entry, string property)
        {
            // Returns one property of each row of an entry of the current form's data object, in
            // row order.
            return ((Kingdee.BOS.Orm.DataEntity.DynamicObjectCollection)host.Current.Model.DataObject[entry]).Select(r => r[property]).ToArray();
        }

        [Fact]
        public void TheViewerListsPagesRequestsAndLogAndExportsTheTrace()
        {
            var host = Trace();
            host.Open("BOS_APMLogShow", new System.Collections.Generic.Dictionary<string, string> { { "ApmTraceId", "T1" } });
            Assert.Contains(host.Lines, l => l.StartsWith("[BOS_APMLogShow] FPageEntity row 1: PageId=P2"));

            // Clicking P1 lists its requests; the running R2 at row 1 is drawn in the green fore
            // colour.
            host.RowClick("FPageEntity", 0);
            Assert.Contains(host.Lines, l => l.StartsWith("[BOS_APMLogShow] FRequestEntity row 1: RequestId=R2"));
            Assert.Equal("[BOS_APMLogShow] forecolor FRequestEntity.Action row 1=#458B00", host.Lines.Last());
            Assert.Equal("FRequestEntity", host.Current.BusinessInfo.GetField("Action").Entity.Key);
            host.RowClick("FRequestEntity", 0);
            // Logs come in path order (L0, L1, L1/L2, L3), and each is named by its 'C' column
            // joined to its method.
            Assert.Equal(new[] { "C.Wait", "C.Load", "C.Save", "C.Check" }, Rows(host, "LogEntity", "Method"));
            // Focus moves to the slowest log, Check at 400 ms.
            Assert.Equal("[BOS_APMLogShow] focus FLogEntity row 3", host.Lines.Last());
            Assert.Contains("[BOS_APMLogShow] tab FMainTab=FTabPanelLog", host.Lines);
            // A 100 ms minimum drops Load at 30 ms but keeps the unfinished Wait.
            host.Set("FLogMinTime", "100");
            host.Click("FFilterLog");
            Assert.Equal(new[] { "C.Wait", "C.Save", "C.Check" }, Rows(host, "LogEntity", "Method"));

            // A 3000 ms minimum drops the finished R1 (500 ms) and R3 (1500 ms) and leaves only
            // the unfinished R2.
            host.Set("FMinTime", "3000");
            host.Click("FFilterRequest");
            Assert.Equal(new[] { "R2" }, Rows(host, "RequestEntity", "RequestId"));

            // Summary row 2 is R3, and its page P2 is row 1 of the page entry.
            host.RowDoubleClick("FSummary", 2);
            Assert.Equal("[BOS_APMLogShow] focus FPageEntity row 1", host.Lines.Last());

            // Export asks a yes/no question first. Answering yes writes an HTML file, the last
            // line names its server path after url=, and the report data takes the place of the
            // placeholder.
            host.Bar("FExportReport");
            Assert.Contains("YesNo", host.Lines.Last());
            host.Answer(true);
            var url = host.Lines.Last().Split(' ').First(w => w.StartsWith("url=")).Substring(4);
            var file = Kingdee.BOS.Util.PathUtils.GetPhysicalPathOfServerPath(url);
            var html = File.ReadAllText(file);
            Assert.Contains("\"RequestId\": \"R3\"", html);
            Assert.DoesNotContain("{ReportData}", html);

            // An unknown trace id still opens the viewer, but no entry rows are printed after its
            // 'opened' line.
            host.Open("BOS_APMLogShow", new System.Collections.Generic.Dictionary<string, string> { { "ApmTraceId", "NONE" } });
            Assert.DoesNotContain(host.Lines.Skip(host.Lines.FindLastIndex(l => l.Contains("opened"))), l => l.Contains(" row "));
        }

        [Fact]
        public void TheListOpensTheViewerOnTheRowsTrace()
        {
            var host = Trace();
            host.Open("BOS_APMLogShow");
            // The history bar item opens the trace list with the newest trace first, so T0 is row
            // 1.
            host.Bar("tbHistoryLog");
            Assert.Equal("BOS_APMLog", host.Current.FormId);
            Assert.Contains(host.Lines, l => l.StartsWith("[BOS_APMLog] row 1: FTraceId=T0"));
            // Double-clicking T1 shows the viewer modally and passes the trace id and StopApm=1 as
            // custom parameters.
            host.RowDoubleClick("list", 0);
            Assert.Contains("[BOS_APMLog] show BOS_APMLogShow Modal ApmTraceId=T1 StopApm=1", host.Lines);
            Assert.Equal("BOS_APMLogShow", host.Current.FormId);
            Assert.Equal(new[] { "P1", "P2" }, Rows(host, "PageEntity", "PageId"));
        }

        [Fact]
        public void TheSummaryCountsSqlAndRepeatsAndTakesTheNormalTimeFromOtherTraces()
        {
            var host = Trace();
            // L4 and L5 add two more Save calls under R1, and one of them is SQL. R1 then has Save
            // three times and SQL twice, at 120 and 200 ms.
            Log(host, "L4", "L3/L4", "R1", "Save", 200, true);
            Log(host, "L5", "L3/L5", "R1", "Save", 50, false);
            Page(host, "T0", "P0", "09:00:00");
            Request(host, "R01", "P0", "保存", "09:00:01", 300);
            Request(host, "R02", "P0", "保存", "09:00:02", 100);
            // Only T0's finished 保存 requests give the normal time, (300 + 100) / 2 = 200. The
            // unfinished R03 at 9000 ms is left out.
            Request(host, "R03", "P0", "保存", "09:00:03", 9000, false);
            var summary = MonitorRequestServiceHelper.GetPerformaceTraceView(host.Context, "T1").Summary.OperateSummarys;
            Assert.Equal(new[] { "R1", "R2", "R3" }, summary.Select(s => s.RequestId));
            Assert.Equal(2, summary[0].SQLCount);
            Assert.Equal(200, summary[0].SQLMax);
            Assert.Equal(3, summary[0].MethodRepeatCount);
            Assert.Equal(200, summary[0].NormalTime);
            // No other trace has 提交, and R2 has no logs, so both values are zero.
            Assert.Equal(0, summary[1].NormalTime);
            Assert.Equal(0, summary[1].MethodRepeatCount);
            // the earlier trace's normal time comes from T1's finished 保存 only
            Assert.Equal(500, MonitorRequestServiceHelper.GetPerformaceTraceView(host.Context, "T0").Summary.OperateSummarys[0].NormalTime);
            Assert.Empty(MonitorRequestServiceHelper.GetPerformaceTraceView(host.Context, "NONE").PageList);
        }

        [Fact]
        public void ColoursFollowTheTimeThresholds()
        {
            var host = Trace();
            Page(host, "T1", "P3", "11:00:00");
            // The six 保存 requests on P3 sit exactly on each threshold and 1 ms past it.
            double[] times = { 1000, 1001, 2000, 2001, 3000, 3001 };
            for (int i = 0; i < times.Length; i++)
            {
                Request(host, "Q" + i, "P3", "保存", "11:00:0" + i, times[i]);
            }
            Page(host, "T0", "P0", "09:00:00");
            // T0 gives 审核 and 提交 a normal time of 1000 ms each.
            Request(host, "R01", "P0", "审核", "09:00:01", 1000);
            Request(host, "R02", "P0", "提交", "09:00:01", 1000);
            // R2 becomes finished at 1501 ms, so it is judged by its time against 提交's normal
            // time.
            host.RunSql("UPDATE T_APM_TRACEREQUEST SET FTIMECONSUMING = 1501, FENDTIME = '2025-03-02 10:00:03' WHERE FREQUESTID = 'R2'");
            host.Open("BOS_APMLogShow", new System.Collections.Generic.Dictionary<string, string> { { "ApmTraceId", "T1" } });
            // 审核 1500 against 1000 is not over 1.5 times; 提交 1501 is
            Assert.Equal(new[] { "[BOS_APMLogShow] forecolor FSummary.FSOPERATENAME row 1=#ffA52A2A" }, host.Lines.Where(l => l.Contains("forecolor")));
            // Row 0, at exactly 1000 ms, prints no colour. The bands start just above 1000, 2000
            // and 3000 ms, so a time on a boundary keeps the lower band.
            host.RowClick("FPageEntity", 2);
            Assert.Equal(new[] { "row 1=#EEA2AD", "row 2=#EEA2AD", "row 3=#FF0000", "row 4=#FF0000", "row 5=#A52A2A" },
                host.Lines.Where(l => l.Contains("forecolor FRequestEntity")).Select(l => l.Substring(l.IndexOf("row"))));
        }
    }

}
