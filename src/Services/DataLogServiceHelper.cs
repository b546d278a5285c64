using System;
using System.Collections.Generic;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Apm.ServiceHelper.DataLog
{
    /// <summary>
    /// 业务对象的日志表
    /// </summary>
    public class DataLogMonitor
    {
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

        public static DataLogDiff CalculateDiffData(Context ctx, string formId, string dataId, long curBatchId, long preBatchId, bool isBackMode)
        {
            throw new NotImplementedException();
        }

        public static void CalculateDiffData(Context ctx, string formId, string dataId, long batchId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 生成整体表、差异表的归档表（列相同），并记录到映射表
        /// </summary>
        public static void GenBackupTable(Context ctx, string wholeTable, string diffTable, string formId)
        {
            string wholeBackTable = wholeTable + "BK";
            string diffBackTable = diffTable + "BK";
            DBServiceHelper.Execute(ctx, string.Format("CREATE TABLE IF NOT EXISTS {0} AS SELECT * FROM {1} WHERE 1 = 0", wholeBackTable, wholeTable));
            DBServiceHelper.Execute(ctx, string.Format("CREATE TABLE IF NOT EXISTS {0} AS SELECT * FROM {1} WHERE 1 = 0", diffBackTable, diffTable));
            DBServiceHelper.Execute(ctx, "UPDATE T_APM_DATAMONITORMAP SET FWHOLEBACKTABLE = @FWHOLEBACKTABLE, FDIFFBACKTABLE = @FDIFFBACKTABLE WHERE FFORMID = @FFORMID",
                new List<SqlParam>
                {
                    new SqlParam("@FWHOLEBACKTABLE", KDDbType.String, wholeBackTable),
                    new SqlParam("@FDIFFBACKTABLE", KDDbType.String, diffBackTable),
                    new SqlParam("@FFORMID", KDDbType.String, formId)
                });
        }

        public static bool IsMissExtendField(Context ctx, string errMsg)
        {
            throw new NotImplementedException();
        }

        public static void AddExtendFields(Context ctx, string tableName, int tableType)
        {
            throw new NotImplementedException();
        }
    }
}
