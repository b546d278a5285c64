// Stand-in for the host platform: one view class for every kind of form (dynamic form, bill, list, report, filter,
// parameter, mobile). Each effect a plug-in asks of it is recorded through the runtime.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Core.Report.PlugIn;
using Kingdee.BOS.Host;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Core.DynamicForm
{
    public class FormView : IListView
    {
        private readonly FormRuntime runtime;
        private readonly FormMetadata meta;
        private readonly DynamicFormShowParameter showParameter;
        private readonly Action<FormResult> callback;
        private readonly Dictionary<string, Control> controls = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        private readonly List<AbstractDynamicFormPlugIn> plugIns = new List<AbstractDynamicFormPlugIn>();
        private object returnData;
        private DataTable listRows;
        private List<TreeNode> treeNodes;
        private TreeNode currentNode;
        private string traceId;
        private HashSet<string> drawnEntries;

        internal FormView(FormRuntime runtime, FormMetadata meta, DynamicFormShowParameter parameter, FormView parent, Action<FormResult> callback)
        {
            this.runtime = runtime;
            this.meta = meta;
            this.showParameter = parameter;
            this.callback = callback;
            ParentFormView = parent;
            PageId = parameter.PageId ?? Guid.NewGuid().ToString();
            IsList = parameter is ListShowParameter || Kind == "List";
            OpenParameter = new DynamicFormOpenParameter { FormId = meta.Id, SubSystemId = "BOS" };
            string value;
            OpenParameter.Status = parameter.CustomParams.TryGetValue("status", out value) ? (OperationStatus)Enum.Parse(typeof(OperationStatus), value, true)
                : parameter.CustomParams.ContainsKey("pk") ? OperationStatus.EDIT : OperationStatus.ADDNEW;
            OpenParameter.PkValue = parameter.CustomParams.TryGetValue("pk", out value) ? value : null;
            foreach (var pair in parameter.CustomParams.Where(p => p.Key != "status" && p.Key != "pk"))
            {
                OpenParameter.SetCustomParameter(pair.Key, pair.Value);
            }
            Model = new FormModel(this);
            StyleManager = new StyleManager(this);
        }

        public string FormId { get { return meta.Id; } }
        public string Kind { get { return meta.BusinessInfo.GetForm().Kind; } }
        public bool IsList { get; private set; }
        /// <summary>A mobile form's view runs in a context of the mobile client type.</summary>
        public Context Context { get { return Kind == "Mobile" ? runtime.Context.WithClientType(ClientType.Mobile) : runtime.Context; } }
        public FormModel Model { get; private set; }
        public DynamicFormOpenParameter OpenParameter { get; private set; }
        public FormView ParentFormView { get; private set; }
        public string PageId { get; private set; }
        /// <summary>The page's performance trace id; setting it is recorded, as the host sends it to the client.</summary>
        public string TraceId
        {
            get { return traceId; }
            set { traceId = value; Record("trace id=" + value); }
        }
        public BusinessInfo BusinessInfo { get { return meta.BusinessInfo; } }
        public BusinessInfo BillBusinessInfo { get { return meta.BusinessInfo; } }
        public LayoutInfo LayoutInfo { get { return meta.LayoutInfos[0]; } }
        public StyleManager StyleManager { get; private set; }
        public ListSelectedRowCollection SelectedRowsInfo { get; private set; } = new ListSelectedRowCollection();
        public ListSelectedRow CurrentSelectedRowInfo { get; private set; }
        public DataRow[] SelectedDataRows { get; private set; }
        public IEnumerable<AbstractDynamicFormPlugIn> PlugIns { get { return plugIns; } }

        internal void Record(string text)
        {
            runtime.Record(FormId, text);
        }

        internal void Raise(Action<AbstractDynamicFormPlugIn> handler)
        {
            runtime.Guard(FormId, () => plugIns.ToList().ForEach(handler));
        }

        internal void Start()
        {
            var form = meta.BusinessInfo.GetForm();
            var names = IsList ? (form.ListPlugIns.Count > 0 ? form.ListPlugIns : Kind == "List" ? form.PlugIns : new List<string>()) : form.PlugIns;
            foreach (AbstractDynamicFormPlugIn plugIn in FormRuntime.CreatePlugIns(names))
            {
                plugIn.View = this;
                plugIns.Add(plugIn);
            }
            foreach (var pair in OpenParameter.GetCustomParameters())
            {
                Model.RptParams.CustomParams[pair.Key] = pair.Value;
            }
            plugIns.ForEach(p => p.OnInitialize(new InitializeEventArgs()));
            if (Kind == "Bill" && !IsList && OpenParameter.PkValue != null)
            {
                Model.DataObject = BusinessDataServiceHelper.LoadSingle(Context, OpenParameter.PkValue, meta.BusinessInfo.GetDynamicObjectType());
            }
            if (Kind == "Parameter")
            {
                Model.DataObject = UserParamterServiceHelper.Load(Context, meta.BusinessInfo, Context.UserId, ParameterOwner, "UserParameter");
            }
            if (Kind == "Report" || Kind == "TreeReport")
            {
                var filter = runtime.Show(new DynamicFormShowParameter { FormId = form.FilterFormId }, this, null);
                var reportParameter = showParameter as TreeReportShowParameter;
                if (reportParameter != null && !reportParameter.IsShowFilter)
                {
                    ApplyFilter(filter);
                }
                return;
            }
            Bind();
        }

        /// <summary>The form whose user parameter a parameter form edits: the form it is opened over.</summary>
        private string ParameterOwner
        {
            get { return ParentFormView == null ? FormId : ParentFormView.FormId; }
        }

        private void Bind()
        {
            if (IsList)
            {
                listRows = DBServiceHelper.ExecuteDataSet(Context, "SELECT * FROM " + meta.BusinessInfo.Entrys[0].TableName).Tables[0];
            }
            drawnEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            plugIns.ForEach(p => p.BeforeBindData(EventArgs.Empty));
            plugIns.ForEach(p => p.AfterBindData(EventArgs.Empty));
            if (!IsList && Kind != "Report" && Kind != "TreeReport")
            {
                Record("opened " + string.Join(", ", meta.BusinessInfo.Entrys.Where(e => !(e is EntryEntity)).SelectMany(e => e.Fields)
                    .Select(f => f.Key + "=" + FormRuntime.Text(Model.GetValue(f.Key)))));
                // the bound entries' rows that no plug-in drew during the bind
                foreach (var entry in meta.BusinessInfo.Entrys.Where(e => e is EntryEntity && !(e is SubEntryEntity) && !drawnEntries.Contains(e.Key)).ToList())
                {
                    UpdateView(entry.Key);
                }
            }
            drawnEntries = null;
            if (IsList)
            {
                var head = meta.BusinessInfo.Entrys[0];
                WriteRows(listRows, 0, head.Fields.Where(f => listRows.Columns.Contains(f.FieldName)).ToDictionary(f => f.Key, f => f.FieldName));
            }
        }

        /// <summary>Writes rows, each cell through the plug-ins' FormatCellValue.</summary>
        private void WriteRows(DataTable table, int firstNumber, Dictionary<string, string> columns)
        {
            for (int i = 0; i < table.Rows.Count; i++)
            {
                var cells = new List<string>();
                foreach (var column in columns)
                {
                    var args = new FormatCellValueArgs { Header = new ListHeader { Key = column.Key }, Value = table.Rows[i][column.Value], DataRow = table.Rows[i] };
                    foreach (var plugIn in plugIns)
                    {
                        if (plugIn is AbstractListPlugIn) ((AbstractListPlugIn)plugIn).FormatCellValue(args);
                        if (plugIn is AbstractSysReportPlugIn) ((AbstractSysReportPlugIn)plugIn).FormatCellValue(args);
                    }
                    cells.Add(column.Key + "=" + (args.FormateValue ?? FormRuntime.Text(args.Value)));
                }
                Record(string.Format("row {0}: {1}", i + firstNumber, string.Join(", ", cells)));
            }
        }

        internal void ApplyFilter(FormView filter)
        {
            Model.FilterParameter.CustomFilter = filter.Model.DataObject;
            Bind();
            var form = meta.BusinessInfo.GetForm();
            if (Kind == "TreeReport")
            {
                treeNodes = plugIns.OfType<AbstractSysReportPlugIn>().SelectMany(p => p.GetTreeViewData(new TreeNodeArgs())).ToList();
                foreach (var node in treeNodes)
                {
                    Record(string.Format("tree node {0}: {1}", node.id, node.text));
                }
                currentNode = treeNodes.FirstOrDefault();
            }
            runtime.Remove(filter);
            LoadReportData();
        }

        private void LoadReportData()
        {
            var serviceType = FormRuntime.CreatePlugIns(new[] { meta.BusinessInfo.GetForm().Service }).Single();
            Model.DataSource = ((ISysReportService)serviceType).GetData(Context, Model.FilterParameter.CustomFilter, currentNode, Model.RptParams);
            plugIns.OfType<AbstractSysReportPlugIn>().ToList().ForEach(p => p.AfterGetData());
            WriteRows(Model.DataSource, 1, Model.DataSource.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => c.ColumnName));
        }

        internal void NodeClick(string treeKey, string nodeId)
        {
            plugIns.ToList().ForEach(p => p.TreeNodeClick(new TreeNodeArgs { Key = treeKey, NodeId = nodeId }));
            if (treeNodes != null)
            {
                currentNode = treeNodes.FirstOrDefault(n => n.id == nodeId) ?? currentNode;
                LoadReportData();
            }
        }

        internal void Select(int[] rows)
        {
            if (Model.DataSource != null)
            {
                SelectedDataRows = rows.Select(r => Model.DataSource.Rows[r - 1]).ToArray();
                return;
            }
            var head = meta.BusinessInfo.Entrys[0];
            SelectedRowsInfo = new ListSelectedRowCollection();
            SelectedRowsInfo.AddRange(rows.Select(r => new ListSelectedRow { PrimaryKeyValue = FormRuntime.Text(listRows.Rows[r][head.PkFieldName]) }));
            CurrentSelectedRowInfo = SelectedRowsInfo.FirstOrDefault();
        }

        internal void ListRowDoubleClick()
        {
            var args = new Kingdee.BOS.Core.List.PlugIn.Args.ListRowDoubleClickArgs();
            plugIns.OfType<AbstractListPlugIn>().ToList().ForEach(p => p.ListRowDoubleClick(args));
            if (!args.Cancel && Kind == "Bill")
            {
                var parameter = new DynamicFormShowParameter { FormId = FormId };
                parameter.CustomParams["pk"] = CurrentSelectedRowInfo.PrimaryKeyValue;
                ShowForm(parameter);
            }
        }

        internal void Save()
        {
            if (Kind == "Parameter")
            {
                UserParamterServiceHelper.Save(Context, meta.BusinessInfo, Context.UserId, ParameterOwner, "UserParameter", Model.DataObject);
            }
            else
            {
                var before = new Kingdee.BOS.Core.Bill.PlugIn.Args.BeforeSaveEventArgs();
                plugIns.OfType<AbstractBillPlugIn>().ToList().ForEach(p => p.BeforeSave(before));
                if (before.Cancel)
                {
                    return;
                }
                BusinessDataServiceHelper.Save(Context, meta.BusinessInfo, Model.DataObject);
                plugIns.OfType<AbstractBillPlugIn>().ToList().ForEach(p => p.AfterSave(new Kingdee.BOS.Core.Bill.PlugIn.Args.AfterSaveEventArgs()));
            }
            Record("saved " + FormRuntime.Text(Model.DataObject["Id"]));
            var after = new AfterDoOperationEventArgs
            {
                Operation = new FormOperationInfo { OperationId = FormOperation.Operation_Save },
                OperationResult = new OperationResult { IsSuccess = true },
                ExecuteResult = true
            };
            plugIns.ForEach(p => p.AfterDoOperation(after));
            if (Kind == "Bill")
            {
                OpenParameter.Status = OperationStatus.EDIT;
            }
        }

        // ---- what plug-ins ask of the view ----

        public Control GetControl(string key)
        {
            return GetControl<Control>(key);
        }

        public T GetControl<T>(string key) where T : Control, new()
        {
            Control control;
            if (!controls.TryGetValue(key, out control) || !(control is T))
            {
                control = new T { Key = key, View = this };
                controls[key] = control;
            }
            return (T)control;
        }

        public void ShowMessage(string message, MessageBoxType type = MessageBoxType.Notice)
        {
            Record(string.Format("message({0}): {1}", type, message));
        }

        public void ShowMessage(string message, MessageBoxOptions options, Action<MessageBoxResult> result, MessageBoxType type = MessageBoxType.Notice)
        {
            Record(string.Format("message({0}, {1}): {2}", type, options, message));
            runtime.PendingAnswer = result;
        }

        /// <summary>
        /// The title and the box type are ignored in this stub; only the message text is recorded,
        /// whereas the platform shows the error box with its title.
        /// </summary>
        public void ShowErrMessage(string message, string title = "", MessageBoxType type = MessageBoxType.Error)
        {
            Record("error: " + message);
        }

        /// <summary>
        /// The options and the result callback are ignored in this stub, so a plug-in's handler for
        /// the user's answer to a warning never runs, unlike the platform, where the handler is
        /// called with the answer chosen in the warning box.
        /// </summary>
        public void ShowWarnningMessage(string message, string title = "", MessageBoxOptions options = MessageBoxOptions.OK, Action<MessageBoxResult> result = null, MessageBoxType type = MessageBoxType.Warning)
        {
            Record("warning: " + (message + " " + title).Trim());
        }

        public void ShowNotificationMessage(string message, string title, MessageBoxType type)
        {
            Record(string.Format("notification({0}): {1}", type, message));
        }

        public void ShowForm(DynamicFormShowParameter parameter, Action<FormResult> result = null)
        {
            Record(string.Format("show {0} {1}{2}", parameter.FormId, parameter.OpenStyle.ShowType,
                string.Concat(parameter.CustomParams.Select(p => " " + p.Key + "=" + p.Value))));
            runtime.Show(parameter, this, result);
        }

        public void ReturnToParentWindow(object data)
        {
            returnData = data;
            Record("return " + FormRuntime.Text(data));
        }

        public void Close()
        {
            var args = new BeforeClosedEventArgs();
            plugIns.ForEach(p => p.BeforeClosed(args));
            if (args.Cancel)
            {
                return;
            }
            runtime.Remove(this);
            Record("close");
            plugIns.ForEach(p => p.Dispose());
            if (callback != null)
            {
                callback(new FormResult { ReturnData = returnData });
            }
        }

        public void UpdateView(string key = null)
        {
            var entity = key == null ? null : meta.BusinessInfo.GetEntity(key) as EntryEntity;
            if (entity == null)
            {
                return;
            }
            if (drawnEntries != null)
            {
                drawnEntries.Add(key);
            }
            var rows = Model.GetEntityDataObject(entity);
            for (int i = 0; i < rows.Count; i++)
            {
                Record(string.Format("{0} row {1}: {2}", key, i, string.Join(", ",
                    rows[i].Values.Where(v => !(v.Value is DynamicObjectCollection)).Select(v => v.Key + "=" + FormRuntime.Text(v.Value)))));
            }
        }

        public void Refresh()
        {
            if (Kind == "Bill" && !IsList && Model.DataObject["Id"] != null)
            {
                Model.DataObject = BusinessDataServiceHelper.LoadSingle(Context, Model.DataObject["Id"], meta.BusinessInfo.GetDynamicObjectType());
            }
            Record("refresh");
            runtime.Guard(FormId, Bind);
        }

        public void SendDynamicFormAction(FormView view)
        {
            Record("send actions of " + view.FormId);
        }

        public void SendAynDynamicFormAction(FormView view)
        {
            SendDynamicFormAction(view);
        }

        public FormView GetView(string pageId)
        {
            return runtime.Views.FirstOrDefault(v => pageId != null && v.PageId == pageId);
        }

        public string GetFormTitle()
        {
            return meta.Name;
        }

        public void SetEntityFocusRow(string key, int row)
        {
            Model.CurrentRows[key] = row;
            Record(string.Format("focus {0} row {1}", key, row));
        }

        public void AddAction(string name, object parameter)
        {
            Record(string.Format("action {0}: {1}", name, Newtonsoft.Json.JsonConvert.SerializeObject(parameter)));
        }
    }

    public class StyleManager
    {
        private readonly FormView view;

        internal StyleManager(FormView view)
        {
            this.view = view;
        }

        public void SetEnabled(string key, object row, bool enabled)
        {
            SetEnabled(key, row, null, enabled);
        }

        public void SetEnabled(string key, object row, string lockKey, bool enabled)
        {
            var rowObj = row as DynamicObject;
            var field = view.BusinessInfo.GetField(key);
            var rowText = rowObj == null || field == null ? "" : " row " + view.Model.GetEntityDataObject(field.Entity).IndexOf(rowObj);
            view.Record(string.Format("enabled {0}{1}={2}", key, rowText, enabled));
        }
    }
}
