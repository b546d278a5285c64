/*
 * Edits one user's monitoring settings held in `ApmConfig.MonitorParas` under a "DBId_UserId" key.
 * Before binding, an existing entry for the current user fills the two fields. OK builds a new
 * `MonitorPara` from the fields, stores it under that key, returns it to the parent window and
 * closes. Cancel closes without storing anything.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.Apm.Business
{
    /// <summary>
    /// APM监控参数插件
    /// </summary>
    [Description("APM监控参数插件"), HotUpdate]
    public class APMMonitorParaPlugIn : AbstractDynamicFormPlugIn
    {
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
        }

        public override void BeforeBindData(EventArgs e)
        {
            base.BeforeBindData(e);
            MonitorPara para;
            // The key combines database id and user id, so each user has separate settings per
            // database; with no entry the fields keep their defaults.
            if(ApmConfig.MonitorParas.TryGetValue(
                string.Format("{0}_{1}",this.Context.DBId,this.Context.UserId),out para))
            {
                this.Model.SetValue("FOnlyCurrentForm",para.OnlySaveCurrentForm);
                this.Model.SetValue("FMinTime", para.MinTimeConsuming);
            }
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            // The button key is lower-cased, so the match ignores case.
            switch (e.Key.ToLowerInvariant())
            {
                case "fok":
                    MonitorPara para = new MonitorPara();
                    // The checkbox value is unboxed directly to bool.
                    para.OnlySaveCurrentForm = (bool)this.View.Model.GetValue("FOnlyCurrentForm");
                    para.MinTimeConsuming = Convert.ToDouble(this.View.Model.GetValue("FMinTime"));
                    // Storing under the same key replaces any earlier settings for this user and
                    // database.
                    ApmConfig.MonitorParas[
                        string.Format("{0}_{1}", this.Context.DBId, this.Context.UserId)] = para;

                    // The settings are handed to the parent before the form closes.
                    this.View.ReturnToParentWindow(para);
                    this.View.Close();

                    break;
                case "fcancel":
                    this.View.Close();
                    break;
            }
        }
    }
}
