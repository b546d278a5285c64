using System;
using Kingdee.BOS.Apm.DataChange;
using Kingdee.BOS.Core;
using Kingdee.BOS.JSON;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;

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
        /// <summary>
        /// 归档规则的用户参数标识，与归档规则界面保存时所用的一致
        /// </summary>
        private const string DataLogBackRuleUserKey = "BOS_APMDataLogBackRuleUserKey";

        /// <summary>
        /// 读取归档规则：归档规则界面保存在管理员用户参数下的规则，未保存的键取默认值
        /// </summary>
        public static BackupRuleSetting GetBackupRuleSetting(Context ctx)
        {
            var setting = new BackupRuleSetting();
            string value = UserParamterServiceHelper.Load(ctx, DataLogBackRuleUserKey, FormConst.AdministratorID, "");
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(value))
            {
                return setting;
            }
            var json = KDObjectConverter.DeserializeObject<JSONObject>(value);
            if (json == null)
            {
                return setting;
            }
            if (json.ContainsKey("EnableBackToTable"))
            {
                setting.EnableBackToTable = json["EnableBackToTable"] != null && bool.Parse(json["EnableBackToTable"].ToString());
            }
            if (json.ContainsKey("BackToTableType"))
            {
                setting.BackToTableType = Convert.ToInt32(json["BackToTableType"]);
            }
            if (json.ContainsKey("BackWhenExceedCount"))
            {
                setting.BackWhenExceedCount = Convert.ToInt32(json["BackWhenExceedCount"]);
            }
            if (json.ContainsKey("BackWhenExceedDays"))
            {
                setting.BackWhenExceedDays = Convert.ToInt32(json["BackWhenExceedDays"]);
            }
            return setting;
        }
    }
}

namespace Kingdee.BOS.Apm.App.Core.DataLog
{
    public static class DataMonitorHelper
    {
        public static void ClearCache(string formId)
        {
            throw new NotImplementedException();
        }
    }
}
