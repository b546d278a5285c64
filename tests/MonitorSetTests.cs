/*
 * Drives the data-monitor setup form through a new FormRuntime on a temporary database and checks
 * the outcomes. The outcomes come from two places: the host's output Lines, where the newest
 * message is last, and rows read back with Scalar. The tests cover saving a set for DEMO_Order and
 * the log tables it creates, the summary and field-count rules that refuse a save, toolbar and
 * list enabling and disabling, cleaning a stored field the form no longer has, and the template
 * that names a table and writes its script. No test depends on another, because each starts its
 * own host.
 */
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Host;
using Kingdee.BOS.ServiceHelper;
using Xunit;

namespace Apm.Tests
{
    public class MonitorSetTests
    {
        /// <summary>
        /// Runs the query with a null context and no parameters and returns its first value as a
        /// string, so counts and flags are compared as text such as "8" or "1".
        /// </summary>
        private static string Scalar(string sql)
        {
            return DBServiceHelper.ExecuteScalar<string>(null, sql, null);
        }

        /// <summary>
        /// Choosing DEMO_Order as object type is what fills the entry grid with the order's fields,
        /// eight rows labelled by entity and caption, as the first test checks.
        /// </summary>
        private static FormRuntime NewSetForOrder()
        {
            var host = TestHost.Start();
            host.Open("BOS_DataMonitorSet");
            host.Set("FObjectType", "DEMO_Order");
            return host;
        }

        [Fact]
        public void SavingASetWritesItsRowsAndCreatesTheLogTablesOnce()
        {
            var host = NewSetForOrder();
            var names = Enumerable.Range(0, 8).Select(i => host.Current.Model.GetValue("FFieldName", i)).ToList();
            Assert.Equal(new object[] { "单据头.单据编号", "单据头.日期", "单据头.创建人", "单据头.备注", "单据头.单据状态", "Entry.物料", "Entry.数量", "Sub.说明" }, names);
            // Row 8 reads as null, which proves there are exactly eight field rows.
            Assert.Null(host.Current.Model.GetValue("FFieldName", 8));
            // Takes the single character after "row " as a digit, which works only for rows 0 to
            // 9; only the Entry and Sub rows 5, 6 and 7 report a change to the summary checkbox's
            // enabled state.
            Assert.Equal(new[] { 5, 6, 7 }, host.Lines.Where(l => l.Contains("enabled FIsSummaryField")).Select(l => l[l.IndexOf("row ") + 4] - '0'));
            // Row 0 is both summary and enabled, because a summary field that is not enabled would
            // refuse the save (see the next test).
            host.Set("FIsSummaryField", "true", 0);
            host.Set("FEnabled", "true", 0);
            host.Save();

            Assert.Contains("[BOS_DataMonitorSet] enabled FObjectType=False", host.Lines);
            // All eight rows are saved, not only the enabled one, keyed by the set's FID.
            Assert.Equal("8", Scalar("SELECT COUNT(1) FROM T_APM_MONITORENTITY WHERE FID = (SELECT FID FROM T_APM_MONITORSET WHERE FOBJECTTYPE = 'DEMO_Order')"));
            var whole = Scalar("SELECT FWHOLETABLENAME FROM T_APM_DATAMONITORMAP WHERE FFORMID = 'DEMO_Order'");
            var diff = Scalar("SELECT FDIFFTABLENAME FROM T_APM_DATAMONITORMAP WHERE FFORMID = 'DEMO_Order'");
            // The diff table name is the whole-log name with its first seven characters replaced
            // by T_APM_B, for example T_APM_A123 gives T_APM_B123.
            Assert.Equal("T_APM_B" + whole.Substring(7), diff);
            // The primary key is PK_ plus the whole-log name without its first six characters, for
            // example T_APM_A123 gives PK_A123.
            Assert.Equal("PK_" + whole.Substring(6), Scalar("SELECT name FROM sqlite_master WHERE tbl_name = '" + whole + "' AND name LIKE 'PK%'"));
            Assert.Equal("6", Scalar("SELECT COUNT(1) FROM sqlite_master WHERE tbl_name = '" + diff + "' AND type = 'index'"));

            // A second save must reuse the mapped tables, so there are still exactly two
            // T_APM_A/T_APM_B tables.
            host.Save();
            Assert.Equal("2", Scalar("SELECT COUNT(1) FROM sqlite_master WHERE type = 'table' AND (name LIKE 'T_APM_A%' OR name LIKE 'T_APM_B%')"));
        }

        [Fact]
        public void SaveIsRefusedBySummaryAndFieldCountRules()
        {
            var host = NewSetForOrder();
            // Six summary fields, one over the limit of five, so the first message refuses.
            foreach (var row in Enumerable.Range(0, 6))
            {
                host.Set("FIsSummaryField", "true", row);
            }
            host.Save();
            Assert.Equal("[BOS_DataMonitorSet] error: 最多支持启用5个摘要字段", host.Lines.Last());

            // Now five summary fields, but none enabled yet, so the next rule refuses.
            host.Set("FIsSummaryField", "false", 5);
            host.Save();
            Assert.Equal("[BOS_DataMonitorSet] error: 所有的摘要字段必须启用监控", host.Lines.Last());

            host.Set("FEnabled", "true", 0);
            host.Set("FEnabled", "true", 1);
            host.Set("FEnabled", "true", 2);
            host.Set("FEnabled", "true", 3);
            host.Set("FEnabled", "true", 4);
            // Five enabled fields against a configured maximum of 4 gives a warning that names
            // both numbers.
            host.Config("MaxDataLogFieldCount", "4");
            host.Save();
            Assert.Equal("[BOS_DataMonitorSet] warning: 当前启用监控字段数量5，已超过配置最大监控字段数量为4", host.Lines.Last());
            host.Set("FMonitorAll", "true");
            host.Save();
            Assert.Equal("[BOS_DataMonitorSet] warning: 当前配置最大监控字段数量为4，不能监控全部字段", host.Lines.Last());
            // None of the refused saves wrote a set row.
            Assert.Equal("0", Scalar("SELECT COUNT(1) FROM T_APM_MONITORSET"));
        }

        [Fact]
        public void EnableAndDisableChangeTheSetAndItsMapUnlessRefused()
        {
            var host = NewSetForOrder();
            // An unsaved set cannot be enabled; the notice asks to save first.
            host.Bar("tbLogEnabled");
            Assert.Equal("[BOS_DataMonitorSet] message(Notice): 请保存后启用/禁用", host.Lines.Last());
            host.Save();
            host.Bar("tbLogEnabled");
            Assert.Contains("[BOS_DataMonitorSet] message(Notice): 启用成功", host.Lines);
            // The two flags are joined, so "11" means the set's FLOGENABLED and the map's FENABLED
            // are both 1.
            Assert.Equal("11", Scalar("SELECT FLOGENABLED FROM T_APM_MONITORSET") + Scalar("SELECT FENABLED FROM T_APM_DATAMONITORMAP"));
            Assert.Equal("1" + "启用", Scalar("SELECT FLOGENABLED FROM T_APM_MONITORSET") + host.Current.Model.GetValue("FStatus"));
            host.Bar("tbLogCancel");
            Assert.Contains("[BOS_DataMonitorSet] message(Notice): 禁用成功", host.Lines);
            Assert.Equal("00", Scalar("SELECT FLOGENABLED FROM T_APM_MONITORSET") + Scalar("SELECT FENABLED FROM T_APM_DATAMONITORMAP"));

            // A second object, BOS_User, already has its map enabled. With MaxDataLogMonitorCount
            // 1, enabling the disabled DEMO_Order set would exceed the limit and is refused.
            host.RunSql("INSERT INTO T_APM_MONITORSET (FID, FOBJECTTYPE, FDOCUMENTSTATUS) VALUES ('other', 'BOS_User', 'Z');"
                + "INSERT INTO T_APM_DATAMONITORMAP (FFORMID, FENABLED) VALUES ('BOS_User', '1');");
            host.Config("MaxDataLogMonitorCount", "1");
            host.Bar("tbLogEnabled");
            Assert.Equal("[BOS_DataMonitorSet] error: 当前配置最多支持启用1个非预置监控对象", host.Lines.Last());
            // The BOS_User set has FDOCUMENTSTATUS 'Z'; opening it in view mode and cancelling
            // gives the notice that this status cannot be enabled or disabled.
            host.Open("BOS_DataMonitorSet", new System.Collections.Generic.Dictionary<string, string> { { "status", "VIEW" }, { "pk", "other" } });
            host.Bar("tbLogCancel");
            Assert.Equal("[BOS_DataMonitorSet] message(Notice): 暂存状态不能启用/禁用", host.Lines.Last());
        }

        [Fact]
        public void AFieldTheFormNoLongerHasIsShownInvalidAndCleaned()
        {
            var host = TestHost.Start();
            // The stored set has one row keyed FGone, a key DEMO_Order does not have, and one
            // valid row, FBillNo.
            host.RunSql("INSERT INTO T_APM_MONITORSET (FID, FOBJECTTYPE) VALUES ('old', 'DEMO_Order');"
                + "INSERT INTO T_APM_MONITORENTITY (FENTRYID, FID, FSEQ, FFIELDKEY) VALUES (1, 'old', 1, 'FGone'), (2, 'old', 2, 'FBillNo');");
            host.Open("BOS_DataMonitorSet", new System.Collections.Generic.Dictionary<string, string> { { "pk", "old" } });
            Assert.Equal("标识为FGone的字段已经失效", host.Current.Model.GetValue("FFieldName", 0));
            // Nine rows: the invalid FGone row plus all eight fields of the form, so loading adds
            // the fields the stored set lacked.
            Assert.Equal(9, host.Current.Model.GetEntityDataObject(host.Current.BusinessInfo.GetEntity("FEntity")).Count);
            // The entry toolbar's clean command drops the invalid row, leaving the eight real
            // fields.
            host.EntryBar("tbCleanInvalidField");
            Assert.DoesNotContain(host.Current.Model.GetEntityDataObject(host.Current.BusinessInfo.GetEntity("FEntity")), r => (string)r["FieldKey"] == "FGone");
            Assert.Equal(8, host.Current.Model.GetEntityDataObject(host.Current.BusinessInfo.GetEntity("FEntity")).Count);
        }

        [Fact]
        public void TheListEnablesAndDisablesTheSelectedSets()
        {
            var host = TestHost.Start();
            host.RunSql("INSERT INTO T_APM_MONITORSET (FID, FOBJECTTYPE, FDOCUMENTSTATUS) VALUES ('a', 'DEMO_Order', 'C'), ('z', 'BOS_User', 'Z');"
                + "INSERT INTO T_APM_DATAMONITORMAP (FFORMID) VALUES ('DEMO_Order'), ('BOS_User');");
            // The third argument opens the list rather than the bill; the first click below has no
            // selection and nothing is asserted for it.
            host.Open("BOS_DataMonitorSet", null, true);
            host.Bar("tbListEnabled");
            // Selecting both rows includes the 'Z' set, and that refuses the whole action,
            // including row 0.
            host.Select(0, 1);
            host.Bar("tbListEnabled");
            Assert.Equal("[BOS_DataMonitorSet] message(Notice): 暂存状态不能启用/禁用", host.Lines.Last());
            host.Select(0);
            host.Bar("tbListEnabled");
            Assert.Equal("11", Scalar("SELECT FLOGENABLED FROM T_APM_MONITORSET WHERE FID = 'a'") + Scalar("SELECT FENABLED FROM T_APM_DATAMONITORMAP WHERE FFORMID = 'DEMO_Order'"));
            // The list is refreshed after enabling, so row 0 now shows FLogEnabled=1.
            Assert.Contains("[BOS_DataMonitorSet] row 0: FObjectType=DEMO_Order, FMonitorAll=0, FLogEnabled=1, FDocumentStatus=C", host.Lines);
            // Cancel acts on the selection still held, row 0 only.
            host.Bar("tbListCancel");
            Assert.Contains("[BOS_DataMonitorSet] message(Notice): 禁用成功", host.Lines);
            Assert.Equal("00", Scalar("SELECT FLOGENABLED FROM T_APM_MONITORSET WHERE FID = 'a'") + Scalar("SELECT FENABLED FROM T_APM_DATAMONITORMAP WHERE FFORMID = 'DEMO_Order'"));
        }

        [Fact]
        public void TheTemplateNamesATableAndWritesItsScript()
        {
            var host = TestHost.Start();
            host.Open("BOS_DataMonitorSetTemplate");
            host.Bar("tbScript");
            Assert.Equal("[BOS_DataMonitorSetTemplate] error: 表名不能为空", host.Lines.Last());
            // "APM_1" has five characters, outside the 8 to 24 range the error names.
            host.Set("FTableName", "APM_1");
            host.Bar("tbScript");
            Assert.StartsWith("[BOS_DataMonitorSetTemplate] error: 表名为8-24位", host.Lines.Last());
            host.Set("FObjectType", "DEMO_Order");
            host.Bar("tbGen");
            var table = (string)host.Current.Model.GetValue("FTableName");
            Assert.Matches("^T_APM_[0-9]+$", table);
            host.Bar("tbScript");
            var script = (string)host.Current.Model.GetValue("FRemarks");
            // The script carries an ODBC-style timestamp literal, {ts'yyyy-MM-dd HH:mm:ss' }.
            Assert.Matches(@"\{ts'\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}' \}", script);
            // Splitting on a semicolon followed by a newline and subtracting one counts 16
            // statements that end that way.
            Assert.Equal(16, script.Split(new[] { ";" + System.Environment.NewLine }, System.StringSplitOptions.None).Length - 1);
            // The template's diff table is the generated name plus "B", and the map row it inserts
            // is already enabled.
            Assert.Contains("INSERT INTO T_APM_DATAMONITORMAP(FFORMID,FWHOLETABLENAME,FDIFFTABLENAME,FENABLED)VALUES('DEMO_Order','" + table + "','" + table + "B','1')", script);
        }
    }
}
