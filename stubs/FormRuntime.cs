// Stand-in for the host platform: the form runtime. It opens forms from their metadata, creates their plug-ins,
// model and view, raises their events, and records every effect a plug-in asks of the host as one line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Newtonsoft.Json;

namespace Kingdee.BOS.Host
{
    public class FormRuntime
    {
        private static List<Type> plugInTypes;
        private readonly List<FormView> views = new List<FormView>();

        public FormRuntime(string dbPath)
        {
            Active = this;
            KDConfiguration.Current = new KDConfiguration();
            Context = new Context { DBId = "host", UserId = FormConst.AdministratorID, UserName = "administrator", ClientType = ClientType.Html };
            System.Web.HttpContext.Current = new System.Web.HttpContext();
            HostDatabase.Open(dbPath);
        }

        /// <summary>The runtime of this process, for host services that no view asks for.</summary>
        public static FormRuntime Active { get; private set; }

        public Context Context { get; private set; }

        public List<string> Lines { get; } = new List<string>();

        /// <summary>Where each recorded line goes as well, such as the console.</summary>
        public Action<string> Echo { get; set; }

        /// <summary>The answer a Yes/No message waits for.</summary>
        internal Action<MessageBoxResult> PendingAnswer { get; set; }

        /// <summary>The form the user acts on: the last one opened that is still open.</summary>
        public FormView Current
        {
            get { return views.LastOrDefault(); }
        }

        public IEnumerable<FormView> Views
        {
            get { return views; }
        }

        public void Record(string formId, string text)
        {
            var line = string.Format("[{0}] {1}", formId ?? "host", text);
            Lines.Add(line);
            if (Echo != null)
            {
                Echo(line);
            }
        }

        /// <summary>Runs a user's action; a KDException it raises is shown as an error, as the host shows it.</summary>
        public void Guard(string formId, Action action)
        {
            try
            {
                action();
            }
            catch (KDException ex)
            {
                Record(formId, "error: " + ex.Message);
            }
        }

        /// <summary>Opens a form over the current one. Args are custom parameters, besides status= and pk=.</summary>
        public FormView Open(string formId, IDictionary<string, string> args = null, bool asList = false)
        {
            var parameter = asList ? new ListShowParameter() : new DynamicFormShowParameter();
            parameter.FormId = formId;
            foreach (var arg in args ?? new Dictionary<string, string>())
            {
                parameter.CustomParams[arg.Key] = arg.Value;
            }
            var view = Show(parameter, Current, null);
            if (view == null)
            {
                Record(formId, "no such form");
            }
            return view;
        }

        internal FormView Show(DynamicFormShowParameter parameter, FormView parent, Action<FormResult> callback)
        {
            var meta = MetaDataServiceHelper.Load(Context, parameter.FormId);
            if (meta == null)
            {
                return null;
            }
            var view = new FormView(this, meta, parameter, parent, callback);
            views.Add(view);
            Guard(view.FormId, view.Start);
            return view;
        }

        internal void Remove(FormView view)
        {
            views.Remove(view);
        }

        internal static List<object> CreatePlugIns(IEnumerable<string> names)
        {
            if (plugInTypes == null)
            {
                foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
                {
                    try
                    {
                        var name = AssemblyName.GetAssemblyName(file);
                        if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name.Name))
                        {
                            Assembly.Load(name);
                        }
                    }
                    catch (Exception)
                    {
                        // not an assembly this process can load; no plug-in lives there
                    }
                }
                var platform = typeof(FormRuntime).Assembly.GetName().Name;
                plugInTypes = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == platform))
                    .SelectMany(a => a.GetTypes()).ToList();
            }
            return names.Select(n => plugInTypes.First(t => t.FullName == n || t.Name == n)).Select(Activator.CreateInstance).ToList();
        }

        // ---- the user's actions, as the example's script names them ----

        public void Set(string key, string value, int row = -1)
        {
            var view = Current;
            Guard(view.FormId, () => view.Model.SetValue(key, value, row));
        }

        public void Click(string key)
        {
            Current.Raise(p => p.ButtonClick(new ButtonClickEventArgs(key)));
        }

        public void Bar(string key)
        {
            Current.Raise(p => p.BarItemClick(new BarItemClickEventArgs(key)));
        }

        public void EntryBar(string key)
        {
            Current.Raise(p => p.EntryBarItemClick(new BarItemClickEventArgs(key)));
        }

        public void RowClick(string entityKey, int row)
        {
            var view = Current;
            view.Model.CurrentRows[entityKey] = row;
            view.Raise(p => p.EntityRowClick(new EntityRowClickEventArgs(entityKey, row)));
        }

        public void RowDoubleClick(string key, int row)
        {
            var view = Current;
            if (view.IsList)
            {
                Select(row);
                Guard(view.FormId, () => view.ListRowDoubleClick());
                return;
            }
            view.Model.CurrentRows[key] = row;
            view.Raise(p => p.EntityRowDoubleClick(new EntityRowClickEventArgs(key, row)));
        }

        public void Select(params int[] rows)
        {
            Current.Select(rows);
        }

        public void Node(string treeKey, string nodeId)
        {
            var view = Current;
            Guard(view.FormId, () => view.NodeClick(treeKey, nodeId));
        }

        public void Cell(string fieldKey, int row)
        {
            Current.Raise(p =>
            {
                var report = p as Kingdee.BOS.Core.Report.PlugIn.AbstractSysReportPlugIn;
                if (report != null)
                {
                    report.EntryButtonCellClick(new EntryButtonCellClickEventArgs { FieldKey = fieldKey, Row = row });
                }
            });
        }

        /// <summary>Confirms the filter form that is open over a report.</summary>
        public void Ok()
        {
            var filter = Current;
            Guard(filter.ParentFormView.FormId, () => filter.ParentFormView.ApplyFilter(filter));
        }

        public void Save()
        {
            var view = Current;
            Guard(view.FormId, view.Save);
        }

        public void Answer(bool yes)
        {
            var answer = PendingAnswer;
            PendingAnswer = null;
            if (answer != null)
            {
                Guard(Current == null ? null : Current.FormId, () => answer(yes ? MessageBoxResult.Yes : MessageBoxResult.No));
            }
        }

        public void Close()
        {
            var view = Current;
            Guard(view.FormId, view.Close);
        }

        public void RunSql(string sqlText)
        {
            using (var conn = HostDatabase.Connect())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sqlText;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Sets a host setting by its name, such as MaxDataLogFieldCount.</summary>
        public void Config(string setting, string value)
        {
            var property = typeof(KDConfiguration).GetProperty(setting);
            property.SetValue(KDConfiguration.Current, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
        }

        public void User(long userId)
        {
            Context.UserId = userId;
        }

        /// <summary>A value as the host shows it.</summary>
        public static string Text(object value)
        {
            if (value == null || value is DBNull)
            {
                return "";
            }
            var obj = value as DynamicObject;
            if (obj != null)
            {
                return Text(obj.Contains("Name") ? obj["Name"] : obj["Id"]);
            }
            var rows = value as DynamicObjectCollection;
            if (rows != null)
            {
                return "[" + string.Join(",", rows.Select(r => Text(r.Values.Select(v => v.Value).OfType<DynamicObject>().FirstOrDefault() ?? r["Id"]))) + "]";
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (value is string || value is bool || value is LocaleValue || value.GetType().IsPrimitive || value is decimal || value is Enum)
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return JsonConvert.SerializeObject(value);
        }
    }
}
