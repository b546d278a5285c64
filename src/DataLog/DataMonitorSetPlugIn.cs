/*
 * Configures data-change monitoring for one chosen business form (FObjectType). It fills an entry
 * grid with that form's monitorable fields, checks the summary-field and monitored-field limits
 * before save, and after a successful save creates a pair of log tables and a mapping row when the
 * form has none yet. LoadFields rebuilds the field rows from the target form's metadata on bind,
 * on object type change and on the refresh button. It records keys that no longer resolve in a set
 * that the clean button later uses to drop those rows. Toolbar buttons switch monitoring on or off
 * through MonitorSetHelper, and only once the bill is saved and not in draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.Bill.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using System.ComponentModel;
using Kingdee.BOS.App.Core;
using Kingdee.BOS.Core;
using Kingdee.BOS.Apm.App.Core.DataLog;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.ServiceHelper;

namespace Kingdee.BOS.Apm.Business.DataLog
{
    [HotUpdate]
    public class DataMonitorSetPlugIn : AbstractBillPlugIn
    {

        /// <summary>
        /// Upper bound on rows flagged FIsSummaryField; Validate rejects the save when more than
        /// this many are flagged, and the same number is shown in the error text.
        /// </summary>
        const int maxSummaryCount = 5;
        /// <summary>
        /// Key of the entry entity holding one row per monitored field; every grid read, delete,
        /// insert and partial view refresh in this plug-in goes through it.
        /// </summary>
        const string strEntityKey = "FEntity";

        public override void BarItemClick(
            BarItemClickEventArgs e)
        {
            // 启用
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbLogEnabled"))
            {
                // Enabling needs a saved, non-draft bill, because the helper works on the stored
                // Id; CheckStatus shows its own message, so the handler just returns.
                if (!CheckStatus())
                {
                    return;
                }
                var curId = GetCurId();
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(curId))
                {
                    return;
                }
                // Only enabling checks the configured limit on enabled monitor objects; disabling
                // below skips it, since turning one off cannot push the count over the limit.
                if(MonitorSetHelper.IsOverMonitorCount(this.Context, new List<string> { curId }))
                {
                    var curCount = KDConfiguration.Current.MaxDataLogMonitorCount;
                    this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("当前配置最多支持启用{0}个非预置监控对象", "00220507030035638", SubSystemType.BD), curCount));
                    return;
                }
                // The FLOGENABLED field and the view change only when the helper reports success,
                // so a failed call leaves the form showing the old state.
                if(MonitorSetHelper.SetMonitorStatus(this.Context, true, new List<string> { curId }))
                {
                    this.View.ShowMessage(ResManager.LoadKDString("启用成功", "00220507030033765", SubSystemType.BD));
                    this.Model.SetValue("FLOGENABLED", true);
                    this.View.Refresh();
                    this.View.UpdateView();
                }
                
            }
            // 禁用
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbLogCancel"))
            {
                // Disabling has the same saved and non-draft guard as enabling, so both buttons
                // give the same message on a new or draft bill.
                if (!CheckStatus())
                {
                    return;
                }
                var curId = GetCurId();
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(curId))
                {
                    return;
                }
                if(MonitorSetHelper.SetMonitorStatus(this.Context, false, new List<string> { curId }))
                {
                    this.View.ShowMessage(ResManager.LoadKDString("禁用成功", "00220507030033766", SubSystemType.BD));
                    this.Model.SetValue("FLOGENABLED", false);
                    this.View.Refresh();
                    this.View.UpdateView();
                }
                
            }
        }


        public override void BeforeSave(BeforeSaveEventArgs e)
        {
            // Cancelling here stops the save before it reaches the server, so none of the
            // post-save work in AfterSave and AfterDoOperation runs on a rejected bill.
            if (!Validate())
            {
                e.Cancel = true;
            }
        }

        public override void AfterSave(AfterSaveEventArgs e)
        {
            // After any save, the cache entry keyed by the monitored form's Id is cleared, so that
            // later reads pick up the changed field settings; nothing is cleared when no object
            // type is chosen.
            var objType = this.Model.GetValue("FObjectType") as DynamicObject;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(objType))
            {
                return;
            }
            object id = null;
            if(objType.TryGetValue("Id", out id))
            {
                DataMonitorHelper.ClearCache(id.ToString());
            }
        }

        /// <summary>
        /// Makes one pass over the field rows to count summary rows, count monitored rows and track
        /// whether every summary row is enabled, then applies the checks in a fixed order. A
        /// too-high summary count is reported first, then the field limit, then any summary row
        /// left unmonitored. Only the first failure is shown, and false cancels the save. With no
        /// FEntity entity the bill passes.
        /// </summary>
        protected virtual bool Validate()
        {
            var entity = this.View.BillBusinessInfo.GetEntity(strEntityKey);
            if (entity == null)
            {
                return true;
            }
            var entityRows = this.Model.GetEntityDataObject(entity);
            var allMonitor = Convert.ToBoolean(this.Model.GetValue("FMonitorAll"));
            // 每个摘要字段都要监控
            var summaryFieldAllMonitor = true;
            var summaryFieldCount = 0;
            var fieldCount = 0;
            for(int i=0;i<entityRows.Count;i++)
            {
                var val = this.Model.GetValue("FIsSummaryField", i);
                var isSummaryField = Convert.ToBoolean(val);
                var isMonitor = Convert.ToBoolean(this.Model.GetValue("FEnabled", i));
                if (isSummaryField)
                {
                    summaryFieldCount++;
                    if (summaryFieldAllMonitor)
                    {
                        // Once a summary row is found disabled the flag stays false, because the
                        // enclosing check skips all later rows.
                        summaryFieldAllMonitor = summaryFieldAllMonitor ? isMonitor : false;
                    }
                }
                // With FMonitorAll set every row counts, whatever its FEnabled value; for example
                // 8 rows with 3 enabled give fieldCount 8 with monitor-all and 3 without.
                if (allMonitor)
                {
                    fieldCount++;
                }
                else
                {
                    if (isMonitor)
                    {
                        fieldCount++;
                    }
                }
            }

            // 摘要字段不能超过5个
            if(summaryFieldCount > maxSummaryCount)
            {
                this.View.ShowErrMessage(string.Format(ResManager.LoadKDString("最多支持启用{0}个摘要字段", "00220507000020001", Kingdee.BOS.Resource.SubSystemType.BD), maxSummaryCount));
                return false;
            }

            // 监控字段数量不超过限制
            if(KDConfiguration.Current.MaxDataLogFieldCount > 0)
            {
                if (allMonitor && fieldCount > KDConfiguration.Current.MaxDataLogFieldCount)
                {
                    this.View.ShowWarnningMessage(string.Format(ResManager.LoadKDString("当前配置最大监控字段数量为{0}，不能监控全部字段", "00220507030037742", SubSystemType.BD), KDConfiguration.Current.MaxDataLogFieldCount));
                    return false;
                }
                if (fieldCount > KDConfiguration.Current.MaxDataLogFieldCount)
                {
                    this.View.ShowWarnningMessage(string.Format(ResManager.LoadKDString("当前启用监控字段数量{0}，已超过配置最大监控字段数量为{1}", "00220507030037746", SubSystemType.BD), fieldCount, KDConfiguration.Current.MaxDataLogFieldCount));
                    return false;
                }
            }
            

            // 所有摘要字段必须监控
            if (!allMonitor && !summaryFieldAllMonitor)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("所有的摘要字段必须启用监控", "00220507000020002", Kingdee.BOS.Resource.SubSystemType.BD));
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only when the form is open in VIEW status and the bill status field holds "Z",
        /// compared case-insensitively; in any other status, or when the form has no status field,
        /// it is false.
        /// </summary>
        private bool IsDraft()
        {
            var statusField = this.View.BillBusinessInfo.GetBillStatusField();
            if(this.View.OpenParameter.Status == OperationStatus.VIEW
                && statusField != null
                && StringUtils.EqualsIgnoreCase(ObjectUtils.GetString(statusField.GetFieldValue(this.Model.DataObject)),"Z"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shared guard for the enable and disable buttons: a new bill has no stored Id to act on,
        /// and a draft bill is refused in the same way; each case shows its own message.
        /// </summary>
        private bool CheckStatus()
        {
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
            {
                this.View.ShowMessage(ResManager.LoadKDString("请保存后启用/禁用", "00220507030033993", SubSystemType.BD));
                return false;
            }
            if (IsDraft())
            {
                this.View.ShowMessage(ResManager.LoadKDString("暂存状态不能启用/禁用", "00220507030033994", SubSystemType.BD));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null both for a new bill and for a missing Id, and callers treat null or
        /// whitespace as a reason to stop quietly.
        /// </summary>
        private string GetCurId()
        {
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
            {
                return null;
            }
            var curId = this.Model.DataObject["Id"];
            if (curId != null)
            {
                return curId.ToString();
            }
            return null;
        }


        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            // Table creation runs only after a save that succeeded, so a bill that Validate
            // rejects or the server refuses never creates log tables. The object type is then
            // locked, because the tables are tied to that form.
            if(e.OperationResult != null 
                && e.OperationResult.IsSuccess 
                && e.Operation.OperationId == FormOperation.Operation_Save)
            {
                this.BatchGenerateTable();
                this.View.StyleManager.SetEnabled("FObjectType", "", false);
            }
        }

        /// <summary>
        /// 创建表
        /// </summary>
        private void BatchGenerateTable()
        {
            // Without a chosen object type there is no form Id to key the tables on, so the method
            // returns.
            var objectType = this.Model.GetValue("FObjectType") as DynamicObject;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(objectType))
            {
                return;
            }
            try
            {
                if (objectType != null && objectType["Id"] != null)
                {
                    // 创建监控表
                    this.SetDataMonitor(ObjectUtils.GetString(objectType["Id"]));
                }
            }
            catch (Exception ex)
            {
                // Any failure while checking or creating tables is rethrown with a user-facing
                // retry message, and the original exception is kept as the inner exception.
                throw new KDException("", ResManager.LoadKDString("生成监控表数据失败，请重试或联系管理员", "00220507030033767", SubSystemType.BD), ex);
            }
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            // Only a change to the monitored object type rebuilds the grid; edits to the other
            // fields do not touch it.
            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FObjectType"))
            {

                var objectType = this.Model.GetValue("FObjectType") as DynamicObject;
                if (objectType != null && objectType["Id"] != null)
                {
                    // A new bill drops its rows before reloading, so fields from the old object
                    // type do not carry over; a saved bill keeps its rows, and LoadFields only
                    // relabels them and adds the ones that are missing.
                    if(this.View.OpenParameter.Status == OperationStatus.ADDNEW)
                    {
                        this.Model.DeleteEntryData(strEntityKey);
                    }
                    var formId = ObjectUtils.GetString(objectType["Id"]);
                    LoadFields();

                }
                else
                {
                    // 置空
                    this.Model.DeleteEntryData(strEntityKey);
                    // Clearing the object type empties the grid, because none of its rows can
                    // resolve against a form any more.
                    this.View.UpdateView(strEntityKey);
                }
                
            }
            
        }

        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            base.EntryBarItemClick(e);
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbRefreshField"))
            {
                var objectType = this.Model.GetValue("FObjectType") as DynamicObject;
                if (objectType != null && objectType["Id"] != null)
                {
                    var formId = ObjectUtils.GetString(objectType["Id"]);
                    // The refresh button reuses LoadFields, which keeps the existing rows and
                    // their settings and appends monitorable fields added to the target form since
                    // the last load.
                    LoadFields();

                }
            }
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbCleanInvalidField"))
            {
                var entity = this.View.BillBusinessInfo.GetEntity(strEntityKey);
                if (entity == null)
                {
                    return;
                }
                var entityRows = this.Model.GetEntityDataObject(entity);
                if (entityRows == null)
                {
                    return;
                }

                // The rows are copied to an array before DeleteEntryData, so that they can be
                // re-added after the grid is emptied.
                DynamicObject[] validFields = entityRows.ToArray();
                this.Model.DeleteEntryData(strEntityKey);

                foreach (var field in validFields)
                {
                    object fieldKey = null;
                    // A row is re-added only if it has a FieldKey property whose value is not in
                    // the invalid-key set; for example, with keys F1, F2, F3 and F2 marked
                    // invalid, the grid is rebuilt with F1 and F3 and their settings.
                    if (field.TryGetValue("FieldKey", out fieldKey))
                    {
                        if (!_delInvalidFieldKey.Contains(ObjectUtils.GetString(fieldKey)))
                        {
                            this.Model.CreateNewEntryRow(entity, -1, field);
                        }
                    }
                }
                this.View.UpdateView(strEntityKey);

            }

        }

        [Obsolete("此方法废弃，改用LoadFields")]
        private void LoadMonitorFieldList(string monitorFormId, bool forceRefresh = false)
        {
            // Saved bills are left alone unless forceRefresh is passed.
            if (this.View.OpenParameter.Status != OperationStatus.ADDNEW && !forceRefresh)
            {
                return;
            }
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(monitorFormId))
            {
                return;
            }
            var formMetadata = MetaDataServiceHelper.Load(
                this.Context,
                monitorFormId,
                true) as FormMetadata;
            if (formMetadata == null || formMetadata.BusinessInfo == null)
            {
                return;
            }
            var entity = this.View.BillBusinessInfo.GetEntity(strEntityKey);
            int index = 0;
            foreach (var subEntity in formMetadata.BusinessInfo.Entrys)
            {
                foreach (var field in subEntity.Fields)
                {
                    if (Kingdee.BOS.Core.Util.DataMonitorUtils.IsCanMonitorField(field))
                    {
                        // 新增状态，新增数据
                        if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
                        {
                            this.Model.SetValue("FFieldKey", field.Key, index);
                            this.Model.SetValue("FFieldName", $"{field.Entity.Name}.{field.Name}", index);
                            this.Model.CreateNewEntryRow(strEntityKey);
                        }
                        // 加载数据
                        else
                        {
                            var entityRows = this.Model.GetEntityDataObject(entity);
                            if (entityRows == null)
                            {
                                index++;
                                continue;
                            }
                            var existRow = entityRows.FirstOrDefault(f => f["FieldKey"] != null 
                                                                        && StringUtils.EqualsIgnoreCase(ObjectUtils.GetString(f["FieldKey"]),field.Key));
                            var exists = existRow!=null;
                            if (!exists)
                            {
                                this.Model.CreateNewEntryRow(entity, index);
                                this.Model.SetValue("FFieldKey", field.Key, index);
                                this.Model.SetValue("FFieldName", $"{field.Entity.Name}.{field.Name}", index);
                            }
                        }



                        index++;
                    }
                }
            }
            this.View.UpdateView(strEntityKey);
        }

        /// <summary>
        /// Locks the summary-field checkbox on a row when its field sits outside the head and
        /// sub-head entities, or when isParaMode is true. Rows it leaves alone stay editable, so
        /// only such head fields can be flagged as summary in the other cases.
        /// </summary>
        private void SetSummaryFieldStatus(Field field, DynamicObject row, bool isParaMode)
        {
            if(!(field.Entity is HeadEntity) 
                && !(field.Entity is SubHeadEntity) 
                || isParaMode)
            {
                this.View.StyleManager.SetEnabled("FIsSummaryField", row, "SysMustInputLock", false);
            }
        }

        /// <summary>
        /// Runs before the data reaches the screen: empty rows are cleared and the grid is rebuilt
        /// from the target metadata, so field names, invalid-field labels and summary locks are
        /// current on every open.
        /// </summary>
        public override void BeforeBindData(EventArgs e)
        {
            // 清除掉没设置的行
            this.Model.ClearNoDataRow();
            // 加载列表数
            LoadFields();

            // After the first real save the object type stays fixed, since the log tables were
            // created for it; new bills and draft bills can still change it.
            if(this.View.OpenParameter.Status != OperationStatus.ADDNEW && !IsDraft())
            {
                //非新增、非暂存状态，不能再修改监控对象
                this.View.StyleManager.SetEnabled("FObjectType", "", false);
                this.View.UpdateView("FObjectType");
            }

            // FStatus is a display text derived from FLogEnabled on each bind; the enable and
            // disable buttons reach it through View.Refresh.
            var isLogEnabled = Convert.ToBoolean(this.Model.GetValue("FLogEnabled"));
            var statusStr = isLogEnabled ? ResManager.LoadKDString("启用", "00220507030033768", SubSystemType.BD)
                : ResManager.LoadKDString("停用", "00220507030033763", SubSystemType.BD);
            this.Model.SetValue("FStatus", statusStr);
        }

        public override void AfterBindData(EventArgs e)
        {
            // Runs after binding so the helper's field-count advice appears once the form is
            // shown.
            FieldCountValidate();
        }

        [Obsolete("此方法废弃，改用LoadFields")]
        private void LoadFieldName()
        {
            var objectType = this.Model.GetValue("FObjectType") as DynamicObject;
            if (objectType != null && objectType["Id"] != null)
            {
                var formId = ObjectUtils.GetString(objectType["Id"]);
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(formId))
                {
                    return;
                }
                var formMetadata = MetaDataServiceHelper.Load(this.Context, formId, true) as FormMetadata;
                if (formMetadata == null)
                {
                    return;
                }
                // Parameter-mode forms are found by model type id 220; for them every summary
                // checkbox gets locked in SetSummaryFieldStatus.
                var isParamMode = formMetadata.ModelTypeId == 220;
                var entity = this.View.BillBusinessInfo.GetEntity(strEntityKey);
                if (entity == null)
                {
                    return;
                }
                var entityRows = this.Model.GetEntityDataObject(entity);

                for (int i = 0; i < entityRows.Count; i++)
                {
                    var fieldKey = this.Model.GetValue("FFieldKey", i);
                    if(ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldKey))
                    {
                        
                        continue;
                    }
                        var field = formMetadata.BusinessInfo.GetField(ObjectUtils.GetString(fieldKey));
                        if (field != null)
                        {
                            this.Model.SetValue("FFieldName", $"{field.Entity.Name}.{field.Name}", i);
                            // 摘要字段不是主表字段的，不能是摘要字段
                            SetSummaryFieldStatus(field, entityRows[i], isParamMode);
                        }
                }
            }
        }

        /// <summary>
        /// Two passes against the target form's metadata. The first relabels each stored row,
        /// records keys that no longer resolve in _delInvalidFieldKey and collects the keys that
        /// do. The second walks all monitorable fields in metadata order and inserts a row for each
        /// one not collected. Either pass can apply the summary lock. Returns early when there is
        /// no object type, Id, metadata or entry entity.
        /// </summary>
        private void LoadFields()
        {
            var objectType = this.Model.GetValue("FObjectType") as DynamicObject;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(objectType))
            {
                return;
            }
            object id = null;
            if(!objectType.TryGetValue("Id",out id))
            {
                return;
            }
            var formId = ObjectUtils.GetString(id);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(formId))
            {
                return;
            }
            
            var formMetadata = MetaDataServiceHelper.Load(this.Context, formId, true) as FormMetadata;
            if (formMetadata == null)
            {
                return;
            }
            var isParamMode = formMetadata.ModelTypeId == 220;
            var entity = this.View.BillBusinessInfo.GetEntity(strEntityKey);
            if (entity == null)
            {
                return;
            }
            var entityRows = this.Model.GetEntityDataObject(entity);
            // 监控字段key
            var monitorFieldKeys = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            for (int i = 0; i < entityRows.Count; i++)
            {
                var fieldKey = this.Model.GetValue("FFieldKey", i);
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(fieldKey))
                {
                    continue;
                }
                var field = formMetadata.BusinessInfo.GetField(ObjectUtils.GetString(fieldKey));
                //此时可能找不到字段，要么是字段失效，要么是字段不可见了
                if (field == null)
                {
                    _delInvalidFieldKey.Add(ObjectUtils.GetString(fieldKey));
                    this.Model.SetValue("FFieldName", $"标识为{ObjectUtils.GetString(fieldKey)}的字段已经失效", i);
                    continue;
                }
                else
                {
                    this.Model.SetValue("FFieldName", $"{field.Entity.Name}.{field.Name}", i);
                    // 摘要字段不是主表字段的，不能是摘要字段
                    monitorFieldKeys.Add(ObjectUtils.GetString(fieldKey));
                    SetSummaryFieldStatus(field, entityRows[i], isParamMode);
                }
            }
            // The index advances for every monitorable field, present or new, so inserts follow
            // metadata order. Example: fields A, B, C with only B stored: A goes in at 0 (grid
            // A,B), B moves the index to 2, C goes in at 2 (grid A,B,C).
            int index = 0;
            foreach (var subEntity in formMetadata.BusinessInfo.Entrys)
            {
                foreach (var field in subEntity.Fields)
                {
                    if (Kingdee.BOS.Core.Util.DataMonitorUtils.IsCanMonitorField(field))
                    {
                        //已存在不重复添加
                        if (monitorFieldKeys.Contains(field.Key))
                        {
                            //继续后续的遍历
                            index = index + 1;
                            continue;
                        }
                        else
                        {
                            this.Model.CreateNewEntryRow(entity, index);
                            this.Model.SetValue("FFieldKey", field.Key, index);
                            this.Model.SetValue("FFieldName", $"{field.Entity.Name}.{field.Name}", index);
                            // The new row is read back by index so the summary lock applies to the
                            // row just inserted.
                            var row = this.Model.GetEntityDataObject(entity,index);
                            SetSummaryFieldStatus(field, row, isParamMode);
                            index = index + 1;
                        }
                        
                    }
                }
            }
            this.View.UpdateView(strEntityKey);
        }

        /// <summary>
        /// Skips new bills and a negative configured maximum; a maximum of zero still runs the
        /// check. MonitorSetHelper decides the result and builds the text, which is shown as advice
        /// and does not block anything.
        /// </summary>
        private void FieldCountValidate()
        {
            if (this.View.OpenParameter.Status == OperationStatus.ADDNEW)
            {
                return;
            }
            var maxCount = KDConfiguration.Current.MaxDataLogFieldCount;
            if (maxCount < 0)
            {
                return;
            }

            var objectType = this.Model.GetValue("FObjectType") as DynamicObject;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(objectType))
            {
                return;
            }
            object id = null;
            if (!objectType.TryGetValue("Id", out id))
            {
                return;
            }

            var formMetadata = MetaDataServiceHelper.Load(this.Context, ObjectUtils.GetString(id), true) as FormMetadata;
            if (formMetadata == null)
            {
                return;
            }
            string formatErrMsg = string.Empty;
            var result = MonitorSetHelper.FieldCountValidate(this.Context, formMetadata, out formatErrMsg);
            if (!result)
            {
                this.View.ShowMessage(formatErrMsg, MessageBoxType.Advise);
            }
            
        }

        /// <summary>
        /// The mapping table is the marker of existing tables: when a row for the form id returns
        /// 1, nothing is created. Otherwise one sequence value names the new table pair and the
        /// whole batch of DDL and insert runs in one call.
        /// </summary>
        private void SetDataMonitor(string formId)
        {
            string dataBaseQuerySql = "SELECT 1 FROM T_APM_DATAMONITORMAP WHERE FFORMID =@FFORMID";
            SqlParam param = new SqlParam("@FFORMID", KDDbType.AnsiString, formId);
            // ExecuteScalar is given 0 as its default, so the comparison with 1 reads false when
            // no mapping row is found.
            var exists = Kingdee.BOS.ServiceHelper.DBServiceHelper.ExecuteScalar<int>(this.View.Context, dataBaseQuerySql, 0, param) == 1;

            if (!exists)
            {
                var tableNamePrefix = Kingdee.BOS.ServiceHelper.DBServiceHelper.GetSequenceString(this.View.Context, 1);
                var batchSql = GetCreateTableSql(tableNamePrefix, formId);
                Kingdee.BOS.ServiceHelper.DBServiceHelper.ExecuteBatch(this.View.Context, batchSql);
            }
        }

        /// <summary>
        /// 创建全量、diff差异表
        /// </summary>
        private List<string> GetCreateTableSql(string[] tableNameList, string formId)
        {
            var batchSql = new List<string>() { };
            if (tableNameList.Length < 1)
            {
                throw new KDException("", ResManager.LoadKDString("生成表名失败", "00220507030033764", SubSystemType.BD));
            }

            #region 全量
            // Both names share the first sequence value and differ by the A or B letter after the
            // T_APM_ prefix.
            var wholeTableName = $"T_APM_A{tableNameList[0]}";
            var diffTableName = $"T_APM_B{tableNameList[0]}";
            var sql1 = $@"
                CREATE TABLE {wholeTableName}( 
                FID BIGINT NOT NULL, 
                FFORMID VARCHAR(40),
                FOBJID VARCHAR(40),
                FBILLNO VARCHAR(100),
                FOPERATETYPE INT,
                FData NCLOB NULL, 
                FCREATEID INT,
                FCREATEDATE DATETIME DEFAULT GETDATE(),
                FUPDATESTATUS CHAR(1) DEFAULT '0',
                FUPDATEDATE DATETIME )";
            batchSql.Add(sql1);
            // Substring(6) drops the first six characters, so for T_APM_A123 the key becomes
            // PK_A123 and the indexes IDX_A123 and IDX_A123Id.
            batchSql.Add($"EXEC P_ALTERPK 'PK_{wholeTableName.Substring(6)}', '{wholeTableName}', 'FID', '1'");
            var idx = $"IDX_{wholeTableName.Substring(6)}";
            // Each index is created only when KSQL_INDEXES has no entry with that name, so a name
            // that already exists is skipped and does not fail the batch.
            batchSql.Add($@"IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = '{idx}') 
                    CREATE INDEX {idx} ON {wholeTableName} ( FBILLNO )");
            idx = $"IDX_{wholeTableName.Substring(6)}Id";
            batchSql.Add($@"IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = '{idx}') 
                    CREATE INDEX {idx} ON {wholeTableName} ( FOBJID )");

            #endregion

            #region 差异
            var sql2 = $@"
                CREATE TABLE {diffTableName}( 
                FID BIGINT NOT NULL,
                FBATCHID BIGINT NOT NULL,
                FOBJID VARCHAR(40),
                FFIELDKEY VARCHAR(50),
                FOLDVAL NVARCHAR(500),
                FOLDDISPVAL NVARCHAR(500),
                FVAL NVARCHAR(500),
                FDISPVAL NVARCHAR(500),
                FENTITYORDER INT,
                FPARENTID VARCHAR(40),
                FENTITYID VARCHAR(40),
                FOPERATETYPE INT,
                FENTITYOPERATETYPE INT,
                FCREATEID INT,
                FCREATEDATE DATETIME DEFAULT GETDATE())";
            batchSql.Add(sql2);
            var diffTableSuffix = diffTableName.Substring(6);
            batchSql.Add($"EXEC P_ALTERPK 'PK_{diffTableSuffix}', '{diffTableName}', 'FID', '1'");
            idx = $"IDX_{diffTableSuffix}";
            batchSql.Add($@"IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = '{idx}') 
                    CREATE INDEX {idx} ON {diffTableName} ( FOBJID )");
            idx = $"IDX_{diffTableSuffix}GRP";
            batchSql.Add($@"IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = '{idx}') 
                    CREATE INDEX {idx} ON {diffTableName} ( FFIELDKEY,FDISPVAL )");
            idx = $"IDX_{diffTableSuffix}BID";
            batchSql.Add($@"IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = '{idx}') 
                    CREATE INDEX {idx} ON {diffTableName} ( FBATCHID )");
            idx = $"IDX_{diffTableSuffix}KEY";
            batchSql.Add($@"IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = '{idx}') 
                    CREATE INDEX {idx} ON {diffTableName} ( FFIELDKEY )");
            idx = $"IDX_{diffTableSuffix}EID";
            batchSql.Add($@"IF NOT EXISTS (SELECT 1 FROM KSQL_INDEXES WHERE KSQL_INDNAME = '{idx}') 
                    CREATE INDEX {idx} ON {diffTableName} ( FENTITYID )");
            #endregion

            // Single quotes in the form id are doubled, so the value stays inside its SQL string
            // literal; a null form id becomes an empty string.
            var safeFormId = (formId ?? string.Empty).Replace("'", "''");
            batchSql.Add($"INSERT INTO T_APM_DATAMONITORMAP(FFORMID,FWHOLETABLENAME,FDIFFTABLENAME)VALUES('{safeFormId}','{wholeTableName}','{diffTableName}')");
            return batchSql;
        }


        /// <summary>
        /// Filled by LoadFields with keys that no longer resolve in the target metadata and read by
        /// the clean button; case-insensitive, so keys differing only in case count as one.
        /// </summary>
        private HashSet<string> _delInvalidFieldKey = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
