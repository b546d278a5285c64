/*
 * Shows two stored snapshots of a record side by side as trees and colors their differences. On
 * initialization the two row ids, the table name and the form id come from the open parameters.
 * BeforeBindData checks them, loads both rows with one query, and turns each row's JSON data
 * column into a node list through CompareTreeUtil.GetDataTree using the form's business metadata.
 * AnalysisTreeDiff then colors deleted, added and changed nodes, drops identical leaves, and
 * pushes both lists into the tree controls. Clicking a node selects the same node id in the other
 * tree, and the toolbar can rerun the analysis or export the queried rows to a spreadsheet file.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.Excel;
using Kingdee.BOS.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace Kingdee.BOS.Apm.Business.DataLog
{
    /// <summary>
    /// 业务数据监控差异对比插件
    /// </summary>
    public class DataChangeComparePlugIn : AbstractDynamicFormPlugIn
    {
        /// <summary>
        /// Control keys of the two tree views; TreeNodeClick compares the clicked tree's key
        /// against these to decide which tree to sync.
        /// </summary>
        private const string RIGHT_TREE = "FTreeViewRight";
        private const string LEFT_TREE = "FTreeViewLeft";

        /// <summary>
        /// Toolbar item keys handled in BarItemClick.
        /// </summary>
        private const string BTN_ANALYSIS = "tbAnalysis";
        private const string BTN_EXPORT = "tbExport";

        /// <summary>
        /// Ids of the two stored rows, matched against FID in the query; which row ends up on the
        /// left is decided by creation date, not by which parameter the id came from.
        /// </summary>
        private string leftId;
        private string rightId;
        /// <summary>
        /// Name of the log table to query; it is put into the SQL text, so BindCompareData accepts
        /// only letters, digits and underscores.
        /// </summary>
        private string tableName;
        /// <summary>
        /// Form id whose metadata supplies the BusinessInfo used to build both trees; info is set
        /// only when loading this form yields FormMetadata.
        /// </summary>
        private string formId;
        private BusinessInfo info;

        /// <summary>
        /// Raw result table of the comparison query, holding both rows with every selected column,
        /// which the export writes out as is.
        /// </summary>
        private DataTable exportDt;

        /// <summary>
        /// Full node lists for each side; AnalysisTreeDiff recolors these nodes in place and
        /// removes identical ones, so after analysis they hold what the trees display.
        /// </summary>
        private List<TreeNode> leftTreeSource;
        private List<TreeNode> rightTreeSource;

        //比对配色情况
        private const string ADD_FORECOLOR = "#00FF00";
        /// <summary>
        /// Red marks nodes only on the left (removed), green nodes only on the right (added), and
        /// orange an id present on both sides whose text differs; the legend labels use the same
        /// colors.
        /// </summary>
        private const string DEL_FORECOLOR = "#FF0000";
        private const string DIFF_FORECOLOR = "#FFA500";

        /// <summary>
        /// 页面及插件初始化事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // Each custom parameter is optional here; a missing one leaves its field null, which
            // BeforeBindData rejects for the two ids and the table name.
            var prebatchId = View.OpenParameter.GetCustomParameter("PreBatchId");
            if (prebatchId != null)
            {
                this.leftId = prebatchId.ToString();
            }
            var curId = View.OpenParameter.GetCustomParameter("CurBatchId");
            if (curId != null)
            {
                this.rightId = curId.ToString();
            }
            var curtable = View.OpenParameter.GetCustomParameter("TableName");
            if (curtable != null)
            {
                this.tableName = curtable.ToString();
            }

            // The form id is not checked in BeforeBindData; without it no business metadata is
            // loaded.
            var curformid = View.OpenParameter.GetCustomParameter("BOS_DataLogFormId");
            if (curformid != null)
            {
                this.formId = curformid.ToString();
            }

        }

        /// <summary>
        /// 绑定数据前事件，在此之前为界面组装数据
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeBindData(EventArgs e)
        {
            base.BeforeBindData(e);
            // Stops the form from opening when any of the three values the query needs is missing
            // or blank.
            if (string.IsNullOrWhiteSpace(leftId)
                || string.IsNullOrWhiteSpace(rightId)
                || string.IsNullOrWhiteSpace(tableName))
            {
                throw new KDException("", ResManager.LoadKDString("无法获取必要的参数，不能对比数据", "00215179000005110", SubSystemType.BASE));
            }
            // The trees must exist before the diff runs, since AnalysisTreeDiff works on
            // leftTreeSource and rightTreeSource; "0" matches the root parent id passed to
            // GetDataTree.
            BindCompareData();
            AnalysisTreeDiff(leftTreeSource, rightTreeSource, "0");
            // Paints the legend labels with the same colors the diff uses.
            View.GetControl("FLabelDel").SetCustomPropertyValue("backcolor", DEL_FORECOLOR);
            View.GetControl("FLabelAdd").SetCustomPropertyValue("backcolor", ADD_FORECOLOR);
            View.GetControl("FLabelModify").SetCustomPropertyValue("backcolor", DIFF_FORECOLOR);
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            if (e.BarItemKey.Equals(BTN_ANALYSIS))
            {
                // Rerunning works on the lists as the previous run left them, already colored and
                // pruned, not on freshly loaded data.
                AnalysisTreeDiff(leftTreeSource, rightTreeSource, "0");
            }else if (e.BarItemKey.Equals(BTN_EXPORT))
            {
                ExportDiffText();
            }
        }

        private void ExportDiffText()
        {
            ExcelOperation excelOperation = new ExcelOperation();
            try
            {
                // The name is the localized title plus a timestamp down to hundredths of a second,
                // which keeps repeated exports apart unless two fall in the same hundredth.
                string fileName = string.Format("{0}_{1}",ResManager.LoadKDString("数据监控差异对比", "00215179000005111", SubSystemType.BASE), DateTime.Now.ToString("yyyyMMddHHmmssff"));
                fileName = string.Format("{0}{1}", fileName,".xlsx");
                excelOperation.BeginExport();
                // Writes the whole query result, raw data column included, starting at the first
                // row and column.
                excelOperation.TableToExcel(exportDt, true, 0, 0);
                // The URL-encoded name goes under the server's temporary file folder, and that
                // path is what the download form receives.
                string filePath = PathUtils.GetServerPath(KeyConst.TEMPFILEPATH, PathUtils.UrlEncode(fileName));
                excelOperation.EndExport(filePath, SaveFileType.Strem);
                DownLoadFile(filePath);
            }
            catch (Exception ex)
            {
                View.ShowErrMessage(ResManager.LoadKDString("引出失败，失败原因：", "002014030031725", SubSystemType.BASE) + ex.Message, "", MessageBoxType.Advise);
                LoggerWithContext.Error(Context, "BOS-ExportDiffText", ex.Message, ex);
            }
            finally
            {
                // Runs in finally so the export object is released whether or not writing failed.
                excelOperation.Dispose();
            }
        }

        private void DownLoadFile(string dwFilePath)
        {
            // Opens the download form in a hidden frame so no window appears; the file path
            // travels in the "url" custom parameter.
            DynamicFormShowParameter dynamicFormShowParameter = new DynamicFormShowParameter    //设置返回的界面显示参数
            {
                FormId = "BOS_FileDownLoad",             //文件下载插件所在表单标识
                OpenStyle = { ShowType = ShowType.HiddenFrame }     //设置无界面打开
            };
            dynamicFormShowParameter.CustomParams.Add("url", dwFilePath);   //文件下住链接传入页面
            View.ShowForm(dynamicFormShowParameter);
        }

        /// <summary>
        /// 设置子节点颜色
        /// </summary>
        /// <param name="child"></param>
        /// <param name="color"></param>
        private void SetChildNodeColor(List<TreeNode> child, string color)
        {
            // Only direct children are recolored; grandchildren keep their current color.
            if (child == null)
            {
                return;
            }
            foreach (TreeNode node in child)
            {
                node.Forecolor = color;
            }
        }

        /// <summary>
        /// Compares one level of nodes by id and recurses into matching ids that have children. At
        /// the root (parentId "0") only nodes whose parentid is "0" are taken from the full lists;
        /// deeper calls get the children lists directly. Example: left ids A,B and right ids B,C at
        /// one level make A red with its direct children and C green with its direct children,
        /// while B goes to the pairwise check. After coloring, both whole source lists are reloaded
        /// into the tree controls, and this happens at every recursion level.
        /// </summary>
        private void AnalysisTreeDiff(List<TreeNode> leftTreeNodes, List<TreeNode> rightTreeNodes, String parentId)
        {
            // A side with no children at this level counts as empty, so every node on the other
            // side is marked added or deleted.
            if (leftTreeNodes == null)
            {
                leftTreeNodes = new List<TreeNode>();
            }
            if (rightTreeNodes == null)
            {
                rightTreeNodes = new List<TreeNode>();
            }

            List<TreeNode> childLeft;
            List<TreeNode> childRight;
            if (parentId == "0")
            {
                childLeft = leftTreeNodes.Where(f => f.parentid.Equals(parentId)).ToList();
                childRight = rightTreeNodes.Where(f => f.parentid.Equals(parentId)).ToList();
            }else
            {
                childLeft = leftTreeNodes;
                childRight = rightTreeNodes;
            }

            // Ids are collected from this level once, before any node is removed further down in
            // this call.
            List<string> leftchildIds = childLeft.Select(s => s.id).ToList();
            List<string> rightchildIds = childRight.Select(s => s.id).ToList();
            // 左边有 右边无 的是删除
            foreach (String id in leftchildIds)
            {
                if (!rightchildIds.Contains(id))
                {
                    TreeNode temp = childLeft.FirstOrDefault(f => f.id.Equals(id));
                    if (temp != null)
                    {
                        temp.Forecolor = DEL_FORECOLOR;
                        SetChildNodeColor(temp.children, DEL_FORECOLOR);
                    }
                }
            }

            //右边有 左边无 的是新增
            foreach (String id in rightchildIds)
            {
                if (!leftchildIds.Contains(id))
                {
                    TreeNode temp = childRight.FirstOrDefault(f => f.id.Equals(id));
                    if (temp != null)
                    {
                        temp.Forecolor = ADD_FORECOLOR;
                        SetChildNodeColor(temp.children, ADD_FORECOLOR);
                    }
                }
            }

            // 左右都有 一样的是对比差异
            for (var i = childLeft.Count - 1; i >= 0; i--)
            {
                TreeNode tempLeft = childLeft[i];
                for (var j = childRight.Count - 1; j >= 0; j--)
                {
                    TreeNode tempRight = childRight[j];
                    //id一样而value不一样的标记差异，有子节点的递归对比，完全一样的移除
                    if (tempLeft.id.Equals(tempRight.id) && !tempLeft.text.Equals(tempRight.text))
                    {
                        tempLeft.Forecolor = DIFF_FORECOLOR;
                        tempRight.Forecolor = DIFF_FORECOLOR;
                    }
                    else if (tempLeft.id.Equals(tempRight.id) && (tempLeft.children != null || tempRight.children != null))
                    {
                        AnalysisTreeDiff(tempLeft.children, tempRight.children, tempLeft.id);
                    }
                    else if (tempLeft.id.Equals(tempRight.id) && tempLeft.text.Equals(tempRight.text))
                    {
                        // At the root these are the source lists, so the removal also drops the
                        // node from the displayed tree; deeper down they are the parent's children
                        // list.
                        leftTreeNodes.Remove(tempLeft);
                        rightTreeNodes.Remove(tempRight);
                    }
                }
            }

            var leftTreeView = this.View.GetControl<TreeView>(LEFT_TREE);
            // Both trees are refreshed from the full source lists, not only the level compared
            // here.
            leftTreeView.SetNodes(null, leftTreeSource);
            var rightTreeView = this.View.GetControl<TreeView>(RIGHT_TREE);
            rightTreeView.SetNodes(null, rightTreeSource);
            this.View.UpdateView(LEFT_TREE);
            this.View.UpdateView(RIGHT_TREE);
        }

        /// <summary>
        /// 页面上树控件的单击事件
        /// </summary>
        /// <param name="e"></param>
        public override void TreeNodeClick(TreeNodeArgs e)
        {
            // The key comparison ignores case; a click in either tree selects and expands the node
            // with the same id in the other tree.
            if (StringUtils.EqualsIgnoreCase(e.Key, LEFT_TREE))
            {
                SyncTreeNode(RIGHT_TREE, e.NodeId);
            }
            else if (StringUtils.EqualsIgnoreCase(e.Key, RIGHT_TREE))
            {
                SyncTreeNode(LEFT_TREE, e.NodeId);
            }
        }
        /// <summary>
        /// 选中并展开对应的树节点
        /// </summary>
        /// <param name="treeId"></param>
        /// <param name="nodeId"></param>
        public void SyncTreeNode(string treeId, string nodeId)
        {
            // Returns quietly when the form has no control with this key.
            var treeView = this.View.GetControl<TreeView>(treeId);
            if (treeView == null)
            {
                return;
            }
            treeView.Select(nodeId);
            treeView.ExpandNode(nodeId);
            this.View.UpdateView(treeId);
        }

        /// <summary>
        /// 根据提供的两行id，获取两个原始文档的值进行比较显示
        /// </summary>
        private void BindCompareData()
        {
            // 获取数据结构，根据动态解析出控件
            if (MetaDataServiceHelper.Load(this.View.Context, formId, true) is FormMetadata dynamicFileMetaData)
            {
                info = dynamicFileMetaData.BusinessInfo;
            }

            // The table name goes into the SQL text directly, so any other character stops the
            // comparison with a warning and the query is not run.
            if (!Regex.IsMatch(tableName, "^[A-Za-z0-9_]+$"))
            {
                this.View.ShowWarnningMessage("获取数据异常，请刷请列表后重新比较");
                return;
            }
            // Single quotes in the ids are doubled because each id sits inside a quoted string
            // literal in the query.
            var safeLeftId = leftId.Replace("'", "''");
            var safeRightId = rightId.Replace("'", "''");

            //根据id取已存储的数据
            var sql = $@"SELECT FID,
                             FOBJID,
                             FBILLNO,
                             FDATA,
                             FCREATEID,                             
                             FCREATEDATE 
                      FROM {tableName} 
                      WHERE FID IN ('{safeLeftId}','{safeRightId}')
                      ORDER BY FCREATEDATE ";
            DataSet ds = DBServiceHelper.ExecuteDataSet(this.View.Context, sql);
            // Fewer than two rows ends with a warning and no trees; this includes both ids being
            // equal, since IN then matches a single row.
            if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count < 2)
            {
                this.View.ShowWarnningMessage("获取数据异常，请刷请列表后重新比较");
                return;
            }
            exportDt = ds.Tables[0];
            // With the ORDER BY, row 0 is the earlier snapshot shown on the left and row 1 the
            // later one on the right.
            DataRow oldObjData = ds.Tables[0].Rows[0];
            DataRow newObjData = ds.Tables[0].Rows[1];
            BindLeft(oldObjData);
            BindRight(newObjData);
        }

        private void BindLeft(DataRow leftObj)
        {
            // Shows who created the left snapshot and when.
            this.Model.SetValue("FUserIdLeft", leftObj["FCREATEID"]);
            this.Model.SetValue("FDatetimeLeft", leftObj["FCREATEDATE"]);
            //生成树
            JObject leftValue = JsonConvert.DeserializeObject(leftObj["FData"].ToString()) as JObject;
            // FData is parsed as JSON; if it is not a JSON object, the cast yields null and that
            // null is passed to GetDataTree.
            leftTreeSource = CompareTreeUtil.GetDataTree(info, leftValue, "0", "", "");
        }

        private void BindRight(DataRow rightObj)
        {
            this.Model.SetValue("FUserIdRight", rightObj["FCREATEID"]);
            this.Model.SetValue("FDatetimeRight", rightObj["FCREATEDATE"]);
            // Same as BindLeft, but for the later snapshot, filling the right-hand fields and
            // tree.
            JObject rightValue = JsonConvert.DeserializeObject(rightObj["FData"].ToString()) as JObject;
            rightTreeSource = CompareTreeUtil.GetDataTree(info, rightValue, "0", "", "");
        }
    }
}
