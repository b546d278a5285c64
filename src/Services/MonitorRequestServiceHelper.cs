/*
 * Models one performance trace as pages, requests and call-log rows, saves the trace header, and
 * reads a whole trace back with a summary per request. SaveTrace builds its column list from
 * whichever properties are set and then either inserts or updates the T_APM_TRACE row. Both public
 * getters call LoadTraceView. It reads the pages, then the requests joined to those pages, then
 * the log rows joined through requests and pages, all filtered by the trace id. It then combines
 * them with average times from other traces into one OperateSummary per request.
 */
using System;
using System.Collections.Generic;
using System.Data;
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
        /// <summary>
        /// Left at default(DateTime), it is not written by SaveTrace, so a stored begin time
        /// survives an update.
        /// </summary>
        public DateTime BeginTime { get; set; }
        /// <summary>
        /// SaveTrace writes it only when it has a value.
        /// </summary>
        public DateTime? EndTime { get; set; }
        /// <summary>
        /// 0 counts as not set, and SaveTrace skips it.
        /// </summary>
        public long UserId { get; set; }
        /// <summary>
        /// null counts as not set, and SaveTrace skips it.
        /// </summary>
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
        /// <summary>
        /// Read from a nullable column. Requests without it are left out of the normal-time
        /// averages.
        /// </summary>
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
        /// <summary>
        /// Average TimeConsuming of finished requests with the same OperateName in other traces, or
        /// 0 when there is none.
        /// </summary>
        public double NormalTime { get; set; }
        public double TimeConsuming { get; set; }
        /// <summary>
        /// Number of this request's log rows flagged FISSQL = '1'.
        /// </summary>
        public int SQLCount { get; set; }
        /// <summary>
        /// Largest TimeConsuming among those SQL rows, or 0 when there are none.
        /// </summary>
        public double SQLMax { get; set; }
        /// <summary>
        /// Size of the largest group of this request's log rows that share ClassName.MethodName, or
        /// 0 with no rows. For example, three A.M rows and one B.N row give 3.
        /// </summary>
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

        /// <summary>
        /// Only clears the four lists, so a disposed view reads as empty and can still be used.
        /// </summary>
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
            // The trace id must stay first: paras[0] alone feeds the count query, and Skip(1)
            // keeps it out of the SET list.
            paras.Add(new SqlParam("@FTRACEID", KDDbType.String, trace.TraceId));
            // A default BeginTime counts as not given, so a stop call that carries only EndTime
            // keeps the stored begin time.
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
            // Column names are parameter names without the '@' (for example @FENDTIME gives
            // FENDTIME), so every parameter name must equal its column name.
            List<string> columns = paras.Select(p => p.Name.Substring(1)).ToList();
            string sql;
            // Counts rows with this trace id. A count of 0 chooses INSERT.
            if (DBServiceHelper.ExecuteScalar<int>(ctx, "SELECT COUNT(1) FROM T_APM_TRACE WHERE FTRACEID = @FTRACEID", 0, paras[0]) == 0)
            {
                // With the id, BeginTime and UserId set, this gives INSERT INTO T_APM_TRACE
                // (FTRACEID,FBEGINTIME,FUSERID) VALUES (@FTRACEID,@FBEGINTIME,@FUSERID).
                sql = string.Format("INSERT INTO T_APM_TRACE ({0}) VALUES ({1})",
                    string.Join(",", columns), string.Join(",", columns.Select(c => "@" + c)));
            }
            else if (columns.Count > 1)
            {
                // Sets only the non-key columns. For example, a stop call with the id and EndTime
                // gives SET FENDTIME = @FENDTIME.
                sql = string.Format("UPDATE T_APM_TRACE SET {0} WHERE FTRACEID = @FTRACEID",
                    string.Join(",", columns.Skip(1).Select(c => c + " = @" + c)));
            }
            else
            {
                // An existing trace given nothing but its id has nothing to update, so no
                // statement runs.
                return;
            }
            // Both statements get the full list. The UPDATE also needs @FTRACEID for its WHERE
            // clause.
            DBServiceHelper.Execute(ctx, sql, paras);
        }

        /// <summary>
        /// 读取一次性能追踪的页面、请求、调用日志及摘要；追踪不存在时为空视图
        /// </summary>
        public static PerformanceDataView GetPerformaceTraceView(Context ctx, string traceId)
        {
            // An unknown id yields a view with empty lists and no summaries.
            return LoadTraceView(ctx, traceId);
        }

        /// <summary>
        /// 导出用：读取导出时追踪的全部数据
        /// </summary>
        public static PerformanceDataView GetPerformaceTraceViewForExport(Context ctx, string traceId)
        {
            // Returns the same data as GetPerformaceTraceView, since both call LoadTraceView.
            return LoadTraceView(ctx, traceId);
        }

        private static PerformanceDataView LoadTraceView(Context ctx, string traceId)
        {
            PerformanceDataView view = new PerformanceDataView();
            // A null trace id is sent as an empty string. This one parameter list is reused by all
            // three queries.
            List<SqlParam> paras = new List<SqlParam>() { new SqlParam("@FTRACEID", KDDbType.String, traceId ?? "") };
            using (IDataReader reader = DBServiceHelper.ExecuteReader(ctx,
                "SELECT FPAGEID, FFORMID, FFORMNAME, FTRACEID, FCREATETIME FROM T_APM_TRACEPAGE WHERE FTRACEID = @FTRACEID ORDER BY FCREATETIME", paras))
            {
                while (reader.Read())
                {
                    view.PageList.Add(new PerformancePage()
                    {
                        PageId = reader.GetValue<string>("FPAGEID"),
                        FormId = reader.GetValue<string>("FFORMID"),
                        FormName = reader.GetValue<string>("FFORMNAME"),
                        TraceId = reader.GetValue<string>("FTRACEID"),
                        CreateTime = reader.GetValue<DateTime>("FCREATETIME")
                    });
                }
            }
            // Requests reach the trace only through their page row. Their begin-time order is also
            // the order of the summaries.
            using (IDataReader reader = DBServiceHelper.ExecuteReader(ctx,
                @"SELECT R.FREQUESTID, R.FPAGEID, R.FACTION, R.FOPERATENAME, R.FBEGINTIME, R.FENDTIME, R.FTIMECONSUMING
                FROM T_APM_TRACEREQUEST R INNER JOIN T_APM_TRACEPAGE P ON R.FPAGEID = P.FPAGEID
                WHERE P.FTRACEID = @FTRACEID ORDER BY R.FBEGINTIME", paras))
            {
                while (reader.Read())
                {
                    view.Requests.Add(new PerformanceRequest()
                    {
                        RequestId = reader.GetValue<string>("FREQUESTID"),
                        PageId = reader.GetValue<string>("FPAGEID"),
                        Action = reader.GetValue<string>("FACTION"),
                        OperateName = reader.GetValue<string>("FOPERATENAME"),
                        BeginTime = reader.GetValue<DateTime>("FBEGINTIME"),
                        EndTime = reader.GetValue<DateTime?>("FENDTIME"),
                        TimeConsuming = reader.GetValue<double>("FTIMECONSUMING")
                    });
                }
            }
            // SQL语句的调用日志
            HashSet<PerformanceTraceData> sqlDatas = new HashSet<PerformanceTraceData>();
            // Log rows reach the trace through both request and page, ordered by FPARENTIDS.
            using (IDataReader reader = DBServiceHelper.ExecuteReader(ctx,
                @"SELECT L.FID, L.FPARENTID, L.FPARENTIDS, L.FREQUESTID, L.FCLASSNAME, L.FMETHODNAME, L.FTIMECONSUMING,
                L.FBEGINTIME, L.FENDTIME, L.FDATA, L.FISSQL
                FROM T_APM_TRACELOG L INNER JOIN T_APM_TRACEREQUEST R ON L.FREQUESTID = R.FREQUESTID
                INNER JOIN T_APM_TRACEPAGE P ON R.FPAGEID = P.FPAGEID
                WHERE P.FTRACEID = @FTRACEID ORDER BY L.FPARENTIDS", paras))
            {
                while (reader.Read())
                {
                    PerformanceTraceData data = new PerformanceTraceData()
                    {
                        FID = reader.GetValue<string>("FID"),
                        ParentId = reader.GetValue<string>("FPARENTID"),
                        ParentIds = reader.GetValue<string>("FPARENTIDS"),
                        RequestId = reader.GetValue<string>("FREQUESTID"),
                        ClassName = reader.GetValue<string>("FCLASSNAME"),
                        MethodName = reader.GetValue<string>("FMETHODNAME"),
                        TimeConsuming = reader.GetValue<double>("FTIMECONSUMING"),
                        BeginTime = reader.GetValue<DateTime>("FBEGINTIME"),
                        EndTime = reader.GetValue<DateTime?>("FENDTIME"),
                        Data = reader.GetValue<string>("FDATA")
                    };
                    view.Datas.Add(data);
                    // PerformanceTraceData does not override Equals, so the set holds exactly
                    // these instances by reference. Contains below then picks out the same objects
                    // that were flagged as SQL.
                    if (reader.GetValue<string>("FISSQL") == "1")
                    {
                        sqlDatas.Add(data);
                    }
                }
            }
            // Averages come only from other traces, so this trace's own requests do not shape
            // their normal time.
            Dictionary<string, double> normalTimes = GetNormalTimes(ctx, traceId);
            foreach (PerformanceRequest request in view.Requests)
            {
                // Log rows are matched by RequestId, so each summary counts only the rows of its
                // own request.
                List<PerformanceTraceData> datas = view.Datas.Where(d => d.RequestId == request.RequestId).ToList();
                // Keeps this request's SQL rows in their log order.
                List<PerformanceTraceData> sqls = datas.Where(sqlDatas.Contains).ToList();
                double normalTime;
                // For example, rows A.M (SQL, 12), A.M (SQL, 30) and B.N give SQLCount 2, SQLMax
                // 30 and MethodRepeatCount 2. NormalTime is 0 when OperateName is null or has no
                // average.
                view.Summary.OperateSummarys.Add(new OperateSummary()
                {
                    RequestId = request.RequestId,
                    OperateName = request.OperateName,
                    BeginTime = request.BeginTime,
                    TimeConsuming = request.TimeConsuming,
                    SQLCount = sqls.Count,
                    SQLMax = sqls.Count == 0 ? 0 : sqls.Max(d => d.TimeConsuming),
                    MethodRepeatCount = datas.Count == 0 ? 0 : datas.GroupBy(d => d.ClassName + "." + d.MethodName).Max(g => g.Count()),
                    NormalTime = request.OperateName != null && normalTimes.TryGetValue(request.OperateName, out normalTime) ? normalTime : 0
                });
            }
            return view;
        }

        /// <summary>
        /// 其他追踪中已完成请求按操作名称的平均耗时
        /// </summary>
        private static Dictionary<string, double> GetNormalTimes(Context ctx, string traceId)
        {
            // Keys compare case-sensitively (the default comparer), unlike the monitor-field
            // cache.
            Dictionary<string, double> times = new Dictionary<string, double>();
            // Averages only finished, named requests from traces other than traceId. A null
            // traceId is compared as an empty string.
            using (IDataReader reader = DBServiceHelper.ExecuteReader(ctx,
                @"SELECT R.FOPERATENAME, AVG(R.FTIMECONSUMING) FAVGTIME
                FROM T_APM_TRACEREQUEST R INNER JOIN T_APM_TRACEPAGE P ON R.FPAGEID = P.FPAGEID
                WHERE P.FTRACEID <> @FTRACEID AND R.FENDTIME IS NOT NULL AND R.FOPERATENAME IS NOT NULL
                GROUP BY R.FOPERATENAME",
                new List<SqlParam>() { new SqlParam("@FTRACEID", KDDbType.String, traceId ?? "") }))
            {
                while (reader.Read())
                {
                    // GROUP BY returns each name once, so no entry is overwritten.
                    times[reader.GetValue<string>("FOPERATENAME")] = reader.GetValue<double>("FAVGTIME");
                }
            }
            return times;
        }
    }
}
