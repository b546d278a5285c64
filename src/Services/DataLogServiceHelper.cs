using System;
using System.Collections.Generic;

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
        public static DataLogMonitor GetMonitorTableName(Context ctx, string formId)
        {
            throw new NotImplementedException();
        }

        public static DataLogDiff CalculateDiffData(Context ctx, string formId, string dataId, long curBatchId, long preBatchId, bool isBackMode)
        {
            throw new NotImplementedException();
        }

        public static void CalculateDiffData(Context ctx, string formId, string dataId, long batchId)
        {
            throw new NotImplementedException();
        }

        public static void GenBackupTable(Context ctx, string wholeTable, string diffTable, string formId)
        {
            throw new NotImplementedException();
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
