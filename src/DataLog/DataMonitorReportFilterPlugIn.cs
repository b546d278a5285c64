/*
 * Sets up the filter form for viewing data monitor logs from the parent form's open parameters.
 * AfterBindData fills a default date window and copies the object type, data id, batch id and bill
 * number passed in by the caller into the model. It then locks fields in bill view mode, pushes
 * the values to the client and calls LoadMonitorFieldList. That call fills the FQkField combo from
 * the metadata of the chosen object type, after which the filter grid and the archive tip are set
 * up. DataChanged rebuilds the same combo after any field edit, so its items always follow the
 * current object type.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Core.CommonFilter.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Apm.DataChange;
using Kingdee.BOS.Apm.App.Core.BackUpData;

namespace Kingdee.BOS.Apm.Business.DataLog
{
    /// <summary>
    /// 数据监控日志查看过滤插件
    /// </summary>
    public class DataMonitorReportFilterPlugIn : AbstractCommonFilterPlugIn
    {
        /// <summary>
        /// Runs after every model change, not only a change of FQkObjectType, so the combo items
        /// are rebuilt on each edit.
        /// </summary>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            LoadMonitorFieldList();
        }

        /// <summary>
        /// 绑定数据
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            var openParameter = this.View.ParentFormView.OpenParameter;
            var queryDays = openParameter.GetCustomParameter("QueryDays");
            var startFilter = this.Model.GetValue("FQkStartDatetime");
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(startFilter))
            {
                this.Model.SetValue("FQkStartDatetime", DateTime.Now.AddMonths(-1));
                var now = DateTime.Now;
                // The default window reaches back one calendar month; a QueryDays parameter
                // replaces it with a day count.
                var firstMonthDate = now.AddMonths(-1);
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(queryDays))
                {
                    // The parameter is read again and parsed with Convert.ToInt32, so a
                    // non-numeric value throws; for example "7" puts the start seven days before
                    // now.
                    firstMonthDate = DateTime.Now.AddDays(-Convert.ToInt32(openParameter.GetCustomParameter("QueryDays")));
                }

                // Drops the time part so the window starts at midnight, e.g. 15:40 seven days ago
                // becomes 00:00 that day.
                this.Model.SetValue("FQkStartDatetime", new DateTime(firstMonthDate.Year, firstMonthDate.Month, firstMonthDate.Day, 0, 0, 0));
            }

            var endFilter = this.Model.GetValue("FQkEndDatetime");
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(endFilter))
            {
                // The end is today at 23:59:59, so records from the rest of the current day still
                // match.
                var today = DateTime.Now;
                this.Model.SetValue("FQkEndDatetime",
                    new DateTime(today.Year,
                        today.Month,
                        today.Day, 23, 59, 59));
            }

            var objType = openParameter.GetCustomParameter("BOS_DataLogFormId");//获取页面中传递过来的监控业务对象类型
            var currType = this.Model.GetValue("FQkObjectType"); //获取当前选择的监控业务对象

            // The caller's object type is applied only when the model holds none, so an existing
            // selection is kept.
            if (currType == null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(objType))
            {
                this.Model.SetValue("FQkObjectType", objType);
            }

            // This fallback does not check currType: whenever BOS_DataLogFormId is blank and
            // CvpMkFormID is non-null, it overwrites the object type.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(objType) &&
                openParameter.GetCustomParameter("CvpMkFormID") != null)
            {
                //如果表单类型为空，则以检查的表单类型为默认
                this.Model.SetValue("FQkObjectType", openParameter.GetCustomParameter("CvpMkFormID"));
            }

            var objId = openParameter.GetCustomParameter("DataId");//获取页面中传递过来的监控数据Id
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(objId))
            {
                this.Model.SetValue("FQkObjId", objId);
            }

            var batchId = openParameter.GetCustomParameter("BatchId");//获取页面传递过来的业务批次Id
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(batchId))
            {
                this.Model.SetValue("FQkBatchId", batchId);
            }

            var billNo = openParameter.GetCustomParameter("BillNo");//获取页面传递过来的编码
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(billNo))
            {
                this.Model.SetValue("FQkBillNo", billNo);
            }

            var viewMode = openParameter.GetCustomParameter("DataLogBillViewMode");//是否单据数据日志查看模式
            // The parameter is parsed as a boolean string. In bill view mode the bill number and
            // object type come from the caller, so both controls are locked.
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

            // Sends the model values set above to the client; without these calls the defaults
            // would not appear on screen.
            this.View.UpdateView("FQkStartDatetime");
            this.View.UpdateView("FQkEndDatetime");
            this.View.UpdateView("FQkObjectType");
            this.View.UpdateView("FQkObjId");
            this.View.UpdateView("FQkBatchId");
            this.View.UpdateView("FQkBillNo");

            // Runs after the object type is prefilled, so the field combo matches the type passed
            // in.
            LoadMonitorFieldList();

            //需要默认显示的过滤条件 
            var filterGrid = this.View.GetControl<FilterGrid>("FFilterGrid");
            // Every filter field is shown as a default row in the filter grid.
            var filterRowsJson = CommonFilterModel.FilterObject.GetAllFilterFieldList();
            filterGrid.SetFilterRows(filterRowsJson);

            //查询提示语设置
            var backupRuleSetting = BackupDataHelper.GetBackupRuleSetting(View.Context);
            // The archive tip appears only when archiving to tables is enabled and the parent form
            // is not BOS_MonitroDetailsBackRpt.
            if (backupRuleSetting.EnableBackToTable && (!StringUtils.EqualsIgnoreCase(
                    ViewUtils.GetFormId(View.ParentFormView),
                    "BOS_MonitroDetailsBackRpt")))
            {
                var backToTableTips = "";
                // Type 1 means archiving by age, so the tip shows a day count; any other value
                // uses the record-count threshold, which the message gives in units of ten
                // thousand rows.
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

        /// <summary>
        /// 获取过滤字段信息
        /// </summary>
        /// <returns></returns>
        private void LoadMonitorFieldList()
        {
            // Each guard below returns without touching the combo, so the previous items stay when
            // no type is chosen or the metadata fails to load.
            var dataObj = this.Model.GetValue("FQkObjectType") as DynamicObject;
            if (dataObj == null)
            {
                return;
            }

            var formId = dataObj["Id"].ToString();
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(formId))
            {
                return;
            }

            // Loads the form metadata of the selected object type; only its BusinessInfo entries
            // are used.
            var meta = MetaDataServiceHelper.Load(Context, formId, true) as FormMetadata;
            if (meta == null || meta.BusinessInfo == null)
            {
                return;
            }

            var editor = this.View.GetControl<ComboFieldEditor>("FQkField");
            // The leading blank item lets the user clear the field choice.
            var enumList = new List<EnumItem>()
            {
                new EnumItem() { EnumId = "", Caption = new LocaleValue(""), Value = "" }
            };

            // Walks every entity and keeps only the fields that DataMonitorUtils accepts. The
            // caption is "Entity.Field", the EnumId is the field key and the Value is the database
            // field name.
            foreach (var entity in meta.BusinessInfo.Entrys)
            {
                foreach (var field in entity.Fields)
                {
                    if (DataMonitorUtils.IsCanMonitorField(field))
                    {

                        enumList.Add(new EnumItem()
                        {
                            EnumId = field.Key,
                            Caption = new LocaleValue($"{field.Entity.Name}.{field.Name}"),
                            Value = field.FieldName
                        });
                    }
                }
            }

            editor.SetComboItems(enumList);
            // Marks the combo editable.
            editor.SetCustomPropertyValue("Editable", true);
            this.View.UpdateView("FQkField");
        }
    }
}
