// Stand-in for the host platform: the plug-in base classes, their event arguments and the show/open parameters.
using System;
using System.Collections.Generic;
using System.Data;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Host;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.DynamicForm
{
    public enum MessageBoxType { Notice, Advise, Error, Warning }

    public enum MessageBoxOptions { OK, YesNo, YesNoCancel, OKCancel }

    public enum MessageBoxResult { None, OK, Yes, No, Cancel }

    public enum ShowType { Default, Floating, Modal, InCurrentForm, MainNewTabPage, NewTabPage, Direct, HiddenFrame }

    public static class FormOperation
    {
        public const string Operation_Save = "Save";
    }

    public class OpenStyle
    {
        public ShowType ShowType { get; set; }
    }

    public class DynamicFormShowParameter
    {
        public string FormId { get; set; }
        public string PageId { get; set; }
        public string ParentPageId { get; set; }
        public string Caption { get; set; }
        public Context Context { get; set; }
        public OpenStyle OpenStyle { get; } = new OpenStyle();
        public Dictionary<string, string> CustomParams { get; } = new Dictionary<string, string>();
    }

    public class DynamicFormOpenParameter
    {
        private readonly Dictionary<string, object> customParameters = new Dictionary<string, object>();

        public string FormId { get; set; }
        public string SubSystemId { get; set; }
        public OperationStatus Status { get; set; }
        public object PkValue { get; set; }

        public object GetCustomParameter(string key)
        {
            object value;
            return customParameters.TryGetValue(key, out value) ? value : null;
        }

        public Dictionary<string, object> GetCustomParameters()
        {
            return customParameters;
        }

        public void SetCustomParameter(string key, object value)
        {
            customParameters[key] = value;
        }
    }

    public class FormResult
    {
        public object ReturnData { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public enum OperationStatus { ADDNEW, EDIT, VIEW }

    public class TreeNode
    {
        public string id { get; set; }
        public string parentid { get; set; }
        public string text { get; set; }
        public List<TreeNode> children { get; set; }
        public string Forecolor { get; set; }
    }
}

namespace Kingdee.BOS.Core.List
{
    public class ListShowParameter : DynamicFormShowParameter { }

    public class ListSelectedRow
    {
        public string PrimaryKeyValue { get; set; }
    }

    public class ListSelectedRowCollection : List<ListSelectedRow> { }

    public interface IListView
    {
        ListSelectedRowCollection SelectedRowsInfo { get; }
        ListSelectedRow CurrentSelectedRowInfo { get; }
        void Refresh();
    }
}

namespace Kingdee.BOS.Core.Report
{
    public class TreeReportShowParameter : DynamicFormShowParameter
    {
        public bool IsShowFilter { get; set; } = true;
    }

    public class FilterParameter
    {
        public DynamicObject CustomFilter { get; set; }
    }

    public class RptParams
    {
        public Dictionary<string, object> CustomParams { get; } = new Dictionary<string, object>();
    }

    public interface ISysReportModel
    {
        FilterParameter FilterParameter { get; }
        RptParams RptParams { get; }
        DataTable DataSource { get; }
    }

    /// <summary>A report's data service, named by the report's metadata: rows for the filter and the current tree node.</summary>
    public interface ISysReportService
    {
        DataTable GetData(Context ctx, DynamicObject filter, TreeNode currentNode, RptParams rptParams);
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.Args
{
    public class InitializeEventArgs : EventArgs { }

    public class ButtonClickEventArgs : EventArgs
    {
        public ButtonClickEventArgs(string key) { Key = key; }
        public string Key { get; private set; }
    }

    public class BarItemClickEventArgs : EventArgs
    {
        public BarItemClickEventArgs(string key) { BarItemKey = key; }
        public string BarItemKey { get; private set; }
    }

    public class EntityRowClickEventArgs : EventArgs
    {
        public EntityRowClickEventArgs(string key, int row) { Key = key; Row = row; }
        public string Key { get; private set; }
        public int Row { get; private set; }
    }

    public class DataChangedEventArgs : EventArgs
    {
        public Kingdee.BOS.Core.Metadata.FieldElement.Field Field { get; set; }
        public string Key { get { return Field.Key; } }
        public object OldValue { get; set; }
        public object NewValue { get; set; }
        public int Row { get; set; }
    }

    public class FormOperationInfo
    {
        public string OperationId { get; set; }
    }

    public class OperationResult
    {
        public bool IsSuccess { get; set; }
    }

    public class AfterDoOperationEventArgs : EventArgs
    {
        public FormOperationInfo Operation { get; set; }
        public OperationResult OperationResult { get; set; }
        public bool ExecuteResult { get; set; }
    }

    public class BeforeDoOperationEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class BeforeClosedEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class TreeNodeArgs : EventArgs
    {
        public string Key { get; set; }
        public string NodeId { get; set; }
    }

    public class ListHeader
    {
        public string Key { get; set; }
    }

    public class FormatCellValueArgs : EventArgs
    {
        public ListHeader Header { get; set; }
        public object Value { get; set; }
        public string FormateValue { get; set; }
        public DataRow DataRow { get; set; }
    }

    public class EntryButtonCellClickEventArgs : EventArgs
    {
        public string FieldKey { get; set; }
        public int Row { get; set; }
    }
}

namespace Kingdee.BOS.Core.Bill.PlugIn.Args
{
    public class BeforeSaveEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class AfterSaveEventArgs : EventArgs { }
}

namespace Kingdee.BOS.Core.List.PlugIn.Args
{
    public class ListRowDoubleClickArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn
{
    public abstract class AbstractDynamicFormPlugIn
    {
        public FormView View { get; internal set; }
        public FormModel Model { get { return View.Model; } }
        public Context Context { get { return View.Context; } }

        public virtual void OnInitialize(InitializeEventArgs e) { }
        public virtual void BeforeBindData(EventArgs e) { }
        public virtual void AfterBindData(EventArgs e) { }
        public virtual void ButtonClick(ButtonClickEventArgs e) { }
        public virtual void BarItemClick(BarItemClickEventArgs e) { }
        public virtual void EntryBarItemClick(BarItemClickEventArgs e) { }
        public virtual void EntityRowClick(EntityRowClickEventArgs e) { }
        public virtual void EntityRowDoubleClick(EntityRowClickEventArgs e) { }
        public virtual void DataChanged(DataChangedEventArgs e) { }
        public virtual void BeforeDoOperation(BeforeDoOperationEventArgs e) { }
        public virtual void AfterDoOperation(AfterDoOperationEventArgs e) { }
        public virtual void BeforeClosed(BeforeClosedEventArgs e) { }
        public virtual void TreeNodeClick(TreeNodeArgs e) { }
        public virtual void Dispose() { }
    }
}

namespace Kingdee.BOS.Core.Bill.PlugIn
{
    public abstract class AbstractBillPlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        public virtual void BeforeSave(Kingdee.BOS.Core.Bill.PlugIn.Args.BeforeSaveEventArgs e) { }
        public virtual void AfterSave(Kingdee.BOS.Core.Bill.PlugIn.Args.AfterSaveEventArgs e) { }
    }
}

namespace Kingdee.BOS.Core.List.PlugIn
{
    public abstract class AbstractListPlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        public IListView ListView { get { return View; } }
        public virtual void ListRowDoubleClick(Kingdee.BOS.Core.List.PlugIn.Args.ListRowDoubleClickArgs e) { }
        public virtual void FormatCellValue(FormatCellValueArgs args) { }
    }
}

namespace Kingdee.BOS.Core.Report.PlugIn
{
    public abstract class AbstractSysReportPlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        public ISysReportModel SysReportModel { get { return Model; } }
        public FormView SysReportView { get { return View; } }
        public virtual void AfterGetData() { }
        public virtual List<TreeNode> GetTreeViewData(TreeNodeArgs e) { return new List<TreeNode>(); }
        public virtual void EntryButtonCellClick(EntryButtonCellClickEventArgs e) { }
        public virtual void FormatCellValue(FormatCellValueArgs args) { }
    }
}

namespace Kingdee.BOS.Core.CommonFilter.PlugIn
{
    public class FilterObject
    {
        private readonly FormView view;

        internal FilterObject(FormView view) { this.view = view; }

        /// <summary>Every field of the filtered report's object that a filter row may name.</summary>
        public JSONArray GetAllFilterFieldList()
        {
            var rows = new JSONArray();
            var info = view.BusinessInfo;
            foreach (var field in info.GetFieldList())
            {
                var row = new JSONObject();
                row["FieldName"] = field.Key;
                row["Caption"] = field.Name;
                rows.Add(row);
            }
            return rows;
        }
    }

    public class CommonFilterModel
    {
        internal CommonFilterModel(FormView view) { FilterObject = new FilterObject(view); }
        public FilterObject FilterObject { get; private set; }
    }

    public abstract class AbstractCommonFilterPlugIn : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn
    {
        public CommonFilterModel CommonFilterModel { get { return new CommonFilterModel(View); } }
    }
}

namespace Kingdee.BOS.Mobile.PlugIn
{
    public abstract class AbstractMobilePlugin : Kingdee.BOS.Core.DynamicForm.PlugIn.AbstractDynamicFormPlugIn { }
}
