using System.Collections.Concurrent;

namespace Kingdee.BOS.Apm
{
    /// <summary>
    /// 监控参数
    /// </summary>
    public class MonitorPara
    {
        public bool OnlySaveCurrentForm { get; set; }

        public double MinTimeConsuming { get; set; }
    }

    /// <summary>
    /// APM配置，每个服务进程一份
    /// </summary>
    public static class ApmConfig
    {
        /// <summary>
        /// 监控参数，键为"{DBId}_{UserId}"
        /// </summary>
        public static ConcurrentDictionary<string, MonitorPara> MonitorParas { get; } = new ConcurrentDictionary<string, MonitorPara>();

        public static bool OpenApm(string dbId, string userId)
        {
            throw new System.NotImplementedException();
        }

        public static void SetPageTraceId(string dbId, long userId, string pageId, string traceId)
        {
            throw new System.NotImplementedException();
        }

        public static string FindTraceId(string dbId, long userId, string pageId)
        {
            throw new System.NotImplementedException();
        }

        public static bool StopApm(string dbId, string userId, string pageId)
        {
            throw new System.NotImplementedException();
        }

        public static bool StopAllApm(string dbId, string userId, string pageId)
        {
            throw new System.NotImplementedException();
        }
    }
}
