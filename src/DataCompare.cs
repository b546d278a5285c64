/*
 * Holds two small plug-ins. The list plug-in opens the data comparison form when its toolbar item
 * is clicked, and the edit plug-in reads its parent view as a list view after binding.
 */
using System;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Log;
using Kingdee.BOS.Mobile.PlugIn;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm;

namespace Kingdee.BOS.Apm.Business
{
    public class DataCompareEdit : AbstractDynamicFormPlugIn
    {
		public override void AfterBindData(EventArgs e)
		{
            if(this.View.ParentFormView != null)
            {
                var listView = this.View.ParentFormView as IListView;
            }	
		}
	}

    public class DataChangedModelList : AbstractListPlugIn
    {
		public override void BarItemClick(BarItemClickEventArgs e)
		{
            // The toolbar key is compared ignoring case, and any other item click is left alone.
            if (e.BarItemKey.Equals("tbnDataCompare", StringComparison.OrdinalIgnoreCase))
            {
                DynamicFormShowParameter showParameter = new DynamicFormShowParameter();
                showParameter.FormId = "PAEZ_DataCompare";
                showParameter.OpenStyle.ShowType = ShowType.InCurrentForm;
                this.View.ShowForm(showParameter);
            }
		}
	}
}
