/*
 * Keeps in-memory, per-process monitoring state under keys built as "{dbId}_{userId}". That state
 * is a set of users with monitoring switched on and, per user, a map from page id to trace id.
 * OpenApm marks a user, SetPageTraceId and FindTraceId write and read a page's trace id, StopApm
 * removes one page, and StopAllApm drops both the user's flag and their whole page map. Concurrent
 * dictionaries let request threads call these at the same time without extra locking. Nothing here
 * is persisted, so the state does not outlive the process.
 */
using System.Collections.Concurrent;
using System.Linq;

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

        /// <summary>
        /// 已开启监控的用户，键为"{DBId}_{UserId}"
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> openUsers = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// 各用户页面的性能追踪标识：键为"{DBId}_{UserId}"，值为页面标识到追踪标识的字典
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> pageTraces =
            new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>();

        /// <summary>
        /// userId is formatted with its ToString, so the string "7" and the long 7 give the same
        /// key, such as "A_7" for dbId "A". This lets the string-id methods (OpenApm, StopAllApm)
        /// and the long-id trace methods share entries.
        /// </summary>
        private static string UserKey(string dbId, object userId)
        {
            return string.Format("{0}_{1}", dbId, userId);
        }

        /// <summary>
        /// 为用户开启监控
        /// </summary>
        public static bool OpenApm(string dbId, string userId)
        {
            // The indexer overwrites, so opening a user who is already open just sets the flag
            // again. The method always reports success.
            openUsers[UserKey(dbId, userId)] = true;
            return true;
        }

        /// <summary>
        /// 记录页面的性能追踪标识
        /// </summary>
        public static void SetPageTraceId(string dbId, long userId, string pageId, string traceId)
        {
            // GetOrAdd creates the user's page map on first use. Recording the same page again
            // replaces its earlier trace id.
            pageTraces.GetOrAdd(UserKey(dbId, userId), k => new ConcurrentDictionary<string, string>())[pageId] = traceId;
        }

        /// <summary>
        /// 查找页面的性能追踪标识，没有时返回null
        /// </summary>
        public static string FindTraceId(string dbId, long userId, string pageId)
        {
            ConcurrentDictionary<string, string> pages;
            string traceId;
            // A null pageId returns null before any lookup, because ConcurrentDictionary rejects
            // null keys.
            if (pageId != null && pageTraces.TryGetValue(UserKey(dbId, userId), out pages) && pages.TryGetValue(pageId, out traceId))
            {
                return traceId;
            }
            return null;
        }

        /// <summary>
        /// 停止页面的监控，返回该页面是否在监控中
        /// </summary>
        public static bool StopApm(string dbId, string userId, string pageId)
        {
            ConcurrentDictionary<string, string> pages;
            string traceId;
            // Returns false for a null page id, a user with no page map, or a page that was never
            // recorded. The user's page map stays in place even when it becomes empty.
            return pageId != null && pageTraces.TryGetValue(UserKey(dbId, userId), out pages) && pages.TryRemove(pageId, out traceId);
        }

        /// <summary>
        /// 停止用户所有页面的监控并关闭该用户的监控，返回是否有监控被停止
        /// </summary>
        public static bool StopAllApm(string dbId, string userId, string pageId)
        {
            string key = UserKey(dbId, userId);
            bool wasOpen;
            bool hadUser = openUsers.TryRemove(key, out wasOpen);
            ConcurrentDictionary<string, string> pages;
            // The user's page map is removed even if it is empty, but only a non-empty map counts
            // as stopped monitoring.
            bool hadPages = pageTraces.TryRemove(key, out pages) && pages.Any();
            return hadUser || hadPages;
        }
    }
}
