/*
 * Handles the options form for comparing across versions. It gives the view type a default of "0"
 * when it is empty and remembers whether a Save succeeded. On close it refreshes the parent form
 * only if such a save happened.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Resource;
using System;
using System.ComponentModel;
using System.Data;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Apm.Business.DataLog
{
    [Description("跨版本对比选项插件"), HotUpdate]
    public class DataLogDiffUserParaPlugIn : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Set only by a successful Save and never reset, so a later failed save does not cancel
        /// the parent refresh.
        /// </summary>
        private bool isUpdate;

        /// <summary>
        /// 初始化赋值数据
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeBindData(EventArgs e)
        {
            base.BeforeBindData(e);
            object obj = this.Model.GetValue("FViewType");
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(obj))
            {
                // This is done before binding so the form shows the default from the start.
                this.Model.SetValue("FViewType", "0");
            }
        }

        /// <summary>
        /// 保存成功后、主表数据刷新标识
        /// </summary>
        /// <param name="e"></param>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            if (e.Operation.OperationId == FormOperation.Operation_Save)
            {
                if (e.ExecuteResult)
                {
                    this.isUpdate = true;
                }
            }
        }

        /// <summary>
        /// 单据界面关闭时刷新父界面数据
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeClosed(BeforeClosedEventArgs e)
        {
            if (isUpdate)
            {
                // The parent reloads first, and then its resulting actions are sent so the client
                // shows the updated data.
                View.ParentFormView.Refresh();
                View.SendDynamicFormAction(View.ParentFormView);
            }
        }
    }
}
