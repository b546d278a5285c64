/*
 * Handles the enable and disable toolbar buttons of the data monitor setting list. Both buttons
 * collect the distinct primary keys of the selected rows through GetIdList and stop silently when
 * there are none. They refuse draft records, call MonitorSetHelper.SetMonitorStatus, and refresh
 * the list when it reports success. Enabling first checks the configured cap on non-preset monitor
 * objects.
 */
using System;
using System.Collections.Generic;
using Kingdee.BOS.App;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.ServiceHelper.Excel;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.List;

namespace Kingdee.BOS.Apm.Business.DataLog
{
    /// <summary>
    /// 数据监控列表插件
    /// </summary>
    [System.ComponentModel.Description("业务数据日志设置列表插件")]
    [HotUpdate]
    public class DataMonitorSetListPlugIn : AbstractListPlugIn
    { 
        /// <summary>
        /// 菜单点击事件
        /// </summary>
        /// <param name="e"></param>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbListEnabled"))
            {
                var idList = GetIdList();
                if (idList == null || idList.Count == 0)
                {
                    return;
                }

                // The cap is checked only when enabling; the message shows
                // KDConfiguration.Current.MaxDataLogMonitorCount.
                if (MonitorSetHelper.IsOverMonitorCount(this.Context, idList))
                {
                    var monitorCount = KDConfiguration.Current.MaxDataLogMonitorCount;
                    View.ShowErrMessage(string.Format(
                        ResManager.LoadKDString("当前配置最多支持启用{0}个非预置监控对象", "00220507030035638", SubSystemType.BOS),
                        monitorCount));
                    return;
                }

                // The draft check comes after the cap check, so the cap message wins when both
                // apply.
                if (MonitorSetHelper.IsDraftData(Context, idList))
                {
                    View.ShowMessage(
                        ResManager.LoadKDString("暂存状态不能启用/禁用", "00220507030033994", SubSystemType.BOS));
                    return;
                }

                // When SetMonitorStatus returns false, no message is shown and the list is not
                // refreshed.
                if (MonitorSetHelper.SetMonitorStatus(Context, true, idList))
                {
                    View.ShowMessage(ResManager.LoadKDString("启用成功", "00220507030033765", SubSystemType.BOS));
                    //重新加载数据
                    this.ListView.Refresh();
                }
            }
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbListCancel"))
            {
                var idList = GetIdList();
                if(idList == null || idList.Count == 0)
                {
                    return;
                }

                if (MonitorSetHelper.IsDraftData(Context, idList))
                {
                    View.ShowMessage(
                        ResManager.LoadKDString("暂存状态不能启用/禁用", "00220507030033994", SubSystemType.BOS));
                    return;
                }
                if (MonitorSetHelper.SetMonitorStatus(Context, false, idList))
                {
                    View.ShowMessage(ResManager.LoadKDString("禁用成功", "00220507030033766", SubSystemType.BOS));
                    //重新加载数据
                    this.ListView.Refresh();
                }
            }
        }

        /// <summary>
        /// 获取选中的Id列表
        /// </summary>
        /// <returns></returns>
        private List<string> GetIdList()
        {
            // Returns null when nothing is selected; callers treat null and an empty list the same
            // way.
            var selectedRows = this.ListView.SelectedRowsInfo;
            if (selectedRows == null || selectedRows.Count == 0)
            {
                return null;
            }

            var records = new List<string>();
            foreach (var s in selectedRows)
            {
                // Skips blank keys and keeps each key once, in the order first seen.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(s.PrimaryKeyValue) &&
                    !records.Contains(s.PrimaryKeyValue))
                {
                    records.Add(s.PrimaryKeyValue);
                }
            }

            return records;
        }
    }
}
