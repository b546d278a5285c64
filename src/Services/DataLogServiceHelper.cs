/*
 * Reads a business object's data-log table mapping and turns stored versions of a record into
 * field-level differences. Each version is a whole-table row whose FDATA column holds the record
 * as JSON. DiffCalculator loads the current and previous versions and walks the header, entry rows
 * and sub-entry rows from the form metadata. For each changed monitored field it adds one
 * DataLogDiffDetails, plus an entry in a parallel list of row orders. The first CalculateDiffData
 * overload only returns that result, while the second finds the previous version itself, rewrites
 * the batch's diff rows and marks the batch processed. GenBackupTable creates archive copies of
 * the tables, and AddExtendFields adds columns that older diff tables lack.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Apm.App.Core.DataLog;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.ServiceHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Apm.ServiceHelper.DataLog
{
    /// <summary>
    /// 业务对象的日志表
    /// </summary>
    public class DataLogMonitor
    {
        /// <summary>
        /// Names of the live whole and diff tables and their archive copies. All four stay null
        /// when the form has no mapping row.
        /// </summary>
        public string WholeTableName { get; set; }
        public string DiffTableName { get; set; }
        public string WholeBackTable { get; set; }
        public string DiffBackTable { get; set; }
    }

    /// <summary>
    /// 两个版本的差异
    /// </summary>
    public class DataLogDiff
    {
        public string BillNo { get; set; }
        public string DataId { get; set; }
        public long BatchId { get; set; }
        public int OperateType { get; set; }
        /// <summary>
        /// Starts as an empty list, so details can be added without a null check.
        /// </summary>
        public List<DataLogDiffDetails> DiffDetails { get; set; } = new List<DataLogDiffDetails>();
    }

    /// <summary>
    /// 一个字段的差异
    /// </summary>
    public class DataLogDiffDetails
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string OldValue { get; set; }
        public string ValueId { get; set; }
        public string OldValueId { get; set; }
        public string EntityId { get; set; }
        public string ParentId { get; set; }
        /// <summary>
        /// OpeateType is the version's own operation, copied from FOPERATETYPE. EntityOpeateType is
        /// the row-level 1 (added), 2 (deleted) or 3 (modified) set by DiffCalculator.
        /// </summary>
        public int OpeateType { get; set; }
        public int EntityOpeateType { get; set; }
        public long OpeateUser { get; set; }
        public DateTime OperateDate { get; set; }
        public long BatchId { get; set; }
    }

    public static class DataLogServiceHelper
    {
        /// <summary>
        /// 获取业务对象的日志表名；没有映射记录时表名为空
        /// </summary>
        public static DataLogMonitor GetMonitorTableName(Context ctx, string formId)
        {
            var monitor = new DataLogMonitor();
            using (var reader = DBServiceHelper.ExecuteReader(ctx,
                "SELECT FWHOLETABLENAME, FDIFFTABLENAME, FWHOLEBACKTABLE, FDIFFBACKTABLE FROM T_APM_DATAMONITORMAP WHERE FFORMID = @FFORMID",
                new List<SqlParam> { new SqlParam("@FFORMID", KDDbType.String, formId) }))
            {
                // Only the first matching row is read. With none, the returned object is not null,
                // but its four names are.
                if (reader.Read())
                {
                    monitor.WholeTableName = reader.GetValue<string>("FWHOLETABLENAME");
                    monitor.DiffTableName = reader.GetValue<string>("FDIFFTABLENAME");
                    monitor.WholeBackTable = reader.GetValue<string>("FWHOLEBACKTABLE");
                    monitor.DiffBackTable = reader.GetValue<string>("FDIFFBACKTABLE");
                }
            }
            return monitor;
        }

        /// <summary>
        /// 计算两个版本的差异（归档模式读归档表），不保存
        /// </summary>
        public static DataLogDiff CalculateDiffData(Context ctx, string formId, string dataId, long curBatchId, long preBatchId, bool isBackMode)
        {
            DataLogMonitor monitor = GetMonitorTableName(ctx, formId);
            // Picks the archive or live whole table. If that name is empty, DiffCalculator returns
            // a diff with no details and runs no query.
            string wholeTable = isBackMode ? monitor.WholeBackTable : monitor.WholeTableName;
            return new DiffCalculator(ctx, formId, dataId, wholeTable, curBatchId, preBatchId).Diff;
        }

        /// <summary>
        /// 计算一个版本相对上一版本（没有时为空版本）的差异，写入差异表（替换该批次原有的行），并标记该批次已拆分
        /// </summary>
        public static void CalculateDiffData(Context ctx, string formId, string dataId, long batchId)
        {
            DataLogMonitor monitor = GetMonitorTableName(ctx, formId);
            if (string.IsNullOrWhiteSpace(monitor.WholeTableName) || string.IsNullOrWhiteSpace(monitor.DiffTableName))
            {
                return;
            }

            // The previous version is the highest FID below batchId for the same record. For
            // example, with versions 10, 15 and 22 and batchId 22, preBatchId is 15. A value of 0
            // or less makes LoadVersion return null, so every non-empty field is reported as
            // added.
            long preBatchId = DBServiceHelper.ExecuteScalar<long>(ctx,
                string.Format("SELECT MAX(FID) FROM {0} WHERE FOBJID = @FOBJID AND FID < @FID", monitor.WholeTableName), 0,
                new SqlParam("@FOBJID", KDDbType.String, dataId), new SqlParam("@FID", KDDbType.Int64, batchId));
            var calculator = new DiffCalculator(ctx, formId, dataId, monitor.WholeTableName, batchId, preBatchId);
            // If the current version row does not exist, nothing is written and the batch is not
            // marked.
            if (!calculator.HasVersion)
            {
                return;
            }

            // If the write fails only because an extension column is absent, the columns are added
            // and the whole write is repeated. WriteDiffRows deletes the batch's rows first, so
            // rows inserted before the failure are not duplicated.
            try
            {
                WriteDiffRows(ctx, monitor.DiffTableName, calculator);
            }
            catch (Exception ex)
            {
                // 旧版本生成的差异表缺少扩展列时，补齐后重写
                if (!IsMissExtendField(ctx, ex.Message))
                {
                    // Any other error propagates and leaves FUPDATESTATUS unchanged.
                    throw;
                }
                AddExtendFields(ctx, monitor.DiffTableName, 0);
                WriteDiffRows(ctx, monitor.DiffTableName, calculator);
            }

            // Marking runs only after the rows were written, so a failed write leaves the batch
            // unmarked.
            DBServiceHelper.Execute(ctx, string.Format("UPDATE {0} SET FUPDATESTATUS = '1', FUPDATEDATE = GETDATE() WHERE FID = @FID", monitor.WholeTableName),
                new List<SqlParam> { new SqlParam("@FID", KDDbType.Int64, batchId) });
        }

        /// <summary>
        /// 写入批次的差异行，先删除该批次原有的行
        /// </summary>
        private static void WriteDiffRows(Context ctx, string diffTable, DiffCalculator calculator)
        {
            // Deleting first makes recalculating a batch replace its rows instead of adding to
            // them.
            long batchId = calculator.Diff.BatchId;
            DBServiceHelper.Execute(ctx, string.Format("DELETE FROM {0} WHERE FBATCHID = @FBATCHID", diffTable),
                new List<SqlParam> { new SqlParam("@FBATCHID", KDDbType.Int64, batchId) });
            // New ids continue from the table's highest FID. With a maximum of 120, three details
            // get 121, 122 and 123.
            long id = DBServiceHelper.ExecuteScalar<long>(ctx, string.Format("SELECT MAX(FID) FROM {0}", diffTable), 0);
            string sql = string.Format(@"INSERT INTO {0} (FID, FBATCHID, FOBJID, FFIELDKEY, FOLDVAL, FOLDDISPVAL, FVAL, FDISPVAL, FENTITYORDER,
                                             FPARENTID, FENTITYID, FOPERATETYPE, FENTITYOPERATETYPE, FCREATEID, FCREATEDATE)
                                         VALUES (@FID, @FBATCHID, @FOBJID, @FFIELDKEY, @FOLDVAL, @FOLDDISPVAL, @FVAL, @FDISPVAL, @FENTITYORDER,
                                             @FPARENTID, @FENTITYID, @FOPERATETYPE, @FENTITYOPERATETYPE, @FCREATEID, @FCREATEDATE)", diffTable);
            // Index i pairs each detail with RowOrders[i], which CompareRow fills in step with
            // DiffDetails.
            for (int i = 0; i < calculator.Diff.DiffDetails.Count; i++)
            {
                DataLogDiffDetails detail = calculator.Diff.DiffDetails[i];
                DBServiceHelper.Execute(ctx, sql, new List<SqlParam>
                {
                    new SqlParam("@FID", KDDbType.Int64, ++id),
                    new SqlParam("@FBATCHID", KDDbType.Int64, batchId),
                    new SqlParam("@FOBJID", KDDbType.String, calculator.Diff.DataId),
                    new SqlParam("@FFIELDKEY", KDDbType.String, detail.Key),
                    new SqlParam("@FOLDVAL", KDDbType.String, detail.OldValueId),
                    new SqlParam("@FOLDDISPVAL", KDDbType.String, detail.OldValue),
                    new SqlParam("@FVAL", KDDbType.String, detail.ValueId),
                    new SqlParam("@FDISPVAL", KDDbType.String, detail.Value),
                    new SqlParam("@FENTITYORDER", KDDbType.Int32, calculator.RowOrders[i]),
                    new SqlParam("@FPARENTID", KDDbType.String, detail.ParentId),
                    new SqlParam("@FENTITYID", KDDbType.String, detail.EntityId),
                    new SqlParam("@FOPERATETYPE", KDDbType.Int32, detail.OpeateType),
                    new SqlParam("@FENTITYOPERATETYPE", KDDbType.Int32, detail.EntityOpeateType),
                    new SqlParam("@FCREATEID", KDDbType.Int64, detail.OpeateUser),
                    new SqlParam("@FCREATEDATE", KDDbType.DateTime, detail.OperateDate)
                });
            }
        }

        /// <summary>
        /// 生成整体表、差异表的归档表（列相同），并记录到映射表
        /// </summary>
        public static void GenBackupTable(Context ctx, string wholeTable, string diffTable, string formId)
        {
            // Archive names append "BK" to the live table names.
            string wholeBackTable = wholeTable + "BK";
            string diffBackTable = diffTable + "BK";
            // "WHERE 1 = 0" copies the columns but no rows. IF NOT EXISTS leaves an existing
            // archive table and its data untouched.
            DBServiceHelper.Execute(ctx, string.Format("CREATE TABLE IF NOT EXISTS {0} AS SELECT * FROM {1} WHERE 1 = 0", wholeBackTable, wholeTable));
            DBServiceHelper.Execute(ctx, string.Format("CREATE TABLE IF NOT EXISTS {0} AS SELECT * FROM {1} WHERE 1 = 0", diffBackTable, diffTable));
            // The mapping is updated even when the archive tables already existed. If no mapping
            // row matches formId, no row changes.
            DBServiceHelper.Execute(ctx, "UPDATE T_APM_DATAMONITORMAP SET FWHOLEBACKTABLE = @FWHOLEBACKTABLE, FDIFFBACKTABLE = @FDIFFBACKTABLE WHERE FFORMID = @FFORMID",
                new List<SqlParam>
                {
                    new SqlParam("@FWHOLEBACKTABLE", KDDbType.String, wholeBackTable),
                    new SqlParam("@FDIFFBACKTABLE", KDDbType.String, diffBackTable),
                    new SqlParam("@FFORMID", KDDbType.String, formId)
                });
        }

        /// <summary>
        /// 旧版本生成的差异表缺少的扩展列及其类型
        /// </summary>
        private static readonly string[][] DiffExtendFields =
        {
            new[] { "FPARENTID", "VARCHAR(40)" },
            new[] { "FENTITYORDER", "INT" },
            new[] { "FENTITYOPERATETYPE", "INT" }
        };

        /// <summary>
        /// 数据库错误是否为缺少差异表扩展列
        /// </summary>
        public static bool IsMissExtendField(Context ctx, string errMsg)
        {
            // An empty message cannot name a column, so it is never treated as a missing extension
            // column.
            if (string.IsNullOrWhiteSpace(errMsg))
            {
                return false;
            }
            string msg = errMsg.ToUpperInvariant();
            // Upper-casing once lets the missing-column phrases of several database engines match
            // regardless of case.
            bool isMissColumn = msg.Contains("NO SUCH COLUMN") || msg.Contains("HAS NO COLUMN NAMED")
                || msg.Contains("INVALID COLUMN NAME") || msg.Contains("INVALID IDENTIFIER");
            // Both a missing-column phrase and an extension column name as a whole word are
            // required. The word boundaries stop "FPARENTIDX" from matching FPARENTID.
            return isMissColumn && DiffExtendFields.Any(f => Regex.IsMatch(msg, @"\b" + f[0] + @"\b"));
        }

        /// <summary>
        /// 给表补上缺少的扩展列（tableType 0：差异表）
        /// </summary>
        public static void AddExtendFields(Context ctx, string tableName, int tableType)
        {
            // Only table type 0 (diff table) is handled. Other types and an empty name return
            // without any change.
            if (tableType != 0 || string.IsNullOrWhiteSpace(tableName))
            {
                return;
            }
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A query returning no rows still exposes the column names, which are collected
            // case-insensitively.
            using (IDataReader reader = DBServiceHelper.ExecuteReader(ctx, string.Format("SELECT * FROM {0} WHERE 1 = 0", tableName)))
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    columns.Add(reader.GetName(i));
                }
            }
            // Only absent columns are added, so a repeat call finds all of them present and does
            // nothing.
            foreach (string[] field in DiffExtendFields.Where(f => !columns.Contains(f[0])))
            {
                DBServiceHelper.Execute(ctx, string.Format("ALTER TABLE {0} ADD {1} {2}", tableName, field[0], field[1]));
            }
        }

        /// <summary>
        /// 两个版本（整体表的两行）的FDATA逐字段比较：表头字段，分录行按Id匹配（新增1、删除2、修改3），子分录在其分录行内匹配
        /// </summary>
        private class DiffCalculator
        {
            /// <summary>
            /// Stays null when the metadata or the table name is missing, and the constructor then
            /// stops before any comparison.
            /// </summary>
            private readonly BusinessInfo info;
            /// <summary>
            /// Null means every field that can be monitored counts; see IsMonitorField.
            /// </summary>
            private readonly HashSet<string> monitorKeys;
            private readonly long curBatchId;
            /// <summary>
            /// This and the two fields below are copied from the current version row and stamped
            /// onto every detail.
            /// </summary>
            private int operateType;
            private long createId;
            private DateTime createDate;

            /// <summary>
            /// All work happens in the constructor; callers then read Diff, HasVersion and
            /// RowOrders. An early return leaves Diff with only DataId and BatchId and no details.
            /// </summary>
            public DiffCalculator(Context ctx, string formId, string dataId, string wholeTable, long curBatchId, long preBatchId)
            {
                this.curBatchId = curBatchId;
                Diff = new DataLogDiff { DataId = dataId, BatchId = curBatchId };
                var metadata = MetaDataServiceHelper.Load(ctx, formId, true);
                if (metadata == null || string.IsNullOrWhiteSpace(wholeTable))
                {
                    return;
                }
                info = metadata.BusinessInfo;
                monitorKeys = DataMonitorHelper.GetMonitorFieldKeys(ctx, formId);

                JObject cur = LoadVersion(ctx, wholeTable, dataId, curBatchId, true);
                if (cur == null)
                {
                    return;
                }
                // Set as soon as the current row exists, even if no field turns out to differ.
                HasVersion = true;
                JObject pre = LoadVersion(ctx, wholeTable, dataId, preBatchId, false);

                // 表头：没有上一版本时视为新增
                CompareRow(info.Entrys.Where(e => !(e is EntryEntity)), pre, cur, pre == null ? 1 : 3, null, null, 0);
                // The header was compared first with row order 0 and no entity id. Only top-level
                // entries are walked here, because sub-entries are reached through their parent so
                // each sub-row is matched inside its own parent row.
                foreach (var entry in info.Entrys.OfType<EntryEntity>().Where(e => !(e is SubEntryEntity)))
                {
                    // Without a previous version the old rows are null, so every current row
                    // counts as added.
                    CompareEntry(entry, pre == null ? null : pre[entry.EntryName] as JArray, cur[entry.EntryName] as JArray, null);
                }
            }

            public DataLogDiff Diff { get; private set; }

            /// <summary>
            /// 当前版本是否存在
            /// </summary>
            public bool HasVersion { get; private set; }

            /// <summary>
            /// 每个差异所在行的序号（表头为0），与DiffDetails一一对应
            /// </summary>
            public List<int> RowOrders { get; } = new List<int>();

            /// <summary>
            /// 读取整体表中的一个版本；当前版本同时填写差异的单据编号、操作类型、操作人和时间
            /// </summary>
            private JObject LoadVersion(Context ctx, string wholeTable, string dataId, long batchId, bool isCurrent)
            {
                // A batch id of 0 or less means no version, which is how an absent previous
                // version arrives.
                if (batchId <= 0)
                {
                    return null;
                }
                string sql = string.Format("SELECT FBILLNO, FOPERATETYPE, FDATA, FCREATEID, FCREATEDATE FROM {0} WHERE FID = @FID AND FOBJID = @FOBJID", wholeTable);
                using (IDataReader reader = DBServiceHelper.ExecuteReader(ctx, sql, new List<SqlParam>
                {
                    new SqlParam("@FID", KDDbType.Int64, batchId),
                    new SqlParam("@FOBJID", KDDbType.String, dataId)
                }))
                {
                    if (!reader.Read())
                    {
                        return null;
                    }
                    // Only the current version fills the bill number, operation, user and time.
                    if (isCurrent)
                    {
                        Diff.BillNo = reader.GetValue<string>("FBILLNO");
                        Diff.OperateType = reader.GetValue<int>("FOPERATETYPE");
                        operateType = Diff.OperateType;
                        createId = reader.GetValue<long>("FCREATEID");
                        createDate = reader.GetValue<DateTime>("FCREATEDATE");
                    }
                    string data = reader.GetValue<string>("FDATA");
                    // An empty FDATA becomes an empty object, so its fields read as empty strings
                    // rather than failing.
                    if (string.IsNullOrWhiteSpace(data))
                    {
                        return new JObject();
                    }
                    // DateParseHandling.None keeps date strings exactly as stored, so CompareRow
                    // compares the stored text rather than a reformatted DateTime.
                    return JsonConvert.DeserializeObject<JObject>(data, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) ?? new JObject();
                }
            }

            /// <summary>
            /// 比较一个分录的行：按Id匹配，只在当前版本的为新增，只在上一版本的为删除，两边都有的为修改
            /// </summary>
            private void CompareEntry(EntryEntity entry, JArray preRows, JArray curRows, string parentId)
            {
                // Old rows are keyed by their Id text. Rows without an Id share the key "", and a
                // later duplicate replaces an earlier one.
                var preById = new Dictionary<string, JObject>();
                foreach (JObject row in (preRows ?? new JArray()).OfType<JObject>())
                {
                    preById[Text(row["Id"])] = row;
                }
                // Sub-entries whose parent is this entry; their rows are compared with this row's
                // id as parentId.
                var subEntries = info.Entrys.OfType<SubEntryEntity>().Where(s => s.ParentEntity == entry).ToList();
                var curIds = new HashSet<string>();
                foreach (JObject curRow in (curRows ?? new JArray()).OfType<JObject>())
                {
                    string id = Text(curRow["Id"]);
                    curIds.Add(id);
                    JObject preRow;
                    preById.TryGetValue(id, out preRow);
                    // A row matched by Id is modified (3), an unmatched one is added (1). The row
                    // order comes from the row's Seq.
                    CompareRow(new[] { entry }, preRow, curRow, preRow == null ? 1 : 3, id, parentId, RowSeq(curRow));
                    foreach (var sub in subEntries)
                    {
                        // For an added row preRow is null, so all of its sub-rows count as added
                        // too.
                        CompareEntry(sub, preRow == null ? null : preRow[sub.EntryName] as JArray, curRow[sub.EntryName] as JArray, id);
                    }
                }
                // Rows only in the old version are deleted (2). They are compared against null, so
                // the old values appear with empty new values, and their sub-rows are reported as
                // deleted as well.
                foreach (var pair in preById.Where(p => !curIds.Contains(p.Key)))
                {
                    CompareRow(new[] { entry }, pair.Value, null, 2, pair.Key, parentId, RowSeq(pair.Value));
                    foreach (var sub in subEntries)
                    {
                        CompareEntry(sub, pair.Value[sub.EntryName] as JArray, null, pair.Key);
                    }
                }
            }

            /// <summary>
            /// 比较一行（或表头）的监控字段，值不同的记为差异
            /// </summary>
            private void CompareRow(IEnumerable<Entity> entities, JObject preRow, JObject curRow, int entityOperateType, string entityId, string parentId, int rowOrder)
            {
                // For the header every non-entry entity is passed; for an entry row, only that
                // entry.
                foreach (Field field in entities.SelectMany(e => e.Fields).Where(IsMonitorField))
                {
                    string oldValue, newValue;
                    string oldValueId = ReadValue(field, preRow, out oldValue);
                    string valueId = ReadValue(field, curRow, out newValue);
                    // Only raw values or ids are compared, so a base-data name that changes under
                    // the same id is not a difference. A field empty on both sides gives no
                    // detail, so an added row reports only its non-empty fields.
                    if (oldValueId == valueId)
                    {
                        continue;
                    }
                    Diff.DiffDetails.Add(new DataLogDiffDetails
                    {
                        Key = field.Key,
                        Value = newValue,
                        OldValue = oldValue,
                        ValueId = valueId,
                        OldValueId = oldValueId,
                        EntityId = entityId,
                        ParentId = parentId,
                        OpeateType = operateType,
                        EntityOpeateType = entityOperateType,
                        OpeateUser = createId,
                        OperateDate = createDate,
                        BatchId = curBatchId
                    });
                    // Added in step with DiffDetails, so both lists keep the same indexes.
                    RowOrders.Add(rowOrder);
                }
            }

            /// <summary>
            /// 监控全部（或没有监控设置）时为全部可监控字段，否则为启用监控的字段
            /// </summary>
            private bool IsMonitorField(Field field)
            {
                // A field must be monitorable, and also be listed in monitorKeys when a monitor
                // setting exists.
                return DataMonitorUtils.IsCanMonitorField(field) && (monitorKeys == null || monitorKeys.Contains(field.Key));
            }

            /// <summary>
            /// 字段的原始值；显示值：基础资料为引用对象的名称，其他为原始值
            /// </summary>
            private static string ReadValue(Field field, JObject row, out string displayValue)
            {
                // A missing row (added, deleted, or no previous version) reads as empty raw and
                // display values.
                if (row == null)
                {
                    displayValue = string.Empty;
                    return string.Empty;
                }
                if (field is BaseDataField)
                {
                    // Base data keeps its id under "<PropertyName>_Id" and the referenced object
                    // under PropertyName. The display value is that object's Name, or the id when
                    // there is no object.
                    string id = Text(row[field.PropertyName + "_Id"]);
                    var reference = row[field.PropertyName] as JObject;
                    displayValue = reference == null ? id : Text(reference["Name"]);
                    return id;
                }
                displayValue = Text(row[field.PropertyName]);
                return displayValue;
            }

            private static int RowSeq(JObject row)
            {
                int seq;
                // A missing or non-numeric Seq gives 0, the same order as the header.
                return int.TryParse(Text(row["Seq"]), out seq) ? seq : 0;
            }

            private static string Text(JToken token)
            {
                // An absent token and a JSON null both become "", so switching between them is not
                // a difference.
                if (token == null || token.Type == JTokenType.Null)
                {
                    return string.Empty;
                }
                var value = token as JValue;
                if (value != null)
                {
                    // The invariant culture formats numbers the same on every server locale; 1.5
                    // stays "1.5" rather than "1,5".
                    return Convert.ToString(value.Value, CultureInfo.InvariantCulture);
                }
                // Objects and arrays are compared by their compact JSON text.
                return token.ToString(Formatting.None);
            }
        }
    }
}
