/*
 * Tests the data-log reports: the summary tree report, the details report, their archive variants,
 * and the diff and compare forms they open. They run against log tables built by hand in
 * HostWithVersions. That setup gives DEMO_Order bill 1001, with two entries and one sub-entry, two
 * recent versions plus one dated 40 days back, and three diff rows for batch 2; it also gives
 * DEMO_SysParam versions whose bill numbers pair an organization id with a book id. Each test
 * opens a report with parameters from Params and presses Ok to query. It then reads result rows
 * from the host's Lines through Rows. Some tests first save an archive rule through
 * BOS_DataLogBackRule, and the later reports read that rule.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Apm.Business.DataLog;
using Kingdee.BOS.Host;
using Kingdee.BOS.ServiceHelper;
using Xunit;

namespace Apm.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Columns of a whole-log table; FCREATEDATE defaults to the local time of insert, and
        /// FUPDATESTATUS starts at '0', which viewing details later changes to '1'.
        /// </summary>
        private const string LogTable = "(FID BIGINT, FFORMID VARCHAR(40), FOBJID VARCHAR(40), FBILLNO VARCHAR(100), FOPERATETYPE INT, FData NCLOB,"
            + " FCREATEID INT, FCREATEDATE DATETIME DEFAULT (datetime('now','localtime')), FUPDATESTATUS CHAR(1) DEFAULT '0', FUPDATEDATE DATETIME)";
        /// <summary>
        /// Columns of a diff table; FBATCHID ties each changed field to the FID of a whole-log
        /// version, and FENTITYID with FPARENTID places it in an entry or sub-entry row.
        /// </summary>
        private const string DiffTable = "(FID BIGINT, FBATCHID BIGINT, FOBJID VARCHAR(40), FFIELDKEY VARCHAR(50), FOLDVAL NVARCHAR(500), FOLDDISPVAL NVARCHAR(500),"
            + " FVAL NVARCHAR(500), FDISPVAL NVARCHAR(500), FENTITYORDER INT, FPARENTID VARCHAR(40), FENTITYID VARCHAR(40), FOPERATETYPE INT,"
            + " FENTITYOPERATETYPE INT, FCREATEID INT, FCREATEDATE DATETIME DEFAULT (datetime('now','localtime')))";

        /// <summary>Log tables and versions of the business bill (one bill, two versions) and of the system parameter form.</summary>
        private static FormRuntime HostWithVersions()
        {
            var host = TestHost.Start();
            // In the rows below, the two whole-log versions of bill 1001 differ only in entry 12's
            // material, and FID 3 is 40 days old, so the default one-month range excludes it. The
            // batch-2 diff rows cover a header field with multilingual JSON values, an entry field
            // on entry 12, and a sub-entry field on row 121 under entry 12. Organization 100 and
            // book 200 name the parameter bill number 100_200.
            host.RunSql("INSERT INTO T_APM_DATAMONITORMAP (FFORMID, FWHOLETABLENAME, FDIFFTABLENAME) VALUES ('DEMO_Order', 'T_APM_AORDER', 'T_APM_BORDER'),"
                + " ('DEMO_SysParam', 'T_APM_APARAM', 'T_APM_BPARAM');"
                + "CREATE TABLE T_APM_AORDER " + LogTable + "; CREATE TABLE T_APM_BORDER " + DiffTable + ";"
                + "CREATE TABLE T_APM_APARAM " + LogTable + "; CREATE TABLE T_APM_BPARAM " + DiffTable + ";"
                + "INSERT INTO T_DEMO_ORDER (FID, FBILLNO) VALUES (1001, 'SO-1');"
                + "INSERT INTO T_DEMO_ORDERENTRY (FENTRYID, FID, FSEQ) VALUES (11, 1001, 1), (12, 1001, 2);"
                + "INSERT INTO T_DEMO_ORDERSUBENTRY (FDETAILID, FENTRYID, FSEQ) VALUES (121, 12, 1);"
                + "INSERT INTO T_APM_AORDER (FID, FOBJID, FBILLNO, FOPERATETYPE, FData) VALUES"
                + " (1, '1001', 'SO-1', 1, '{\"Id\":1001,\"BillNo\":\"SO-1\",\"Entry\":[{\"Id\":12,\"Seq\":2,\"MaterialName\":\"screw\"}]}'),"
                + " (2, '1001', 'SO-1', 3, '{\"Id\":1001,\"BillNo\":\"SO-1\",\"Entry\":[{\"Id\":12,\"Seq\":2,\"MaterialName\":\"nut\"}]}');"
                + "INSERT INTO T_APM_AORDER (FID, FOBJID, FBILLNO, FOPERATETYPE, FCREATEDATE) VALUES (3, '1001', 'SO-1', 3, datetime('now', '-40 days'));"
                + "INSERT INTO T_APM_BORDER (FID, FBATCHID, FOBJID, FFIELDKEY, FOLDDISPVAL, FDISPVAL, FENTITYID, FPARENTID)"
                + " VALUES (1, 2, '1001', 'FDescription', '[{\"Key\":2052,\"Value\":\"旧\"}]', '[{\"Key\":2052,\"Value\":\"新\"}]', NULL, NULL),"
                + " (2, 2, '1001', 'FMaterialName', 'screw', 'nut', '12', NULL), (3, 2, '1001', 'FRemark', 'iron', 'steel', '121', '12');"
                + "INSERT INTO T_ORG_ORGANIZATIONS VALUES (100, '总部'); INSERT INTO T_BD_ACCOUNTBOOK VALUES (200, '主账簿');"
                + "INSERT INTO T_APM_APARAM (FID, FOBJID, FBILLNO) VALUES (5, '100_200', '100_200'), (6, '0_0', '0_0');");
            return host;
        }

        private static Dictionary<string, string> Params(params string[] pairs)
        {
            // Splits each "key=value" at '=' and keeps only the first two parts; a pair without
            // '=' or a repeated key throws.
            return pairs.Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
        }

        private static List<string> Rows(FormRuntime host, string formId, int from)
        {
            // Skips the lines written before from and strips the "[formId] " prefix, which is the
            // form id's length plus three, leaving text such as "row 1: FID=1, ...".
            return host.Lines.Skip(from).Where(l => l.StartsWith("[" + formId + "] row ")).Select(l => l.Substring(formId.Length + 3)).ToList();
        }

        [Fact]
        public void TheSummaryReportListsTheVersionsOfEachChosenObject()
        {
            var host = HostWithVersions();
            host.Open("BOS_DataMonitorTreeRpt");
            // Without other defaults the range runs from one month before today to the last second
            // of today.
            Assert.Equal(DateTime.Today.AddMonths(-1), host.Current.Model.GetValue("FQkStartDatetime"));
            Assert.Equal(DateTime.Today.AddDays(1).AddSeconds(-1), host.Current.Model.GetValue("FQkEndDatetime"));
            host.Ok();
            Assert.Equal("[BOS_DataMonitorTreeRpt] error: 请输入监控业务对象进行查询", host.Lines.Last());

            host.Set("FQkObjectType", "DEMO_Order,DEMO_SysParam");
            host.Ok();
            Assert.Contains("[BOS_DataMonitorTreeRpt] tree node DEMO_SysParam: 演示参数", host.Lines);
            // The first node, DEMO_Order, lists only FID 1 and 2; FID 3 is outside the range.
            Assert.Equal(new[] { "row 1: FID=1", "row 2: FID=2" }, Rows(host, "BOS_DataMonitorTreeRpt", 0).Select(r => r.Substring(0, r.IndexOf(','))));
            var from = host.Lines.Count;
            host.Node("FTreeView", "DEMO_SysParam");
            // The third field of each row, less an 8-character prefix, shows the bill numbers
            // named: 100_200 becomes organization_book, and 0_0 becomes 数据中心.
            Assert.Equal(new[] { "总部_主账簿", "数据中心" }, Rows(host, "BOS_DataMonitorTreeRpt", from).Select(r => r.Split(", ")[2].Substring(8)));
        }

        [Fact]
        public void TheSummaryReportComparesTwoVersionsOfOneObject()
        {
            var host = HostWithVersions();
            host.RunSql("INSERT INTO T_APM_AORDER (FID, FOBJID, FBILLNO, FOPERATETYPE, FData) VALUES (4, '1002', 'SO-2', 1, '{}')");
            host.Open("BOS_DataMonitorTreeRpt", Params("BOS_DataLogFormId=DEMO_Order"));
            host.Ok();
            var from = host.Lines.Count;
            // With no rows selected, the diff command writes nothing at all.
            host.Select();
            host.Bar("tbDiff");
            Assert.Equal(from, host.Lines.Count);
            host.Select(1);
            host.Bar("tbDiff");
            Assert.Equal("[BOS_DataMonitorTreeRpt] warning: 请选择2行数据进行对比", host.Lines.Last());
            // The two rows picked belong to different objects, 1001 and 1002, so the tree compare
            // refuses.
            host.Select(1, 3);
            host.Bar("tbTreeDiff");
            Assert.Equal("[BOS_DataMonitorTreeRpt] error: 请选择2项相同的内码数据进行对比", host.Lines.Last());
            // The rows are picked in reverse order, yet batch 1 is passed as PreBatchId and batch
            // 2 as CurBatchId.
            host.Select(2, 1);
            host.Bar("tbDiff");
            Assert.Contains("[BOS_DataMonitorTreeRpt] show BOS_DataLogDiff Modal PreBatchId=1 CurBatchId=2 BOS_DataLogDataId=1001 IsBackDataMode=False "
                + "BOS_DataLogFormId=DEMO_Order DataLogBillViewMode=False", host.Lines);
            Assert.Contains("[BOS_DataLogDiff] grid FEntity: 1 | 1 | Entry.物料 | screw | nut | Entry(序号2) | 3 | 3", host.Lines);
            host.Close();
            host.Bar("tbTreeDiff");
            Assert.Contains(host.Lines, l => l.StartsWith("[BOS_DataChangeCompare] tree FTreeViewLeft:") && l.EndsWith("物料 : screw (#FFA500)"));
            host.Close();

            // Viewing details of version 2 replaces its three hand-made diff rows with one row
            // computed from the two FData snapshots, and sets FUPDATESTATUS to '1'.
            host.Select(2);
            host.Bar("tbViewDetails");
            Assert.Equal("1", DBServiceHelper.ExecuteScalar<string>(null, "SELECT FUPDATESTATUS FROM T_APM_AORDER WHERE FID = 2", null));
            Assert.Equal(1, DBServiceHelper.ExecuteScalar<int>(null, "SELECT COUNT(1) FROM T_APM_BORDER WHERE FBATCHID = 2", 0));
            Assert.Contains("[BOS_DataLogDiff] grid FEntity: 1 | 1 | Entry.物料 | screw | nut | Entry(序号2) | 3 | 3", host.Lines);
            host.Close();
            // Once FUPDATESTATUS is '1', clicking the bill number shows the stored 'bolt' rather
            // than recomputing 'nut'.
            host.RunSql("UPDATE T_APM_BORDER SET FDISPVAL = 'bolt' WHERE FBATCHID = 2");
            host.Node("FTreeView", "DEMO_Order");
            host.Cell("FBILLNO", 2);
            Assert.Contains("[BOS_DataLogDiff] grid FEntity: 1 | 1 | Entry.物料 | screw | bolt | Entry(序号2) | 3 | 3", host.Lines);
        }

        [Fact]
        public void TheSummaryFilterTakesItsDefaultsFromTheReport()
        {
            var host = HostWithVersions();
            host.Open("BOS_DataMonitorTreeRpt", Params("QueryDays=7", "BOS_DataLogFormId=DEMO_Order"));
            // QueryDays=7 moves the start to seven days back, and the object type arrives preset;
            // with no archive rule, the tips stay hidden.
            Assert.Equal(DateTime.Today.AddDays(-7), host.Current.Model.GetValue("FQkStartDatetime"));
            Assert.Equal("[演示订单]", FormRuntime.Text(host.Current.Model.GetValue("FQkObjectType")));
            Assert.Contains("[BOS_DataMonitorTreeRptFilter] control FTips1 visible=False", host.Lines);
            Assert.Contains("[BOS_DataMonitorTreeRptFilter] control FQueryTips visible=False", host.Lines);
            host.Close();
            // One Close for the filter and one for the report.
            host.Close();

            host.Open("BOS_DataLogBackRule");
            host.Set("FEnableBackToTable", "true");
            host.Set("FBackToTableType", "1");
            // Saves a rule that archives data older than 30 days; the reports below read it.
            host.Set("FBackWhenExceedDays", "30");
            host.Click("FOK");
            host.Open("BOS_DataMonitorTreeRpt", Params("QueryDays=7", "DataLogBillViewMode=True", "BOS_DataLogFormId=DEMO_Order", "BOS_DataLogDataId=1001"));
            // In bill view mode with archiving on, the start is twelve months back despite
            // QueryDays=7, and the tip names the 30-day limit.
            Assert.Equal(DateTime.Today.AddMonths(-12), host.Current.Model.GetValue("FQkStartDatetime"));
            Assert.Contains("[BOS_DataMonitorTreeRptFilter] control FQkBillNo enabled=False", host.Lines);
            Assert.Contains("[BOS_DataMonitorTreeRptFilter] control FQkObjectType enabled=False", host.Lines);
            Assert.Contains("[BOS_DataMonitorTreeRptFilter] control FTips1 visible=True", host.Lines);
            Assert.Contains("[BOS_DataMonitorTreeRptFilter] control FQueryTips value=已启用归档规则，30天以前的数据需要进入归档查询界面查看", host.Lines);
            host.Ok();
            host.Bar("tbBackRule");
            host.Bar("tbClearRule");
            Assert.Equal(new[] { "联查模式禁止设置归档规则", "联查模式禁止设置清理规则" }, host.Lines.Skip(host.Lines.Count - 2).Select(l => l.Substring(l.IndexOf(": ") + 2)));
            var from = host.Lines.Count;
            host.Bar("tbBackQuery");
            Assert.Contains("[BOS_DataMonitorTreeRpt] message(Notice): 归档表没有数据", host.Lines);
            // The archive table is the whole-log table name plus BK.
            host.RunSql("INSERT INTO T_APM_AORDERBK (FID, FOBJID, FBILLNO, FCREATEDATE) VALUES (0, '1001', 'SO-1', datetime('now', '-40 days'))");
            host.Bar("tbBackQuery");
            // The archive report opens with QueryDays=90 and the same bill parameters, and its row
            // is the archived FID 0.
            Assert.Contains("[BOS_DataMonitorTreeRpt] show BOS_DataMonitorTreeRptBack Modal BOS_DataLogFormId=DEMO_Order DataLogBillViewMode=True QueryDays=90 BOS_DataLogDataId=1001", host.Lines);
            Assert.Contains("[BOS_DataMonitorTreeRptFilter] control FQueryTips visible=False", host.Lines.Skip(from));
            Assert.Equal(new[] { "row 1: FID=0" }, Rows(host, "BOS_DataMonitorTreeRptBack", from).Select(r => r.Substring(0, r.IndexOf(','))));
        }

        [Fact]
        public void TheDetailsReportOpenedForOneBillListsOnlyThatBillsChanges()
        {
            var host = HostWithVersions();
            host.Open("BOS_DataLogBackRule");
            host.Set("FEnableBackToTable", "true");
            // Archives by count rather than age; the details report then still lists all diff
            // rows.
            host.Set("FBackWhenExceedCount", "5");
            host.Click("FOK");
            host.RunSql("INSERT INTO T_APM_BORDER (FID, FBATCHID, FOBJID, FFIELDKEY) VALUES (4, 3, '1002', 'FDescription')");
            host.Open("BOS_MonitroDetailsRpt", Params("BOS_DataLogFormId=DEMO_Order"));
            host.Ok();
            // Four rows: the three batch-2 rows of 1001 plus FID 4 of 1002.
            Assert.Equal(4, Rows(host, "BOS_MonitroDetailsRpt", 0).Count);
            var from = host.Lines.Count;
            host.Open("BOS_MonitroDetailsRpt", Params("BOS_DataLogFormId=DEMO_Order", "DataLogBillViewMode=True", "BOS_DataLogDataId=1002"));
            host.Ok();
            Assert.Equal(new[] { "row 1: FID=4" }, Rows(host, "BOS_MonitroDetailsRpt", from).Select(r => r.Substring(0, r.IndexOf(','))));
            // The first archive query runs before any archived rows exist, and nothing is asserted
            // for it.
            host.Bar("tbBackQuery");
            host.RunSql("INSERT INTO T_APM_BORDERBK (FID, FBATCHID, FOBJID, FCREATEDATE) VALUES (8, 0, '1001', datetime('now', '-40 days')), (9, 0, '1002', datetime('now', '-40 days'))");
            host.Bar("tbBackQuery");
            // Both objects have archived rows, but bill view mode for 1002 keeps only FID 9.
            Assert.Equal(new[] { "row 1: FID=9" }, Rows(host, "BOS_MonitroDetailsBackRpt", from).Select(r => r.Substring(0, r.IndexOf(','))));
        }

        [Fact]
        public void ArchiveQueryIsRefusedWithoutArchivingOrArchiveTables()
        {
            var host = HostWithVersions();
            host.Open("BOS_DataLogBackRule");
            // Saving the rule with archiving left off makes the archive query refuse.
            host.Click("FOK");
            host.Open("BOS_MonitroDetailsRpt", Params("BOS_DataLogFormId=DEMO_Order"));
            host.Ok();
            host.Bar("tbBackQuery");
            Assert.Equal("[BOS_MonitroDetailsRpt] message(Notice): 当前没有启用归档，禁止归档查询", host.Lines.Last());
            host.Close();
            host.Open("BOS_DataMonitorTreeRpt", Params("BOS_DataLogFormId=DEMO_Order"));
            host.Ok();
            // The archive-file command opens BOS_DataLogCleanFile even though archiving is off.
            host.Bar("tbBackFile");
            Assert.Equal("BOS_DataLogCleanFile", host.Current.FormId);

            // archiving on, but the form has no log tables to archive
            host.Open("BOS_DataLogBackRule");
            host.Set("FEnableBackToTable", "true");
            host.Click("FOK");
            foreach (var report in new[] { "BOS_DataMonitorTreeRpt", "BOS_MonitroDetailsRpt" })
            {
                // ORG_Organizations has no map row, so neither report finds archive data.
                host.Open(report, Params("BOS_DataLogFormId=ORG_Organizations"));
                host.Ok();
                host.Bar("tbBackQuery");
                Assert.Equal("[" + report + "] message(Notice): 归档表没有数据", host.Lines.Last());
            }
        }

        [Fact]
        public void TheDetailsReportShowsFieldsValuesAndRowsAsTheBillDoes()
        {
            var host = HostWithVersions();
            // A monitor-all set against a field limit of 2 produces an advisory message, but the
            // query still runs.
            host.RunSql("INSERT INTO T_APM_MONITORSET (FID, FOBJECTTYPE, FMONITORALL) VALUES ('s', 'DEMO_Order', '1')");
            host.Config("MaxDataLogFieldCount", "2");
            host.Open("BOS_MonitroDetailsRpt", Params("BOS_DataLogFormId=DEMO_Order", "DataId=1001", "BatchId=2", "BillNo=SO-1", "DataLogBillViewMode=True"));
            Assert.Equal(new object[] { "1001", "2", "SO-1" }, new[] { "FQkObjId", "FQkBatchId", "FQkBillNo" }.Select(k => host.Current.Model.GetValue(k)));
            Assert.Contains("[BOS_MonitroDetailsRptFilter] control FQkBillNo enabled=False", host.Lines);
            // The field combo starts with an empty option and then lists every DEMO_Order field as
            // key=label.
            Assert.Contains("[BOS_MonitroDetailsRptFilter] combo FQkField: =, FBillNo=单据头.单据编号, FDate=单据头.日期, FCreatorId=单据头.创建人, "
                + "FDescription=单据头.备注, FDocumentStatus=单据头.单据状态, FMaterialName=Entry.物料, FQty=Entry.数量, FRemark=Sub.说明", host.Lines);
            host.Ok();
            Assert.StartsWith("[BOS_MonitroDetailsRpt] message(Advise): 演示订单对象的监控字段已超过上限2个", host.Lines.First(l => l.Contains("Advise")));
            var rows = Rows(host, "BOS_MonitroDetailsRpt", 0).Select(r => r.Split(", ")).ToList();
            // The field column shows labels instead of keys, and the multilingual old value shows
            // as its text.
            Assert.Equal(new[] { "FFIELDKEY=单据头.备注", "FFIELDKEY=Entry.物料", "FFIELDKEY=Sub.说明" }, rows.Select(r => r[4]));
            Assert.Equal("FOLDDISPVAL=旧", rows[0][5]);
            // Row info is empty for the header, the entry's sequence for an entry field, and the
            // parent chain for a sub-entry field.
            Assert.Equal(new[] { "FRowInfo=", "FRowInfo=Entry(序号2)", "FRowInfo=Entry(序号2).Sub(序号1)" }, rows.Select(r => r[13]));
        }

        [Fact]
        public void ParameterBillNumbersNameTheOrganizationAndBook()
        {
            var host = HostWithVersions();
            // The two dictionaries cache names across calls; the last call shows they are reused.
            var orgs = new ConcurrentDictionary<string, string>();
            var books = new ConcurrentDictionary<string, string>();
            Assert.Equal("数据中心", MonitorSetHelper.GetParaBillNo(host.Context, "0_0", orgs, books));
            Assert.Equal("总部_主账簿", MonitorSetHelper.GetParaBillNo(host.Context, "100_200", orgs, books));
            // A book id of 0 leaves only the organization name.
            Assert.Equal("总部", MonitorSetHelper.GetParaBillNo(host.Context, "100_0", orgs, books));
            // A number with three parts is returned unchanged.
            Assert.Equal("100_200_3", MonitorSetHelper.GetParaBillNo(host.Context, "100_200_3", orgs, books));
            // The renamed organization is not seen, because the cached name is used.
            host.RunSql("UPDATE T_ORG_ORGANIZATIONS SET FNAME = '改名'");
            Assert.Equal("总部_主账簿", MonitorSetHelper.GetParaBillNo(host.Context, "100_200", orgs, books));
        }
    }
}
