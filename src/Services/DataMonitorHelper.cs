/*
 * Caches, per form id, which fields of a business object are monitored, reading them from the
 * monitor setting tables on the first request. GetMonitorFieldKeys fills the shared cache, whose
 * keys ignore case, once per form id, and ClearCache drops an entry so that the next call reads
 * the tables again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Apm.App.Core.DataLog
{
    /// <summary>
    /// 业务对象的监控设置，按表单缓存
    /// </summary>
    public static class DataMonitorHelper
    {
        /// <summary>
        /// 表单的监控字段标识；为null时监控全部可监控字段
        /// </summary>
        private static readonly ConcurrentDictionary<string, HashSet<string>> monitorFields =
            new ConcurrentDictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 获取表单监控的字段：没有监控设置或监控全部字段时为null，否则为启用监控的字段标识
        /// </summary>
        public static HashSet<string> GetMonitorFieldKeys(Context ctx, string formId)
        {
            // GetOrAdd may run the loader more than once when calls race on the same form id, but
            // only one result is kept. A null result is cached too, so the tables are not queried
            // again until ClearCache.
            return monitorFields.GetOrAdd(formId, id =>
            {
                // Settings with FMONITORALL '1' are excluded, so "no setting" and "monitor all"
                // both end as null.
                var setId = DBServiceHelper.ExecuteScalar<string>(ctx,
                    "SELECT FID FROM T_APM_MONITORSET WHERE FOBJECTTYPE = @FORMID AND FMONITORALL <> '1'", null,
                    new SqlParam("@FORMID", KDDbType.String, id));
                if (setId == null)
                {
                    return null;
                }
                var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var reader = DBServiceHelper.ExecuteReader(ctx,
                    "SELECT FFIELDKEY FROM T_APM_MONITORENTITY WHERE FID = @FID AND FENABLED = '1'",
                    new List<SqlParam> { new SqlParam("@FID", KDDbType.String, setId) }))
                {
                    while (reader.Read())
                    {
                        // Keys that differ only in case collapse into one entry. A setting with no
                        // enabled rows gives an empty set, not null.
                        keys.Add(reader.GetValue<string>("FFIELDKEY"));
                    }
                }
                return keys;
            });
        }

        /// <summary>
        /// 清除表单的监控设置缓存
        /// </summary>
        public static void ClearCache(string formId)
        {
            HashSet<string> keys;
            // The removed set is discarded. Removing a form id that is not cached does nothing.
            monitorFields.TryRemove(formId, out keys);
        }
    }
}
