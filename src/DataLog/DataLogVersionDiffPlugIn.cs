/*
 * Shows a read-only grid of the field-level differences recorded for one monitored data record in
 * a data-change log batch. OnInitialize reads the open parameters (form id, batch ids, data id,
 * backup mode, view-details flag, table names) and loads the record's current business object.
 * AfterBindData gets a DataLogDiff either from DataLogServiceHelper.CalculateDiffData or, in
 * view-details mode, by querying the diff and whole log tables for the current batch. BindData
 * then reads the user parameter, which sets isShowAll and rebuilds the grid columns, fills the
 * header fields and sends the rows to the FEntity grid as JSON. The fields set in OnInitialize
 * (formId, dataId, curBatchId, isBackMode, info, curDataObject) are read later by both loading
 * paths, so OnInitialize must run before AfterBindData.
 */
using Kingdee.BOS.Apm.DataChange;
using Kingdee.BOS.Apm.ServiceHelper.DataLog;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Kingdee.BOS.Apm.Business.DataLog
{
    /// <summary>
    /// 查看详情页
    /// </summary>
    [Description("跨版本对比详情")]
    [HotUpdate]
    public class DataLogVersionDiffPlugIn : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// 系统参数的元素类型
        /// </summary>
        private const int SystemParameterElementType = 220;

        /// <summary>
        /// 修改操作类型
        /// </summary>
        private const int ModifyOperateType = 3;

        /// <summary>
        /// 表单Id
        /// </summary>
        private string formId = string.Empty;

        /// <summary>
        /// 前版本批次ID
        /// </summary>
        private long preBatchId;

        /// <summary>
        /// 当前版本批次Id
        /// </summary>
        private long curBatchId;

        /// <summary>
        /// 数据Id
        /// </summary>
        private string dataId = string.Empty;

        /// <summary>
        /// 是否备份模式
        /// </summary>
        private bool isBackMode;

        /// <summary>
        /// 展示所有时，需额外显示的列
        /// </summary>
        private readonly List<string> visibleKeyList = new List<string> { "FBillNo", "FBatchId", "FOBJID", "FCREATENAME", "FCREATEDATE", "FENTITYID", "FOLDVALID", "FVALID" };

        /// <summary>
        /// 当前数据信息
        /// </summary>
        private DynamicObject curDataObject;

        /// <summary>
        /// 当前数据对象
        /// </summary>
        private BusinessInfo info;

        /// <summary>
        /// 组织ID、组织名称缓存
        /// </summary>
        private ConcurrentDictionary<string, string> orgDic = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// 账套ID、账套名称缓存
        /// </summary>
        private ConcurrentDictionary<string, string> bookDic = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// 显示日志展示方式
        /// 是否展示所有
        /// </summary>
        private bool isShowAll;

        /// <summary>
        /// 区分是否是从查看详情打开
        /// </summary>
        private bool isViewDetails;

        /// <summary>
        /// 差异表名
        /// </summary>
        private string diffTableName;

        /// <summary>
        /// 整表表名
        /// </summary>
        private string wholeTableName;

        /// <summary>
        /// Rebuilds the FEntity grid's dynamic column list from its entity appearance. In show-all
        /// mode the extra columns are switched on in the object returned by ObjectUtils.CreateCopy,
        /// not in the layout's own appearance. Either way the grid ends up disabled.
        /// </summary>
        private void SetDynamicCaption()
        {
            var entryGrid = this.View.GetControl<EntryGrid>("FEntity");
            var entityAppearance = this.View.LayoutInfo.GetAppearance("FEntity") as EntityAppearance;
            // Without an FEntity appearance the grid keeps its current columns.
            if (entityAppearance == null)
            {
                return;
            }

            if (isShowAll)
            {
                var appearanceCopy = ObjectUtils.CreateCopy(entityAppearance) as EntityAppearance;
                if (appearanceCopy == null)
                {
                    return;
                }

                // Each key in visibleKeyList gets Visible set to int.MaxValue plus the mobile and
                // portal visibility flags, so the bill number, batch, object id, creator, date,
                // entity and old/new value id columns appear.
                foreach (string key in visibleKeyList)
                {
                    var appearance = appearanceCopy.Layoutinfo.GetAppearance(key);
                    appearance.Visible = int.MaxValue;
                    appearance.SetVisibleExtValue(BOSEnums.Enu_VisibleExtIndex.VisibleMobile, true);
                    appearance.SetVisibleExtValue(BOSEnums.Enu_VisibleExtIndex.VisiblePortal, true);
                }

                entryGrid.Enabled = false;
                entryGrid.CreateDyanmicList(appearanceCopy);
            }
            else
            {
                entryGrid.Enabled = false;
                entryGrid.CreateDyanmicList(entityAppearance);
            }
        }

        /// <summary>
        /// 获取用户参数
        /// </summary>
        private void LoadUserPara()
        {
            // Returns without touching isShowAll or the grid columns when the form has no
            // parameter object id or its metadata cannot be loaded.
            string parameterFormId = View.BillBusinessInfo.GetForm().ParameterObjectId;
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(parameterFormId))
            {
                return;
            }

            var metaForm = MetaDataServiceHelper.Load(Context, parameterFormId, true) as FormMetadata;
            if (metaForm == null)
            {
                return;
            }

            // Loads the "UserParameter" settings for the current user and this form. ViewType "1"
            // turns on show-all mode. Any other value, or an empty one, turns it off, and the grid
            // is rebuilt in both cases. If the parameter object has no ViewType property, the grid
            // is left as it is.
            var paraObj = UserParamterServiceHelper.Load(this.View.Context, metaForm.BusinessInfo, this.View.Context.UserId, View.BillBusinessInfo.GetForm().Id, "UserParameter");
            if (paraObj != null && paraObj.DynamicObjectType.Properties.Contains("ViewType"))
            {
                this.isShowAll = !ObjectUtils.IsNullOrEmptyOrWhiteSpace(paraObj["ViewType"]) && paraObj["ViewType"].ToString() == "1";
                SetDynamicCaption();
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            // Every open parameter is optional. A missing parameter leaves its default: empty ids,
            // zero batch ids, false flags.
            base.OnInitialize(e);
            object pFormId = this.View.OpenParameter.GetCustomParameter("BOS_DataLogFormId");
            if (pFormId != null)
            {
                this.formId = pFormId.ToString();
            }

            object pPreBatchId = this.View.OpenParameter.GetCustomParameter("PreBatchId");
            if (pPreBatchId != null)
            {
                // The batch ids must be decimal integer text, for example "1024" becomes 1024. Any
                // other text makes Int64.Parse throw here; this is outside the try block below.
                this.preBatchId = Int64.Parse(pPreBatchId.ToString());
            }

            object pCurBatchId = this.View.OpenParameter.GetCustomParameter("CurBatchId");
            if (pCurBatchId != null)
            {
                this.curBatchId = Int64.Parse(pCurBatchId.ToString());
            }

            object pDataId = this.View.OpenParameter.GetCustomParameter("BOS_DataLogDataId");
            if (pDataId != null)
            {
                this.dataId = pDataId.ToString();
            }

            object pIsBackDataMode = this.View.OpenParameter.GetCustomParameter("IsBackDataMode");
            if (pIsBackDataMode != null)
            {
                // Convert.ToBoolean accepts "True" or "false" in any letter case. Text such as "1"
                // throws FormatException.
                this.isBackMode = Convert.ToBoolean(pIsBackDataMode.ToString());
            }

            //是否是查看详情打开
            object pIsViewDetails = this.View.OpenParameter.GetCustomParameter("isViewDetails");
            if (pIsViewDetails != null)
            {
                this.isViewDetails = Convert.ToBoolean(pIsViewDetails.ToString());
                if (isViewDetails)
                {
                    // The table names are read only when the form was opened from view details.
                    // Outside that mode GetDetailData is never called.
                    var pParameters = this.View.OpenParameter.GetCustomParameters();
                    //差异表表名
                    if (pParameters.ContainsKey("DiffTableName"))
                    {
                        this.diffTableName = pParameters["DiffTableName"].ToString();
                    }

                    //整表表名
                    if (pParameters.ContainsKey("WholeTableName"))
                    {
                        this.wholeTableName = pParameters["WholeTableName"].ToString();
                    }
                }
            }


            // The current record is loaded only when both dataId and formId are set. Otherwise
            // curDataObject and info stay null, and the row descriptions in BindData are built
            // without them.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.dataId) && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.formId))
            {
                var curformMeta = MetaDataServiceHelper.Load(Context, this.formId, true) as FormMetadata;
                if (curformMeta == null || curformMeta.BusinessInfo == null)
                {
                    // Returning here leaves info null.
                    return;
                }

                this.info = curformMeta.BusinessInfo;

                try
                {
                    // 当前版本的对象
                    var eleType = curformMeta.BusinessInfo.GetForm().ElementType;


                    // A system-parameter form's dataId has the form "orgId_accountBookId". For
                    // example, "100_0" splits into orgId 100 and accountBookId 0. Any other number
                    // of parts skips the load.
                    if (eleType == SystemParameterElementType)
                    {
                        string[] dataidArr = dataId.Split('_');
                        if (dataidArr.Length != 2)
                        {
                            return;
                        }
                        // If a part is not a number, long.Parse throws. The empty catch below
                        // absorbs that, as it does any load failure, so curDataObject just stays
                        // null.
                        long orgId = long.Parse(dataidArr[0]);
                        long accountBookId = long.Parse(dataidArr[1]);
                        this.curDataObject = SystemParameterServiceHelper.Load(Context, orgId,
                            accountBookId, curformMeta.BusinessInfo.GetForm().Id);
                    }
                    else
                    {
                        // Ordinary forms are loaded only when they have fields. The load uses the
                        // dynamic object type of the BusinessInfo returned by
                        // MonitorSetHelper.GetNeedSubInfo.
                        var fieldList = info.GetFieldList();
                        if (fieldList.Count > 0)
                        {
                            BusinessInfo needInfo = MonitorSetHelper.GetNeedSubInfo(info);
                            this.curDataObject = BusinessDataServiceHelper.LoadSingle(Context, dataId,
                                needInfo.GetDynamicObjectType());
                        }
                    }
                }
                catch (Exception)
                {
                    // 忽略错误，
                }
            }
        }

        /// <summary>
        /// Display values stored as a JSON array, detected by a leading "[{", are deserialized into
        /// a LocaleValue and shown through its ToString. Any other value, including null or
        /// whitespace, is returned unchanged. If JSON starting with "[{" is malformed, JsonConvert
        /// throws, and the exception reaches BindData.
        /// </summary>
        private string ConvertLocaleValue(string strVal)
        {
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(strVal) &&
                strVal.StartsWith("[{"))
            {
                var locvalue = JsonConvert.DeserializeObject<LocaleValue>(strVal);
                if (locvalue != null)
                {
                    strVal = locvalue.ToString();
                }
            }
            return strVal;
        }

        public override void AfterBindData(EventArgs e)
        {
            DataLogDiff dataModel;

            // Outside view-details mode the service compares curBatchId against preBatchId. In
            // view-details mode only curBatchId's stored diff rows are read and preBatchId is
            // ignored.
            if (!isViewDetails)
            {
                //计算差异列表
                dataModel = DataLogServiceHelper.CalculateDiffData(this.View.Context, formId, dataId, curBatchId, preBatchId, isBackMode);
            }
            else
            {
                //获取详情数据
                dataModel = GetDetailData();
            }

            // BindData handles a null model itself, after loading the user parameter.
            BindData(dataModel);
        }

        //获取查看详情中的差异详情数据
        private DataLogDiff GetDetailData()
        {
            // Every early exit returns this model with an empty, non-null detail list. BindData
            // then shows empty header values and no rows.
            var dataModel = new DataLogDiff();
            dataModel.DiffDetails = new List<DataLogDiffDetails>();

            // If either table name was not passed in (for example when opened from the query
            // screen), both names come from the form's monitor configuration. When isBackMode is
            // set, the backup tables are used.
            if (string.IsNullOrWhiteSpace(diffTableName) || string.IsNullOrWhiteSpace(wholeTableName))
            {
                //表示从查询界面过来，查看差异详情

                DataLogMonitor model = DataLogServiceHelper.GetMonitorTableName(Context, formId);
                if (model == null)
                {
                    return dataModel;
                }

                if (isBackMode)
                {
                    diffTableName = model.DiffBackTable;
                    wholeTableName = model.WholeBackTable;
                }
                else
                {
                    diffTableName = model.DiffTableName;
                    wholeTableName = model.WholeTableName;
                }
            }

            // If the names are still blank after that lookup, nothing is queried.
            if (string.IsNullOrWhiteSpace(diffTableName) || string.IsNullOrWhiteSpace(wholeTableName))
            {
                return dataModel;
            }

            // The table names are put into the SQL text with string.Format, so only letters,
            // digits and underscores are accepted. For example, "LOG_DIFF_1" passes but "LOG.DIFF"
            // or "A B" is rejected.
            if (!Regex.IsMatch(diffTableName, "^[A-Za-z0-9_]+$") || !Regex.IsMatch(wholeTableName, "^[A-Za-z0-9_]+$"))
            {
                return dataModel;
            }

            // Selects every diff row of the record in the current batch. The left join on batch id
            // takes the bill number from the whole-data table, so FBILLNO is null when that table
            // has no row for the batch.
            string sql = string.Format(@"
                                SELECT T1.FID,
                                       T1.FOBJID,
                                       T2.FBILLNO,
                                       T1.FBATCHID,
                                       T1.FOLDDISPVAL,
                                       T1.FDISPVAL,
                                       T1.FFIELDKEY,
                                       T1.FPARENTID,
                                       T1.FENTITYID,
                                       T1.FENTITYORDER,
                                       T1.FOPERATETYPE,
                                       T1.FENTITYOPERATETYPE,
                                       T1.FVAL,
                                       T1.FOLDVAL,
                                       T1.FCREATEID,
                                       T1.FCREATEDATE
                                  FROM {0} T1
                                      LEFT JOIN {1} T2 ON T1.FBATCHID = T2.FID
                                 WHERE T1.FOBJID =@FOBJID AND T1.FBATCHID=@FBATCHID ", diffTableName, wholeTableName);

            //构造参数对象，表示具体的数据
            List<SqlParam> pars = new List<SqlParam>();
            // The data id and batch id are passed as parameters, unlike the table names.
            pars.Add(new SqlParam("@FOBJID", KDDbType.AnsiString, dataId));
            pars.Add(new SqlParam("@FBATCHID", KDDbType.Int64, this.curBatchId));


            try
            {
                // The header fields are taken from the first row only. BatchId comes from
                // curBatchId, and OperateType is always ModifyOperateType whatever the rows
                // contain. With no rows the header stays at its defaults.
                bool isNotEmpty = false;

                //返回值,返回数据读取器对象
                using (IDataReader reader = DBServiceHelper.ExecuteReader(Context, sql, pars))
                {
                    while (reader.Read())
                    {
                        if (!isNotEmpty)
                        {
                            dataModel.BillNo = reader.GetValue<string>("FBILLNO");
                            dataModel.DataId = reader.GetValue<string>("FOBJID");
                            dataModel.BatchId = curBatchId;
                            dataModel.OperateType = ModifyOperateType;

                            isNotEmpty = true;
                        }

                        // Each reader row maps to one detail, holding both the stored ids
                        // (FVAL/FOLDVAL) and the display texts (FDISPVAL/FOLDDISPVAL).
                        var diffModel = new DataLogDiffDetails()
                        {
                            Key = reader.GetValue<string>("FFIELDKEY"),
                            EntityId = reader.GetValue<string>("FENTITYID"),
                            ParentId = reader.GetValue<string>("FPARENTID"),
                            OpeateType = reader.GetValue<int>("FOPERATETYPE"),
                            EntityOpeateType = reader.GetValue<int>("FENTITYOPERATETYPE"),
                            ValueId = reader.GetValue<string>("FVAL"),
                            Value = reader.GetValue<string>("FDISPVAL"),
                            OldValue = reader.GetValue<string>("FOLDDISPVAL"),
                            OldValueId = reader.GetValue<string>("FOLDVAL"),
                            OpeateUser = reader.GetValue<long>("FCREATEID"),
                            OperateDate = reader.GetValue<DateTime>("FCREATEDATE"),
                            BatchId = reader.GetValue<long>("FBATCHID"),
                        };

                        dataModel.DiffDetails.Add(diffModel);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the service reports that the error comes from a missing extension field, the
                // message is wrapped in a localized "query again later" text and AddExtendFields
                // is called on the diff table. In every case a KDException is thrown with the
                // original exception as its inner exception.
                string errMsg = ex.Message;
                if (DataLogServiceHelper.IsMissExtendField(Context, errMsg))
                {
                    errMsg = string.Format(ResManager.LoadKDString("请稍后查询，错误原因：{0}", "0151515155394000028989"
                                                                               , SubSystemType.BOS), errMsg);
                    DataLogServiceHelper.AddExtendFields(Context, this.diffTableName, 0);
                }

                throw new KDException("APM Data Monitor Details"
                                    , errMsg, ex);
            }


            return dataModel;
        }

        private void BindData(DataLogDiff dataLogModel)
        {
            // LoadUserPara must run before the rows are built. It sets isShowAll, which decides
            // how many values each row array carries, and it rebuilds the grid columns to match.
            LoadUserPara();
            if (dataLogModel == null)
            {
                return;
            }

            // The monitored form's metadata is loaded again here to resolve field captions and to
            // check for system-parameter forms.
            FormMetadata metadata = MetaDataServiceHelper.Load(View.Context, this.formId, true) as FormMetadata;
            if (metadata == null)
            {
                return;
            }

            // 设置抬头的值
            string billNo = dataLogModel.BillNo;
            // For system-parameter forms the header bill number is converted by
            // MonitorSetHelper.GetParaBillNo, using the orgDic and bookDic caches held on this
            // instance. Grid rows still use the unconverted BillNo.
            if (metadata.BusinessInfo != null && metadata.BusinessInfo.GetForm().ElementType == SystemParameterElementType)
            {
                billNo = MonitorSetHelper.GetParaBillNo(this.Context, billNo, orgDic, bookDic);
            }

            // The four header fields are set, locked against editing and refreshed one by one.
            Model.SetValue("FBatchIdTitle", this.curBatchId);
            Model.SetValue("FDataIdTitle", dataLogModel.DataId);
            Model.SetValue("FBillNoTitle", billNo);
            Model.SetValue("FOperateTypeTitle", dataLogModel.OperateType);

            View.StyleManager.SetEnabled("FBatchIdTitle", null, false);
            View.StyleManager.SetEnabled("FDataIdTitle", null, false);
            View.StyleManager.SetEnabled("FBillNoTitle", null, false);
            View.StyleManager.SetEnabled("FOperateTypeTitle", null, false);
            View.UpdateView("FBatchIdTitle");
            View.UpdateView("FDataIdTitle");
            View.UpdateView("FBillNoTitle");
            View.UpdateView("FOperateTypeTitle");

            // 设置列表值
            var entity = View.BusinessInfo.GetEntity("FEntity");
            // Existing entry rows are cleared, so binding again replaces the rows instead of
            // adding to them.
            DynamicObjectCollection models = View.Model.GetEntityDataObject(entity);
            if (models == null)
            {
                return;
            }
            models.Clear();

            // Operator names are loaded in one call for the distinct operator ids. If the BOS_User
            // metadata cannot be loaded, dicUsers stays null and show-all rows display the numeric
            // user id.
            FormMetadata userMetadata = MetaDataServiceHelper.Load(View.Context, "BOS_User", true) as FormMetadata;
            Dictionary<long, DynamicObject> dicUsers = null;
            if (userMetadata != null)
            {
                var userIds = dataLogModel.DiffDetails.Select(s => (object)s.OpeateUser).Distinct().ToArray();
                var users = BusinessDataServiceHelper.Load(View.Context, userIds, userMetadata.BusinessInfo.GetDynamicObjectType());
                dicUsers = users.ToDictionary(s => (long)s["Id"], v => v);
            }

            var diffUtil = new CompareUtil();
            JSONObject jo = new JSONObject();
            JSONArray ja = new JSONArray();

            for (int index = 0; index < dataLogModel.DiffDetails.Count; index++)
            {
                //第几行的信息
                var diff = dataLogModel.DiffDetails[index];
                // Rows whose old and new display values match, ignoring case, get no grid row.
                if (StringUtils.EqualsIgnoreCase(diff.Value, diff.OldValue))
                {
                    // 如果值相同，直接跳过
                    continue;
                }

                // Exactly one model row is added for each displayed diff, so models.Count is the
                // 1-based number of the grid row. For example, the third displayed row starts with
                // [3, 3, ...]. Skipped rows use no number.
                DynamicObject dynamicObj = new DynamicObject(entity.DynamicObjectType);
                models.Add(dynamicObj);

                // 显示常驻展示出来
                JSONArray rowData = new JSONArray
                {
                    models.Count,
                    models.Count
                };

                // The label is the entity name and field caption from the first layout. For
                // example, entity "Header" and caption "Qty" give "Header.Qty". If the key has no
                // field or appearance, the raw key is shown.
                Field field = metadata.BusinessInfo.GetField(diff.Key);
                Appearance fieldAppearance = metadata.LayoutInfos[0].GetAppearance(diff.Key);
                String fieldName = diff.Key;
                if (field != null && fieldAppearance != null)
                {
                    fieldName = field.Entity.Name + "." + fieldAppearance.Caption;
                }

                // The label is written both to the model row (index Count - 1) and to the JSON row
                // that the grid actually displays.
                Model.SetValue("FFIELDKEY", fieldName, models.Count - 1);
                rowData.Add(fieldName);

                //明细行的差异信息
                string rowInfoDesc = diffUtil.GetEntityRowInfo(
                    curDataObject,
                    this.info,
                    diff.Key,
                    diff.EntityId,
                    diff.ParentId);

                // After the label come the old and new display values with locale JSON resolved,
                // then the row description that CompareUtil builds from curDataObject and info
                // loaded in OnInitialize.
                rowData.Add(ConvertLocaleValue(diff.OldValue));
                rowData.Add(ConvertLocaleValue(diff.Value));
                rowData.Add(rowInfoDesc);

                // The field and entity operation types follow as numbers.
                rowData.Add(diff.OpeateType);
                rowData.Add(diff.EntityOpeateType);

                // Only show-all mode appends the operator, date, old and new value ids, entity id,
                // bill number, data id and batch id, in this order, for the extra columns made
                // visible in SetDynamicCaption.
                if (this.isShowAll)
                {
                    if (dicUsers != null && dicUsers.ContainsKey(diff.OpeateUser))
                    {
                        // When the user was loaded, the operator's Name is shown. Otherwise the
                        // numeric user id is shown.
                        rowData.Add(dicUsers[diff.OpeateUser]["Name"].ToString());
                    }
                    else
                    {
                        rowData.Add(diff.OpeateUser);
                    }
                    rowData.Add(diff.OperateDate);
                    rowData.Add(diff.OldValueId);
                    rowData.Add(diff.ValueId);
                    rowData.Add(diff.EntityId);

                    rowData.Add(dataLogModel.BillNo);
                    rowData.Add(dataLogModel.DataId);
                    rowData.Add(dataLogModel.BatchId);
                }

                ja.Add(rowData);
            }

            // rowcount counts displayed rows, not DiffDetails.Count, because rows with equal
            // values were skipped. Paging is turned off, so every row is sent at once.
            jo.Put("rowcount", models.Count);
            jo.Put("rows", ja);
            jo.Put("isSplitPage", false);

            var control = View.GetControl<EntryGrid>("FEntity");
            control.SetData(jo);
            control.Enabled = false;
            // Sends the grid data and the disabled state to the client in one dynamic form action.
            View.SendAynDynamicFormAction(this.View);
        }
    }
}
