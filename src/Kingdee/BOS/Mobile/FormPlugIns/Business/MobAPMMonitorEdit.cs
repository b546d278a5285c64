/*
 * Lets a mobile user turn performance monitoring on and off for the page that opened this form.
 * The trace id lives on the parent view and is registered with ApmConfig under the database, user
 * and parent page id. refreshCtlsState reads that registration back to decide whether the Start or
 * the Stop button is shown. Starting reuses the parent's trace id or creates and saves a new trace
 * record, while stopping saves an end time and clears the parent's id. Every button click ends
 * with a refresh, so button visibility follows the registration.
 */
using System;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System.ComponentModel;
using Kingdee.BOS.Apm;
using Kingdee.BOS.Apm.ServiceHelper;
using Kingdee.BOS.Mobile.PlugIn;

namespace Kingdee.BOS.Mobile.FormPlugIns.Business
{
    /// <summary>
    /// 性能采集
    /// </summary>
    [Description("移动应用性能监控插件") ]  
    public  class MobAPMMonitorEdit : AbstractMobilePlugin
    {
        #region 变量
        /// <summary>
        /// Button keys are kept upper-case because ButtonClick upper-cases the incoming key before
        /// matching.
        /// </summary>
        private const string Cst_StartApm_Key = "FOPENAPM";

        private const string Cst_StopApm_Key = "FSTOPAPM";

        private const string Cst_StopAll_key = "FSTOPALLAPM";

        /// <summary>
        /// Trace id of the monitored parent page, copied at initialization and reassigned on start.
        /// </summary>
        private string _traceId;
        #endregion

        public override void OnInitialize(Core.DynamicForm.PlugIn.Args.InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // Only a non-blank parent trace id is copied, so _traceId stays null when the parent
            // page is not being monitored.
            if (!View.ParentFormView.TraceId.IsNullOrEmptyOrWhiteSpace())
            {
                _traceId = View.ParentFormView.TraceId;
            }
        }
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // Controls and FTraceId are set before the field is pushed to the client, so the
            // client shows the value just written.
            refreshCtlsState();
            View.UpdateView("FTraceId");
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            switch (e.Key.ToUpperInvariant())
            {
                case Cst_StartApm_Key:
                    StartApm();
                    break;
                case Cst_StopApm_Key:
                    StopApm();
                    break;
                case Cst_StopAll_key:
                    StopAllApm();
                    break;
                default:
                    break;

            }
            // Runs after every button, including unmatched keys, so visibility follows the
            // registration even when the APM call returned false.
            refreshCtlsState();

        }

        private void refreshCtlsState()
        {
            // The registration for this database, user and parent page decides the state, and a
            // blank result means nothing is registered.
            string traceId = ApmConfig.FindTraceId(Context.DBId, Context.UserId, View.ParentFormView.PageId);
            if (!traceId.IsNullOrEmptyOrWhiteSpace())
            {
                // The field shows the parent view's trace id, not the value returned by the
                // lookup.
                this.Model.SetValue("FTraceId", View.ParentFormView.TraceId);
                View.GetControl(Cst_StartApm_Key).SetCustomPropertyValue("visible", false);
                View.GetControl(Cst_StopApm_Key).SetCustomPropertyValue("visible", true);
            }
            else
            {
                this.Model.SetValue("FTraceId", "");
                View.GetControl(Cst_StartApm_Key).SetCustomPropertyValue("visible", true);
                View.GetControl(Cst_StopApm_Key).SetCustomPropertyValue("visible", false);
            }
        }

        private void StartApm()
        {
            // The rest runs only when OpenApm reports success; otherwise nothing changes and no
            // message appears.
            if (ApmConfig.OpenApm(View.Context.DBId, View.Context.UserId.ToString()))
            {
              _traceId=View.ParentFormView.TraceId;
                if (_traceId.IsNullOrEmptyOrWhiteSpace())
                {
                    // Removing the dashes leaves 32 hex characters, so "1b4e28ba-2fa1-…" becomes
                    // "1b4e28ba2fa1…".
                    _traceId = Guid.NewGuid().ToString().Replace("-", "");
                    // Only a newly created id gets a saved trace record with a begin time; an id
                    // already on the parent is reused without saving again.
                    MonitorRequestServiceHelper.SaveTrace(View.Context, new PerformanceTrace()
                    {
                        TraceId = _traceId,
                         BeginTime=DateTime.Now,
                         UserId=View.Context.UserId,
                         ClientType= ((int)View.Context.ClientType).ToString()
                    });
                    View.ParentFormView.TraceId = _traceId;
                }
                // The id is passed as the open parameter "KDApmTraceId" and registered for the
                // parent page, which is what refreshCtlsState later finds.
                View.OpenParameter.SetCustomParameter("KDApmTraceId", _traceId);
                ApmConfig.SetPageTraceId(View.Context.DBId, View.Context.UserId, View.ParentFormView.PageId, View.ParentFormView.TraceId);
                View.ShowNotificationMessage(ResManager.LoadKDString("已经开启监控", "00215177030033421", SubSystemType.BOS, new object[0]), "", MessageBoxType.Notice);
            }
        }

        private void StopApm()
        {
            if (ApmConfig.StopApm(View.Context.DBId, View.Context.UserId.ToString(), View.ParentFormView.PageId))
            {
                // The end time is recorded against the id still on the parent, before that id is
                // cleared below.
                MonitorRequestServiceHelper.SaveTrace(View.Context, new PerformanceTrace()
                {
                    TraceId = View.ParentFormView.TraceId,
                    EndTime = DateTime.Now,
                    UserId=View.Context.UserId
                });
                // Clearing the parent id makes the next start create and save a fresh trace.
                View.ParentFormView.TraceId = "";
                View.ShowNotificationMessage(ResManager.LoadKDString("已经停止监控", "00215177030033420", SubSystemType.BOS, new object[0]), "", MessageBoxType.Notice);
            }
        }

        private void StopAllApm()
        {
            // On success this only shows a notification; the parent trace id and _traceId are left
            // unchanged.
            if (ApmConfig.StopAllApm(View.Context.DBId, View.Context.UserId.ToString(), View.ParentFormView.PageId))
            {
                View.ShowNotificationMessage(ResManager.LoadKDString("已经停止所有监控", "00215177030033506", SubSystemType.BOS, new object[0]), "", MessageBoxType.Notice);
            }
        }

    }
}
