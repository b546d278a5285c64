/*
 * Drives a business-data-log report: it reads the report's custom parameters to find the monitored
 * form and whether the report was opened in linked-bill mode, builds the left tree of monitored
 * objects, and turns toolbar clicks and bill-number clicks into modal diff, detail, archive and
 * rule forms. The fields billViewFormId and isBillViewMode are set by AfterGetData,
 * GetTreeViewData or the subclass's AfterBindData, and are then read by the toolbar handlers when
 * they build parameters for the forms they open. Every opened form gets its context only through
 * CustomParams string entries. The subclass at the end reuses every handler with IsBackDataMode
 * switched on, for the archive version of the report.
 */
using Kingdee.BOS.Apm.ServiceHelper.DataLog;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.Apm.Business.DataLog
{
    /// <summary>
    /// Holds per-view state: the target form id, the linked-bill flag, the loaded business info and
    /// two lookup dictionaries. The report's event handlers read and write this state in whatever
    /// order the platform raises them.
    /// </summary>
    [HotUpdate]
    public class DataMonitorReportDiffPlugIn : AbstractSysReportPlugIn
    {
        /// <summary>
        /// 使用远程监控时要传的数据中心编码
        /// </summary>
        private const string DataCenterValue = "0_0";
        #region 工具栏相关
        /// <summary>
        /// 变更对比按钮
        /// </summary>
        private const string tbDiff = "tbDiff";
        /// <summary>
        /// 查看数据详情按钮
        /// </summary>
        private const string tbViewDetails = "tbViewDetails";
        /// <summary>
        /// 树形表格对比按钮
        /// </summary>
        private const string tbTreeDiff = "tbTreeDiff";
        /// <summary>
        /// 归档规则按钮
        /// </summary>
        private const string tbBackRule = "tbBackRule";
        /// <summary>
        /// 归档查询按钮
        /// </summary>
        private const string tbBackQuery = "tbBackQuery";
        #endregion
        /// <summary>
        /// Set only when AfterGetData resolves billViewFormId to FormMetadata. While it is null,
        /// FormatCellValue leaves FBILLNO cells unformatted.
        /// </summary>
        private BusinessInfo info;
        /// <summary>
        /// When true, the archive and clear rule buttons are refused, the tree shows only the one
        /// target form, and the flag is forwarded as "True" or "False" to every diff and archive
        /// form opened from here.
        /// </summary>
        private bool isBillViewMode;
        /// <summary>
        /// 业务数据日志查看明细报表的名称
        /// </summary>
        protected virtual string DetailsFormId => "BOS_MonitroDetailsRpt";

        /// <summary>
        /// The archive subclass returns true. When true, opening details skips the diff calculation
        /// for status "0" rows, and the diff form is told it is showing archived data.
        /// </summary>
        protected virtual bool IsBackDataMode => false;  
        /// <summary>
        /// Several handlers overwrite this, so whichever wrote it last decides which object the
        /// archive query and diff forms target.
        /// </summary>
        protected string billViewFormId = string.Empty;
        /// <summary>
        /// This dictionary and bookDic are created once per plug-in instance, and the same
        /// instances are handed to every GetParaBillNo call. Anything stored in them therefore
        /// persists across cells and refreshes.
        /// </summary>
        private ConcurrentDictionary<string, string> orgDic = new ConcurrentDictionary<string, string>();
        private ConcurrentDictionary<string, string> bookDic = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Runs after the report data is fetched. It must set billViewFormId and info before cell
        /// formatting and the toolbar handlers use them.
        /// </summary>
        public override void AfterGetData()
        {
            var customParam = this.SysReportModel.RptParams.CustomParams;
            if (customParam.ContainsKey("DataLogBillViewMode"))
            {
                // Convert.ToBoolean on a string accepts "True" or "False" in any case, which
                // matches bool.ToString output. Any other text throws FormatException.
                this.isBillViewMode = Convert.ToBoolean(customParam["DataLogBillViewMode"].ToString());
            }
            if (customParam.ContainsKey("BOS_DataLogFormId"))
            {
                this.billViewFormId = customParam["BOS_DataLogFormId"].ToString();
            }

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.billViewFormId))
            {
                // Loads the metadata of the monitored form. If the id does not resolve, info stays
                // unset and no validation message is shown.
                FormMetadata metadata = MetaDataServiceHelper.Load(this.Context, billViewFormId, true) as FormMetadata;
                if (metadata == null)
                    return;
                this.info = metadata.BusinessInfo;
                string validMsg = string.Empty;
                // 校验整数字段是否设置准核
                if (!MonitorSetHelper.FieldCountValidate(this.Context, metadata, out validMsg))
                {
                    // The validation result is only advisory: the report stays open and usable
                    // after the message.
                    this.View.ShowMessage(validMsg, MessageBoxType.Advise);
                }
            }
        }

        public override void BeforeDoOperation(BeforeDoOperationEventArgs e)
        {
            base.BeforeDoOperation(e);
        }
        /// <summary>
        /// 获取树形的数据
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public override List<TreeNode> GetTreeViewData(TreeNodeArgs e)
        {
            // Returns one node per monitored object. An empty list is returned only when the model
            // is not a system report model or linked-bill mode cannot resolve a form; otherwise no
            // usable object raises the same "please enter a monitored object" error.
            List<TreeNode> treeNodes = new List<TreeNode>();
            ISysReportModel reportModel = this.Model as ISysReportModel;
            if (reportModel == null)
            {
                return treeNodes;
            }
            DynamicObject customFilter = this.SysReportModel.FilterParameter.CustomFilter;
            // The filter must define QkObjectType. A filter scheme without that field fails here
            // rather than returning an empty tree.
            if (!customFilter.Contains("QkObjectType"))
            {
                throw new KDException("", ResManager.LoadKDString("请输入监控业务对象进行查询", "00220506030032034", SubSystemType.APM));
            }
            DynamicObjectCollection objects = customFilter["QkObjectType"] as DynamicObjectCollection;
            // The single-node branch is taken in linked-bill mode, or when nothing was chosen in
            // the filter but a form id already arrived through the custom parameters.
            bool isEmpty = objects == null || objects.Count == 0;
            // 需求65277 单据联查状态下，点击 业务监控 按钮时候，只展示单据内码对应的表
            if (isBillViewMode || (isEmpty && !string.IsNullOrWhiteSpace(this.billViewFormId)))
            {
                // In linked-bill mode without a form id, this returns an empty tree instead of
                // throwing the error used by the normal path.
                if (string.IsNullOrWhiteSpace(this.billViewFormId))
                {
                    return treeNodes;
                }
                FormMetadata metadata = MetaDataServiceHelper.Load(this.Context, billViewFormId, true) as FormMetadata;
                if (metadata == null)
                {
                    return treeNodes;
                }
                // The node id is the form id from the loaded metadata. TreeNodeClick later passes
                // it back to MetaDataServiceHelper.Load.
                treeNodes.Add(new TreeNode
                {
                    children = null,
                    id = metadata.BusinessInfo.GetForm().Id,
                    text = metadata.BusinessInfo.GetForm().Name
                });
                return treeNodes;
            }

            // Reached only outside the single-node branch, so an empty selection here always
            // throws.
            if (isEmpty)
            {
                throw new KDException("", ResManager.LoadKDString("请输入监控业务对象进行查询", "00220506030032034", SubSystemType.APM));
            }
           
            foreach (var item in objects)
            {
                // Entries with a blank id or no referenced object are skipped silently. If every
                // entry is skipped, the count check below throws.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(item["QkObjectType_Id"]))
                    continue;
                DynamicObject baseObject = item["QkObjectType"] as DynamicObject;
                if (baseObject == null)
                    continue;
                var node = new TreeNode
                {
                    children = null,
                    id = item["QkObjectType_Id"].ToString(),

                    text = baseObject["Name"].ToString()
                };
                treeNodes.Add(node);
            }
            if (treeNodes.Count == 0)
            {
                throw new KDException("", ResManager.LoadKDString("请输入监控业务对象进行查询", "00220506030032034", SubSystemType.APM));
            }
            // The first node becomes the target form for the toolbar actions. TreeNodeClick does
            // not change it, so selecting another node leaves the archive query and diff forms on
            // the first object.
            this.billViewFormId = treeNodes.First().id;
            return treeNodes;
        }



        public override void TreeNodeClick(TreeNodeArgs e)
        {
            // The node id "0" is ignored. Any other id is loaded as form metadata and runs the
            // same advisory field check as AfterGetData, without changing billViewFormId.
            if (StringUtils.EqualsIgnoreCase("0", e.NodeId))
            {
                return;
            }
            FormMetadata metadata = MetaDataServiceHelper.Load(this.Context, e.NodeId, true) as FormMetadata;
            if (metadata == null)
            {
                return;
            }
            string validMsg = string.Empty;
            // 校验整数字段是否设置准核
            if (!MonitorSetHelper.FieldCountValidate(this.Context, metadata, out validMsg))
            {
                this.View.ShowMessage(validMsg, MessageBoxType.Advise);
            }
        }



        /// <summary>
        /// 是否开启清理
        /// </summary>
        /// <returns></returns>
        private bool IsEnabledClearData()
        {
            bool enabled = false;
            string sStatus = UserParamterServiceHelper.Load(this.Context, "BOS_APMDataLogClearRuleUserKey", FormConst.AdministratorID, "");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(sStatus))
            {
                var jsonObj = KDObjectConverter.DeserializeObject<JSONObject>(sStatus);
                if (jsonObj != null && jsonObj.ContainsKey("Enabled"))
                {
                    enabled = jsonObj["Enabled"] != null && bool.Parse(jsonObj["Enabled"].ToString());
                }
            }
            else
            {
                return false;
            }
            return enabled;
        }
        /// <summary>
        /// 是否开启归档
        /// </summary>
        /// <returns></returns>
        private bool IsEnabledBackData()
        {
            // Reads the administrator's archive-rule setting as JSON and returns its
            // EnableBackToTable value. If nothing is stored, the result is true; a stored object
            // without that key gives false. bool.Parse throws when the value is not "true" or
            // "false".
            bool enabled = false;
            string sStatus = UserParamterServiceHelper.Load(this.Context, "BOS_APMDataLogBackRuleUserKey", FormConst.AdministratorID, "");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(sStatus))
            {
                var jsonObj = KDObjectConverter.DeserializeObject<JSONObject>(sStatus);
                if (jsonObj != null && jsonObj.ContainsKey("EnableBackToTable"))
                {
                    enabled = jsonObj["EnableBackToTable"] != null && bool.Parse(jsonObj["EnableBackToTable"].ToString());
                }
            }
            else
            {
                return true;
            }
            return enabled;
        }

        /// <summary>
        /// 说明：工具栏按钮点击
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            // The archive rule, archive query, clear rule and file list buttons are handled first
            // and need no selected rows. All other buttons fall through to the selection checks
            // below.
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, tbBackRule))
            {
                if (this.isBillViewMode)
                {
                    this.View.ShowMessage(ResManager.LoadKDString("联查模式禁止设置归档规则", "00220507030032843", SubSystemType.APM), MessageBoxType.Notice);
                    return;
                }
                ShowBackRuleForm();
                return;
            }
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, tbBackQuery))
            {
                var backRule = IsEnabledBackData();
                // Looks up the live, diff and archive table names for the current target form.
                var monitorTableInfo = DataLogServiceHelper.GetMonitorTableName(this.Context, billViewFormId);

                // When archiving is enabled and the live table exists but has no archive table
                // yet, the archive table is created. The names are then read again so
                // WholeBackTable holds the new table.
                if (backRule && !string.IsNullOrWhiteSpace(monitorTableInfo.WholeTableName) && string.IsNullOrWhiteSpace(monitorTableInfo.WholeBackTable))
                {
                    DataLogServiceHelper.GenBackupTable(this.Context, monitorTableInfo.WholeTableName, monitorTableInfo.DiffTableName, this.billViewFormId);
                    monitorTableInfo = DataLogServiceHelper.GetMonitorTableName(this.Context, billViewFormId);
                }
                // 如果公共归档规则没有启用，且归档表是空的，则归档查询时候，提示归档表是空的
                if (!backRule && ObjectUtils.IsNullOrEmptyOrWhiteSpace(monitorTableInfo.WholeBackTable))
                {
                    this.View.ShowMessage(ResManager.LoadKDString("当前没有启用归档，禁止归档查询", "00220507030032844", SubSystemType.APM), MessageBoxType.Notice);
                    return;
                }

                // 下面是为了判断归档表数据量是否是0
                string sql = $"SELECT COUNT(1) FROM {monitorTableInfo.WholeBackTable}";
                // The count decides whether the archive report opens at all. If the archive table
                // is empty or missing, the user gets a notice instead of an empty modal.
                int backRecordCount = ObjectUtils.IsNullOrEmptyOrWhiteSpace(monitorTableInfo.WholeBackTable) ? 0 : DBServiceHelper.ExecuteScalar<int>(this.Context, sql, 0, null);

                if (backRecordCount == 0)
                {
                    this.View.ShowMessage(ResManager.LoadKDString("归档表没有数据", "00220507030032845", SubSystemType.APM), MessageBoxType.Notice);
                    return;
                }
                ShowBackQueryForm();
                return;
            }
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbClearRule"))
            {
                if (this.isBillViewMode)
                {
                    this.View.ShowMessage("联查模式禁止设置清理规则", MessageBoxType.Notice);
                    return;
                }
                ShowClearRuleForm();

                return;
            }
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbBackFile"))
            {
                ShowFileList();
                return;
            }
            // The remaining buttons work on the report grid's selected rows. With no selection,
            // the click does nothing.
            DataRow[] dataRows = this.SysReportView.SelectedDataRows;
            if (dataRows == null || dataRows.Length == 0)
            {
                return;
            }
            // The data id comes from the first selected row. For the two comparison buttons,
            // GetSelRows has already required both rows to share this FOBJID.
            string dataId = dataRows[0]["FOBJID"].ToString();
            switch (e.BarItemKey)
            {
                case tbDiff:
                    long[] rows = GetSelRows(dataRows);
                    if (rows == null)
                    {
                        return;
                    }
                    // rows[0] is the smaller FID, so the older batch is always passed as the
                    // previous version whatever order the rows were selected in.
                    ShowVerDiff(rows[0].ToString(), rows[1].ToString(), dataId);
                    return;
                case tbTreeDiff:
                    long[] ids = GetSelRows(dataRows);
                    if (ids == null)
                    {
                        return;
                    }
                    // 新的树形表格
                    CompareTreeDiff(ids[0].ToString(), ids[1].ToString());
                    return;
                case tbViewDetails:
                    // 查看明细
                    ShowDetailsDiff(dataRows, dataId);
                    break;
                default:
                    break;
            }
        }

        private void ShowFileList()
        {
            string formId = "BOS_DataLogCleanFile";
            // Opens the list of files produced by log cleanup as a modal list, with no parameters
            // passed.
            var shParam = new Core.List.ListShowParameter()
            {
                FormId = formId,
                OpenStyle =
                    {
                        ShowType = ShowType.Modal,
                    }
            };

            this.View.ShowForm(shParam);
        }

        private void ShowBackQueryForm()
        {
            // Opens the archive tree report with its filter hidden. BOS_DataMonitorTreeRptBack is
            // the form whose plug-in reads BOS_DataLogFormId back in its AfterBindData.
            var reportPara = new TreeReportShowParameter()
            {
                IsShowFilter = false,
                FormId = "BOS_DataMonitorTreeRptBack",
                OpenStyle =
                    {
                        ShowType = ShowType.Modal,
                    }
            };

            reportPara.CustomParams.Add("BOS_DataLogFormId", this.billViewFormId);
            reportPara.CustomParams.Add("DataLogBillViewMode", this.isBillViewMode.ToString());

            // The archive report always receives a fixed value of 90 for QueryDays.
            reportPara.CustomParams.Add("QueryDays", "90");
            // In linked-bill mode, the bill's data id and bill number are copied from this view's
            // own open parameters, but only when they are present and not blank.
            if (this.isBillViewMode)
            {
                var curParam = this.View.OpenParameter;
                if (curParam != null)
                {
                    var dataObj = curParam.GetCustomParameter("BOS_DataLogDataId");
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(dataObj))
                    {
                        reportPara.CustomParams.Add("BOS_DataLogDataId", dataObj.ToString());
                    }

                    var objNo = curParam.GetCustomParameter("BOS_DataLogBillNo");
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(objNo))
                    {
                        reportPara.CustomParams.Add("BOS_DataLogBillNo", objNo.ToString());
                    }
                }
            }
            this.View.ShowForm(reportPara);
        }

        private void ShowClearRuleForm()
        {
            // Opens the clear-rule setup in a new main tab rather than as a modal dialog.
            var reportPara = new DynamicFormShowParameter()
            {
                FormId = "BOS_DataLogClearRule",
                OpenStyle =
                    {
                        ShowType = ShowType.MainNewTabPage,
                    }
            };

            this.View.ShowForm(reportPara);
        }

        private void ShowBackRuleForm()
        {
            // Opens the archive-rule setup in a new main tab, like the clear-rule form.
            var reportPara = new DynamicFormShowParameter()
            {
                FormId = "BOS_DataLogBackRule",
                OpenStyle =
                    {
                        ShowType = ShowType.MainNewTabPage,
                    }
            };

            this.View.ShowForm(reportPara);
        }

        /// <summary>
        /// 显示明细对比
        /// </summary>
        /// <param name="selectedRows"></param>
        private void ShowDetailsDiff(DataRow[] selectedRows, string dataId)
        {
            // Exactly one row is required. Zero or several rows show an advisory warning and open
            // nothing.
            if (selectedRows.Length != 1)
            {
                this.View.ShowWarnningMessage("", ResManager.LoadKDString("请选择一行数据查看", "00215179000003824", SubSystemType.APM), MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return;
            }
            // 更新状态为0记录只拆分操作记录
            var updateStatus = selectedRows[0]["FUPDATESTATUS"].ToString();
            var batchNo = selectedRows[0]["FID"].ToString();
            // A status "0" row in the live report first has its diff data calculated by the
            // service. Archived rows skip that step. Either way the diff form opens with "0" as
            // the previous batch id and the row's FID as the current one.
            if (updateStatus == "0" && !this.IsBackDataMode)
            {
                if (!CalcDataDiff(batchNo, dataId))
                {
                    return;
                }
            }
            ShowVerDiff("0", batchNo, dataId, true);
        }

        /// <summary>
        /// 计算数据变更
        /// </summary>
        /// <param name="batchId"></param>
        /// <param name="dataId"></param>
        /// <returns></returns>
        private bool CalcDataDiff(string batchId, string dataId)
        {
            // Reads the form id only from the report's custom parameters, not from billViewFormId,
            // and throws when it is missing. long.Parse throws if the FID text is not numeric.
            string fromId = string.Empty;
            var customParam = this.SysReportModel.RptParams.CustomParams;
            if (customParam.ContainsKey("BOS_DataLogFormId"))
            {
                fromId = customParam["BOS_DataLogFormId"].ToString();
            }
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fromId))
            {
                throw new KDException("", ResManager.LoadKDString("无法获取业务对象id", "00220507030033532", SubSystemType.APM));
            }
            DataLogServiceHelper.CalculateDiffData(this.Context, fromId, dataId, long.Parse(batchId));
            return true;
        }

        /// <summary>
        /// 获取选中的数据，前者是较小值，后者是较大值
        /// </summary>
        /// <param name="selectedRows"></param>
        /// <returns></returns>
        private long[] GetSelRows(DataRow[] selectedRows)
        {
            // Requires exactly two rows with the same FOBJID and returns their FIDs in ascending
            // order. For example, selected FIDs 1052 then 1017 give { 1017, 1052 }. On any check
            // failure, a message is shown and null is returned, so the caller simply stops.
            if (selectedRows.Length != 2)
            {
                this.View.ShowWarnningMessage("", ResManager.LoadKDString("请选择2行数据进行对比", "00215179000005113", SubSystemType.APM), MessageBoxOptions.OK, null, MessageBoxType.Advise);
                return null;
            }
            var preobjId = selectedRows[0]["FOBJID"].ToString();
            var curObjId = selectedRows[1]["FOBJID"].ToString();
            if (preobjId != curObjId)
            {
                // 提示错误，对比的业务数据前后要是对象的内码一致才能进行对比
                this.View.ShowErrMessage(ResManager.LoadKDString("请选择2项相同的内码数据进行对比", "00220507030033531", SubSystemType.APM), "", MessageBoxType.Notice);
                return null;
            }
            long preId = long.Parse(selectedRows[0]["FID"].ToString());
            long curId = long.Parse(selectedRows[1]["FID"].ToString());
            if (preId > curId)
            {
                return new long[] { curId, preId };
            }
            return new long[] { preId, curId };
        }

        /// <summary>
        /// 树形表格对比
        /// </summary>
        /// <param name="preBatchId"></param>
        /// <param name="curBatchId"></param>
        private void CompareTreeDiff(string preBatchId, string curBatchId)
        {
            // Opens the tree-table comparison for two batches. The form id is taken from the
            // report parameters when present, otherwise from billViewFormId. The live table name
            // is forwarded under the key TableName.
            DynamicFormShowParameter para = new DynamicFormShowParameter()
            {
                FormId = "BOS_DataChangeCompare",
                OpenStyle =
                    {
                        ShowType = ShowType.Modal
                    }
            };
            para.CustomParams.Add("PreBatchId", preBatchId);
            para.CustomParams.Add("CurBatchId", curBatchId);
            para.CustomParams.Add("DataLogBillViewMode", this.isBillViewMode.ToString());
            var customParam = this.SysReportModel.RptParams.CustomParams;
            if (customParam.ContainsKey("BOS_DataLogFormId"))
            {
                // The indexer is used instead of Add, so an existing entry is overwritten rather
                // than causing a duplicate-key exception.
                para.CustomParams["BOS_DataLogFormId"] = customParam["BOS_DataLogFormId"].ToString();
            }
            else if (!string.IsNullOrWhiteSpace(this.billViewFormId))
            {
                para.CustomParams["BOS_DataLogFormId"] = this.billViewFormId;
            }
            if (customParam.ContainsKey("WholeTableName"))
            {
                para.CustomParams.Add("TableName", customParam["WholeTableName"].ToString());
            }
            this.View.ShowForm(para);

        }

        /// <summary>
        /// 版本对比
        /// </summary>
        /// <param name="preBatchId"></param>
        /// <param name="curBatchId"></param>
        /// <param name="dataId"></param>
        private void ShowVerDiff(string preBatchId, string curBatchId, string dataId, bool isViewDetails = false)
        {
            // Opens the version-diff form for two batch ids of one data record. It passes the
            // archive flag and the linked-bill flag, and picks the form id the same way as
            // CompareTreeDiff.
            DynamicFormShowParameter para = new DynamicFormShowParameter()
            {
                FormId = "BOS_DataLogDiff",
                OpenStyle =
                    {
                        ShowType = ShowType.Modal
                    }
            };
            para.CustomParams.Add("PreBatchId", preBatchId);
            para.CustomParams.Add("CurBatchId", curBatchId);
            para.CustomParams.Add("BOS_DataLogDataId", dataId);
            para.CustomParams.Add("IsBackDataMode", IsBackDataMode.ToString());
            var customParam = this.SysReportModel.RptParams.CustomParams;
            if (customParam.ContainsKey("BOS_DataLogFormId"))
            {
                para.CustomParams["BOS_DataLogFormId"] = customParam["BOS_DataLogFormId"].ToString();
            }
            else if (!string.IsNullOrWhiteSpace(this.billViewFormId))
            {
                para.CustomParams["BOS_DataLogFormId"] = this.billViewFormId;
            }
            para.CustomParams.Add("DataLogBillViewMode", this.isBillViewMode.ToString());
            // Only the detail view gets the diff and live table names and the isViewDetails flag.
            // A two-row comparison opens the form without them.
            if (isViewDetails)
            {
                if (customParam.ContainsKey("DiffTableName"))
                {
                    para.CustomParams.Add("DiffTableName", customParam["DiffTableName"].ToString());
                }
                if (customParam.ContainsKey("WholeTableName"))
                {
                    para.CustomParams.Add("WholeTableName", customParam["WholeTableName"].ToString());
                }

                para.CustomParams["isViewDetails"] = true.ToString();
            }
            
            this.View.ShowForm(para);
        }

        /// <summary>
        /// 当报表分录单元格内容点击后触发。
        /// </summary>
        /// <param name="e"><see cref="EntryButtonCellClickEventArgs"></see></param>
        /// <remarks>
        /// <para>e.FieldKey：当前点击的列对应的字段标识</para>
        /// <para>e.Row：当前点击的单元格的实际行号（从1开始）</para>
        /// <para>e.PageRow：当前点击的单元格在单页中的行号（从1开始）</para>
        /// <para>e.Column：当前点击的单元格的实际列号（从1开始）</para>
        /// <para>e.Detail：当前点击的单元格对应的报表数据明细</para>
        /// </remarks>
        public override void EntryButtonCellClick(EntryButtonCellClickEventArgs e)
        {
            base.EntryButtonCellClick(e);
            // Only FBILLNO cells react. Per the remarks, e.Row is the 1-based row in the whole
            // data source, so valid values are 1 to Rows.Count and the row index is e.Row - 1; for
            // example, row 1 reads Rows[0].
            if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FBILLNO"))
            {
                if (e.Row <= 0)
                {
                    return;
                }
                var dataTable = this.SysReportModel.DataSource;
                if (e.Row > dataTable.Rows.Count)
                {
                    return;
                }
                var currRow = dataTable.Rows[e.Row - 1];
                string batchNo = currRow["FID"].ToString();
                string billNo = currRow["FBILLNO"].ToString();
                var updateStatus = currRow["FUPDATESTATUS"].ToString();
                var dataId = currRow["FOBJID"].ToString();
                // Follows the same rule as ShowDetailsDiff: live rows with status "0" get their
                // diff calculated before the detail diff form opens. Unlike the toolbar path,
                // there is no selection count check here.
                if (updateStatus == "0" && !this.IsBackDataMode)
                {
                    if (!CalcDataDiff(batchNo, dataId))
                    {
                        return;
                    }
                }
                ShowVerDiff("0", batchNo, dataId, true);
            }
        }

        /// <summary>
        /// 格式化业务数据日志报表单元格，对单据编号进行链接
        /// </summary>
        /// <param name="args"></param>
        public override void FormatCellValue(FormatCellValueArgs args)
        {
            // 跳转参数字段=编号
            if (StringUtils.EqualsIgnoreCase(args.Header.Key, "FBILLNO"))
            {
                // 格式化本地参数编号
                if (args.Value != null && this.info != null && this.info.GetForm().ElementType == 220
                    && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(args.Value))
                {
                    // The link formatting applies only when info was loaded, the form's
                    // ElementType equals 220 and the cell value is not blank. In every other case
                    // the cell keeps its raw value.
                    FormatParaCell(args);
                }
            }
        }

        /// <summary>
        /// 格式化带超链接的本地参数指引单
        /// </summary>
        /// <param name="args"></param>
        private void FormatParaCell(FormatCellValueArgs args)
        {
            var parameterNo = args.Value == null ? string.Empty : args.Value.ToString();
            // The formatted text replaces the displayed value. The shared orgDic and bookDic
            // instances are passed on every call.
            args.FormateValue = MonitorSetHelper.GetParaBillNo(this.Context, parameterNo, this.orgDic, this.bookDic);
        }
    }

    /// <summary>
    /// The archive version of the report. It reuses every handler of the base plug-in, and
    /// IsBackDataMode being true changes how details and diffs are opened.
    /// </summary>
    [Description("业务数据日志汇总归档报表插件")]
    public class DataMonitorReportDiffBackPlugIn : DataMonitorReportDiffPlugIn
    {
        protected override string DetailsFormId => "BOS_MonitroDetailsBackRpt";

        protected override bool IsBackDataMode => true;

        /// <summary>
        /// Runs after data binding. It takes the target form id from this view's open parameters,
        /// which ShowBackQueryForm fills, and lets it override whatever the base handlers derived.
        /// </summary>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // The local variable shares the field's name, so this.billViewFormId is what
            // distinguishes the field below. The assignment happens only when the parameter is
            // present and not blank.
            object billViewFormId = this.View.OpenParameter.GetCustomParameter("BOS_DataLogFormId");
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(billViewFormId))
            {
                this.billViewFormId = billViewFormId.ToString();
            }
        }
    }
}
