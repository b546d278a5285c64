using System;
using Kingdee.BOS.Apm.DataChange;

namespace Kingdee.BOS.Apm.DataChange
{
    /// <summary>
    /// 归档规则
    /// </summary>
    public class BackupRuleSetting
    {
        public bool EnableBackToTable { get; set; }
        public int BackToTableType { get; set; }
        public int BackWhenExceedCount { get; set; }
        public int BackWhenExceedDays { get; set; }
    }

    /// <summary>
    /// 清理规则
    /// </summary>
    public class DataLogClearRuleSet
    {
        public bool EnableFileBack { get; set; }
        public bool BackToWebServer { get; set; }
        public bool BackToFileServer { get; set; }
        public string ServerPath { get; set; }
        public int RemainLogMonths { get; set; }
        public int LogCleanDay { get; set; }
    }
}

namespace Kingdee.BOS.Apm.App.Core.BackUpData
{
    public static class BackupDataHelper
    {
        public static BackupRuleSetting GetBackupRuleSetting(Context ctx)
        {
            throw new NotImplementedException();
        }
    }
}
