/*
 * Shows the detail rows of a data-change monitoring report in the terms of the monitored form's
 * own layout. AfterBindData finds the monitored form id, from an open parameter or from the report
 * filter. It then loads that form's business and layout metadata into fields. FormatCellValue
 * needs those fields to turn stored field keys into entity-and-caption text, unwrap multi-language
 * JSON values and describe the entry row a change belongs to. Loaded data objects are cached by id
 * so each one is loaded only once. The query toolbar button checks the archive setting and the
 * archive table's contents before it opens the archive report.
 */
using Kingdee.BOS.Apm.App.Core.BackUpData;
using Kingdee.BOS.Apm.DataChange;
using Kingdee.BOS.Apm.ServiceHelper.DataLog;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Apm.Business.DataLog
{
    /// <summary>
    /// 数据变更监控明细表：还原单据布局的格式化显示的样式实现
    /// </summary>
    [HotUpdate]
    public class DataMonitorDetailsRptPlugIn : AbstractSysReportPlugIn
    {
        /// <summary>
        /// 关联查询按钮
        /// </summary>
        private const string tbBackQuery = "tbBackQuery";
        /// <summary>
        /// 系统参数表单的元素类型
        /// </summary>
        private const int SysParameterElementType = 220;
        CompareUtil compareUtil = new CompareUtil();
        /// <summary>
        /// 存储所有的动态对象数据
        /// </summary>
        private Dictionary<string, DynamicObject> dicDataObjects = new Dictionary<string, DynamicObject>();
        /// <summary>
        /// Stays empty until AfterBindData sets it. BarItemClick and ShowBackQueryForm also use it
        /// to look up and pass on the archive tables for this form.
        /// </summary>
        protected string billViewFormId = string.Empty;
        /// <summary>
        /// info and layoutInfo stay null when no form id is found or its metadata cannot be loaded.
        /// FormatCellValue then keeps the base formatting for every cell.
        /// </summary>
        private BusinessInfo info;
        private LayoutInfo layoutInfo;
        /// <summary>
        /// False unless the opener passes DataLogBillViewMode. It decides whether ShowBackQueryForm
        /// forwards the data id and the bill number.
        /// </summary>
        private bool isBillViewMode;

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            DynamicFormOpenParameter parameter = this.View.OpenParameter;
            // An explicit BOS_DataLogFormId open parameter wins. The object type chosen in the
            // report filter is read only when that parameter is absent.
            if (parameter.GetCustomParameter("BOS_DataLogFormId") == null)
            {
                DynamicObject objFilter = (this.Model as ISysReportModel).FilterParameter.CustomFilter;
                var objSelFormId = objFilter["QkObjectType"] as DynamicObject;
                if (objSelFormId != null && objSelFormId["Id"] != null)
                {
                    billViewFormId = Convert.ToString(objSelFormId["Id"]);
                }
            }
            else
            {
                billViewFormId = Convert.ToString(parameter.GetCustomParameter("BOS_DataLogFormId"));
            }
            if (parameter.GetCustomParameter("DataLogBillViewMode") != null)
            {
                isBillViewMode = Convert.ToBoolean(parameter.GetCustomParameter("DataLogBillViewMode"));
            }
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(billViewFormId))
            {
                // Loading metadata by the form id makes field keys resolvable. A null result
                // returns early and leaves info and layoutInfo null.
                FormMetadata meta = MetaDataServiceHelper.Load(this.Context, billViewFormId, true) as FormMetadata;
                if (meta == null)
                    return;
                info = meta.BusinessInfo;
                // Only the first layout is used, so captions come from that layout alone.
                layoutInfo = meta.LayoutInfos[0];
                
                string validMsg = string.Empty;
                // A failed field-count check only shows an advisory message. The metadata stays
                // bound and formatting still works.
                if (!MonitorSetHelper.FieldCountValidate(this.Context, meta, out validMsg))
                {
                    this.View.ShowMessage(validMsg, MessageBoxType.Advise);
                }
            }
        }
        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);
        }
        public override void FormatCellValue(FormatCellValueArgs args)
        {
            base.FormatCellValue(args);
            if (info == null || layoutInfo == null)
                return;
            if (StringUtils.EqualsIgnoreCase(args.Header.Key, "FFIELDKEY")
                && args.Value != null)
            {
                string fkey = args.Value.ToString();
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fkey)) return;
                Field field = info.GetField(fkey);
                Appearance appearance = layoutInfo.GetAppearance(fkey);
                string caption = string.Empty;
                if (appearance != null)
                    caption = appearance.Caption;
                // If the key resolves to a field, the text is the entity name, a dot, and the
                // layout caption. For example, entity "Entry" with caption "Qty" gives
                // "Entry.Qty". A key with no field shows as the raw key. A field with no
                // appearance gets an empty caption after the dot.
                args.FormateValue = (field == null) ? fkey : string.Format("{0}.{1}", field.Entity.Name, caption);
            }
            else if (StringUtils.EqualsIgnoreCase(args.Header.Key, "FDISPVAL")
                 || StringUtils.EqualsIgnoreCase(args.Header.Key, "FOLDDISPVAL"))
            {
                if (args.Value != null)
                {
                    string strVal = Convert.ToString(args.Value);
                    // Only text starting with "[{" is treated as a serialized LocaleValue. Other
                    // values keep the base formatting. If deserializing fails, the raw string is
                    // shown.
                    if (strVal.StartsWith("[{"))
                    {
                        try
                        {
                            LocaleValue localeValue = JsonConvert.DeserializeObject<LocaleValue>(strVal);
                            if (localeValue != null)
                            {
                                args.FormateValue = localeValue.ToString();
                            }
                        }
                        catch { args.FormateValue = strVal; }
                    }
                }
            }
            else if (StringUtils.EqualsIgnoreCase(args.Header.Key, "FRowInfo")
                && args.Value != null)
            {
                string strRowInfo = string.Empty;

                Object objListId = args.Value;

                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(objListId) && info != null)
                {
                    DynamicObject dataObj = null;
                    // 优先从缓存中提取单据
                    if (this.dicDataObjects.ContainsKey(objListId.ToString()))
                    {
                        dataObj = this.dicDataObjects[objListId.ToString()];
                    }
                    else
                    {
                        try
                        {
                            // System parameter forms are loaded by an id of the form
                            // "system_user". For example, "1_100" loads system 1 for user 100.
                            if (info.GetForm().ElementType == SysParameterElementType)
                            {
                                var split = objListId.ToString().Split('_');
                                // An id without exactly two parts returns before anything is
                                // cached. The cell keeps its base formatting, and the check
                                // repeats for each such cell.
                                if (split.Length != 2) return;
                                long system = long.Parse(split[0]);
                                long userid = long.Parse(split[1]);
                                dataObj = Kingdee.BOS.ServiceHelper.SystemParameterServiceHelper.Load(this.Context, system, userid, info.GetForm().Id, 0L, true);
                            }
                            else
                            {
                                //需要论断当前缓存中有无单据
                                List<Field> fields = info.GetFieldList();
                                if (fields.Count > 0)
                                {
                                    // The object is loaded with the subset of business info that
                                    // MonitorSetHelper.GetNeedSubInfo returns, not the full form
                                    // type.
                                    BusinessInfo objSubInfo = MonitorSetHelper.GetNeedSubInfo(info);
                                    dataObj = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadSingle(this.Context,
                                        objListId.ToString(), objSubInfo.GetDynamicObjectType());
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                        this.dicDataObjects[objListId.ToString()] = dataObj;
                    }
                    // Row info is built only when the data object exists and this report row
                    // carries both a field key and an entity id. Otherwise the cell becomes an
                    // empty string.
                    if (dataObj != null
                        && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(args.DataRow["FFIELDKEY"])
                        && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(args.DataRow["FENTITYID"]))
                    {
                        string fKey = args.DataRow["FFIELDKEY"].ToString();
                        string fEntityId = args.DataRow["FENTITYID"].ToString();
                        // A missing parent id is passed as an empty string, not null.
                        string fParentId = ObjectUtils.IsNullOrEmptyOrWhiteSpace(args.DataRow["FPARENTID"]) ? string.Empty : args.DataRow["FPARENTID"].ToString();
                        strRowInfo = compareUtil.GetEntityRowInfo(dataObj, info, fKey, fEntityId, fParentId);
                    }
                }
                // This replaces any base formatting of the cell, even when the result is empty.
                args.FormateValue = strRowInfo;
            }
        }
        /// <summary>
        /// 菜单项被单击事件
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, tbBackQuery))
            {
                //是否启用归档
                var ruleSetting = BackupDataHelper.GetBackupRuleSetting(this.Context);
                bool setEnable = ruleSetting.EnableBackToTable;
                //获取表信息
                DataLogMonitor dataLog = DataLogServiceHelper.GetMonitorTableName(this.Context, this.billViewFormId);
                // When archiving is enabled and a diff table exists but no archive table does yet,
                // the archive table is generated first. The table names are then read again so
                // that DiffBackTable is filled in.
                if (setEnable && !string.IsNullOrWhiteSpace(dataLog.DiffTableName) && string.IsNullOrWhiteSpace(dataLog.DiffBackTable))
                {
                    //说明增量表有数据，且没有生成归档表
                    DataLogServiceHelper.GenBackupTable(Context, dataLog.WholeTableName, dataLog.DiffTableName, billViewFormId);
                    dataLog = DataLogServiceHelper.GetMonitorTableName(this.Context, this.billViewFormId);
                }
                // With archiving disabled, the query is still allowed if an archive table already
                // exists. It is refused only when there is no archive table.
                if (!setEnable && ObjectUtils.IsNullOrEmptyOrWhiteSpace(dataLog.DiffBackTable))
                {
                    //没有归档表，且没有启用设置
                    this.View.ShowMessage(ResManager.LoadKDString("当前没有启用归档，禁止归档查询", "00220507030032844", SubSystemType.BOS));
                    return;
                }

                // DiffBackTable is put straight into the SQL text. Without an archive table (no diff
                // table to archive) there is nothing to count.
                string sqlStr = $"SELECT COUNT(1) FROM {dataLog.DiffBackTable}";
                int iCount = ObjectUtils.IsNullOrEmptyOrWhiteSpace(dataLog.DiffBackTable) ? 0 : DBServiceHelper.ExecuteScalar<int>(Context, sqlStr, default(int));
                // Zero covers both a missing archive table and an empty one. Either way the
                // archive report is not opened.
                if (iCount == 0)
                {
                    this.View.ShowMessage(ResManager.LoadKDString("归档表没有数据", "00220507030032845", SubSystemType.BOS)); //归档表没有数据
                    return;
                }
                ShowBackQueryForm();
            }
        }
        /// <summary>
        /// 页面级关联查询
        /// </summary>
        private void ShowBackQueryForm()
        {
            // The archive report opens as a floating window without its filter panel. QueryDays is
            // passed as the string "90".
            TreeReportShowParameter showparameter = new TreeReportShowParameter
            {
                IsShowFilter = false,
                FormId = "BOS_MonitroDetailsBackRpt",
                OpenStyle = { ShowType = ShowType.Floating }
            };
            showparameter.CustomParams.Add("BOS_DataLogFormId", this.billViewFormId);
            // The flag is sent as "True" or "False". That is the text Convert.ToBoolean reads back
            // for this same key in AfterBindData.
            showparameter.CustomParams.Add("DataLogBillViewMode", this.isBillViewMode.ToString());
            showparameter.CustomParams.Add("QueryDays", "90");
            // The data id and the bill number are forwarded only in bill view mode. Each one is
            // sent only when the opener supplied a non-empty value.
            if (isBillViewMode)
            {
                var parameter = this.View.OpenParameter;
                if (parameter != null)
                {
                    object strDataLogDataId = parameter.GetCustomParameter("BOS_DataLogDataId");
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(strDataLogDataId))
                    {
                        showparameter.CustomParams.Add("BOS_DataLogDataId", strDataLogDataId.ToString());
                    }
                    object strBillNo = parameter.GetCustomParameter("BOS_DataLogBillNo");
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(strBillNo))
                    {
                        showparameter.CustomParams.Add("BOS_DataLogBillNo", strBillNo.ToString());
                    }
                }
            }

            this.View.ShowForm(showparameter);
        }
    }
}
