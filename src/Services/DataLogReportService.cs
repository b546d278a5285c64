/*
 * Builds the report queries over a business object's data-log tables. DataMonitorReportService
 * lists versions from the whole table, and DataMonitorDetailsReportService lists field changes
 * from the diff table joined to their version rows. Each Back subclass only switches
 * IsBackDataMode, so the same query runs against the archive tables. Both GetData methods call
 * DataLogReport in the same order: resolve and publish the table names, build an " AND ..." filter
 * while filling a shared parameter list, format the SQL, then run it. Filter values go in as SQL
 * parameters; only table names are formatted into the text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.Apm.ServiceHelper.DataLog;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Apm.App.Core.DataLog
{
    /// <summary>
    /// 业务数据日志汇总表：当前节点业务对象的版本记录
    /// </summary>
    public class DataMonitorReportService : ISysReportService
    {
        /// <summary>
        /// 是否查询归档表
        /// </summary>
        protected virtual bool IsBackDataMode => false;

        public DataTable GetData(Context ctx, DynamicObject filter, TreeNode currentNode, RptParams rptParams)
        {
            // A selected tree node wins. Without one, the form id comes from the report's custom
            // parameters and may be null.
            string formId = currentNode != null ? currentNode.id : Convert.ToString(GetParam(rptParams, "BOS_DataLogFormId"));
            // tables[0] is the whole (version) table and tables[1] the diff table; both are the
            // archive tables when IsBackDataMode is true.
            var tables = DataLogReport.SetTableParams(ctx, formId, IsBackDataMode, rptParams);
            var parameters = new List<SqlParam>();
            // Only table W is read here, so the date columns need no prefix; FBILLNO still gets
            // "W.".
            string where = DataLogReport.DateAndBillNoFilter(filter, "", "W.", parameters);
            where += DataLogReport.BillFilter(rptParams, "W.FOBJID", parameters);
            // "WHERE 1 = 1" lets every filter piece begin with " AND " whether or not an earlier
            // piece was added.
            string sql = string.Format(@"SELECT FID, FOBJID, FBILLNO, FOPERATETYPE, FCREATEID, FCREATEDATE, FUPDATESTATUS
                                           FROM {0} W WHERE 1 = 1 {1} ORDER BY FID", tables[0], where);
            return DataLogReport.Query(ctx, tables[0], sql, parameters);
        }

        /// <summary>
        /// Returns null when the key is absent. Both report services and DataLogReport read their
        /// custom parameters through this.
        /// </summary>
        internal static object GetParam(RptParams rptParams, string key)
        {
            object value;
            return rptParams.CustomParams.TryGetValue(key, out value) ? value : null;
        }
    }

    /// <summary>
    /// 业务数据日志汇总归档表
    /// </summary>
    public class DataMonitorReportBackService : DataMonitorReportService
    {
        protected override bool IsBackDataMode => true;
    }

    /// <summary>
    /// 业务数据日志明细表：业务对象的字段变更记录
    /// </summary>
    public class DataMonitorDetailsReportService : ISysReportService
    {
        /// <summary>
        /// 是否查询归档表
        /// </summary>
        protected virtual bool IsBackDataMode => false;

        public DataTable GetData(Context ctx, DynamicObject filter, TreeNode currentNode, RptParams rptParams)
        {
            // The details report takes the form id from the report parameters first and falls back
            // to the quick filter's object type.
            object formId = DataMonitorReportService.GetParam(rptParams, "BOS_DataLogFormId");
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(formId))
            {
                formId = filter["QkObjectType_Id"];
            }
            var tables = DataLogReport.SetTableParams(ctx, Convert.ToString(formId), IsBackDataMode, rptParams);
            var parameters = new List<SqlParam>();
            // Dates filter the change rows on D.FCREATEDATE, while the bill number exists only on
            // the version row, so it is matched on W.
            string where = DataLogReport.DateAndBillNoFilter(filter, "D.", "W.", parameters);
            where += DataLogReport.Equal(filter, "QkObjId", "D.FOBJID", parameters);
            where += DataLogReport.Equal(filter, "QkBatchId", "D.FBATCHID", parameters);
            where += DataLogReport.Equal(filter, "QkField", "D.FFIELDKEY", parameters);
            where += DataLogReport.BillFilter(rptParams, "D.FOBJID", parameters);
            // The LEFT JOIN keeps change rows whose batch has no version row, leaving FBILLNO
            // null. D.FOBJID is selected a second time as FRowInfo.
            string sql = string.Format(@"SELECT D.FID, D.FBATCHID, D.FOBJID, W.FBILLNO, D.FFIELDKEY, D.FOLDDISPVAL, D.FDISPVAL,
                                                D.FENTITYID, D.FPARENTID, D.FOPERATETYPE, D.FENTITYOPERATETYPE, D.FCREATEID,
                                                D.FCREATEDATE, D.FOBJID AS FRowInfo
                                           FROM {0} D LEFT JOIN {1} W ON D.FBATCHID = W.FID
                                          WHERE 1 = 1 {2} ORDER BY D.FBATCHID, D.FID", tables[1], tables[0], where);
            // The empty-name check uses the diff table, because that is the table this query
            // reads.
            return DataLogReport.Query(ctx, tables[1], sql, parameters);
        }
    }

    /// <summary>
    /// 业务数据日志明细归档表
    /// </summary>
    public class DataMonitorDetailsReportBackService : DataMonitorDetailsReportService
    {
        protected override bool IsBackDataMode => true;
    }

    internal static class DataLogReport
    {
        /// <summary>
        /// 当前业务对象的日志表名写入报表参数，返回整体表与差异表
        /// </summary>
        public static string[] SetTableParams(Context ctx, string formId, bool isBackDataMode, RptParams rptParams)
        {
            // Without a mapping row all four names are null, and Query then returns an empty
            // table.
            DataLogMonitor monitor = DataLogServiceHelper.GetMonitorTableName(ctx, formId);
            string wholeTable = isBackDataMode ? monitor.WholeBackTable : monitor.WholeTableName;
            string diffTable = isBackDataMode ? monitor.DiffBackTable : monitor.DiffTableName;
            // Storing the names in CustomParams makes them readable by later calls that share
            // these report parameters. This includes the form id, which GetData reads when no tree
            // node is given.
            rptParams.CustomParams["BOS_DataLogFormId"] = formId;
            rptParams.CustomParams["WholeTableName"] = wholeTable;
            rptParams.CustomParams["DiffTableName"] = diffTable;
            return new[] { wholeTable, diffTable };
        }

        /// <summary>
        /// 日期范围与单据编号的过滤条件
        /// </summary>
        public static string DateAndBillNoFilter(DynamicObject filter, string datePrefix, string billPrefix, List<SqlParam> parameters)
        {
            string where = "";
            // Each date bound is optional and inclusive. With no dates and no bill number the
            // result is "".
            if (filter["QkStartDatetime"] != null)
            {
                where += string.Format(" AND {0}FCREATEDATE >= @FSTARTDATE", datePrefix);
                parameters.Add(new SqlParam("@FSTARTDATE", KDDbType.DateTime, filter["QkStartDatetime"]));
            }
            if (filter["QkEndDatetime"] != null)
            {
                where += string.Format(" AND {0}FCREATEDATE <= @FENDDATE", datePrefix);
                parameters.Add(new SqlParam("@FENDDATE", KDDbType.DateTime, filter["QkEndDatetime"]));
            }
            return where + Equal(filter, "QkBillNo", billPrefix + "FBILLNO", parameters);
        }

        /// <summary>
        /// 单据数据日志查看模式且传入单据内码时，只查该单据
        /// </summary>
        public static string BillFilter(RptParams rptParams, string column, List<SqlParam> parameters)
        {
            object dataId = DataMonitorReportService.GetParam(rptParams, "BOS_DataLogDataId");
            // Convert.ToBoolean gives false for an absent mode, so the restriction applies only
            // when bill view mode is on and a data id is present.
            if (!Convert.ToBoolean(DataMonitorReportService.GetParam(rptParams, "DataLogBillViewMode")) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(dataId))
            {
                return "";
            }
            // The parameter name is fixed as @FOBJID, so one query can carry only one such
            // restriction.
            parameters.Add(new SqlParam("@FOBJID", KDDbType.String, dataId.ToString()));
            return string.Format(" AND {0} = @FOBJID", column);
        }

        /// <summary>
        /// 过滤值不为空时，列等于该值
        /// </summary>
        public static string Equal(DynamicObject filter, string property, string column, List<SqlParam> parameters)
        {
            object value = filter[property];
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(value))
            {
                return "";
            }
            // The parameter name comes from the filter property, so "QkObjId" becomes "@QKOBJID".
            // This keeps the names distinct across the several Equal calls of one query, and the
            // value is bound as text.
            string name = "@" + property.ToUpperInvariant();
            parameters.Add(new SqlParam(name, KDDbType.String, value.ToString()));
            return string.Format(" AND {0} = {1}", column, name);
        }

        /// <summary>
        /// 查询报表数据；业务对象没有日志表时为空表
        /// </summary>
        public static DataTable Query(Context ctx, string table, string sql, List<SqlParam> parameters)
        {
            // A form without data-log tables yields an empty DataTable without touching the
            // database.
            if (string.IsNullOrWhiteSpace(table))
            {
                return new DataTable();
            }
            // Only the first result table of the data set is returned.
            return DBServiceHelper.ExecuteDataSet(ctx, sql, parameters).Tables[0];
        }
    }
}
