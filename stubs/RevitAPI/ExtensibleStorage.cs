// A stand-in for Revit's API, not Revit: Extensible Storage schemas and the entities stored on elements.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
        Public,
        Vendor,
        Application
    }

    public class SchemaBuilder
    {
        private readonly Schema _schema;

        public SchemaBuilder(Guid guid)
        {
            _schema = new Schema(guid);
        }

        public void SetSchemaName(string schemaName) => _schema.SchemaName = schemaName;
        public void SetVendorId(string vendorId) => _schema.VendorId = vendorId;
        public void SetReadAccessLevel(AccessLevel readAccessLevel) => _schema.ReadAccessLevel = readAccessLevel;
        public void SetWriteAccessLevel(AccessLevel writeAccessLevel) => _schema.WriteAccessLevel = writeAccessLevel;

        public void AddSimpleField(string fieldName, Type fieldType)
        {
            // A repeated field name replaces the earlier field here, whereas Revit's builder
            // throws.
            _schema.Fields[fieldName] = new Field(_schema, fieldName, fieldType);
        }

        /// <summary>Registers the schema for this process, so Lookup finds it from now on.</summary>
        public Schema Finish()
        {
            lock (Schema.Registered)
            {
                if (Schema.Registered.ContainsKey(_schema.GUID)) throw new InvalidOperationException("A schema with this guid already exists.");
                Schema.Registered[_schema.GUID] = _schema;
            }
            return _schema;
        }
    }

    public class Schema
    {
        internal static readonly Dictionary<Guid, Schema> Registered = new Dictionary<Guid, Schema>();
        internal readonly Dictionary<string, Field> Fields = new Dictionary<string, Field>();

        internal Schema(Guid guid)
        {
            GUID = guid;
        }

        public Guid GUID { get; }
        public string SchemaName { get; internal set; }
        public string VendorId { get; internal set; }
        public AccessLevel ReadAccessLevel { get; internal set; }
        public AccessLevel WriteAccessLevel { get; internal set; }

        public static Schema Lookup(Guid guid)
        {
            Schema schema;
            lock (Registered) return Registered.TryGetValue(guid, out schema) ? schema : null;
        }

        public Field GetField(string fieldName)
        {
            Field field;
            return Fields.TryGetValue(fieldName, out field) ? field : null;
        }
    }

    public class Field
    {
        internal Field(Schema schema, string fieldName, Type valueType)
        {
            Schema = schema;
            FieldName = fieldName;
            ValueType = valueType;
        }

        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>An entity of no schema, which is not valid.</summary>
        public Entity()
        {
        }

        public Entity(Schema schema)
        {
            Schema = schema;
        }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public void Set<FieldType>(Field field, FieldType value)
        {
            if (field == null || field.Schema != Schema) throw new ArgumentException("The field is not of this entity's schema.", nameof(field));
            if (field.ValueType != typeof(FieldType)) throw new ArgumentException("The value is not of the field's type.", nameof(value));
            _values[field.FieldName] = value;
        }

        public FieldType Get<FieldType>(Field field)
        {
            if (field == null || field.Schema != Schema) throw new ArgumentException("The field is not of this entity's schema.", nameof(field));
            object value;
            return _values.TryGetValue(field.FieldName, out value) ? (FieldType)value : default(FieldType);
        }
    }
}
