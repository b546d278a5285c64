/*
 * List plug-in for the backup files that log cleanup produces. It allows only single selection,
 * blocks the double-click open and shows the storage area code as text. The download button needs
 * exactly one selected row. It looks that row up in T_APM_DataLogClean by its key, then either
 * opens a download URL from the file server in a new window or tells the user to fetch the file on
 * the server.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.FileServer;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Log;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.FileServer;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Web;

namespace Kingdee.BOS.Apm.Business.DataLog
{
    [Description("业务数据日志备份文件列表插件"), HotUpdate]
    public class DataLogFilePlugIn : AbstractListPlugIn
    {
        public override void BeforeBindData(EventArgs e)
        {
            // Turns off multiple selection in the grid; Download still checks the row count
            // itself.
            this.View.GetControl<EntryGrid>("FList").SetCustomPropertyValue("IsListMultiSel", false);
            base.BeforeBindData(e);
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbDownLoad"))
            {
                this.Download();
            }
        }

        private void Download()
        {
            var rows = this.ListView.SelectedRowsInfo;
            // Both no selection and more than one selected row give the same prompt to pick one
            // row.
            if (rows.Count == 0 || rows.Count > 1)
            {
                this.View.ShowMessage(ResManager.LoadKDString("请选择一行需要下载的文件。", "0151515155395030041860", SubSystemType.BOS), MessageBoxType.Notice);
                return;
            }

            var id = rows[0].PrimaryKeyValue;
            
            // If no record matches, GetModel returns an empty model with IsFileServer false, so
            // the user is told to download on the server.
            var model = GetModel(id);
            if (model.IsFileServer)
            {
                DownLoadFromFileServer(model.FileId);
            }
            else
            {
                this.View.ShowMessage(ResManager.LoadKDString("请到服务器上下载文件", "0151515155395000021748", SubSystemType.BOS), MessageBoxType.Notice);
            }
        }

        public override void ListRowDoubleClick(ListRowDoubleClickArgs e)
        {
            // Cancelling stops the default action of opening the record on double-click.
            e.Cancel = true;
        }

        /// <summary>
        /// Opens the platform's download form directly and passes the URL and an export flag as
        /// custom parameters.
        /// </summary>
        protected void DownLoadFile(string url)
        {
            DynamicFormShowParameter downloadParam = new DynamicFormShowParameter();
            downloadParam.FormId = "BOS_FileDownLoad";
            downloadParam.OpenStyle.ShowType = ShowType.Direct;
            downloadParam.CustomParams.Add("IsExportData", "true");
            downloadParam.CustomParams.Add("url", url);
            this.View.ShowForm(downloadParam);
        }

        private void DownLoadFromFileServer(string fileId)
        {
            JSONArray response = new JSONArray();
            JSONObject obj = new JSONObject();
            
            // The site's outer-network address, taken from the current HTTP request, is put before
            // the relative download path, which is built from the file ID.
            string appUrl = FileServerHelper.GetAppSiteOuterNetUrl(Context, HttpContext.Current.Request);
            string fsURL = string.Format("{0}{1}", appUrl, FileServerHelper.GetDownloadUrl(Context, DownloadIdType.ID, fileId, null));
            // The full URL is URL-encoded before it goes into the payload of the client action.
            obj.Put("url", HttpUtility.UrlEncode(fsURL));
            obj.Put("title", ResManager.LoadKDString("文件下载", "0151515155395000021744", SubSystemType.BOS));
            response.Add(obj);
            // The client action opens each URL in the array in a new window with the given title.
            View.AddAction("openUrlWindow", response);
        }

        public override void FormatCellValue(FormatCellValueArgs args)
        {
            if (StringUtils.EqualsIgnoreCase(args.Header.Key, "FStorageArea") && args.Value != null)
            {
                // The value "0" shows as file server and any other value as application server;
                // GetModel uses the same "0" rule.
                args.FormateValue = args.Value.ToString() == "0" ? ResManager.LoadKDString("文件服务器", "0151515155395000021745", SubSystemType.BOS) : ResManager.LoadKDString("应用服务器", "0151515155395000021746", SubSystemType.BOS);
            }
        }

        private BackFileModel GetModel(string id)
        {
            var sqlstr = "SELECT FFILEID,FFILENAME,FSTORAGEAREA FROM T_APM_DataLogClean WHERE FID =@FID";
            // The row key is passed as a string parameter instead of being joined into the SQL
            // text.
            var param = new SqlParam("@FID", KDDbType.String, id);
            var result = new BackFileModel();
            using (var reader = DBServiceHelper.ExecuteReader(Context, sqlstr, new List<SqlParam> { param }))
            {
                // Only the first matching row is read; when there is none, the model keeps its
                // default values.
                if (reader.Read())
                {
                    result.FileId = DBReaderUtils.GetString(reader, "FFILEID");
                    result.FullFileName = DBReaderUtils.GetString(reader, "FFILENAME");
                    result.IsFileServer = DBReaderUtils.GetString(reader, "FSTORAGEAREA") == "0";
                }
            }
            return result;
        }

        /// <summary>
        /// Holds the fields of one T_APM_DataLogClean row that the download path needs.
        /// </summary>
        private class BackFileModel
        {
            public string FileId { get; set; }

            public string FullFileName { get; set; }

            public bool IsFileServer { get; set; }
        }
    }
}
