/*
 * Shows one performance trace in a form with four grids: pages, requests, per-request log entries
 * and an operation summary. On initialize the trace id comes from the open parameter and a
 * `PerformanceDataView` is loaded into a field that every binding method reads from. Binding fills
 * the pages and summary grids. Clicking a page row fills the requests grid, and clicking a request
 * row fills the log grid; both are filtered by minimum-time fields. Current page, request and log
 * row indexes are kept in fields so the filter buttons can rebind the same selection.
 * Double-clicking a summary row focuses the page holding that request and remembers the request
 * for the next request binding. The toolbar reloads the view, exports an HTML report or opens the
 * history list, and the view is disposed on reload and on form disposal.
 */
using System;
#region << 引用命名空间 >>

using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Apm.ServiceHelper;
#endregion << 引用命名空间 >>
namespace Kingdee.BOS.Apm.Business
{
    /// <summary>
    /// 应用性能日志插件
    /// </summary>
    [Description("应用性能日志插件"), HotUpdate]
    public class APMLogShow : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// apm日志明细
        /// </summary>
        private const string APM_LOG_DETAIL_KEY = "FLogEntity";
        /// <summary>
        /// Property name of the log collection on the data object; the F-prefixed constant above is
        /// the key of the grid control that shows it.
        /// </summary>
        private const string APM_LOG_DETAIL = "LogEntity";

        /// <summary>
        /// apm页
        /// </summary>
        private const string APM_LOG_PAGE_KEY = "FPageEntity";
        /// <summary>
        /// Property name of the page collection on the data object, used by `BindPages` and
        /// `BindRequests`.
        /// </summary>
        private const string APM_LOG_PAGE = "PageEntity";

        /// <summary>
        /// APM请求
        /// </summary>
        private const string APM_LOG_REQUEST_KEY = "FRequestEntity";
        /// <summary>
        /// Property name of the request collection, filled by `BindRequests` and read back by
        /// `BindPageLogDatas` to find the clicked request id.
        /// </summary>
        private const string APM_LOG_REQUEST = "RequestEntity";

        /// <summary>
        /// APM摘要
        /// </summary>
        private const string APM_LOG_SUMMARY_KEY = "FSummary";
        /// <summary>
        /// Property name of the summary collection filled by `BindSummary`.
        /// </summary>
        private const string APM_LOG_SUMMARY = "Summary";

        /// <summary>
        /// Toolbar item key that opens the history log list.
        /// </summary>
        private const string APM_LOG_TBHISTORYLOG = "tbHistoryLog";

        /// <summary>
        /// 绿色
        /// </summary>
        private const string _greenColor = "#458B00";

        /// <summary>
        /// 时间颜色
        /// </summary>
        private static Dictionary<int, string> _timeColors = new Dictionary<int, string>()
        {
            { 3000, "#A52A2A" },
            { 2000, "#FF0000" },
            { 1000, "#EEA2AD" }
        };

        /// <summary>
        /// Cached trace data shared by every binding and filtering method. It is replaced on
        /// refresh and disposed with the form.
        /// </summary>
        private PerformanceDataView _performanceDataView;

        /// <summary>
        /// Stays null when the form is opened without an `ApmTraceId` parameter; it is still passed
        /// to the service in that case.
        /// </summary>
        private string _traceId;

        /// <summary>
        /// Minimum duration for finished requests to be listed. It starts at 0, so all requests
        /// show until the request filter button sets it.
        /// </summary>
        private double _minTime;

        /// <summary>
        /// Minimum duration for finished log entries, set only by the log filter button.
        /// </summary>
        private double _minLogTime;

        /// <summary>
        /// 选中的请求
        /// </summary>
        private string _selectedRequestId = "";

        /// <summary>
        /// 当前请求行
        /// </summary>
        private int _curRequestRow;

        /// <summary>
        /// 当前页
        /// </summary>
        private int _curPageRow;

        /// <summary>
        /// 当前日志行
        /// </summary>
        private int _curLogRow;

        /// <summary>
        /// 初始化数据
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // The trace id is optional here; without it `_traceId` keeps its null value and the
            // data is loaded for that.
            if (this.View.OpenParameter.GetCustomParameter("ApmTraceId") != null)
            {
                this._traceId = this.View.OpenParameter.GetCustomParameter("ApmTraceId").ToString();
            }
            // Data is loaded before binding, because `BeforeBindData` and `AfterBindData` read
            // `_performanceDataView`.
            InitData();
        }

        /// <summary>
        /// 初始化日志数据
        /// </summary>
        private void InitData()
        {
            // On refresh this releases and replaces the cached view, but the grids keep their rows
            // until they are bound again.
            if (_performanceDataView != null)
            {
                _performanceDataView.Dispose();
            }
            // The service call returns a new view each time; the cached field keeps only the
            // latest one.
            _performanceDataView = MonitorRequestServiceHelper.GetPerformaceTraceView(this.Context, this._traceId);
        }

        /// <summary>
        /// 工具栏按钮点击
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)

        {
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "KDRefresh"))
            {
                this.InitData();
            }
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "FExportReport"))
            {
                // 未统计的数据
                int noCompleteCount = (from a in _performanceDataView.Requests
                                       where !a.EndTime.HasValue
                                       select a).Count();
                // Requests without an end time are still being collected, so the user is asked
                // before exporting an incomplete report.
                if (noCompleteCount > 0)
                {
                    this.View.ShowMessage(ResManager.LoadKDString(
                        "性能日志数据正在统计中，请稍后刷新再进行导出！是否需要现在导出？",
                        "0151515155395030049962", SubSystemType.MC),
                        MessageBoxOptions.YesNo, result =>
                        {
                            // The callback runs after the user answers; any answer other than Yes
                            // exports nothing.
                            if (result == MessageBoxResult.Yes)
                            {
                                ExportAPMLog();
                            }
                        });
                }
                else
                {
                    ExportAPMLog();
                }
            }
            // 打开历史日志
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, APM_LOG_TBHISTORYLOG))
            {
                ShowHistoryLog();
            }
            // The base handler runs after whichever key was handled, including unmatched ones.
            base.BarItemClick(e);
        }

        /// <summary>
        /// 导出性能分析日志
        /// </summary>
        private void ExportAPMLog()
        {
            // The export loads its own view through a separate service call instead of reusing the
            // cached `_performanceDataView`.
            PerformanceDataView performanceDataView = MonitorRequestServiceHelper.GetPerformaceTraceViewForExport(this.Context, this._traceId);
            string data = JsonUtil.Serialize(performanceDataView, true);
            // A dashless GUID gives each export its own file name, so repeated exports do not
            // overwrite each other.
            string fileName = string.Format("APM_Report_{0}.html", Guid.NewGuid().ToString().Replace("-", ""));
            using (var read = new StreamReader(PathUtils.GetPhysicalPath(
                "TemplateFiles", "ApmReport.html")))
            {
                string content = read.ReadToEnd();
                // The JSON replaces the `{ReportData}` placeholder in the HTML template, so the
                // written file carries the data inside the page.
                content = content.Replace("{ReportData}", data);
                using (StreamWriter write = new StreamWriter(PathUtils.GetPhysicalPath(
                    KeyConst.TEMPFILEPATH, fileName)))
                {
                    write.Write(content);
                }
            }
            // The file is written through its physical path, but the download form is given the
            // server path built from the same folder and name.
            string serverPath = PathUtils.GetServerPath(
                KeyConst.TEMPFILEPATH, fileName);
            DynamicFormShowParameter downloadParameter = new DynamicFormShowParameter();
            downloadParameter.FormId = "BOS_FileDownLoad";
            downloadParameter.CustomParams.Add("url", serverPath);
            downloadParameter.CustomParams.Add("linktext", ResManager.LoadKDString("APM性能报告", "002024030034047", SubSystemType.BOS));
            this.View.ShowForm(downloadParameter);
        }

        /// <summary>
        /// 显示历史APM日志
        /// </summary>
        private void ShowHistoryLog()
        {
            // Each open gets a freshly generated page id for the history list.
            ListShowParameter listParm = new ListShowParameter()
            {
                FormId = "BOS_APMLog",
                Context = this.Context,
                PageId = Guid.NewGuid().ToString()
            };
            // The history list is shown modally over this form.
            listParm.OpenStyle.ShowType = ShowType.Modal;
            this.View.ShowForm(listParm);
        }

        /// <summary>
        /// 绑定数据之前
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeBindData(EventArgs e)
        {
            // The current thresholds are written back into the filter fields so they show the
            // values in effect, then the page grid is refilled.
            if (this.Model.DataObject != null)
            {
                this.Model.SetValue("FMinTime", this._minTime);
                this.Model.SetValue("FLogMinTime", this._minLogTime);
            }
            // Pages are rebound from the cached view before the base binding runs.
            this.BindPages();
            base.BeforeBindData(e);
        }

        public override void EntityRowClick(EntityRowClickEventArgs e)
        {
            base.EntityRowClick(e);
            // Selection cascades: a page row click rebinds requests for that page, and a request
            // row click rebinds log entries for that request.
            if (StringUtils.EqualsIgnoreCase(e.Key, APM_LOG_PAGE_KEY))
            {
                this.BindRequests(e.Row);
            }
            else if (StringUtils.EqualsIgnoreCase(e.Key, APM_LOG_REQUEST_KEY))
            {
                this.BindPageLogDatas(e.Row);
            }
        }

        public override void EntityRowDoubleClick(EntityRowClickEventArgs e)
        {
            base.EntityRowDoubleClick(e);
            // Only the summary grid reacts to a double-click.
            switch (e.Key.ToUpperInvariant())
            {
                case "FSUMMARY":
                    // The summary's current row supplies the request id; rows without one are
                    // ignored.
                    if (this.View.Model.TryGetEntryCurrentRow(APM_LOG_SUMMARY_KEY,
                        out DynamicObject row, out int index))
                    {
                        if (row["RequestId"] != null)
                        {
                            FocusLogMaxTimeRow(row["RequestId"].ToString());
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// 聚焦日志最长行
        /// </summary>
        /// <param name="requestId"></param>
        private void FocusLogMaxTimeRow(string requestId)
        {
            // The request is looked up in the cached view; an unknown id leaves the page, request
            // and focus state unchanged.
            var request = (from a in this._performanceDataView.Requests
                           where a.RequestId == requestId
                           select a).FirstOrDefault();
            if (request == null)
            {
                return;
            }
            // The page's position in `PageList` is used as the grid row because `BindPages` adds
            // pages in that same order. If no page matches, the count ends equal to the list
            // length.
            _curPageRow = 0;
            foreach (var pageObj in this._performanceDataView.PageList)
            {
                if (pageObj.PageId == request.PageId)
                {
                    break;
                }
                _curPageRow++;
            }
            // Stored so the next `BindRequests` run for that page focuses this request's row.
            _selectedRequestId = requestId;
            //部分页面focuse到正确位置但是没有选中当前行，所以需要加上下面的代码
            this.View.SetEntityFocusRow(APM_LOG_PAGE_KEY, _curPageRow);
        }

        /// <summary>
        /// 绑定数据之后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            // The summary grid is filled after the base binding, from the same cached view.
            this.BindSummary();
            base.AfterBindData(e);
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            //筛选请求
            if (StringUtils.EqualsIgnoreCase(e.Key, "FFilterRequest"))
            {
                // The new threshold is read from the model, then requests for the current page row
                // are rebound with it.
                _minTime = Convert.ToDouble(this.Model.DataObject["MinTime"]);
                this.BindRequests(this._curPageRow);
            }
            // 筛选日志
            else if (StringUtils.EqualsIgnoreCase(e.Key, "FFilterLog"))
            {
                // The same applies to log entries: the threshold is reread and the current request
                // row is rebound.
                _minLogTime = Convert.ToDouble(this.Model.DataObject["LogMinTime"]);
                this.BindPageLogDatas(this._curRequestRow);
            }
            base.ButtonClick(e);
        }

        /// <summary>
        /// 绑定请求
        /// </summary>
        /// <param name="row"></param>
        private void BindRequests(int row)
        {
            // A negative row means no selection; it returns before any state or grid is touched.
            if (row < 0)
            {
                return;
            }
            // The page row is recorded before validation, so the request filter button rebinds
            // this row later.
            _curPageRow = row;

            DynamicObjectCollection requestCol = this.Model.DataObject[APM_LOG_REQUEST] as DynamicObjectCollection;
            if (requestCol == null)
            {
                return;
            }
            // The grid is cleared before the page checks, so an invalid or empty page row leaves
            // the request grid empty.
            requestCol.Clear();
            DynamicObjectCollection pageCol = this.Model.DataObject[APM_LOG_PAGE] as DynamicObjectCollection;
            if (pageCol == null || pageCol.Count == 0 || row >= pageCol.Count)
            {
                return;
            }
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(pageCol[row]["PageId"]))
            {
                return;
            }
            string curPageId = pageCol[row]["PageId"].ToString();
            if (this._performanceDataView == null)
            {
                return;
            }
            // Finished requests must last at least `_minTime`, while unfinished ones (null
            // `EndTime`) always show. For example, with `_minTime` 500 a finished 300 request is
            // dropped and an unfinished one is kept.
            IEnumerable<PerformanceRequest> requests = from a in this._performanceDataView.Requests
                                                       where a.PageId == curPageId &&
                                                       ((a.TimeConsuming >= _minTime && a.EndTime != null) ||
                                                       a.EndTime == null)
                                                       select a;
            int rowIndex = 0;
            EntryGrid entryGrid = this.View.GetControl<EntryGrid>(APM_LOG_REQUEST_KEY);
            List<KeyValuePair<int, string>> colors = new List<KeyValuePair<int, string>>();
            foreach (var request in requests)
            {
                DynamicObject dyObject = new DynamicObject(requestCol.DynamicCollectionItemPropertyType);
                dyObject["RequestId"] = request.RequestId;
                dyObject["Action"] = request.Action;
                dyObject["BeginTime"] = request.BeginTime;
                dyObject["EndTime"] = request.EndTime;
                dyObject["TimeConsuming"] = request.TimeConsuming;
                dyObject["OperateName"] = request.OperateName;
                requestCol.Add(dyObject);
                // 选中请求记录定位显示到最大项
                if (this._selectedRequestId == request.RequestId)
                {
                    this._curRequestRow = rowIndex;
                    this._selectedRequestId = "";
                }
                this.SetRequestColor(colors, rowIndex++, request);
            }
            // Colors are collected during the loop and applied only after the grid has been
            // refreshed with the new rows.
            this.View.UpdateView(APM_LOG_REQUEST_KEY);
            // 选中新行
            View.SetEntityFocusRow(APM_LOG_REQUEST_KEY, _curRequestRow);
            // 请求的执行时间是否超过缺省的颜色设置
            foreach (var a in colors)
            {
                entryGrid.SetForecolor("Action", a.Value, a.Key);
            }
        }

        /// <summary>
        /// 绑定API操作
        /// </summary>
        private void BindPages()
        {
            // Pages are cleared and refilled in `PageList` order, which `FocusLogMaxTimeRow`
            // relies on to map a page to its grid row.
            DynamicObjectCollection pageCol = this.Model.DataObject[APM_LOG_PAGE] as DynamicObjectCollection;
            if (pageCol == null)
            {
                return;
            }
            pageCol.Clear();
            if (this._performanceDataView == null)
            {
                return;
            }
            foreach (var page in this._performanceDataView.PageList)
            {
                DynamicObject pageObject = new DynamicObject(pageCol.DynamicCollectionItemPropertyType);
                pageObject["PageId"] = page.PageId;
                pageObject["FormId"] = page.FormId;
                pageObject["FormName"] = page.FormName;
                pageObject["TraceId"] = page.TraceId;
                pageObject["CreateTime"] = page.CreateTime;
                pageCol.Add(pageObject);
            }

        }

        /// <summary>
        /// 绑定日志数据
        /// </summary>
        private void BindPageLogDatas(int row)
        {
            if (row < 0)
            {
                return;
            }
            // The request row is recorded before validation so the log filter button rebinds this
            // row later.
            this._curRequestRow = row;

            DynamicObjectCollection logCol = this.Model.DataObject[APM_LOG_DETAIL] as DynamicObjectCollection;
            if (logCol == null)
            {
                return;
            }
            // Cleared first, so an invalid request row leaves the log grid empty.
            logCol.Clear();
            DynamicObjectCollection requestCol = this.Model.DataObject[APM_LOG_REQUEST] as DynamicObjectCollection;
            if (requestCol == null || requestCol.Count == 0 || row >= requestCol.Count)
            {
                return;
            }

            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(requestCol[row]["RequestId"]))
            {
                return;
            }
            EntryGrid entryGrid = this.View.GetControl<EntryGrid>(APM_LOG_DETAIL_KEY);
            string curRequestId = requestCol[row]["RequestId"].ToString();
            // Finished entries must last at least `_minLogTime`; unfinished entries always show,
            // in the same way as the request filter.
            IEnumerable<PerformanceTraceData> datas = from a in this._performanceDataView.Datas
                                                      where a.RequestId == curRequestId &&
                                                      ((a.TimeConsuming >= this._minLogTime && a.EndTime != null) ||
                                                      a.EndTime == null)
                                                      select a;
            // 按ParentIds递增排序，以构造树的数据结构
            IOrderedEnumerable<PerformanceTraceData> sortLogs = from a in datas
                                                                orderby a.ParentIds
                                                                select a;
            int index = 0;
            List<KeyValuePair<int, string>> colors = new List<KeyValuePair<int, string>>();
            // The longest entry among the filtered logs is chosen for focus. With no entries it is
            // null, and `_curLogRow` keeps its previous value.
            PerformanceTraceData curLog = (from a in sortLogs
                                           orderby a.TimeConsuming descending
                                           select a).FirstOrDefault();
            foreach (PerformanceTraceData log in sortLogs)
            {
                DynamicObject dyObject = new DynamicObject(logCol.DynamicCollectionItemPropertyType);
                // The row id and parent row id link each entry to its parent to form the tree.
                dyObject["ROWID"] = log.FID;
                dyObject["PARENTROWID"] = log.ParentId;
                dyObject["Method"] = String.Format("{0}.{1}", log.ClassName, log.MethodName);
                dyObject["TimeConsuming"] = log.TimeConsuming;
                dyObject["BeginTime"] = log.BeginTime;
                dyObject["Data"] = log.Data;
                logCol.Add(dyObject);
                // 日志的执行时间是否超过缺省的颜色设置
                this.SetColor(colors, index, log);
                // Rows are matched by `FID`, so the focus row is the grid index of the longest
                // entry in sorted order.
                if (curLog != null && curLog.FID == log.FID)
                {
                    this._curLogRow = index;
                }
                index++;
            }
            this.View.UpdateView(APM_LOG_DETAIL_KEY);
            // 设置行显示
            foreach (var a in colors)
            {
                entryGrid.SetForecolor("FMethod", a.Value, a.Key);
            }
            // The log tab is brought forward before focusing the longest entry's row.
            TabControl mainTab = this.View.GetControl<TabControl>("FMainTab");
            mainTab.SelectedTabItemKey = "FTabPanelLog";
            entryGrid.SetFocusRowIndex(this._curLogRow);
        }

        /// <summary>
        /// 绑定摘要
        /// </summary>
        private void BindSummary()
        {
            // The summary is rebuilt from scratch each binding; with no cached view the grid is
            // left empty.
            EntryGrid summaryGrid = this.View.GetControl<EntryGrid>(APM_LOG_SUMMARY_KEY);
            DynamicObjectCollection logCol = this.Model.DataObject[APM_LOG_SUMMARY] as DynamicObjectCollection;
            if (logCol == null)
            {
                return;
            }
            logCol.Clear();
            if (this._performanceDataView == null)
            {
                return;
            }
            int index = 0;
            List<KeyValuePair<int, string>> colors = new List<KeyValuePair<int, string>>();
            foreach (var entry in this._performanceDataView.Summary.OperateSummarys)
            {
                DynamicObject dyObject = new DynamicObject(logCol.DynamicCollectionItemPropertyType);
                dyObject["RequestId"] = entry.RequestId;
                dyObject["OperateName"] = entry.OperateName;
                dyObject["BeginTime"] = entry.BeginTime;
                dyObject["NormalTime"] = entry.NormalTime;
                dyObject["TimeConsuming"] = entry.TimeConsuming;
                dyObject["SQLCount"] = entry.SQLCount;
                dyObject["SQLMax"] = entry.SQLMax;
                dyObject["MethodRepeatCount"] = entry.MethodRepeatCount;
                logCol.Add(dyObject);

                // Only rows with a positive normal time are compared. The row is colored when its
                // time exceeds 1.5 times that value: with a normal time of 1000, 1600 is colored
                // and 1500 is not.
                if (entry.NormalTime > 0)
                {
                    if (entry.TimeConsuming > entry.NormalTime * 1.5)
                    {
                        colors.Add(new KeyValuePair<int, string>(index, "#ffA52A2A"));
                    }
                }
                index++;
            }
            this.View.UpdateView(APM_LOG_SUMMARY_KEY);
            // 设置行显示
            foreach (var a in colors)
            {
                summaryGrid.SetForecolor("FSOPERATENAME", a.Value, a.Key);
            }
        }

        /// <summary>
        /// 设置颜色
        /// </summary>
        /// <param name="colors"></param>
        /// <param name="row"></param>
        /// <param name="data"></param>
        private void SetColor(List<KeyValuePair<int, string>> colors, int row, PerformanceTraceData data)
        {
            // Thresholds are checked from largest down, and the first one strictly below the
            // duration picks the color. For example, 3500 takes the 3000 color, exactly 2000 takes
            // the 1000 color, and 1000 or less gets none. Unfinished entries are always green.
            IEnumerable<int> keys = from a in _timeColors.Keys
                                    orderby a descending
                                    select a;
            List<int> times = keys.ToList();
            if (!data.EndTime.HasValue)
            {
                colors.Add(new KeyValuePair<int, string>(row, _greenColor));
            }
            else
            {
                for (int index = 0; index < times.Count; index++)
                {
                    if (times[index] < data.TimeConsuming)
                    {
                        colors.Add(new KeyValuePair<int, string>(row, _timeColors[times[index]]));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 设置操作颜色
        /// </summary>
        /// <param name="colors"></param>
        /// <param name="row"></param>
        /// <param name="data"></param>
        private void SetRequestColor(List<KeyValuePair<int, string>> colors, int row, PerformanceRequest data)
        {
            // Uses the same rule as `SetColor`, applied to requests: green when unfinished,
            // otherwise the largest threshold strictly below the duration, and no color at 1000 or
            // less.
            IEnumerable<int> keys = from a in _timeColors.Keys
                                    orderby a descending
                                    select a;
            List<int> times = keys.ToList();
            if (!data.EndTime.HasValue)
            {
                colors.Add(new KeyValuePair<int, string>(row, _greenColor));
            }
            else
            {
                for (int index = 0; index < times.Count; index++)
                {
                    if (times[index] < data.TimeConsuming)
                    {
                        colors.Add(new KeyValuePair<int, string>(row, _timeColors[times[index]]));
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The view is nulled after disposal so a later call does not dispose it again.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            if (this._performanceDataView != null)
            {
                this._performanceDataView.Dispose();
                this._performanceDataView = null;
            }
        }
    }
}
