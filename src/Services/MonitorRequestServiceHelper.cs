using System;
using System.Collections.Generic;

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
        public static void SaveTrace(Context ctx, PerformanceTrace trace)
        {
            throw new NotImplementedException();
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
