// Stand-in for the host platform: the metadata service, which builds a form's metadata from Forms/<formId>.json.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.ServiceHelper
{
    public static class MetaDataServiceHelper
    {
        private static readonly ConcurrentDictionary<string, FormMetadata> cache = new ConcurrentDictionary<string, FormMetadata>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The context and loadReference are ignored in this stub: metadata is read from a JSON
        /// file beside the program and cached per form id for the life of the process, so later
        /// edits to the file are not seen, unlike the platform, which reads form metadata from the
        /// account's database through the context.
        /// </summary>
        public static FormMetadata Load(Context ctx, string formId, bool loadReference = true)
        {
            if (string.IsNullOrWhiteSpace(formId))
            {
                return null;
            }
            var path = Path.Combine(AppContext.BaseDirectory, "Forms", formId + ".json");
            if (!File.Exists(path))
            {
                return null;
            }
            return cache.GetOrAdd(formId, id => Build(JObject.Parse(File.ReadAllText(path))));
        }

        public static void UpdateFormTypeVersion(Context ctx, string formId, int modelTypeId, string version)
        {
            var meta = Load(ctx, formId);
            if (meta != null)
            {
                meta.MainVersion = version;
            }
        }

        private static string Text(JObject obj, string name, string defaultValue = null)
        {
            var token = obj[name];
            return token == null || token.Type == JTokenType.Null ? defaultValue : token.ToString();
        }

        private static FormMetadata Build(JObject json)
        {
            var form = new Form
            {
                Id = Text(json, "Id"),
                Name = Text(json, "Name"),
                Kind = Text(json, "Kind", "DynamicForm"),
                ElementType = int.Parse(Text(json, "ElementType", "0")),
                ParameterObjectId = Text(json, "ParameterObjectId"),
                NameFieldKey = Text(json, "NameFieldKey"),
                FilterFormId = Text(json, "FilterFormId"),
                Service = Text(json, "Service"),
                PlugIns = (json["PlugIns"] ?? new JArray()).Select(t => t.ToString()).ToList(),
                ListPlugIns = (json["ListPlugIns"] ?? new JArray()).Select(t => t.ToString()).ToList()
            };
            var info = new BusinessInfo(form);
            var layout = new LayoutInfo();
            foreach (JObject e in json["Entities"] ?? new JArray())
            {
                var key = Text(e, "Key");
                var kind = Text(e, "Kind", "Head");
                Entity entity = kind == "Entry" ? new EntryEntity() : kind == "SubEntry" ? new SubEntryEntity()
                    : kind == "SubHead" ? (Entity)new SubHeadEntity() : new HeadEntity();
                entity.Key = key;
                entity.Name = Text(e, "Name", key);
                entity.EntryName = Text(e, "EntryName", key.StartsWith("F") ? key.Substring(1) : key);
                entity.EntityType = int.Parse(Text(e, "EntityType", "0"));
                entity.TableName = Text(e, "TableName");
                entity.PkFieldName = Text(e, "PkFieldName", "FID");
                entity.ParentKey = Text(e, "ParentKey");
                if (entity is EntryEntity)
                {
                    ((EntryEntity)entity).SeqFieldKey = Text(e, "SeqFieldKey");
                }
                if (entity is SubEntryEntity)
                {
                    ((SubEntryEntity)entity).ParentEntity = info.GetEntity(entity.ParentKey) as EntryEntity;
                }
                var entityAppearance = new EntityAppearance { Key = key, Caption = entity.Name, Visible = int.MaxValue };
                foreach (JObject f in e["Fields"] ?? new JArray())
                {
                    var field = CreateField(Text(f, "Type", "Text"));
                    field.Key = Text(f, "Key");
                    field.Name = Text(f, "Name", field.Key);
                    field.Type = Text(f, "Type", "Text");
                    field.PropertyName = Text(f, "PropertyName", field.Key.StartsWith("F") ? field.Key.Substring(1) : field.Key);
                    field.FieldName = Text(f, "FieldName", field.Key);
                    field.LookUp = Text(f, "LookUp");
                    field.Visible = f["Visible"] == null || (bool)f["Visible"];
                    field.Entity = entity;
                    entity.Fields.Add(field);
                    entityAppearance.Layoutinfo.Appearances.Add(new Appearance { Key = field.Key, Caption = field.Name, Visible = field.Visible ? int.MaxValue : 0 });
                }
                info.Entrys.Add(entity);
                layout.Appearances.Add(entityAppearance);
            }
            var meta = new FormMetadata
            {
                Id = form.Id,
                Name = form.Name,
                ModelTypeId = int.Parse(Text(json, "ModelTypeId", "0")),
                MainVersion = Text(json, "MainVersion"),
                BusinessInfo = info
            };
            meta.LayoutInfos.Add(layout);
            info.GetDynamicObjectType();
            return meta;
        }

        private static Field CreateField(string type)
        {
            switch (type)
            {
                case "BaseData": return new BaseDataField();
                case "MulBaseData": return new MulBaseDataField();
                case "BillStatus": return new BillStatusField();
                case "MultiLangText": return new MultiLangTextField();
                case "Picture": return new PictureField();
                case "Image": return new ImageField();
                case "ImageFileServer": return new ImageFileServerField();
                case "Attachment": return new AttachmentField();
                case "Attachments": return new AttachmentsField();
                case "RichEdit": return new RichEditField();
                case "FileUpdate": return new FileUpdateField();
                case "LargeRichText": return new LargeRichTextField();
                default: return new Field();
            }
        }
    }
}
