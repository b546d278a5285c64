using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Apm.ServiceHelper
{
    /// <summary>
    /// 性能追踪
    /// </summary>
    public class PerformanceTrace
    {
        public string TraceId { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime? EndTime { get; set; }
        public long UserId { get; set; }
        public string ClientType { get; set; }
    }

    public class PerformancePage
    {
        public string PageId { get; set; }
        public string FormId { get; set; }
        public string FormName { get; set; }
        public string TraceId { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class PerformanceRequest
    {
        public string RequestId { get; set; }
        public string PageId { get; set; }
        public string Action { get; set; }
        public string OperateName { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime? EndTime { get; set; }
        public double TimeConsuming { get; set; }
    }

    public class PerformanceTraceData
    {
        public string FID { get; set; }
        public string ParentId { get; set; }
        public string ParentIds { get; set; }
        public string RequestId { get; set; }
        public string ClassName { get; set; }
        public string MethodName { get; set; }
        public double TimeConsuming { get; set; }
        public DateTime BeginTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string Data { get; set; }
    }

    public class OperateSummary
    {
        public string RequestId { get; set; }
        public string OperateName { get; set; }
        public DateTime BeginTime { get; set; }
        public double NormalTime { get; set; }
        public double TimeConsuming { get; set; }
        public int SQLCount { get; set; }
        public double SQLMax { get; set; }
        public int MethodRepeatCount { get; set; }
    }

    public class PerformanceSummary
    {
        public List<OperateSummary> OperateSummarys { get; set; } = new List<OperateSummary>();
    }

    /// <summary>
    /// 一次性能追踪的视图：页面、请求、调用日志及摘要
    /// </summary>
    public class PerformanceDataView : IDisposable
    {
        public List<PerformancePage> PageList { get; set; } = new List<PerformancePage>();
        public List<PerformanceRequest> Requests { get; set; } = new List<PerformanceRequest>();
        public List<PerformanceTraceData> Datas { get; set; } = new List<PerformanceTraceData>();
        public PerformanceSummary Summary { get; set; } = new PerformanceSummary();

        public void Dispose()
        {
            PageList.Clear();
            Requests.Clear();
            Datas.Clear();
            Summary.OperateSummarys.Clear();
        }
    }

    public static class MonitorRequestServiceHelper
    {
        /// <summary>
        /// 保存性能追踪：没有时插入，已有时只写入给出的值（停止时只写结束时间，保留开始时间）
        /// </summary>
        public static void SaveTrace(Context ctx, PerformanceTrace trace)
        {
            List<SqlParam> paras = new List<SqlParam>();
            paras.Add(new SqlParam("@FTRACEID", KDDbType.String, trace.TraceId));
            if (trace.BeginTime != default(DateTime))
            {
                paras.Add(new SqlParam("@FBEGINTIME", KDDbType.DateTime, trace.BeginTime));
            }
            if (trace.EndTime.HasValue)
            {
                paras.Add(new SqlParam("@FENDTIME", KDDbType.DateTime, trace.EndTime.Value));
            }
            if (trace.UserId != 0)
            {
                paras.Add(new SqlParam("@FUSERID", KDDbType.Int64, trace.UserId));
            }
            if (trace.ClientType != null)
            {
                paras.Add(new SqlParam("@FCLIENTTYPE", KDDbType.String, trace.ClientType));
            }
            List<string> columns = paras.Select(p => p.Name.Substring(1)).ToList();
            string sql;
            if (DBServiceHelper.ExecuteScalar<int>(ctx, "SELECT COUNT(1) FROM T_APM_TRACE WHERE FTRACEID = @FTRACEID", 0, paras[0]) == 0)
            {
                sql = string.Format("INSERT INTO T_APM_TRACE ({0}) VALUES ({1})",
                    string.Join(",", columns), string.Join(",", columns.Select(c => "@" + c)));
            }
            else if (columns.Count > 1)
            {
                sql = string.Format("UPDATE T_APM_TRACE SET {0} WHERE FTRACEID = @FTRACEID",
                    string.Join(",", columns.Skip(1).Select(c => c + " = @" + c)));
            }
            else
            {
                return;
            }
            DBServiceHelper.Execute(ctx, sql, paras);
        }

        public static PerformanceDataView GetPerformaceTraceView(Context ctx, string traceId)
        {
            throw new NotImplementedException();
        }

        public static PerformanceDataView GetPerformaceTraceViewForExport(Context ctx, string traceId)
        {
            throw new NotImplementedException();
        }
    }
}
