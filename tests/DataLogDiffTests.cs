/*
 * Builds an order bill with two logged versions in log tables and checks how the data-log diff is
 * computed, stored and shown. HostWithVersions registers a whole-data table and a diff table for
 * DEMO_Order, writes the current bill rows and adds two JSON snapshots as batches 1 and 2. The
 * tests then open the diff form, the diff options form and the tree compare form through the host,
 * or call DataLogServiceHelper directly. Grid and Text turn output lines and diff details into
 * short strings, so a whole result is compared in one assertion.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Apm.App.Core.DataLog;
using Kingdee.BOS.Apm.ServiceHelper.DataLog;
using Kingdee.BOS.Host;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Xunit;

namespace Apm.Tests
{
    public class DataLogDiffTests
    {
        /// <summary>
        /// Base columns of the diff table without FENTITYOPERATETYPE; HostWithVersions appends that
        /// column by default, and one test passes an empty string to get a table without it.
        /// </summary>
        private const string DiffColumns = "FID BIGINT, FBATCHID BIGINT, FOBJID VARCHAR(40), FFIELDKEY VARCHAR(50), FOLDVAL NVARCHAR(500),"
            + " FOLDDISPVAL NVARCHAR(500), FVAL NVARCHAR(500), FDISPVAL NVARCHAR(500), FENTITYORDER INT, FPARENTID VARCHAR(40), FENTITYID VARCHAR(40),"
            + " FOPERATETYPE INT, FCREATEID INT, FCREATEDATE DATETIME";

        // Version 1 and 2 of bill 1001: date, creator (base data), note (multi-language) and picture changed; entry row 12
        // changed with its sub-entry row 121, row 13 deleted, row 14 added.
        private const string Version1 = "{'Id':1001,'BillNo':'SO-1','Date':'2026-01-01','CreatorId_Id':16394,'CreatorId':{'Id':16394,'Name':'administrator'},"
            + "'Description':[{'Key':2052,'Value':'首单'}],'Image':'a.png','Entry':[{'Id':11,'Seq':1,'MaterialName':'bolt','Qty':10},"
            + "{'Id':12,'Seq':2,'MaterialName':'screw','Qty':5,'SubEntry':[{'Id':121,'Seq':1,'Remark':'iron'}]},{'Id':13,'Seq':3,'MaterialName':'washer','Qty':1}]}";
        private const string Version2 = "{'Id':1001,'BillNo':'SO-1','Date':'2026-01-05','CreatorId_Id':100,'CreatorId':{'Id':100,'Name':'张三'},"
            + "'Description':[{'Key':2052,'Value':'加急'}],'Image':'b.png','Entry':[{'Id':11,'Seq':1,'MaterialName':'bolt','Qty':10},"
            + "{'Id':12,'Seq':2,'MaterialName':'nut','Qty':5,'SubEntry':[{'Id':121,'Seq':1,'Remark':'steel'}]},{'Id':14,'Seq':3,'MaterialName':'gasket','Qty':2}]}";

        /// <summary>The bill as it is now, its log tables (the diff table with the given extra columns) and its two versions.</summary>
        private static FormRuntime HostWithVersions(string diffExtraColumns = ", FENTITYOPERATETYPE INT")
        {
            var host = TestHost.Start();
            DataMonitorHelper.ClearCache("DEMO_Order");
            // The current bill keeps entry rows 11, 12 and 14 and sub-entry row 121, matching
            // Version2, where row 13 is gone and row 14 is new; user 100 is added so its name can
            // be shown as the creator.
            host.RunSql("INSERT INTO T_APM_DATAMONITORMAP (FFORMID, FWHOLETABLENAME, FDIFFTABLENAME) VALUES ('DEMO_Order', 'T_APM_AORDER', 'T_APM_BORDER');"
                + "CREATE TABLE T_APM_AORDER (FID BIGINT, FFORMID VARCHAR(40), FOBJID VARCHAR(40), FBILLNO VARCHAR(100), FOPERATETYPE INT, FData NCLOB,"
                + " FCREATEID INT, FCREATEDATE DATETIME, FUPDATESTATUS CHAR(1) DEFAULT '0', FUPDATEDATE DATETIME);"
                + "CREATE TABLE T_APM_BORDER (" + DiffColumns + diffExtraColumns + ");"
                + "INSERT INTO T_SEC_USER VALUES (100, '张三'); INSERT INTO T_DEMO_ORDER (FID, FBILLNO) VALUES (1001, 'SO-1');"
                + "INSERT INTO T_DEMO_ORDERENTRY (FENTRYID, FID, FSEQ) VALUES (11, 1001, 1), (12, 1001, 2), (14, 1001, 3);"
                + "INSERT INTO T_DEMO_ORDERSUBENTRY (FDETAILID, FENTRYID, FSEQ) VALUES (121, 12, 1);");
            // Version 1 is batch 1 with operate type 1 by user 16394, and version 2 is batch 2
            // with operate type 3 by user 100; the diff form shows batch 2's operate type 3 in its
            // title.
            AddVersion(1, 1, 16394, "2026-01-01 10:00:00", Version1);
            AddVersion(2, 3, 100, "2026-01-02 09:30:00", Version2);
            return host;
        }

        /// <summary>
        /// Writes one snapshot row into the whole-data table with the batch id as FID; the single
        /// quotes of the constants become double quotes here, so FDATA holds valid JSON.
        /// </summary>
        private static void AddVersion(long batchId, int operateType, long userId, string date, string data)
        {
            DBServiceHelper.Execute(null, "INSERT INTO T_APM_AORDER (FID, FOBJID, FBILLNO, FOPERATETYPE, FCREATEID, FCREATEDATE, FDATA)"
                + " VALUES (@FID, '1001', 'SO-1', @OP, @USER, @DATE, @DATA)", new List<SqlParam>
                {
                    new SqlParam("@FID", KDDbType.Int64, batchId), new SqlParam("@OP", KDDbType.Int32, operateType), new SqlParam("@USER", KDDbType.Int64, userId),
                    new SqlParam("@DATE", KDDbType.String, date), new SqlParam("@DATA", KDDbType.String, data.Replace('\'', '"'))
                });
        }

        /// <summary>
        /// Builds the form parameters for bill 1001 of DEMO_Order; each extra "name=value" string
        /// is split on '=' and set after the defaults, so it can override one or add a key such as
        /// isViewDetails.
        /// </summary>
        private static Dictionary<string, string> Params(string preBatchId, string curBatchId, params string[] more)
        {
            var pairs = new Dictionary<string, string>
            {
                ["PreBatchId"] = preBatchId, ["CurBatchId"] = curBatchId, ["BOS_DataLogDataId"] = "1001", ["BOS_DataLogFormId"] = "DEMO_Order",
                ["IsBackDataMode"] = "False", ["DataLogBillViewMode"] = "False"
            };
            foreach (var pair in more.Select(p => p.Split('=')))
            {
                pairs[pair[0]] = pair[1];
            }
            return pairs;
        }

        private static List<string> Grid(FormRuntime host, int from)
        {
            // Keeps only grid lines from index from onward and cuts the 32-character prefix
            // "[BOS_DataLogDiff] grid FEntity: ", leaving the row's cells as the host printed
            // them.
            return host.Lines.Skip(from).Where(l => l.StartsWith("[BOS_DataLogDiff] grid FEntity: ")).Select(l => l.Substring(32)).ToList();
        }

        private static string Text(DataLogDiffDetails d)
        {
            // Joins key, old>new value id, old>new display value, entity id/parent id and entity
            // operate type; a head field has empty ids around the slash, so the date change ends
            // in " / 3".
            return string.Format("{0} {1}>{2} {3}>{4} {5}/{6} {7}", d.Key, d.OldValueId, d.ValueId, d.OldValue, d.Value, d.EntityId, d.ParentId, d.EntityOpeateType);
        }

        [Fact]
        public void ComparingTwoVersionsShowsEachChangedFieldAndTheOptionsShowAllColumns()
        {
            var host = HostWithVersions();
            // Previous batch 1 against current batch 2; the title shows batch 2's bill number and
            // operate type 3.
            host.Open("BOS_DataLogDiff", Params("1", "2"));
            Assert.Contains("[BOS_DataLogDiff] opened FBatchIdTitle=2, FDataIdTitle=1001, FBillNoTitle=SO-1, FOperateTypeTitle=3", host.Lines);
            Assert.Contains("[BOS_DataLogDiff] columns FEntity: FFIELDKEY,FOLDVALUE,FNEWVALUE,FROWINFO,FOPERATETYPE,FENTITYOPERATETYPE", host.Lines);
            // Head fields show "/" as row info and changed entry and sub-entry rows give their
            // sequence path; the added row 14 has entity operate type 1 with empty old values, and
            // the deleted row 13 has type 2 with empty new values and no row info.
            Assert.Equal(new[]
            {
                "1 | 1 | 单据头.日期 | 2026-01-01 | 2026-01-05 | / | 3 | 3",
                "2 | 2 | 单据头.创建人 | administrator | 张三 | / | 3 | 3",
                "3 | 3 | 单据头.备注 | 首单 | 加急 | / | 3 | 3",
                "4 | 4 | Entry.物料 | screw | nut | Entry(序号2) | 3 | 3",
                "5 | 5 | Sub.说明 | iron | steel | Entry(序号2).Sub(序号1) | 3 | 3",
                "6 | 6 | Entry.物料 |  | gasket | Entry(序号3) | 3 | 1",
                "7 | 7 | Entry.数量 |  | 2 | Entry(序号3) | 3 | 1",
                "8 | 8 | Entry.物料 | washer |  |  | 3 | 2",
                "9 | 9 | Entry.数量 | 1 |  |  | 3 | 2"
            }, Grid(host, 0));

            // Closing the options form without saving must not refresh the diff form; only the
            // saved FViewType "1" adds the creator, date, value id, entity, bill number, object id
            // and batch columns on close.
            host.Open("BOS_DataLogDiffPara");
            host.Close();
            Assert.DoesNotContain("[BOS_DataLogDiff] refresh", host.Lines);
            host.Open("BOS_DataLogDiffPara");
            host.Set("FViewType", "1");
            host.Save();
            // Lines are counted before Close, so the column and grid checks see only what the
            // refresh on close printed; grid index 1 is the creator change with its extra cells.
            var from = host.Lines.Count;
            host.Close();
            Assert.Equal("BOS_DataLogDiff", host.Current.FormId);
            Assert.Contains("[BOS_DataLogDiff] columns FEntity: FFIELDKEY,FOLDVALUE,FNEWVALUE,FROWINFO,FOPERATETYPE,FENTITYOPERATETYPE,"
                + "FCREATENAME,FCREATEDATE,FOLDVALID,FVALID,FENTITYID,FBillNo,FOBJID,FBatchId", host.Lines.Skip(from));
            Assert.Equal("2 | 2 | 单据头.创建人 | administrator | 张三 | / | 3 | 3 | 张三 | 2026-01-02 09:30:00 | 16394 | 100 |  | SO-1 | 1001 | 2", Grid(host, from)[1]);
        }

        [Fact]
        public void ViewingDetailsWritesTheBatchOnceThenReadsTheStoredRows()
        {
            var host = HostWithVersions();
            // Calculated twice for batch 2 but stored once: 9 rows in the diff table, and
            // FUPDATESTATUS of batch 2 turns to "1" while batch 1 stays "0".
            DataLogServiceHelper.CalculateDiffData(host.Context, "DEMO_Order", "1001", 2);
            DataLogServiceHelper.CalculateDiffData(host.Context, "DEMO_Order", "1001", 2);
            Assert.Equal(9, DBServiceHelper.ExecuteScalar<int>(null, "SELECT COUNT(1) FROM T_APM_BORDER WHERE FBATCHID = 2", 0));
            Assert.Equal("1", DBServiceHelper.ExecuteScalar<string>(null, "SELECT FUPDATESTATUS FROM T_APM_AORDER WHERE FID = 2", null));
            Assert.Equal("0", DBServiceHelper.ExecuteScalar<string>(null, "SELECT FUPDATESTATUS FROM T_APM_AORDER WHERE FID = 1", null));

            // A changed stored display value shows up in the grid, so the details view reads the
            // stored rows; FENTITYID '12' matches only the material change of entry row 12,
            // because the sub-entry change carries 121.
            host.RunSql("UPDATE T_APM_BORDER SET FDISPVAL = 'bolt' WHERE FENTITYID = '12'");
            host.Open("BOS_DataLogDiff", Params("0", "2", "isViewDetails=True", "DiffTableName=T_APM_BORDER", "WholeTableName=T_APM_AORDER"));
            var grid = Grid(host, 0);
            Assert.Equal(9, grid.Count);
            Assert.Equal("4 | 4 | Entry.物料 | screw | bolt | Entry(序号2) | 3 | 3", grid[3]);

            // a stored row whose values match gets no grid row; the others keep their place in the grid and the model
            host.Close();
            // With the date row's new value set equal to its old one, that row is dropped: 8 grid
            // rows remain, the material change moves from number 4 to 3, and model rows 0 to 7
            // hold the same field keys as the grid.
            host.RunSql("UPDATE T_APM_BORDER SET FDISPVAL = FOLDDISPVAL WHERE FFIELDKEY = 'FDate'");
            var from = host.Lines.Count;
            host.Open("BOS_DataLogDiff", Params("0", "2", "isViewDetails=True", "DiffTableName=T_APM_BORDER", "WholeTableName=T_APM_AORDER"));
            grid = Grid(host, from);
            Assert.Equal("3 | 3 | Entry.物料 | screw | bolt | Entry(序号2) | 3 | 3", grid[2]);
            Assert.Equal(grid.Select(g => g.Split(" | ")[2]), Enumerable.Range(0, 8).Select(i => host.Current.Model.GetValue("FFIELDKEY", i)));

            // the first version against none: every value is added
            DataLogServiceHelper.CalculateDiffData(host.Context, "DEMO_Order", "1001", 1);
            // All 11 stored rows of batch 1 have operate type 1 and entity operate type 1, so
            // DISTINCT returns a single row.
            Assert.Equal(new[] { "1", "1" }, DBServiceHelper.ExecuteDataSet(null, "SELECT DISTINCT FOPERATETYPE, FENTITYOPERATETYPE FROM T_APM_BORDER WHERE FBATCHID = 1")
                .Tables[0].Rows[0].ItemArray.Select(v => v.ToString()));
            Assert.Equal(11, DBServiceHelper.ExecuteScalar<int>(null, "SELECT COUNT(1) FROM T_APM_BORDER WHERE FBATCHID = 1", 0));
        }

        [Fact]
        public void ADiffTableOfAnOlderVersionGetsItsMissingColumnAndTheNextTryShowsTheRows()
        {
            // An empty extra-column string creates the diff table without FENTITYOPERATETYPE, and
            // the stored row is written without it.
            var host = HostWithVersions("");
            host.RunSql("INSERT INTO T_APM_BORDER (FID, FBATCHID, FOBJID, FFIELDKEY, FOLDDISPVAL, FDISPVAL, FOPERATETYPE, FCREATEID)"
                + " VALUES (1, 2, '1001', 'FBillNo', 'SO-0', 'SO-1', 3, 100)");
            var details = Params("0", "2", "isViewDetails=True", "DiffTableName=T_APM_BORDER", "WholeTableName=T_APM_AORDER");
            host.Open("BOS_DataLogDiff", details);
            // The first open reports the missing column in an error line; the second open lists
            // the stored row, with 0 in the entity operate type cell.
            Assert.Equal("[BOS_DataLogDiff] error: 请稍后查询，错误原因：SQLite Error 1: 'no such column: T1.FENTITYOPERATETYPE'.", host.Lines.Last());
            host.Close();
            host.Open("BOS_DataLogDiff", details);
            Assert.Equal(new[] { "1 | 1 | 单据头.单据编号 | SO-0 | SO-1 | / | 3 | 0" }, Grid(host, 0));

            // IsMissExtendField answers false for a missing FQTY column and for a "no such table"
            // message even when it names FPARENTID.
            Assert.False(DataLogServiceHelper.IsMissExtendField(host.Context, "SQLite Error 1: 'no such column: T1.FQTY'."));
            Assert.False(DataLogServiceHelper.IsMissExtendField(host.Context, "SQLite Error 1: 'no such table: FPARENTID'."));

            // writing a batch into such a table adds the column too
            host.RunSql("DROP TABLE T_APM_BORDER; CREATE TABLE T_APM_BORDER (" + DiffColumns.Replace(" FPARENTID VARCHAR(40),", "") + ")");
            DataLogServiceHelper.CalculateDiffData(host.Context, "DEMO_Order", "1001", 2);
            Assert.Equal(1, DBServiceHelper.ExecuteScalar<int>(null, "SELECT COUNT(1) FROM T_APM_BORDER WHERE FPARENTID = '12' AND FENTITYOPERATETYPE = 3", 0));
        }

        [Fact]
        public void TheDiffComparesHeadEntryRowsAndSubEntriesOfTheMonitoredFields()
        {
            var host = HostWithVersions();
            // Here the diff comes back as an object whose header carries bill number, object id,
            // batch 2 and operate type 3.
            var diff = DataLogServiceHelper.CalculateDiffData(host.Context, "DEMO_Order", "1001", 2, 1, false);
            Assert.Equal(new[] { "SO-1", "1001", "2", "3" }, new object[] { diff.BillNo, diff.DataId, diff.BatchId, diff.OperateType }.Select(v => v.ToString()));
            Assert.Equal(new[]
            {
                "FDate 2026-01-01>2026-01-05 2026-01-01>2026-01-05 / 3",
                "FCreatorId 16394>100 administrator>张三 / 3",
                "FDescription [{\"Key\":2052,\"Value\":\"首单\"}]>[{\"Key\":2052,\"Value\":\"加急\"}] [{\"Key\":2052,\"Value\":\"首单\"}]>[{\"Key\":2052,\"Value\":\"加急\"}] / 3",
                "FMaterialName screw>nut screw>nut 12/ 3",
                "FRemark iron>steel iron>steel 121/12 3",
                "FMaterialName >gasket >gasket 14/ 1",
                "FQty >2 >2 14/ 1",
                "FMaterialName washer> washer> 13/ 2",
                "FQty 1> 1> 13/ 2"
            }, diff.DiffDetails.Select(Text));
            // Every detail carries batch 2's operate type, user 100, creation date and batch id.
            Assert.All(diff.DiffDetails, d => Assert.Equal("3 100 2026-01-02 09:30:00 2", d.OpeateType + " " + d.OpeateUser + " " + FormRuntime.Text(d.OperateDate) + " " + d.BatchId));

            // A monitor set for DEMO_Order that does not monitor all fields: FQty and FRemark
            // enabled, FDate disabled, so only the remark change and the quantity changes of added
            // row 14 and deleted row 13 remain.
            host.RunSql("INSERT INTO T_APM_MONITORSET (FID, FOBJECTTYPE, FMONITORALL) VALUES ('s', 'DEMO_Order', '0');"
                + "INSERT INTO T_APM_MONITORENTITY (FENTRYID, FID, FFIELDKEY, FENABLED) VALUES (1, 's', 'FQty', '1'), (2, 's', 'FRemark', '1'), (3, 's', 'FDate', '0')");
            DataMonitorHelper.ClearCache("DEMO_Order");
            diff = DataLogServiceHelper.CalculateDiffData(host.Context, "DEMO_Order", "1001", 2, 1, false);
            DataMonitorHelper.ClearCache("DEMO_Order");
            Assert.Equal(new[] { "FRemark", "FQty", "FQty" }, diff.DiffDetails.Select(d => d.Key));
        }

        [Fact]
        public void TheTreeCompareColoursTheDifferencesSyncsClicksAndExports()
        {
            var host = HostWithVersions();
            // PreBatchId 2 and CurBatchId 1 with the whole-data table name; the left side shows
            // version 1 by user 16394 and the right side version 2 by user 100.
            host.Open("BOS_DataChangeCompare", Params("2", "1", "TableName=T_APM_AORDER"));
            Assert.Contains("[BOS_DataChangeCompare] opened FUserIdLeft=administrator, FDatetimeLeft=2026-01-01 10:00:00, FUserIdRight=张三, FDatetimeRight=2026-01-02 09:30:00", host.Lines);
            // Orange #FFA500 marks changed values, red #FF0000 the row only on the left and green
            // #00FF00 the row only on the right.
            Assert.Contains("[BOS_DataChangeCompare] control FLabelModify backcolor=#FFA500", host.Lines);
            var labels = host.Lines.FindIndex(l => l.Contains("FLabelDel"));
            // Takes tree lines written before the first FLabelDel line, without the 44-character
            // "[BOS_DataChangeCompare] tree FTreeViewLeft: " prefix; the check starts at the last
            // date node, so only the final rendering is compared, and each level indents two
            // spaces.
            var left = host.Lines.Take(labels).Where(l => l.StartsWith("[BOS_DataChangeCompare] tree FTreeViewLeft: ")).Select(l => l.Substring(44)).ToList();
            Assert.Equal(new[]
            {
                "__Date 日期 : 2026-01-01 (#FFA500)", "__CreatorId_Id 创建人 : 16394 (#FFA500)", "__Description 备注 : 首单 (#FFA500)", "__Entry Entry",
                "  FEntry_11 11", "  FEntry_12 12", "    FEntry_12_MaterialName 物料 : screw (#FFA500)", "    FEntry_12_SubEntry Sub", "      FSubEntry_121 121",
                "        FSubEntry_121_Remark 说明 : iron (#FFA500)", "  FEntry_13 13 (#FF0000)", "    FEntry_13_MaterialName 物料 : washer (#FF0000)",
                "    FEntry_13_Qty 数量 : 1 (#FF0000)"
            }, left.Skip(left.LastIndexOf("__Date 日期 : 2026-01-01 (#FFA500)")));
            Assert.Contains("[BOS_DataChangeCompare] tree FTreeViewRight:   FEntry_14 14 (#00FF00)", host.Lines);

            // Clicking a node on the left selects and then expands the node with the same key on
            // the right, the last two output lines.
            host.Node("FTreeViewLeft", "FEntry_12");
            Assert.Equal(new[] { "[BOS_DataChangeCompare] tree FTreeViewRight select FEntry_12", "[BOS_DataChangeCompare] tree FTreeViewRight expand FEntry_12" },
                host.Lines.Skip(host.Lines.Count - 2));

            // The export shows a hidden download frame; the path after "url=" (IndexOf plus 4
            // characters) maps to the workbook, whose first column lists 1 and 2 below the header.
            host.Bar("tbExport");
            var url = host.Lines.Last();
            Assert.StartsWith("[BOS_DataChangeCompare] show BOS_FileDownLoad HiddenFrame url=", url);
            using (var book = new ClosedXML.Excel.XLWorkbook(PathUtils.GetPhysicalPathOfServerPath(url.Substring(url.IndexOf("url=") + 4))))
            {
                Assert.Equal(new[] { "1", "2" }, book.Worksheet(1).Column(1).CellsUsed().Skip(1).Select(c => c.GetString()));
            }

            host.Close();
            // An empty CurBatchId stops the compare with an error line.
            host.Open("BOS_DataChangeCompare", Params("2", "", "TableName=T_APM_AORDER"));
            Assert.Equal("[BOS_DataChangeCompare] error: 无法获取必要的参数，不能对比数据", host.Lines.Last());
        }
    }
}
