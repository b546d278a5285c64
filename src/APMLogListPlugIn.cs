/*
 * Opens a detail form for one performance trace from a list. Double-clicking a row takes that
 * row's primary key as the trace id and shows the `BOS_APMLogShow` form modally with it. The
 * list's own double-click handling is then cancelled.
 */
using System.ComponentModel;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Apm.Business
{
    /// <summary>
    /// 应用性能日志列表插件
    /// </summary>
    [Description("应用性能日志列表插件"), HotUpdate]
    public class APMLogListPlugIn : AbstractListPlugIn
    {
        public override void ListRowDoubleClick(ListRowDoubleClickArgs e)
        {
            base.ListRowDoubleClick(e);

            // With no current row there is no key to pass, so nothing opens and the default
            // double-click handling is left to run.
            if (this.ListView.CurrentSelectedRowInfo == null)
            {
                return;
            }
            // The row's primary key is used directly as the trace id that the detail form reads
            // back from its `ApmTraceId` parameter.
            string traceId = this.ListView.CurrentSelectedRowInfo.PrimaryKeyValue;
            ShowApm(traceId);

            // Cancelling after the form is shown stops the list from also running its own
            // double-click action for the row.
            e.Cancel = true;
        }
        /// <summary>
        /// 弹出APM日志表单
        /// </summary>
        private void ShowApm(string traceId)
        {

            DynamicFormShowParameter showParameter = new DynamicFormShowParameter()
            {
                FormId = "BOS_APMLogShow"
            };

            // The detail form reads this key in its initialize event to load the trace.
            showParameter.CustomParams["ApmTraceId"] = traceId;

            // 用于停止apm记录
            showParameter.CustomParams["StopApm"] = "1";

            showParameter.OpenStyle.ShowType = ShowType.Modal;
            showParameter.Caption = string.Format("{0}", ResManager.LoadKDString("性能监控", 
                "00215177030033394", SubSystemType.BOS, new object[0])); 

            this.View.ShowForm(showParameter);

        }
    }
}
