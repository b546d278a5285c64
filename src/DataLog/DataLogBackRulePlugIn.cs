/*
 * Edits the archiving rule for business data logs: whether backing up to a table is on, and
 * whether it goes by record count or by days. The rule is stored as a JSON user parameter under
 * the administrator id and a key that subclasses can override. OnInitialize reads it into Setting,
 * AfterBindData copies Setting into the form fields, and the OK button reads the fields back,
 * saves the JSON, writes an operation log entry and closes. Cancel closes without saving.
 */
using Kingdee.BOS.Apm.DataChange;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;

namespace Kingdee.BOS.Apm.Business.DataLog
{
    /// <summary>
    /// 日志备份规则插件
    /// </summary>
    [HotUpdate]
    public class DataLogBackRulePlugIn : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// 当前插件的缓存参数
        /// </summary>
        protected BackupRuleSetting Setting;

        // 用户参数 userKey
        protected virtual string DataLogBackRuleUserKey
        {
            // Parameter key the rule is loaded and saved under; OnInitialize and the OK button
            // both read this property, so an override moves both together.
            get
            {
                return "BOS_APMDataLogBackRuleUserKey";
            }
        }

        public override void OnInitialize(InitializeEventArgs e)
        {
            this.Setting = new BackupRuleSetting();
            // Loaded for the administrator id rather than the current user, so every user who
            // opens this form sees the same stored rule.
            string value = UserParamterServiceHelper.Load(base.Context, this.DataLogBackRuleUserKey, FormConst.AdministratorID, "");
            // With no saved value, Setting keeps whatever a new BackupRuleSetting holds.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(value))
            {
                JSONObject jsonObject = KDObjectConverter.DeserializeObject<JSONObject>(value);
                if (jsonObject != null)
                {
                    // Each key is read only when present, so a partial JSON leaves the other
                    // settings untouched. A null EnableBackToTable counts as false, and a string
                    // bool.Parse cannot read makes it throw.
                    if (jsonObject.ContainsKey("EnableBackToTable"))
                    {
                        this.Setting.EnableBackToTable = (jsonObject["EnableBackToTable"] != null && bool.Parse(jsonObject["EnableBackToTable"].ToString()));
                    }
                    if (jsonObject.ContainsKey("BackToTableType"))
                    {
                        this.Setting.BackToTableType = Convert.ToInt32(jsonObject["BackToTableType"]);
                    }
                    if (jsonObject.ContainsKey("BackWhenExceedCount"))
                    {
                        this.Setting.BackWhenExceedCount = Convert.ToInt32(jsonObject["BackWhenExceedCount"]);
                    }
                    if (jsonObject.ContainsKey("BackWhenExceedDays"))
                    {
                        this.Setting.BackWhenExceedDays = Convert.ToInt32(jsonObject["BackWhenExceedDays"]);
                    }
                }
            }
            base.OnInitialize(e);
        }
        public override void AfterBindData(EventArgs e)
        {
            if (this.Setting != null)
            {
                View.Model.SetValue("FEnableBackToTable", this.Setting.EnableBackToTable);
                View.Model.SetValue("FBackWhenExceedCount", this.Setting.BackWhenExceedCount);
                View.Model.SetValue("FBackWhenExceedDays", this.Setting.BackWhenExceedDays);
                View.Model.SetValue("FBackToTableType", this.Setting.BackToTableType);
                // Type 0 checks the count option and any other value checks the days option, so
                // exactly one of the two is on.
                if (this.Setting.BackToTableType == 0)
                {
                    View.Model.SetValue("FBackByCount", true);
                    View.Model.SetValue("FBackByDays", false);
                }
                else
                {
                    View.Model.SetValue("FBackByCount", false);
                    View.Model.SetValue("FBackByDays", true);
                }
                // Each field set above is refreshed so the view shows the loaded values.
                View.UpdateView("FBackToTableType");
                View.UpdateView("FEnableBackToTable");
                View.UpdateView("FBackByCount");
                View.UpdateView("FBackByDays");
                View.UpdateView("FBackWhenExceedCount");
                View.UpdateView("FBackWhenExceedDays");
            }
            base.AfterBindData(e);
        }
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            switch (e.Key)
            {
                case "FOK":
                    {
                        // Convert turns a null field value into false or 0 rather than throwing.
                        this.Setting.EnableBackToTable = Convert.ToBoolean(View.Model.GetValue("FEnableBackToTable"));
                        this.Setting.BackToTableType = Convert.ToInt32(View.Model.GetValue("FBackToTableType"));
                        this.Setting.BackWhenExceedCount = Convert.ToInt32(View.Model.GetValue("FBackWhenExceedCount"));
                        this.Setting.BackWhenExceedDays = Convert.ToInt32(View.Model.GetValue("FBackWhenExceedDays"));
                        JSONObject jsonObject = new JSONObject();
                        jsonObject["EnableBackToTable"] = this.Setting.EnableBackToTable;
                        jsonObject["BackToTableType"] = this.Setting.BackToTableType;
                        jsonObject["BackWhenExceedCount"] = this.Setting.BackWhenExceedCount;
                        jsonObject["BackWhenExceedDays"] = this.Setting.BackWhenExceedDays;
                        // Saved under the same key and administrator id used when loading, so the
                        // next opening reads these values.
                        UserParamterServiceHelper.Save(this.Context, this.DataLogBackRuleUserKey, FormConst.AdministratorID, jsonObject.ToJSONString(), "", true);
                        // Records the save in the operation log against this form's id.
                        View.Model.WriteLog(new LogObject
                        {
                            Description = ResManager.LoadKDString("保存业务数据日志规则成功，已经设置为日志归档。", "00220507030032609", SubSystemType.BASE),
                            Environment = OperatingEnvironment.Windows,
                            ObjectTypeId = View.Model.BillBusinessInfo.GetForm().Id,
                            OperateName = ResManager.LoadKDString("保存", "002011030004657", SubSystemType.BASE),
                            SubSystemId = View.OpenParameter.SubSystemId
                        });
                        View.Close();
                        break;
                    }
                // Cancel discards the edits and saves nothing.
                case "FCANCEL":
                    View.Close();
                    break;
                default:
                    break;
            }
            base.ButtonClick(e);
        }  
    }
}
