/*
 * Drives the APM (application performance monitoring) toolbar shown inside a parent form. It has
 * five link buttons: start, stop, stop all, show log and show parameters. Whether Start or Stop is
 * enabled depends on the trace id that ApmConfig holds for the current database, user and parent
 * page. Every button click is handled and then the buttons are redrawn. Starting reuses the parent
 * view's trace id or creates a new one and saves a start record. Stopping saves an end record and
 * clears the parent's trace id. The traceId field and ParentFormView.TraceId carry the trace
 * between these steps and the log form.
 */
using Kingdee.BOS.Apm.Business;
using Kingdee.BOS.Apm.ServiceHelper;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using System;
using System.ComponentModel;

namespace Kingdee.BOS.Apm.Business
{
    /// <summary>
    /// 应用性能监控的插件
    /// </summary>
    [Description("应用性能监控插件")]
    [HotUpdate]
    public class APMMonitorPlugIn : AbstractDynamicFormPlugIn
    {
        #region  常量
        /// <summary>
        /// These button keys are all upper case because ButtonClick upper-cases the clicked key
        /// before matching it against them.
        /// </summary>
        private const string Cst_StartApm_Key = "FOPENAPM";
        private const string Cst_StopApm_Key = "FSTOPAPM";
        private const string Cst_ShowApm_key = "FSHOWLOG";
        private const string Cst_StopAll_key = "FSTOPALLAPM";
        private const string Cst_ShowPara_Key = "FMONITORPARA";
        #endregion

        /// <summary>
        /// 性能追踪标识
        /// </summary>
        private string traceId;

        /// <summary>
        /// 初始化事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(Core.DynamicForm.PlugIn.Args.InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // The parent's trace id is copied only when it is not blank. A page that is already
            // being traced keeps its id, and otherwise the field stays unset until StartApm
            // assigns one.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.View.ParentFormView.TraceId))
            {
                this.traceId = this.View.ParentFormView.TraceId;
            }
        }

        /// <summary>
        /// 绑定完数据之后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            this.refreshCtlsState();
        }

        private void refreshCtlsState()
        {
            // Button state comes from ApmConfig's record for this database, user and parent page,
            // not from the traceId field. So a trace started elsewhere for the same page still
            // shows Start disabled with the "已开启" caption and Stop enabled, and when no id is
            // found the two are reversed.
            var currTraceId = ApmConfig.FindTraceId(this.Context.DBId, this.Context.UserId, this.View.ParentFormView.PageId);
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(currTraceId))
            {
                // 设置监控样式，并禁止
                this.SetLinkBtnStyle(Cst_StartApm_Key, "images/apm_start.png", ResManager.LoadKDString("已开启", "002004000005483", SubSystemType.PLATFORM), false);
                this.SetLinkBtnStyle(Cst_StopApm_Key, "images/apm_stop.png", null, true);
            }
            else
            {
                this.SetLinkBtnStyle(Cst_StartApm_Key, "images/apm_start.png", ResManager.LoadKDString("开启", "002004000005483", SubSystemType.PLATFORM), true);
                this.SetLinkBtnStyle(Cst_StopApm_Key, "images/apm_stop.png", null, false);
            }
            // The log, stop-all and parameter buttons are enabled on every refresh, whatever the
            // trace state.
            this.SetLinkBtnStyle(Cst_ShowApm_key, "images/apm_showlog.png", null, true);
            this.SetLinkBtnStyle(Cst_StopAll_key, "images/apm_stopall.png", null, true);
            this.SetLinkBtnStyle(Cst_ShowPara_Key, "images/apm_showpara.png", null, true);
        }

        /// <summary>
        /// 设置链接按钮相关属性
        /// </summary>
        /// <param name="key"></param>
        /// <param name="imgUrl"></param>
        /// <param name="text"></param>
        /// <param name="enable"></param>
        private void SetLinkBtnStyle(string key, string imgUrl, string text, bool enable)
        {
            Control ctrl = this.View.GetControl(key);
            ctrl.SetCustomPropertyValue("Icon", imgUrl);
            ctrl.SetCustomPropertyValue("StyleKey", "ImageHyperlinkButtonStyle");
            ctrl.SetCustomPropertyValue("HoverOuterBackColor", "#00FBF2CD");
            // Passing null or blank text keeps the control's current caption, which is why every
            // call except the Start button's passes null.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(text))
            {
                ctrl.Text = text;
            }
            ctrl.Enabled = enable;
            // Visibility is set to true on every call, so each refresh re-shows the buttons.
            ctrl.Visible = true;
        }

        #region 按钮事件
        /// <summary>
        /// 按钮
        /// </summary>
        /// <param name="e"></param>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            // Upper-casing makes matching case-insensitive. A key that matches none of the five
            // constants does nothing here but still reaches the refresh below.
            switch (e.Key.ToUpperInvariant())
            {
                // 开启APM监控
                case Cst_StartApm_Key:
                    this.StartApm();
                    break;
                // 停止监控
                case Cst_StopApm_Key:
                    this.StopApm();
                    break;
                // 查看日志
                case Cst_ShowApm_key:
                    this.ShowApm();
                    break;
                // 停止所有
                case Cst_StopAll_key:
                    this.StopAllApm();
                    break;
                // 查看报表级配置
                case Cst_ShowPara_Key:
                    this.ShowApmPara();
                    break;
            }
            // The refresh runs after every click so the buttons follow ApmConfig's state after a
            // start or stop, whether or not the call succeeded.
            this.refreshCtlsState();
        }

        /// <summary>
        /// 开启监控，如果开启监控失败（可能是监控被停止了），就提示开启失败
        /// </summary>
        private void StartApm()
        {
            // When OpenApm returns false, nothing below runs: no trace id, no record and no
            // message.
            if (ApmConfig.OpenApm(this.View.Context.DBId, this.View.Context.UserId.ToString()))
            {
                // The parent's existing trace id is reused so a running trace is not split into a
                // second one.
                this.traceId = this.View.ParentFormView.TraceId;
                // 若没有性能追踪，那么就产生
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.traceId))
                {
                    // The new id is a GUID with its hyphens removed, giving 32 hex characters. A
                    // start record is saved with the begin time, the user and the client type as
                    // its numeric value in text.
                    this.traceId = Guid.NewGuid().ToString().Replace("-", "");
                    // 写入性能追踪表
                    MonitorRequestServiceHelper.SaveTrace(this.View.Context, new PerformanceTrace()
                    {
                        TraceId = this.traceId,
                        BeginTime = DateTime.Now,
                        UserId = this.View.Context.UserId,
                        ClientType = ((int)this.View.Context.ClientType).ToString()
                    });
                    // Storing the id on the parent view lets StopApm and later refreshes of this
                    // page see the same trace.
                    this.View.ParentFormView.TraceId = this.traceId;
                }
                //设置此标志，用于在本界面，动态表单插件判断状态
                this.View.OpenParameter.SetCustomParameter("KDApmTraceId", this.traceId);
                // This registers the page-to-trace mapping that refreshCtlsState reads back
                // through FindTraceId.
                ApmConfig.SetPageTraceId(this.View.Context.DBId, this.View.Context.UserId, this.View.ParentFormView.PageId, this.View.ParentFormView.TraceId);
                this.View.ParentFormView.ShowMessage(ResManager.LoadKDString("已经开启监控", "00215177030033421", SubSystemType.PLATFORM), MessageBoxType.Advise);
                this.View.SendDynamicFormAction(this.View.ParentFormView);
            }
        }

        /// <summary>
        /// 停止监控
        /// </summary>
        private void StopApm()
        {
            // On success a second record is saved under the same trace id that carries only the
            // end time. The parent's trace id is then cleared, so the next start creates a fresh
            // id.
            if (ApmConfig.StopApm(this.View.Context.DBId, this.View.Context.UserId.ToString(), this.View.ParentFormView.PageId))
            {
                MonitorRequestServiceHelper.SaveTrace(this.View.Context, new PerformanceTrace()
                {
                    TraceId = this.View.ParentFormView.TraceId,
                    EndTime = DateTime.Now,
                    UserId = this.View.Context.UserId
                });
                this.View.ParentFormView.TraceId = "";
                this.View.ParentFormView.ShowMessage(ResManager.LoadKDString("已经停止监控", "00215177030033420", SubSystemType.PLATFORM), MessageBoxType.Advise);
                this.View.SendDynamicFormAction(this.View.ParentFormView);
            }
        }

        /// <summary>
        /// 查看日志
        /// </summary>
        private void ShowApm()
        {
            DynamicFormShowParameter parameter = new DynamicFormShowParameter();
            parameter.FormId = "BOS_APMLogShow";
            // The log form receives this plug-in's traceId field. It stays unset if no trace was
            // inherited or started in this instance.
            parameter.CustomParams["ApmTraceId"] = this.traceId;
            parameter.CustomParams["StopApm"] = "1";
            parameter.ParentPageId = this.View.ParentFormView.PageId;
            // 若是桌面态，用浮动方式显示
            if (this.View.GetView(this.Context.ConsolePageId) != null)
            {
                // Without a console page the form keeps the parameter's default show type.
                parameter.OpenStyle.ShowType = ShowType.Floating;
            }
            // The caption is the localized title followed by the parent form's title in brackets,
            // for example "性能监控【Title】".
            parameter.Caption =string.Format("{0}【{1}】",ResManager.LoadKDString("性能监控", "00215177030033394", SubSystemType.PLATFORM),View.ParentFormView.GetFormTitle());
            this.View.ShowForm(parameter);
        }

        /// <summary>
        /// 停止所有的监控，包括服务器和客户端
        /// </summary>
        private void StopAllApm()
        {
            // Unlike StopApm, no end-time record is saved here. Only the parent's trace id is
            // cleared and the message is shown.
            if (ApmConfig.StopAllApm(this.View.Context.DBId, this.View.Context.UserId.ToString(), this.View.ParentFormView.PageId))
            {
                this.View.ParentFormView.TraceId = "";
                this.View.ParentFormView.ShowMessage(ResManager.LoadKDString("已经停止所有监控", "00215177030033506", SubSystemType.PLATFORM), MessageBoxType.Advise);
                this.View.SendDynamicFormAction(this.View.ParentFormView);
            }
        }

        /// <summary>
        /// 查看当前表单的报表级配置参数
        /// </summary>
        private void ShowApmPara()
        {
            DynamicFormShowParameter parameter = new DynamicFormShowParameter();
            parameter.FormId = "BOS_APMMonitorPara";
            parameter.CustomParams["StopApm"] = "1";
            parameter.ParentPageId = this.View.ParentFormView.PageId;
            // The parameter form opens inside the current form rather than as a separate window.
            parameter.OpenStyle.ShowType = ShowType.InCurrentForm;
            this.View.ShowForm(parameter, (ret) => {var returnData = ret.ReturnData; });
        }
        #endregion
    }
}
