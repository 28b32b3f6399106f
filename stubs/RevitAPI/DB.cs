// Part of a plain stand-in for the Revit API (host program, not rebuilt), used to build and test the add-in without Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>Element id with value equality; -1 is the invalid id.</summary>
    public class ElementId
    {
        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public ElementId(long id) { Value = id; }

        public long Value { get; }

        public override bool Equals(object obj) => obj is ElementId o && o.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);

        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, b) || (a is not null && a.Equals(b));
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class ElementSet
    {
    }

    /// <summary>A model in memory: elements added with Add get ids 1, 2, 3… in order.</summary>
    public class Document
    {
        readonly List<Element> elements = new List<Element>();
        readonly Dictionary<long, Element> byId = new Dictionary<long, Element>();
        long nextId = 1;

        public string Title { get; set; } = "Project";
        public bool IsFamilyDocument { get; set; }
        /// <summary>True until a test sets it false (a closed document).</summary>
        public bool IsValidObject { get; set; } = true;
        /// <summary>Phases in the order they were added.</summary>
        public PhaseArray Phases { get; } = new PhaseArray();

        /// <summary>Adds an element, gives it the next id and returns it. A Phase is also appended to Phases.</summary>
        public T Add<T>(T element) where T : Element
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            if (element.Document != null) throw new InvalidOperationException("The element already belongs to a document.");
            element.Id = new ElementId(nextId++);
            element.Document = this;
            elements.Add(element);
            byId[element.Id.Value] = element;
            if (element is Phase ph) Phases.Items.Add(ph);
            return element;
        }

        public Element GetElement(ElementId id)
        {
            if (id == null) return null;
            return byId.TryGetValue(id.Value, out Element e) ? e : null;
        }

        internal IEnumerable<Element> Elements => elements;
    }

    public class PhaseArray : IEnumerable<Phase>
    {
        internal readonly List<Phase> Items = new List<Phase>();

        internal PhaseArray() { }

        public IEnumerator<Phase> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Elements of a document in id order; the filters narrow it and return the same collector.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document doc;
        readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document)
        {
            doc = document ?? throw new ArgumentNullException(nameof(document));
        }

        /// <summary>Elements of this class or a subclass.</summary>
        public FilteredElementCollector OfClass(Type type)
        {
            filters.Add(e => type.IsInstanceOfType(e));
            return this;
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            filters.Add(e => e.Category == category);
            return this;
        }

        /// <summary>Leaves out element types such as WallType.</summary>
        public FilteredElementCollector WhereElementIsNotElementType()
        {
            filters.Add(e => !e.IsElementType);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() => doc.Elements.Where(e => filters.All(f => f(e))).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ElementCategoryFilter
    {
        public ElementCategoryFilter(BuiltInCategory category) { Category = category; }

        internal BuiltInCategory Category { get; }
    }

    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Rooms = 1,
        OST_Areas = 2,
        OST_AreaSchemeLines = 3,
        OST_RoomSeparationLines = 4
    }

    public enum ElementOnPhaseStatus { None, New, Existing, Demolished, Past, Future, Temporary }

    public enum ViewDetailLevel { Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public enum SpatialElementBoundaryLocation { Finish }

    /// <summary>Accepted and ignored: boundaries come from SpatialElement.Boundary.</summary>
    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = minimumPoint;
            MaximumPoint = maximumPoint;
        }

        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }
    }

    public class ColorWithTransparency
    {
        public ColorWithTransparency(uint red, uint green, uint blue, uint transparency) { }
    }

    public enum DisplayStyle
    {
    }
}
