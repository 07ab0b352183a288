// A stand-in for Revit's API, not Revit: a project held in memory, with transactions that roll back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly SortedDictionary<int, Element> _elements = new SortedDictionary<int, Element>();
        private int _nextId = 1;
        internal Transaction ActiveTransaction;

        /// <summary>
        /// Opens a new project at the path, holding what a project from a template holds: project
        /// information, a drafting view type, a text note type (its TEXT_SIZE 2.5 mm), a solid fill pattern, a filled
        /// region type and one blank legend.
        /// </summary>
        public Document(string pathName)
        {
            PathName = pathName;
            Create = new Creation.Document(this);
            ProjectInformation = Add(new ProjectInfo { Name = "Project Information" });
            Add(new ViewFamilyType { Name = "Drafting View", ViewFamily = ViewFamily.Drafting });
            Add(new TextNoteType { Name = "2.5mm Arial" }).Parameters[BuiltInParameter.TEXT_SIZE] = new Parameter { Value = 2.5 / 304.8 };
            Add(new FillPatternElement { Name = "<Solid fill>" });
            Add(new FilledRegionType { Name = "Solid Black" });
            Add(new View(ViewType.Legend) { Name = "Legend 1" });
        }

        public string PathName { get; }
        public string Title => Path.GetFileNameWithoutExtension(PathName);
        public ProjectInfo ProjectInformation { get; }
        public Creation.Document Create { get; }

        internal IEnumerable<Element> Elements => _elements.Values;

        public Element GetElement(ElementId id)
        {
            Element element;
            return id != null && _elements.TryGetValue(id.IntegerValue, out element) ? element : null;
        }

        /// <summary>
        /// Removes the element and, for a view, the elements drawn in it.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            RequireTransaction();
            Element element = GetElement(elementId);
            if (element == null) throw new ArgumentException("The element does not exist in the document.", nameof(elementId));
            var removed = new[] { element }.Concat(Elements.Where(e => e.OwnerViewId == elementId)).ToList();
            foreach (Element e in removed)
            {
                _elements.Remove(e.Id.IntegerValue);
                ActiveTransaction.Deleted.Add(e);
            }
            return removed.Select(e => e.Id).ToList();
        }

        /// <summary>
        /// This does nothing, whereas Revit regenerates the model here.
        /// </summary>
        public void Regenerate()
        {
        }

        internal T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.UniqueId = Guid.NewGuid() + "-" + element.Id.IntegerValue.ToString("x8");
            element.Document = this;
            _elements.Add(element.Id.IntegerValue, element);
            ActiveTransaction?.Created.Add(element);
            return element;
        }

        internal void RequireTransaction()
        {
            if (ActiveTransaction == null) throw new InvalidOperationException("Modifying the document is forbidden because no transaction is open.");
        }

        /// <summary>
        /// Rollback here only puts back deleted elements and removes created ones. Changed
        /// parameters, names and entities keep their new values, unlike Revit, which undoes every
        /// change.
        /// </summary>
        internal void RollBack(Transaction transaction)
        {
            foreach (Element e in transaction.Deleted) _elements[e.Id.IntegerValue] = e;
            foreach (Element e in transaction.Created) _elements.Remove(e.Id.IntegerValue);
        }
    }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        internal readonly List<Element> Created = new List<Element>();
        internal readonly List<Element> Deleted = new List<Element>();

        public Transaction(Document document, string name)
        {
            _document = document;
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Revit's Start and Commit return a TransactionStatus; these return nothing.
        /// </summary>
        public void Start()
        {
            if (_document.ActiveTransaction != null) throw new InvalidOperationException("A transaction is already started in this document.");
            _document.ActiveTransaction = this;
        }

        public void Commit()
        {
            if (_document.ActiveTransaction != this) throw new InvalidOperationException("The transaction has not been started.");
            _document.ActiveTransaction = null;
        }

        /// <summary>
        /// A started transaction that was not committed is rolled back.
        /// </summary>
        public void Dispose()
        {
            if (_document.ActiveTransaction != this) return;
            _document.RollBack(this);
            _document.ActiveTransaction = null;
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Document
    {
        private readonly DB.Document _document;

        internal Document(DB.Document document)
        {
            _document = document;
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            _document.RequireTransaction();
            return _document.Add(new DetailCurve { GeometryCurve = geometryCurve, OwnerViewId = view.Id });
        }
    }
}
