// Stand-in for the host platform: its ORM (data objects read from and written to the tables named in a form's
// metadata), user parameters and system parameters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.DataEntity;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.ServiceHelper
{
    public static class BusinessDataServiceHelper
    {
        public static DynamicObject LoadSingle(Context ctx, object pk, DynamicObjectType type)
        {
            var info = (BusinessInfo)type.Tag;
            var head = info.Entrys.OfType<HeadEntity>().First();
            var obj = new DynamicObject(info.GetDynamicObjectType());
            var row = ReadRows(head.TableName, head.PkFieldName, pk).FirstOrDefault();
            if (row == null)
            {
                return null;
            }
            obj["Id"] = row[head.PkFieldName];
            foreach (var entity in info.Entrys.Where(e => !(e is EntryEntity)))
            {
                var values = entity == head ? row : ReadRows(entity.TableName, head.PkFieldName, pk).FirstOrDefault();
                Fill(ctx, obj, entity, values);
            }
            foreach (var entry in info.Entrys.OfType<EntryEntity>().Where(e => !(e is SubEntryEntity)))
            {
                LoadEntry(ctx, info, obj, entry, head.PkFieldName, pk);
            }
            return obj;
        }

        public static DynamicObject[] Load(Context ctx, object[] pks, DynamicObjectType type)
        {
            return pks.Select(pk => LoadSingle(ctx, pk, type)).Where(o => o != null).ToArray();
        }

        private static void LoadEntry(Context ctx, BusinessInfo info, DynamicObject owner, EntryEntity entry, string fkColumn, object fk)
        {
            var rows = (DynamicObjectCollection)owner[entry.EntryName];
            var records = ReadRows(entry.TableName, fkColumn, fk);
            if (!string.IsNullOrEmpty(entry.SeqFieldKey))
            {
                records = records.OrderBy(r => Convert.ToInt64(r.ContainsKey(entry.SeqFieldKey) ? r[entry.SeqFieldKey] ?? 0 : 0)).ToList();
            }
            foreach (var record in records)
            {
                var row = new DynamicObject(entry.DynamicObjectType);
                row["Id"] = record[entry.PkFieldName];
                if (entry.SeqDynamicProperty != null && record.ContainsKey(entry.SeqFieldKey))
                {
                    row["Seq"] = Convert.ToInt32(record[entry.SeqFieldKey]);
                }
                Fill(ctx, row, entry, record);
                foreach (var sub in info.Entrys.OfType<SubEntryEntity>().Where(s => s.ParentEntity == entry))
                {
                    LoadEntry(ctx, info, row, sub, entry.PkFieldName, row["Id"]);
                }
                rows.Add(row);
            }
        }

        private static void Fill(Context ctx, DynamicObject obj, Entity entity, Dictionary<string, object> record)
        {
            if (record == null)
            {
                return;
            }
            foreach (var field in entity.Fields)
            {
                object raw;
                if (record.TryGetValue(field.FieldName, out raw))
                {
                    FieldValues.Assign(ctx, obj, field, raw);
                }
            }
        }

        private static List<Dictionary<string, object>> ReadRows(string table, string keyColumn, object key)
        {
            var result = new List<Dictionary<string, object>>();
            if (string.IsNullOrEmpty(table) || key == null)
            {
                return result;
            }
            var sql = string.Format("SELECT * FROM {0} WHERE {1} = @KEY", table, keyColumn);
            using (var reader = DBServiceHelper.ExecuteReader(null, sql, new List<SqlParam> { new SqlParam("@KEY", KDDbType.String, key) }))
            {
                while (reader.Read())
                {
                    var record = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        record[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    }
                    result.Add(record);
                }
            }
            return result;
        }

        /// <summary>Writes a bill: the head is inserted or updated, its entries replaced.</summary>
        public static void Save(Context ctx, BusinessInfo info, DynamicObject obj)
        {
            var head = info.Entrys.OfType<HeadEntity>().First();
            if (obj["Id"] == null || string.IsNullOrEmpty(obj["Id"].ToString()))
            {
                obj["Id"] = NewKey(head.TableName, head.PkFieldName);
            }
            var status = info.GetBillStatusField();
            if (status != null && string.IsNullOrEmpty(Convert.ToString(obj[status.PropertyName])))
            {
                obj[status.PropertyName] = "A";
            }
            foreach (var entity in info.Entrys.Where(e => !(e is EntryEntity) && e.TableName != null))
            {
                WriteRow(entity, head.PkFieldName, obj["Id"], obj, entity == head ? null : head.PkFieldName);
            }
            foreach (var entry in info.Entrys.OfType<EntryEntity>().Where(e => !(e is SubEntryEntity)))
            {
                SaveEntry(info, entry, head.PkFieldName, obj);
            }
        }

        private static void SaveEntry(BusinessInfo info, EntryEntity entry, string fkColumn, DynamicObject owner)
        {
            if (entry.TableName == null)
            {
                return;
            }
            DBServiceHelper.Execute(null, string.Format("DELETE FROM {0} WHERE {1} = @FK", entry.TableName, fkColumn),
                new List<SqlParam> { new SqlParam("@FK", KDDbType.String, owner["Id"]) });
            var rows = (DynamicObjectCollection)owner[entry.EntryName];
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row["Id"] == null || string.IsNullOrEmpty(row["Id"].ToString()))
                {
                    row["Id"] = NewKey(entry.TableName, entry.PkFieldName);
                }
                if (entry.SeqDynamicProperty != null)
                {
                    row["Seq"] = i + 1;
                }
                WriteRow(entry, entry.PkFieldName, row["Id"], row, fkColumn, owner["Id"]);
                foreach (var sub in info.Entrys.OfType<SubEntryEntity>().Where(s => s.ParentEntity == entry))
                {
                    SaveEntry(info, sub, entry.PkFieldName, row);
                }
            }
        }

        private static void WriteRow(Entity entity, string pkColumn, object pk, DynamicObject obj, string fkColumn, object fk = null)
        {
            var columns = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            columns[pkColumn] = pk;
            if (fkColumn != null && fkColumn != pkColumn)
            {
                columns[fkColumn] = fk;
            }
            var entry = entity as EntryEntity;
            if (entry != null && entry.SeqDynamicProperty != null)
            {
                columns[entry.SeqFieldKey] = obj["Seq"];
            }
            foreach (var field in entity.Fields.Where(f => !(f is MulBaseDataField)))
            {
                columns[field.FieldName] = field is BaseDataField ? obj[field.PropertyName + "_Id"] : obj[field.PropertyName];
            }
            var exists = DBServiceHelper.ExecuteScalar<long>(null, string.Format("SELECT COUNT(1) FROM {0} WHERE {1} = @PK", entity.TableName, pkColumn), 0,
                new SqlParam("@PK", KDDbType.String, pk)) > 0;
            var stored = DBServiceHelper.ExecuteDataSet(null, string.Format("SELECT name FROM pragma_table_info('{0}')", entity.TableName)).Tables[0]
                .Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).ToList();
            var names = columns.Keys.Where(n => stored.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
            var sql = exists
                ? string.Format("UPDATE {0} SET {1} WHERE {2} = @P0", entity.TableName, string.Join(",", names.Select((n, i) => n + "=@P" + i)), pkColumn)
                : string.Format("INSERT INTO {0} ({1}) VALUES ({2})", entity.TableName, string.Join(",", names), string.Join(",", names.Select((n, i) => "@P" + i)));
            DBServiceHelper.Execute(null, sql, names.Select((n, i) => new SqlParam("@P" + i, KDDbType.String, columns[n] is LocaleValue ? columns[n].ToString() : columns[n])).ToList());
        }

        /// <summary>A new key: a GUID string for a text key column, the next sequence value for an integer one.</summary>
        private static object NewKey(string table, string pkColumn)
        {
            var declared = DBServiceHelper.ExecuteScalar<string>(null, string.Format("SELECT type FROM pragma_table_info('{0}') WHERE name = @NAME COLLATE NOCASE", table), "",
                new SqlParam("@NAME", KDDbType.String, pkColumn));
            if (declared.ToUpperInvariant().Contains("INT"))
            {
                return long.Parse(DBServiceHelper.GetSequenceString(null, 1)[0]);
            }
            return Guid.NewGuid().ToString();
        }
    }

    /// <summary>How the host holds a field's value in a data object.</summary>
    public static class FieldValues
    {
        public static object Convert(Field field, object value)
        {
            if (value == null || value is DBNull)
            {
                return field.Type == "CheckBox" ? (object)false : field.Type == "Decimal" ? (object)0m : field.Type == "Integer" ? (object)0 : null;
            }
            switch (field.Type)
            {
                case "CheckBox":
                    var text = value.ToString();
                    return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
                case "Decimal":
                    return System.Convert.ToDecimal(value.ToString() == "" ? 0 : value, CultureInfo.InvariantCulture);
                case "Integer":
                    return System.Convert.ToInt32(value.ToString() == "" ? 0 : value, CultureInfo.InvariantCulture);
                case "DateTime":
                    return value is DateTime ? value : value.ToString() == "" ? null : (object)DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
                default:
                    return value is string || value is LocaleValue ? value : value.ToString();
            }
        }

        /// <summary>Puts a value into a data object: base data as the referenced object with its id beside it.</summary>
        public static void Assign(Context ctx, DynamicObject obj, Field field, object value)
        {
            if (field is MulBaseDataField)
            {
                var rows = new DynamicObjectCollection(new DynamicObjectType(field.Key));
                var ids = value == null ? new object[0] : value is string ? ((string)value).Split(',') : ((IEnumerable)value).Cast<object>();
                foreach (var id in ids.Where(i => i != null && i.ToString() != ""))
                {
                    var row = new DynamicObject(rows.DynamicCollectionItemPropertyType);
                    row[field.PropertyName + "_Id"] = id is DynamicObject ? ((DynamicObject)id)["Id"] : id;
                    row[field.PropertyName] = id is DynamicObject ? id : Reference(ctx, field, id);
                    rows.Add(row);
                }
                obj[field.PropertyName] = rows;
            }
            else if (field is BaseDataField)
            {
                var reference = value as DynamicObject ?? Reference(ctx, field, value);
                obj[field.PropertyName + "_Id"] = reference == null ? value : reference["Id"];
                obj[field.PropertyName] = reference;
            }
            else
            {
                obj[field.PropertyName] = Convert(field, value);
            }
        }

        /// <summary>The object a base data field refers to; for a field that picks forms, the form itself.</summary>
        public static DynamicObject Reference(Context ctx, Field field, object id)
        {
            if (id == null || id.ToString() == "" || id.ToString() == "0" || field.LookUp == null)
            {
                return null;
            }
            if (field.LookUp == "BOS_FormMeta")
            {
                var form = MetaDataServiceHelper.Load(ctx, id.ToString());
                if (form == null)
                {
                    return null;
                }
                var formObj = new DynamicObject(new DynamicObjectType("BOS_FormMeta"));
                formObj["Id"] = form.Id;
                formObj["Name"] = form.Name;
                return formObj;
            }
            var meta = MetaDataServiceHelper.Load(ctx, field.LookUp);
            return meta == null ? null : BusinessDataServiceHelper.LoadSingle(ctx, id, meta.BusinessInfo.GetDynamicObjectType());
        }

        /// <summary>A data object as JSON: fields by property, base data by id, entries as arrays.</summary>
        public static JObject ToJson(BusinessInfo info, DynamicObject obj)
        {
            var json = new JObject();
            json["Id"] = obj["Id"] == null ? null : JToken.FromObject(obj["Id"]);
            foreach (var field in info.GetFieldList().Where(f => !(f.Entity is EntryEntity)))
            {
                var value = field is BaseDataField ? obj[field.PropertyName + "_Id"] : obj[field.PropertyName];
                json[field.PropertyName] = value == null ? null : JToken.FromObject(value is LocaleValue ? value.ToString() : value);
            }
            return json;
        }

        public static DynamicObject FromJson(Context ctx, BusinessInfo info, JObject json)
        {
            var obj = new DynamicObject(info.GetDynamicObjectType());
            obj["Id"] = json["Id"] == null ? null : ((JValue)json["Id"]).Value;
            foreach (var field in info.GetFieldList().Where(f => !(f.Entity is EntryEntity)))
            {
                var token = json[field.PropertyName] as JValue;
                Assign(ctx, obj, field, token == null ? null : token.Value);
            }
            return obj;
        }
    }

    public static class UserParamterServiceHelper
    {
        public static string Load(Context ctx, string key, long userId, string defaultValue)
        {
            return DBServiceHelper.ExecuteScalar(ctx, "SELECT FVALUE FROM T_HOST_USERPARAM WHERE FKEY = @KEY AND FUSERID = @USERID", defaultValue,
                new SqlParam("@KEY", KDDbType.String, key), new SqlParam("@USERID", KDDbType.Int64, userId));
        }

        public static void Save(Context ctx, string key, long userId, string value, string description = "", bool isGlobal = false)
        {
            DBServiceHelper.Execute(ctx, "INSERT OR REPLACE INTO T_HOST_USERPARAM (FKEY, FUSERID, FVALUE) VALUES (@KEY, @USERID, @VALUE)",
                new List<SqlParam> { new SqlParam("@KEY", KDDbType.String, key), new SqlParam("@USERID", KDDbType.Int64, userId), new SqlParam("@VALUE", KDDbType.String, value) });
        }

        /// <summary>A parameter form's data object stored for (form id, user id); a new one when none is stored.</summary>
        public static DynamicObject Load(Context ctx, BusinessInfo info, long userId, string formId, string parameterType)
        {
            var text = Load(ctx, formId + "|" + parameterType, userId, null);
            return text == null ? new DynamicObject(info.GetDynamicObjectType()) : FieldValues.FromJson(ctx, info, JObject.Parse(text));
        }

        public static void Save(Context ctx, BusinessInfo info, long userId, string formId, string parameterType, DynamicObject obj)
        {
            Save(ctx, formId + "|" + parameterType, userId, FieldValues.ToJson(info, obj).ToString());
        }
    }

    public static class SystemParameterServiceHelper
    {
        /// <summary>A system parameter form's object by (organization, account book), or (system, user), kept as JSON.</summary>
        public static DynamicObject Load(Context ctx, long key1, long key2, string formId, long reserved = 0, bool isUser = false)
        {
            var meta = MetaDataServiceHelper.Load(ctx, formId);
            var text = DBServiceHelper.ExecuteScalar<string>(ctx, "SELECT FDATA FROM T_HOST_SYSPARAM WHERE FFORMID = @FORMID AND FKEY1 = @KEY1 AND FKEY2 = @KEY2", null,
                new SqlParam("@FORMID", KDDbType.String, formId), new SqlParam("@KEY1", KDDbType.Int64, key1), new SqlParam("@KEY2", KDDbType.Int64, key2));
            return meta == null || text == null ? null : FieldValues.FromJson(ctx, meta.BusinessInfo, JObject.Parse(text));
        }
    }
}
