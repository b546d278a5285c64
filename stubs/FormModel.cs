// Stand-in for the host platform: a form's model (its data object, values by field key, entry rows) and the
// controls a plug-in reaches through its view.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Report;
using Kingdee.BOS.Host;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Core.DynamicForm
{
    public class FormModel : ISysReportModel
    {
        private readonly FormView view;

        internal FormModel(FormView view)
        {
            this.view = view;
            DataObject = NewObject(view.BusinessInfo.GetDynamicObjectType(), view.BusinessInfo.Entrys.Where(e => !(e is EntryEntity)));
        }

        public DynamicObject DataObject { get; set; }
        public BusinessInfo BusinessInfo { get { return view.BusinessInfo; } }
        public BusinessInfo BillBusinessInfo { get { return view.BusinessInfo; } }
        public FilterParameter FilterParameter { get; } = new FilterParameter();
        public RptParams RptParams { get; } = new RptParams();
        public DataTable DataSource { get; internal set; }

        /// <summary>The current row of each entry, by entry key.</summary>
        internal Dictionary<string, int> CurrentRows { get; } = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        private DynamicObject NewObject(DynamicObjectType type, IEnumerable<Entity> entities)
        {
            var obj = new DynamicObject(type);
            foreach (var field in entities.SelectMany(e => e.Fields))
            {
                FieldValues.Assign(view.Context, obj, field, null);
            }
            return obj;
        }

        private Field FieldOf(string key)
        {
            var field = BusinessInfo.GetField(key);
            if (field == null)
            {
                throw new KDException("", "no field " + key + " in " + view.FormId);
            }
            return field;
        }

        private int CurrentRow(Entity entity)
        {
            int row;
            return CurrentRows.TryGetValue(entity.Key, out row) ? row : 0;
        }

        /// <summary>The object that holds a field's value: the head, or the entry row.</summary>
        private DynamicObject Holder(Field field, int row)
        {
            if (!(field.Entity is EntryEntity))
            {
                return DataObject;
            }
            var rows = GetEntityDataObject(field.Entity);
            row = row < 0 ? CurrentRow(field.Entity) : row;
            return row < rows.Count ? rows[row] : null;
        }

        public object GetValue(string key, int row = -1)
        {
            var field = FieldOf(key);
            return field.GetFieldValue(Holder(field, row));
        }

        public void SetValue(string key, object value, int row = -1)
        {
            var field = FieldOf(key);
            var holder = Holder(field, row);
            if (holder == null)
            {
                return;
            }
            var old = field.GetFieldValue(holder);
            FieldValues.Assign(view.Context, holder, field, value);
            var now = field.GetFieldValue(holder);
            var rowText = field.Entity is EntryEntity ? " row " + (row < 0 ? CurrentRow(field.Entity) : row) : "";
            view.Record(string.Format("value {0}{1}={2}", field.Key, rowText, FormRuntime.Text(now)));
            if (FormRuntime.Text(old) != FormRuntime.Text(now))
            {
                view.Raise(p => p.DataChanged(new DataChangedEventArgs { Field = field, OldValue = old, NewValue = now, Row = row }));
            }
        }

        public DynamicObjectCollection GetEntityDataObject(Entity entity)
        {
            var sub = entity as SubEntryEntity;
            var owner = sub == null ? DataObject : GetEntityDataObject(sub.ParentEntity, CurrentRow(sub.ParentEntity));
            return owner == null ? null : owner[entity.EntryName] as DynamicObjectCollection;
        }

        public DynamicObject GetEntityDataObject(Entity entity, int row)
        {
            var rows = GetEntityDataObject(entity);
            return rows != null && row >= 0 && row < rows.Count ? rows[row] : null;
        }

        public void CreateNewEntryRow(string entityKey)
        {
            CreateNewEntryRow(BusinessInfo.GetEntity(entityKey), -1);
        }

        public void CreateNewEntryRow(Entity entity, int index, DynamicObject row = null)
        {
            var rows = GetEntityDataObject(entity);
            row = row ?? NewObject(entity.DynamicObjectType, new[] { entity });
            rows.Insert(index < 0 || index > rows.Count ? rows.Count : index, row);
        }

        public void DeleteEntryData(string entityKey)
        {
            GetEntityDataObject(BusinessInfo.GetEntity(entityKey)).Clear();
        }

        /// <summary>Removes entry rows in which no field holds a value.</summary>
        public void ClearNoDataRow()
        {
            foreach (var entity in BusinessInfo.Entrys.OfType<EntryEntity>())
            {
                var rows = GetEntityDataObject(entity);
                if (rows != null)
                {
                    rows.RemoveAll(r => entity.Fields.All(f => IsEmpty(f.GetFieldValue(r))));
                }
            }
        }

        private static bool IsEmpty(object value)
        {
            var text = FormRuntime.Text(value);
            return text == "" || text == "False" || text == "0" || text == "[]";
        }

        public bool TryGetEntryCurrentRow(string entityKey, out DynamicObject row, out int index)
        {
            var entity = BusinessInfo.GetEntity(entityKey);
            index = CurrentRow(entity);
            row = GetEntityDataObject(entity, index);
            return row != null;
        }

        /// <summary>
        /// Only records the log as a line. Nothing is stored in an operation log, and Environment
        /// and SubSystemId are ignored.
        /// </summary>
        public void WriteLog(LogObject log)
        {
            view.Record(string.Format("log {0} {1}: {2}", log.ObjectTypeId, log.OperateName, log.Description));
        }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel
{
    /// <summary>
    /// A control here changes nothing on a client. Each setter or call only records a line through
    /// its view, whereas the platform sends the change to the client's control.
    /// </summary>
    public class Control
    {
        private string text;
        private bool enabled = true;
        private bool visible = true;

        public string Key { get; internal set; }
        internal FormView View { get; set; }

        public string Text
        {
            get { return text; }
            set { text = value; View.Record(string.Format("control {0} text={1}", Key, value)); }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; View.Record(string.Format("control {0} enabled={1}", Key, value)); }
        }

        public bool Visible
        {
            get { return visible; }
            set { visible = value; View.Record(string.Format("control {0} visible={1}", Key, value)); }
        }

        public void SetCustomPropertyValue(string name, object value)
        {
            View.Record(string.Format("control {0} {1}={2}", Key, name, FormRuntime.Text(value)));
        }

        public void SetValue(object value)
        {
            View.Record(string.Format("control {0} value={1}", Key, FormRuntime.Text(value)));
        }
    }

    public class EntryGrid : Control
    {
        public void SetForecolor(string fieldKey, string color, int row)
        {
            View.Record(string.Format("forecolor {0}.{1} row {2}={3}", Key, fieldKey, row, color));
        }

        public void SetFocusRowIndex(int row)
        {
            View.SetEntityFocusRow(Key, row);
        }

        /// <summary>
        /// Fills no grid: it only records each array in data["rows"] as text joined by " | ", and
        /// ignores every other key of data.
        /// </summary>
        public void SetData(JSONObject data)
        {
            foreach (var row in (JSONArray)data["rows"])
            {
                View.Record(string.Format("grid {0}: {1}", Key, string.Join(" | ", ((JSONArray)row).Select(FormRuntime.Text))));
            }
        }

        public void CreateDyanmicList(EntityAppearance appearance)
        {
            View.Record(string.Format("columns {0}: {1}", Key, string.Join(",", appearance.Layoutinfo.Appearances.Where(a => a.Visible != 0).Select(a => a.Key))));
        }
    }

    public class TabControl : Control
    {
        public string SelectedTabItemKey
        {
            set { View.Record(string.Format("tab {0}={1}", Key, value)); }
        }
    }

    public class TreeView : Control
    {
        /// <summary>
        /// parentId is ignored. Every node and its children are recorded from the top with
        /// indentation, rather than being added under that parent node as the platform does.
        /// </summary>
        public void SetNodes(string parentId, List<TreeNode> nodes)
        {
            WriteNodes(nodes, "");
        }

        private void WriteNodes(List<TreeNode> nodes, string indent)
        {
            foreach (var node in nodes ?? new List<TreeNode>())
            {
                View.Record(string.Format("tree {0}: {1}{2} {3}{4}", Key, indent, node.id, node.text, node.Forecolor == null ? "" : " (" + node.Forecolor + ")"));
                WriteNodes(node.children, indent + "  ");
            }
        }

        public void Select(string nodeId)
        {
            View.Record(string.Format("tree {0} select {1}", Key, nodeId));
        }

        public void ExpandNode(string nodeId)
        {
            View.Record(string.Format("tree {0} expand {1}", Key, nodeId));
        }
    }

    public class FilterGrid : Control
    {
        public void SetFilterRows(JSONArray rows)
        {
            // Records only how many filter rows were given; their content is not applied.
            View.Record(string.Format("filter rows {0}: {1}", Key, rows.Count));
        }
    }

    public class ComboFieldEditor : Control
    {
        public void SetComboItems(List<EnumItem> items)
        {
            View.Record(string.Format("combo {0}: {1}", Key, string.Join(", ", items.Select(i => i.EnumId + "=" + i.Caption))));
        }
    }
}
