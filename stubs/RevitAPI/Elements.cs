// Part of a plain stand-in for the Revit API (host program, not rebuilt), used to build and test the add-in without Revit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Base of every model element. Properties are settable so a test can build a model; Document.Add
    /// gives the id. Parameters are added or replaced with Set; a few built-in ones mirror the element
    /// state (read at call time) unless Set explicitly.
    /// </summary>
    public class Element
    {
        readonly List<Parameter> parameters = new List<Parameter>();

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public Document Document { get; internal set; }
        public string Name { get; set; } = "";
        /// <summary>What OfCategory filters on.</summary>
        public BuiltInCategory Category { get; set; } = BuiltInCategory.INVALID;
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public Location Location { get; set; }
        public DesignOption DesignOption { get; set; }
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;
        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;
        /// <summary>When set, GetPhaseStatus returns (or throws) what this returns.</summary>
        public Func<ElementId, ElementOnPhaseStatus> PhaseStatus { get; set; }

        /// <summary>The parameters added with Set (not the mirrored built-in ones).</summary>
        public ParameterSet Parameters => new ParameterSet(parameters);

        /// <summary>Adds or replaces a project parameter (a shared one when guid is given).</summary>
        public Parameter Set(string name, object value, bool isArea = false, Guid? guid = null)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            var p = new Parameter(new InternalDefinition(name, BuiltInParameter.INVALID, isArea), value, guid);
            return Put(p, x => x.BuiltIn == BuiltInParameter.INVALID && x.Definition.Name == name);
        }

        /// <summary>Adds or replaces a built-in parameter; its Definition.Name is name, or the enum name.</summary>
        public Parameter Set(BuiltInParameter bip, object value, string name = null, bool isArea = false)
        {
            if (bip == BuiltInParameter.INVALID) throw new ArgumentException("INVALID is not a parameter.", nameof(bip));
            var p = new Parameter(new InternalDefinition(name ?? bip.ToString(), bip, isArea), value);
            return Put(p, x => x.BuiltIn == bip);
        }

        Parameter Put(Parameter p, Predicate<Parameter> same)
        {
            int i = parameters.FindIndex(same);
            if (i >= 0) parameters[i] = p;
            else parameters.Add(p);
            return p;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            if (parameterId == BuiltInParameter.INVALID) return null;
            return parameters.FirstOrDefault(p => p.BuiltIn == parameterId) ?? Mirrored(parameterId);
        }

        public Parameter get_Parameter(Guid guid) => parameters.FirstOrDefault(p => p.IsShared && p.GUID == guid);

        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);

        /// <summary>Null here; a Wall computes one.</summary>
        public virtual BoundingBoxXYZ get_BoundingBox(View view) => null;

        /// <summary>Always empty: the stand-in has no solids.</summary>
        public GeometryElement get_Geometry(Options options) => new GeometryElement();

        public GeometryObject GetGeometryObjectFromReference(Reference reference) => null;

        /// <summary>
        /// PhaseStatus if set; else None without a created phase, otherwise from the order of
        /// Document.Phases: Future, Past, Demolished, Temporary (created and demolished on it), New or Existing.
        /// </summary>
        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId)
        {
            if (PhaseStatus != null) return PhaseStatus(phaseId);
            if (CreatedPhaseId == null || CreatedPhaseId == ElementId.InvalidElementId) return ElementOnPhaseStatus.None;
            int p = PhaseIndex(phaseId), c = PhaseIndex(CreatedPhaseId);
            if (p < 0 || c < 0) throw new ArgumentException("The phase is not in the document.");
            if (c > p) return ElementOnPhaseStatus.Future;
            int d = PhaseIndex(DemolishedPhaseId);
            if (d >= 0 && d < p) return ElementOnPhaseStatus.Past;
            if (d == p) return c == p ? ElementOnPhaseStatus.Temporary : ElementOnPhaseStatus.Demolished;
            return c == p ? ElementOnPhaseStatus.New : ElementOnPhaseStatus.Existing;
        }

        int PhaseIndex(ElementId id)
        {
            if (Document == null || id == null) return -1;
            int i = 0;
            foreach (Phase ph in Document.Phases)
            {
                if (ph.Id == id) return i;
                i++;
            }
            return -1;
        }

        /// <summary>Ids of the document's elements owned by this one (lines and areas of a scheme), by category.</summary>
        public IList<ElementId> GetDependentElements(ElementCategoryFilter filter)
        {
            if (Document == null) return new List<ElementId>();
            return Document.Elements
                .Where(e => e.Owner == this && (filter == null || e.Category == filter.Category))
                .Select(e => e.Id).ToList();
        }

        internal virtual bool IsElementType => false;
        internal virtual Element Owner => null;

        /// <summary>Built-in parameters that mirror element state.</summary>
        internal virtual Parameter Mirrored(BuiltInParameter bip) =>
            bip == BuiltInParameter.PHASE_CREATED ? Builtin(bip, CreatedPhaseId) : null;

        internal static Parameter Builtin(BuiltInParameter bip, object value) =>
            new Parameter(new InternalDefinition(bip.ToString(), bip, false), value);
    }

    public class Level : Element
    {
        double? projectElevation;

        public double Elevation { get; set; }

        /// <summary>Equal to Elevation unless set.</summary>
        public double ProjectElevation
        {
            get => projectElevation ?? Elevation;
            set => projectElevation = value;
        }
    }

    /// <summary>Add phases to the document in their order.</summary>
    public class Phase : Element
    {
    }

    public class DesignOption : Element
    {
        public bool IsPrimary { get; set; }
    }

    public enum ViewType { Undefined, FloorPlan, AreaPlan }

    public class View : Element
    {
        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; }
        /// <summary>What GetPrimaryViewId returns (a dependent view has a valid one).</summary>
        public ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;
        /// <summary>Mirrored by VIEW_PHASE.</summary>
        public ElementId PhaseId { get; set; } = ElementId.InvalidElementId;

        public ElementId GetPrimaryViewId() => PrimaryViewId;

        internal override Parameter Mirrored(BuiltInParameter bip) =>
            bip == BuiltInParameter.VIEW_PHASE ? Builtin(bip, PhaseId) : base.Mirrored(bip);
    }

    /// <summary>ViewType is FloorPlan unless set.</summary>
    public class ViewPlan : View
    {
        public ViewPlan() { ViewType = ViewType.FloorPlan; }

        public Level GenLevel { get; set; }
        public AreaScheme AreaScheme { get; set; }
    }

    public class AreaScheme : Element
    {
    }

    /// <summary>Base of Area and Room; ROOM_NAME mirrors Name.</summary>
    public class SpatialElement : Element
    {
        internal SpatialElement() { }

        public string Number { get; set; }
        /// <summary>Square feet.</summary>
        public double Area { get; set; }
        /// <summary>Feet.</summary>
        public double Perimeter { get; set; }
        /// <summary>The loops GetBoundarySegments returns (null when unplaced).</summary>
        public IList<IList<BoundarySegment>> Boundary { get; set; }

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => Boundary;

        internal override Parameter Mirrored(BuiltInParameter bip) =>
            bip == BuiltInParameter.ROOM_NAME ? Builtin(bip, Name ?? (object)StorageType.String) : base.Mirrored(bip);
    }

    /// <summary>Category OST_Areas; a dependent of its AreaScheme.</summary>
    public class Area : SpatialElement
    {
        public Area() { Category = BuiltInCategory.OST_Areas; }

        public AreaScheme AreaScheme { get; set; }

        internal override Element Owner => AreaScheme;
    }

    /// <summary>A model line; set Category (OST_AreaSchemeLines or OST_RoomSeparationLines) and, for scheme lines, AreaScheme.</summary>
    public class CurveElement : Element
    {
        public Curve GeometryCurve { get; set; }
        /// <summary>The scheme whose GetDependentElements lists this line.</summary>
        public AreaScheme AreaScheme { get; set; }

        internal override Element Owner => AreaScheme;
    }

    public enum WallFunction { Interior, Exterior }

    public enum WallKind { Basic, Curtain, Stacked }

    public enum ShellLayerType { Exterior, Interior }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width) { Width = width; }

        /// <summary>Feet.</summary>
        public double Width { get; }
    }

    /// <summary>Layers from exterior to interior; the first/last shell counts are exterior/interior shell layers.</summary>
    public class CompoundStructure
    {
        readonly List<CompoundStructureLayer> layers;
        readonly int exteriorShell, interiorShell;

        public CompoundStructure(IEnumerable<CompoundStructureLayer> layers, int exteriorShellLayers = 0, int interiorShellLayers = 0)
        {
            this.layers = new List<CompoundStructureLayer>(layers);
            exteriorShell = exteriorShellLayers;
            interiorShell = interiorShellLayers;
        }

        public IList<CompoundStructureLayer> GetLayers() => new List<CompoundStructureLayer>(layers);

        public int GetNumberOfShellLayers(ShellLayerType shellLayerType) =>
            shellLayerType == ShellLayerType.Exterior ? exteriorShell : interiorShell;
    }

    /// <summary>An element type: WhereElementIsNotElementType leaves it out.</summary>
    public class WallType : Element
    {
        /// <summary>Feet.</summary>
        public double Width { get; set; }
        public WallFunction Function { get; set; }
        public WallKind Kind { get; set; }
        /// <summary>What GetCompoundStructure returns (may be null).</summary>
        public CompoundStructure Structure { get; set; }

        public CompoundStructure GetCompoundStructure() => Structure;

        internal override bool IsElementType => true;
    }

    /// <summary>
    /// Set Location = new LocationCurve(curve). WALL_ATTR_ROOM_BOUNDING reads 1 unless Set. The bounding
    /// box spans the location curve ± Width/2, from BaseElevation (else the level's elevation, else the
    /// curve's Z) up by Height.
    /// </summary>
    public class Wall : Element
    {
        double? width;
        XYZ orientation;

        public WallType WallType { get; set; }

        /// <summary>Feet; WallType.Width unless set.</summary>
        public double Width
        {
            get => width ?? WallType?.Width ?? 0;
            set => width = value;
        }

        public bool IsStackedWall { get; set; }

        /// <summary>Exterior side; unless set, the left-hand normal of the location curve at its start.</summary>
        public XYZ Orientation
        {
            get
            {
                if (orientation != null) return orientation;
                if (!(Location is LocationCurve lc) || lc.Curve == null) return new XYZ(0, 0, 0);
                XYZ d = lc.Curve.ComputeDerivatives(0, true).BasisX;
                return new XYZ(-d.Y, d.X, 0).Normalize();
            }
            set => orientation = value;
        }

        /// <summary>Feet; null means the level's elevation.</summary>
        public double? BaseElevation { get; set; }
        /// <summary>Feet.</summary>
        public double Height { get; set; } = 10.0;

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            if (!(Location is LocationCurve lc) || lc.Curve == null) return null;
            Curve c = lc.Curve;
            int n = c is Line ? 1 : 32;
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            for (int i = 0; i <= n; i++)
            {
                XYZ p = c.Evaluate(i / (double)n, true);
                x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y);
                x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
            }
            double h = Width / 2.0;
            double z = BaseElevation ?? (Document?.GetElement(LevelId) as Level)?.Elevation ?? c.GetEndPoint(0).Z;
            return new BoundingBoxXYZ(new XYZ(x0 - h, y0 - h, z), new XYZ(x1 + h, y1 + h, z + Height));
        }

        internal override Parameter Mirrored(BuiltInParameter bip) =>
            bip == BuiltInParameter.WALL_ATTR_ROOM_BOUNDING ? Builtin(bip, 1) : base.Mirrored(bip);
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    /// <summary>Category OST_Rooms; ROOM_PHASE, ROOM_PHASE_ID and (BuiltInParameter)(-1012113) mirror PhaseId.</summary>
    public class Room : SpatialElement
    {
        public Room() { Category = BuiltInCategory.OST_Rooms; }

        /// <summary>Feet.</summary>
        public double UnboundedHeight { get; set; }
        public ElementId PhaseId { get; set; } = ElementId.InvalidElementId;

        internal override Parameter Mirrored(BuiltInParameter bip) =>
            bip == BuiltInParameter.ROOM_PHASE || bip == BuiltInParameter.ROOM_PHASE_ID
                ? Builtin(bip, PhaseId) : base.Mirrored(bip);
    }
}
