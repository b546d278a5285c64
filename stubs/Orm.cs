// Stand-in for the host platform: its dynamic data objects (a data object of a form's type, entries as collections).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kingdee.BOS.Orm.DataEntity
{
    public class DynamicProperty
    {
        public DynamicProperty(string name, DynamicObjectType itemType = null)
        {
            Name = name;
            CollectionItemType = itemType;
        }

        public string Name { get; private set; }

        /// <summary>The row type when the property holds an entry collection, else null.</summary>
        public DynamicObjectType CollectionItemType { get; private set; }

        public object GetValue(DynamicObject obj)
        {
            return obj[Name];
        }

        public void SetValue(DynamicObject obj, object value)
        {
            obj[Name] = value;
        }
    }

    public class DynamicPropertyCollection : List<DynamicProperty>
    {
        public bool Contains(string name)
        {
            return this[name] != null;
        }

        public DynamicProperty this[string name]
        {
            get { return this.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public class DynamicObjectType
    {
        public DynamicObjectType(string name)
        {
            Name = name;
            Properties = new DynamicPropertyCollection();
        }

        public string Name { get; private set; }

        public DynamicPropertyCollection Properties { get; private set; }

        /// <summary>The host's business info that built this type (entities, fields, tables).</summary>
        public object Tag { get; set; }

        public DynamicProperty Register(string name, DynamicObjectType itemType = null)
        {
            var prop = Properties[name];
            if (prop == null)
            {
                prop = new DynamicProperty(name, itemType);
                Properties.Add(prop);
            }
            return prop;
        }
    }

    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public DynamicObject(DynamicObjectType type)
        {
            DynamicObjectType = type ?? new DynamicObjectType("Dynamic");
        }

        public DynamicObjectType DynamicObjectType { get; private set; }

        public object this[string name]
        {
            get
            {
                object value;
                if (values.TryGetValue(name, out value))
                {
                    return value;
                }
                var prop = DynamicObjectType.Properties[name];
                if (prop != null && prop.CollectionItemType != null)
                {
                    var rows = new DynamicObjectCollection(prop.CollectionItemType);
                    values[name] = rows;
                    return rows;
                }
                return null;
            }
            set { values[name] = value; }
        }

        public bool Contains(string name)
        {
            return DynamicObjectType.Properties.Contains(name) || values.ContainsKey(name);
        }

        public bool TryGetValue(string name, out object value)
        {
            value = Contains(name) ? this[name] : null;
            return Contains(name);
        }

        public IEnumerable<KeyValuePair<string, object>> Values
        {
            get { return values; }
        }
    }

    public class DynamicObjectCollection : List<DynamicObject>
    {
        public DynamicObjectCollection(DynamicObjectType itemType)
        {
            DynamicCollectionItemPropertyType = itemType;
        }

        public DynamicObjectType DynamicCollectionItemPropertyType { get; private set; }
    }
}
