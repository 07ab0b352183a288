// A stand-in for Revit's API, not Revit: elements, their ids and parameters, and the element collector.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_GenericModel = -2000001
    }

    public enum BuiltInParameter
    {
        TEXT_SIZE = -1000001
    }

    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id)
        {
            IntegerValue = id;
        }

        public ElementId(BuiltInCategory category) : this((int)category)
        {
        }

        public ElementId(BuiltInParameter parameter) : this((int)parameter)
        {
        }

        public int IntegerValue { get; }

        public bool Equals(ElementId other) => !ReferenceEquals(other, null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Element
    {
        private string _name;
        private Dictionary<Guid, Entity> _entities = new Dictionary<Guid, Entity>();
        internal Dictionary<BuiltInParameter, Parameter> Parameters = new Dictionary<BuiltInParameter, Parameter>();

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; }
        public string UniqueId { get; internal set; }
        /// <summary>The view that a view-specific element was drawn in, else InvalidElementId.</summary>
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;

        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            Parameter parameter;
            return Parameters.TryGetValue(parameterId, out parameter) ? parameter : null;
        }

        public void SetEntity(Entity entity)
        {
            Document.RequireTransaction();
            // This stub checks neither the schema's write access nor the entity's validity, and
            // Revit enforces both.
            _entities[entity.Schema.GUID] = entity;
        }

        /// <summary>An element without an entity of the schema gives an entity that is not valid.</summary>
        public Entity GetEntity(Schema schema)
        {
            Entity entity;
            return _entities.TryGetValue(schema.GUID, out entity) ? entity : new Entity();
        }

        public bool DeleteEntity(Schema schema)
        {
            Document.RequireTransaction();
            return _entities.Remove(schema.GUID);
        }

        /// <summary>A copy not yet in the document, with its own entities and parameters.</summary>
        internal Element Copy(string name)
        {
            var copy = (Element)MemberwiseClone();
            copy._name = name;
            copy._entities = new Dictionary<Guid, Entity>(_entities);
            copy.Parameters = Parameters.ToDictionary(p => p.Key, p => new Parameter { IsReadOnly = p.Value.IsReadOnly, Value = p.Value.Value });
            return copy;
        }
    }

    public class ElementType : Element
    {
        /// <summary>Copies the type under a new name, which no other element of its class may have.</summary>
        public ElementType Duplicate(string name)
        {
            Document.RequireTransaction();
            if (Document.Elements.Any(e => e.GetType() == GetType() && e.Name == name))
                throw new ArgumentException("The name \"" + name + "\" is already in use.", nameof(name));
            return Document.Add((ElementType)Copy(name));
        }
    }

    public class Parameter
    {
        internal double Value;

        public bool IsReadOnly { get; internal set; }

        public bool Set(double value)
        {
            if (IsReadOnly) throw new InvalidOperationException("The parameter is read-only.");
            // No transaction is required here, unlike Revit, which throws when a parameter is set
            // outside one.
            Value = value;
            return true;
        }

        public double AsDouble() => Value;
    }

    public class ProjectInfo : Element
    {
    }

    public class TextNoteType : ElementType
    {
    }

    public class FilledRegionType : ElementType
    {
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color ForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        public bool IsMasking { get; set; }
    }

    public class FillPattern
    {
        public bool IsSolidFill { get; internal set; }
    }

    /// <summary>The project's one fill pattern, which is solid.</summary>
    public class FillPatternElement : Element
    {
        /// <summary>
        /// This is always solid here, whereas in Revit each fill pattern element gives its own
        /// pattern.
        /// </summary>
        public FillPattern GetFillPattern() => new FillPattern { IsSolidFill = true };
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _elements = document.Elements;
        }

        /// <summary>The elements owned by the view.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _elements = document.Elements.Where(e => e.OwnerViewId == viewId);
        }

        public FilteredElementCollector OfClass(Type type)
        {
            _elements = _elements.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _elements = _elements.Where(e => !(e is ElementType));
            return this;
        }

        public ICollection<ElementId> ToElementIds() => _elements.Select(e => e.Id).ToList();

        /// <summary>
        /// Iterating without a filter is allowed here, but Revit throws unless a filter has been
        /// applied.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => _elements.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
