/*
 * Turns a form's JSON data into a list of tree nodes for display. GetDataTree walks the object's
 * properties. A property whose key names an entry entity and holds an array becomes a node whose
 * children GetDataTreeByArray builds, one node per row. That method calls back into GetDataTree
 * for each row object, passing the entity key and row id so that field lookups and node ids are
 * scoped to that row. Properties that match neither an entity nor an allowed field are dropped.
 */
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Log;
using Kingdee.BOS.Mobile.PlugIn;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Kingdee.BOS.Apm.Business.DataLog
{
    internal static class CompareTreeUtil
    {
        /// <summary>
        /// These field types are excluded from the tree: pictures, images, attachments, rich text
        /// and large text. TryGetField matches the exact runtime type, so a subclass of one of
        /// these types is not excluded.
        /// </summary>
        private static readonly List<Type> InvalidTypeList = new List<Type>
        {
            typeof(PictureField),//图片
            typeof(ImageFileServerField), //图片
            typeof(ImageField), //图片
            typeof(AttachmentField), //附件
            typeof(AttachmentsField), //附件
            typeof(RichEditField), //富文本
            typeof(FileUpdateField), //附件文件
            typeof(LargeRichTextField)//大文本串
        };

        /// <summary>
        /// 获取表单数据对应的树形结构
        /// </summary>
        /// <param name="info"></param>
        /// <param name="obj"></param>
        /// <param name="parentId"></param>
        /// <param name="pkValue"></param>
        /// <param name="entityKey"></param>
        /// <returns></returns>
        public static List<TreeNode> GetDataTree(BusinessInfo info, JObject obj, string parentId, string pkValue = "", string entityKey = "")
        {
			var treeNodes = new List<TreeNode>();
			if (obj == null) // 此时非业务对象
            {
                return treeNodes;
            }

            foreach (var item in obj)
            {
                // 构建基础节点ID
                var nodeId = string.Format("{0}_{1}_{2}", entityKey, pkValue, item.Key);
                List<TreeNode> children = null;
                string text;

                // A key only counts as an entity when its value is also a JSON array. A matching
                // key with a scalar value falls through to the field lookup instead.
                if (TryGetEntity(info, item.Key, out Entity entity) && (item.Value is JArray))
                {
                    // 不构建单据体节点
                    if (entity.EntityType == 2)
                    {
                        continue;
                    }
                    text = entity.Name;

                    // 分录节点
                    children = GetDataTreeByArray(info, (JArray)item.Value, nodeId, entity.Key);
                }
                else if (TryGetField(info, item.Key, entityKey, out Field field))
                {
                    // 属性字段
                    text = string.Format("{0} : {1}", field.Name, GetFieldNodeValue(field,item.Value));
                }
                else
                {
                    continue;
                }
                // Entity nodes carry children, while field nodes leave children null.
                var node = new TreeNode
                {
                    id = nodeId,
                    parentid = parentId,
                    text = text,
                    children = children
                };
                treeNodes.Add(node);
            }
            return treeNodes;
        }

        /// <summary>
        /// 获取节点的展示值
        /// </summary>
        /// <param name="field"></param>
        /// <param name="nodeValue"></param>
        /// <returns></returns>
        private static string GetFieldNodeValue(Field field, JToken nodeValue)
        {
            // A null token shows as an empty value, so the node reads "Name : ".
            if (nodeValue == null)
            {
                return string.Empty;
            }
            // 处理多语言文本类型
            if (field is MultiLangTextField)

            {
                // Multi-language values are parsed as a LocaleValue and shown through its
                // ToString. Any parse error is swallowed, and the raw JSON text is shown instead.
                LocaleValue localeValue = null;
                try
                {
                    localeValue = JsonConvert.DeserializeObject<LocaleValue>(nodeValue.ToString());
                }
                catch (Exception)
                {
                }

                if (localeValue != null)
                {
                    // 默认语言值显示
                    return localeValue.ToString();
                }
                return nodeValue.ToString();
            }

            return nodeValue.ToString();
        }

        /// <summary>
        /// 查找属性对应的字段
        /// </summary>
        /// <param name="info"></param>
        /// <param name="jsonKey"></param>
        /// <param name="entityKey"></param>
        /// <param name="field"></param>
        /// <returns></returns>
        private static bool TryGetField(BusinessInfo info, string jsonKey, string entityKey, out Field field)
        {
            // 处理基础资料FId
            if (jsonKey.EndsWith("_Id", StringComparison.OrdinalIgnoreCase))
            {
                var fieldName =
                    jsonKey.Substring(0, jsonKey.Length - 3);
                var tempField = info.GetFieldByPropertyName(fieldName, string.Empty);
                if (tempField is BaseDataField)
                {
                    field = tempField;
                    return true;
                }
            }

            var findField = info.GetFieldByPropertyName(jsonKey, entityKey);

			// Base-data fields found under their own property name are rejected, so base data
			// appears only through its "_Id" key. Unknown keys and the excluded field types are
			// rejected too.
			if (findField == null || findField is BaseDataField || InvalidTypeList.Contains(findField.GetType()))
			{
                field = null;
                return false;
			}

			field = findField;
			return true;
		}

        /// <summary>
        /// 根据实体名称查找实体
        /// </summary>
        /// <param name="info"></param>
        /// <param name="jsonKey"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        private static bool TryGetEntity(BusinessInfo info, string jsonKey, out Entity entity)
        {
            if (string.IsNullOrWhiteSpace(jsonKey))
            {
                entity = null;
                return false;
            }

            foreach (var en in info.Entrys)
            {
                // Entry names are compared with the default case-sensitive equality, and the first
                // match wins.
                if (en.EntryName.Equals(jsonKey))
                {
                    entity = en;
                    return true;
                }
            }
            entity = null;
            return false;
        }

        /// <summary>
        /// 实际上对于分录类型的列表，只需要一级，2级的话就是不需要展开了
        /// </summary>
        /// <param name="info"></param>
        /// <param name="array"></param>
        /// <param name="parentId"></param>
        /// <param name="entityKey"></param>
        /// <returns></returns>
        private static List<TreeNode> GetDataTreeByArray(BusinessInfo info, JArray array,  string parentId, string entityKey)
        {
            var treeNodes = new List<TreeNode>();

            int index = 0;
            string nodeId;
            foreach (var item in array)
            {
                // Rows with index 0 through 1000 are built, which is 1001 rows, and any further
                // rows are dropped.
                if (index > 1000)
                {
                    break;
                }
                nodeId = string.Format("{0}_{1}", entityKey, index);
                List<TreeNode> children = null;
                var node = new TreeNode
                {
                    id = nodeId,
                    parentid = parentId,
                    text = string.Format("[{0}]", index)
                };

                if (item is JObject)
                {
                    var jsonObject = (JObject)item;
                    // A row with an "Id" property shows that id and uses it in the node id and as
                    // the row key for its children. Otherwise id stays null, and both the text and
                    // the child row key fall back to the index, for example "[3]" and "3".
                    if(jsonObject.TryGetValue("Id", out JToken id))
                    {
                        // 如果有ID的话，用这个赋值
                        node.text = id.ToString();
                        node.id = string.Format("{0}_{1}", entityKey, id);
                    }
                    children = GetDataTree(info, jsonObject, node.id,id == null? index.ToString(): id.ToString(), entityKey);
                }
                else if (item is JArray)
                {
                    // A nested array keeps the index-based id and recurses with the same entity
                    // key.
                    children = GetDataTreeByArray(info, (JArray)item, nodeId, entityKey);
                }

                // A row that is neither object nor array has no children.
                node.children = children;
                treeNodes.Add(node);
                index++;
            }
            return treeNodes;
        }
    }
}
