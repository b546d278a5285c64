/*
 * Sets up the filter form of the business data summary report from the parent form's open
 * parameters. It fills a default date window and prefills the multi-select object type from the
 * caller. It also locks fields and shows the bill hint in bill view mode, and shows an archive tip
 * when archiving is enabled. Unlike the log viewer filter, it loads no field list and copies no
 * id, batch or bill number.
 */
using System;
using Kingdee.BOS;
using Kingdee.BOS.Apm.App.Core.BackUpData;
using Kingdee.BOS.App;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Apm.Business.DataLog
{
    /// <summary>
    /// 业务数据汇总表过滤插件
    /// </summary>
    [System.ComponentModel.Description("业务数据汇总表过滤插件")]
    public class DataMonitorRptFilterPlugIn : AbstractCommonFilterPlugIn
    {
        public override void AfterBindData(EventArgs e)
        {
            var openParameter = this.View.ParentFormView.OpenParameter;
            // Convert.ToBoolean on an object gives false for a missing parameter and parses "true"
            // or "false" strings.
            var viewMode = Convert.ToBoolean(openParameter.GetCustomParameter("DataLogBillViewMode"));//是否单据数据日志查看模式
            var queryDays = openParameter.GetCustomParameter("QueryDays");
            var startFilter = this.Model.GetValue("FQkStartDatetime");
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(startFilter))
            {
                var now = DateTime.Now;
                var firstMonthDate = now.AddMonths(-1);
                if (viewMode)
                {
                    //单据视图模式查也查全转换下游的就全查
                    firstMonthDate = firstMonthDate.AddMonths(-11);
                }
                else if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(queryDays))
                {
                    // For example, a QueryDays of "30" moves the start to thirty days before now,
                    // truncated to midnight below.
                    firstMonthDate = DateTime.Now.AddDays(-Convert.ToInt32(openParameter.GetCustomParameter("QueryDays")));
                }

                this.Model.SetValue("FQkStartDatetime", new DateTime(firstMonthDate.Year, firstMonthDate.Month, firstMonthDate.Day, 0, 0, 0));
            }

            var endFilter = this.Model.GetValue("FQkEndDatetime");
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(endFilter))
            {
                var today = DateTime.Now;
                this.Model.SetValue("FQkEndDatetime",
                    new DateTime(today.Year,
                        today.Month,
                        today.Day, 23, 59, 59));
            }

            var objType = openParameter.GetCustomParameter("BOS_DataLogFormId");//获取页面中传递过来的监控业务对象类型
            // FQkObjectType is multi-select here, so the model value is a collection rather than a
            // single object.
            var currType = this.Model.GetValue("FQkObjectType") as DynamicObjectCollection; //获取当前选择的监控业务对象

            if (currType.Count == 0 && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(objType))
            {
                // The single form id is wrapped in an array because the field holds multiple
                // values.
                this.Model.SetValue("FQkObjectType", new[] { objType});
            }

            // viewMode is already a bool here, so this branch runs exactly when it is true.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(viewMode) && Convert.ToBoolean(viewMode))
            {
                this.View.GetControl("FQkBillNo").Enabled = false;
                this.View.GetControl("FQkObjectType").Enabled = false;

                this.View.GetControl("FTips1").Visible = true;//显示单据数据变更记录提示信息
            }
            else
            {
                this.View.GetControl("FTips1").Visible = false;//隐藏单据数据变更记录提示信息
            }

            // Only the date fields are refreshed explicitly.
            this.View.UpdateView("FQkStartDatetime");
            this.View.UpdateView("FQkEndDatetime");

            //查询提示语设置
            var backupRuleSetting = BackupDataHelper.GetBackupRuleSetting(View.Context);
            // The tip is suppressed when the parent form is BOS_DataMonitorTreeRptBack.
            if (backupRuleSetting.EnableBackToTable && (!StringUtils.EqualsIgnoreCase(
                    ViewUtils.GetFormId(View.ParentFormView),
                    "BOS_DataMonitorTreeRptBack")))
            {
                var backToTableTips = "";
                // Type 1 shows a day threshold; any other type shows a record-count threshold in
                // units of ten thousand.
                if (backupRuleSetting.BackToTableType == 1)
                {
                    var days = backupRuleSetting.BackWhenExceedDays;
                    backToTableTips =
                        string.Format(
                            ResManager.LoadKDString("已启用归档规则，{0}天以前的数据需要进入归档查询界面查看", "0151515155395000028817", (SubSystemType)7),
                            days);
                }
                else
                {
                    var count = backupRuleSetting.BackWhenExceedCount;
                    backToTableTips =
                        string.Format(
                            ResManager.LoadKDString("已启用归档规则，超过{0}万条数据需要进入归档查询界面查看", "0151515155395000028834", (SubSystemType)7),
                            count);
                }

                View.GetControl("FQueryTips").SetValue(backToTableTips);
                View.GetControl("FQueryTips").Visible = true;
            }
            else
            {
                View.GetControl("FQueryTips").Visible = false;
            }
        }
    }
}
