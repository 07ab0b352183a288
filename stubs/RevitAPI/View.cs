// A stand-in for Revit's API, not Revit: views, drafting views and view graphics overrides.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined,
        DraftingView,
        Legend,
        Schedule
    }

    public enum ViewFamily
    {
        Invalid,
        Drafting
    }

    public enum ViewDuplicateOption
    {
        Duplicate
    }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
    }

    public class View : Element
    {
        private Dictionary<ElementId, OverrideGraphicSettings> _overrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        internal View(ViewType viewType)
        {
            ViewType = viewType;
        }

        public ViewType ViewType { get; }
        /// <summary>
        /// Always false in this stub, whereas Revit returns true for view templates.
        /// </summary>
        public bool IsTemplate => false;

        /// <summary>Renaming needs a transaction, and no two views may share a name.</summary>
        public override string Name
        {
            get { return base.Name; }
            set
            {
                if (Document != null)
                {
                    Document.RequireTransaction();
                    if (Document.Elements.OfType<View>().Any(v => v != this && v.Name == value))
                        throw new ArgumentException("The name \"" + value + "\" is already in use by another view.");
                }
                base.Name = value;
            }
        }

        /// <summary>Copies the view under a new unique name, with copies of the elements drawn in it.</summary>
        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            Document.RequireTransaction();
            var copy = (View)Copy(UniqueName(Document, Name + " Copy"));
            copy._overrides = new Dictionary<ElementId, OverrideGraphicSettings>();
            Document.Add(copy);
            // With ViewDuplicateOption.Duplicate, Revit copies the view without its detail
            // elements, but this stub also copies every element the view owns.
            foreach (Element owned in new FilteredElementCollector(Document, Id).ToList())
            {
                Element ownedCopy = owned.Copy(owned.Name);
                ownedCopy.OwnerViewId = copy.Id;
                Document.Add(ownedCopy);
            }
            return copy.Id;
        }

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            // No transaction is required in this stub, unlike Revit, where changing overrides
            // outside a transaction throws.
            _overrides[elementId] = overrideGraphicSettings;
        }

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId)
        {
            OverrideGraphicSettings settings;
            return _overrides.TryGetValue(elementId, out settings) ? settings : new OverrideGraphicSettings();
        }

        internal static string UniqueName(Document document, string baseName)
        {
            var names = new HashSet<string>(document.Elements.OfType<View>().Select(v => v.Name));
            int number = 1;
            while (names.Contains(baseName + " " + number)) number++;
            return baseName + " " + number;
        }
    }

    public class ViewDrafting : View
    {
        private ViewDrafting() : base(ViewType.DraftingView)
        {
        }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            document.RequireTransaction();
            var type = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (type == null || type.ViewFamily != ViewFamily.Drafting)
                throw new ArgumentException("The id is not of a drafting view family type.", nameof(viewFamilyTypeId));
            return document.Add(new ViewDrafting { Name = UniqueName(document, "Drafting") });
        }
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; }

        public OverrideGraphicSettings SetProjectionLineColor(Color color)
        {
            ProjectionLineColor = color;
            return this;
        }
    }
}
