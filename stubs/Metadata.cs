// Stand-in for the host platform: form metadata (forms, entities, fields, layout), read from Forms/<formId>.json.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public class Form
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public int ElementType { get; set; }
        public string ParameterObjectId { get; set; }
        public string NameFieldKey { get; set; }
        public string FilterFormId { get; set; }
        public string Service { get; set; }
        public List<string> PlugIns { get; set; } = new List<string>();
        public List<string> ListPlugIns { get; set; } = new List<string>();
        public bool DataMonitorEnabled { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata.EntityElement
{
    public class Entity
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string EntryName { get; set; }
        public int EntityType { get; set; }
        public string TableName { get; set; }
        public string PkFieldName { get; set; }
        public string ParentKey { get; set; }
        public List<Field> Fields { get; } = new List<Field>();
        /// <summary>The head's type for the head and sub-heads, a row's type for an entry.</summary>
        public DynamicObjectType DynamicObjectType { get; internal set; }
    }

    public class HeadEntity : Entity { }

    public class SubHeadEntity : Entity { }

    public class EntryEntity : Entity
    {
        public string SeqFieldKey { get; set; }
        public string KeyField { get; set; }
        public DynamicProperty SeqDynamicProperty { get; internal set; }
    }

    public class SubEntryEntity : EntryEntity
    {
        public EntryEntity ParentEntity { get; internal set; }
    }

    public class EntityAppearance : Appearance
    {
        public LayoutInfo Layoutinfo { get; set; } = new LayoutInfo();

        public override Appearance Clone()
        {
            var copy = (EntityAppearance)base.Clone();
            copy.Layoutinfo = new LayoutInfo();
            copy.Layoutinfo.Appearances.AddRange(Layoutinfo.Appearances.Select(a => a.Clone()));
            return copy;
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    public class Field
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string PropertyName { get; set; }
        public string FieldName { get; set; }
        public string LookUp { get; set; }
        public bool Visible { get; set; } = true;
        public Entity Entity { get; set; }

        public object GetFieldValue(DynamicObject obj)
        {
            return obj == null ? null : obj[PropertyName];
        }
    }

    public class BaseDataField : Field { }
    public class MulBaseDataField : BaseDataField { }
    public class BillStatusField : Field { }
    public class MultiLangTextField : Field { }
    public class PictureField : Field { }
    public class ImageField : Field { }
    public class ImageFileServerField : Field { }
    public class AttachmentField : Field { }
    public class AttachmentsField : Field { }
    public class RichEditField : Field { }
    public class FileUpdateField : Field { }
    public class LargeRichTextField : Field { }
}

namespace Kingdee.BOS.Core.Metadata
{
    public class FormMetadata
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int ModelTypeId { get; set; }
        public string MainVersion { get; set; }
        public BusinessInfo BusinessInfo { get; set; }
        public List<LayoutInfo> LayoutInfos { get; } = new List<LayoutInfo>();
    }

    public class BusinessInfo
    {
        private DynamicObjectType type;

        public BusinessInfo(Form form)
        {
            this.form = form;
        }

        private readonly Form form;

        public List<Entity> Entrys { get; } = new List<Entity>();

        public Form GetForm()
        {
            return form;
        }

        public List<Field> GetFieldList()
        {
            return Entrys.SelectMany(e => e.Fields).ToList();
        }

        public Field GetField(string key)
        {
            return GetFieldList().FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public Field GetFieldByPropertyName(string propertyName, string entityKey)
        {
            return GetFieldList().FirstOrDefault(f => f.PropertyName == propertyName
                && (string.IsNullOrEmpty(entityKey) || string.Equals(f.Entity.Key, entityKey, StringComparison.OrdinalIgnoreCase)));
        }

        public Entity GetEntity(string key)
        {
            return Entrys.FirstOrDefault(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public BillStatusField GetBillStatusField()
        {
            return GetFieldList().OfType<BillStatusField>().FirstOrDefault();
        }

        /// <summary>The head with the entities that hold the given fields (and their parents).</summary>
        public BusinessInfo GetSubBusinessInfo(List<string> fieldKeys)
        {
            var keep = new HashSet<Entity>(Entrys.Where(e => e is HeadEntity));
            foreach (var key in fieldKeys)
            {
                var entity = GetField(key) == null ? null : GetField(key).Entity;
                while (entity != null && keep.Add(entity))
                {
                    entity = entity is SubEntryEntity ? ((SubEntryEntity)entity).ParentEntity : null;
                }
            }
            var sub = new BusinessInfo(form);
            sub.Entrys.AddRange(Entrys.Where(keep.Contains));
            // the entities are shared, so their row types stay those of the whole form
            sub.type = GetDynamicObjectType();
            return sub;
        }

        /// <summary>The type of a data object of this form: the head's fields and each entry as a collection.</summary>
        public DynamicObjectType GetDynamicObjectType()
        {
            if (type != null)
            {
                return type;
            }
            var headType = new DynamicObjectType(form.Id) { Tag = this };
            headType.Register("Id");
            foreach (var entity in Entrys.Where(e => !(e is EntryEntity)))
            {
                entity.DynamicObjectType = headType;
                RegisterFields(headType, entity);
            }
            foreach (var entry in Entrys.OfType<EntryEntity>())
            {
                entry.DynamicObjectType = new DynamicObjectType(entry.Key) { Tag = this };
                entry.DynamicObjectType.Register("Id");
                if (!string.IsNullOrEmpty(entry.SeqFieldKey))
                {
                    entry.SeqDynamicProperty = entry.DynamicObjectType.Register("Seq");
                }
                RegisterFields(entry.DynamicObjectType, entry);
            }
            foreach (var entry in Entrys.OfType<EntryEntity>())
            {
                var owner = entry is SubEntryEntity ? ((SubEntryEntity)entry).ParentEntity.DynamicObjectType : headType;
                owner.Register(entry.EntryName, entry.DynamicObjectType);
            }
            type = headType;
            return type;
        }

        private static void RegisterFields(DynamicObjectType objType, Entity entity)
        {
            foreach (var field in entity.Fields)
            {
                objType.Register(field.PropertyName);
                if (field is BaseDataField)
                {
                    objType.Register(field.PropertyName + "_Id");
                }
            }
        }
    }

    public class Appearance
    {
        public string Key { get; set; }
        public string Caption { get; set; }
        public int Visible { get; set; }
        public Dictionary<string, bool> VisibleExt { get; private set; } = new Dictionary<string, bool>();

        public void SetVisibleExtValue(Kingdee.BOS.Core.Enums.BOSEnums.Enu_VisibleExtIndex index, bool value)
        {
            VisibleExt[index.ToString()] = value;
        }

        public virtual Appearance Clone()
        {
            var copy = (Appearance)MemberwiseClone();
            copy.VisibleExt = new Dictionary<string, bool>(VisibleExt);
            return copy;
        }
    }

    public class LayoutInfo
    {
        public List<Appearance> Appearances { get; } = new List<Appearance>();

        public Appearance GetAppearance(string key)
        {
            foreach (var appearance in Appearances)
            {
                if (string.Equals(appearance.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return appearance;
                }
                var entity = appearance as EntityAppearance;
                var inner = entity == null ? null : entity.Layoutinfo.GetAppearance(key);
                if (inner != null)
                {
                    return inner;
                }
            }
            return null;
        }
    }

    public class EnumItem
    {
        public string EnumId { get; set; }
        public LocaleValue Caption { get; set; }
        public string Value { get; set; }
    }
}

namespace Kingdee.BOS.Core.Enums
{
    public static class BOSEnums
    {
        public enum Enu_VisibleExtIndex
        {
            VisibleMobile,
            VisiblePortal
        }
    }
}
