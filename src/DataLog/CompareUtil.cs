/*
 * Builds a readable row location for a changed field, such as its entry name and sequence number,
 * from a bill's DynamicObject data. GetEntityRowInfo resolves the field's entry entity.
 * GetEntityData then fills a cache of rows keyed by entity key and row id, and GetEntitySeqInfo
 * reads the sequence value from the cached row. Sub-entry rows are located through their parent
 * entry row, and the two parts are joined with a dot.
 */
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Util;
using Kingdee.BOS.Log;
using Kingdee.BOS.Mobile.PlugIn;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;

namespace Kingdee.BOS.Apm.Business.DataLog
{
    internal class CompareUtil
    {
		/// <summary>
		/// The cache is keyed as "{entityKey}_{rowId}" and ignores case. It lives as long as this
		/// instance, so rows gathered by earlier calls stay available to later ones, and the first
		/// row stored under a key is kept.
		/// </summary>
		private readonly Dictionary<string, DynamicObject> dicEntityIdData = new Dictionary<string, DynamicObject>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// 获取序号信息
		/// </summary>
		/// <param name="dataObj"></param>
		/// <param name="info"></param>
		/// <param name="key"></param>
		/// <param name="entityId"></param>
		/// <param name="parentId"></param>
		/// <returns></returns>
		public string GetEntityRowInfo(DynamicObject dataObj, BusinessInfo info, string key, string entityId,string parentId)
		{
			string res = string.Empty;
			if (dataObj == null || info == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(key))
			{
				return res;
			}

			// 找到字段对应的分录实体
			var field = info.GetField(key);

			if (field == null)
			{
				return res;
			}

			var entryEntity = field.Entity as EntryEntity;
			if (entryEntity == null) // 非分录类型的字段，那么就是抬头字段
			{
				// Fields outside any entry entity are header fields and are reported as "/".
				res += "/";
				return res;
			}

			if (entryEntity.SeqDynamicProperty == null || ObjectUtils.IsNullOrEmptyOrWhiteSpace(entryEntity.SeqFieldKey))
			{
				res += ResManager.LoadKDString("未配置序号", "00220507030034778", SubSystemType.PLATFORM);
				return res;
			}

			// 直接分录实体
			if (dataObj.DynamicObjectType.Properties.Contains(entryEntity.EntryName))
			{
				// 不管有没有数据
				GetEntityData(dataObj, entryEntity);

				return GetEntitySeqInfo(entityId, entryEntity);
			}
			else if (entryEntity is SubEntryEntity) // 子单据体
			{
				var subEntryEntity = (SubEntryEntity)entryEntity;
				var parentEntryEntity = subEntryEntity.ParentEntity;
				if (parentEntryEntity == null)
				{
					return res;
				}
				if (dataObj.DynamicObjectType.Properties.Contains(parentEntryEntity.EntryName))
				{
					GetEntityData(dataObj, parentEntryEntity);

					// The parent row is found by parentId in the cache that was just filled. If it
					// is missing, the method falls through and returns an empty string.
					var parentKey = string.Format("{0}_{1}", parentEntryEntity.Key, parentId);
					if (dicEntityIdData.ContainsKey(parentKey))
					{
						var parentEntity = dicEntityIdData[parentKey];

						var parentInfo = GetEntitySeqInfo(parentId, parentEntryEntity);

						// 获取子单据体数据
						GetEntityData(parentEntity, subEntryEntity);

						var subInfo = GetEntitySeqInfo(entityId, subEntryEntity);

						// Parent sequence 2 and sub sequence 3 give "Parent(序号2).Sub(序号3)". Either
						// part is empty when its row or sequence value is not found.
						return string.Format("{0}.{1}", parentInfo, subInfo);
					}
				}
			}

			return res;
		}

		private string GetEntitySeqInfo(string entityId, EntryEntity entity)
		{
			string res = string.Empty;
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(entityId))
			{
				return res;
			}

			string key = string.Format("{0}_{1}", entity.Key, entityId);
			if (dicEntityIdData.ContainsKey(key))
			{
				var data = dicEntityIdData[key];
				if (entity.SeqDynamicProperty == null)
				{
					res += ResManager.LoadKDString("未配置序号", "00220507030034778", SubSystemType.PLATFORM);
					return res;
				}
				var seq = entity.SeqDynamicProperty.GetValue(data);
				if (seq != null)
				{
					// Nothing is appended when the row is cached but its sequence value is null,
					// so an empty string is returned.
					res += string.Format(ResManager.LoadKDString("{0}(序号{1})", "00220507030034779", SubSystemType.PLATFORM), entity.Name, seq);
				}
			}
			return res;
		}

		/// <summary>
		/// 收集数据
		/// </summary>
		/// <param name="dataObj"></param>
		/// <param name="entity"></param>
		private void GetEntityData(DynamicObject dataObj, EntryEntity entity)
		{
			var data = dataObj[entity.EntryName] as DynamicObjectCollection;
			if (data == null || data.Count == 0)
			{
				return;
			}

			foreach (DynamicObject entryRow in data)
			{
				var key = string.Format("{0}_{1}", entity.Key, entryRow["Id"]);
				// Rows are added only under new keys, so calling this repeatedly on the same data
				// does not replace rows already cached.
				if (!dicEntityIdData.ContainsKey(key))
				{
					dicEntityIdData[key] = entryRow;
				}
			}
		}
	}
}
