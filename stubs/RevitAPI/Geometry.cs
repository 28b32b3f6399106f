// Part of a plain stand-in for the Revit API (host program, not rebuilt), used to build and test the add-in without Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>A point or vector in feet (a class, so it can be null).</summary>
    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);

        public XYZ Normalize()
        {
            double l = GetLength();
            return l > 0 ? this / l : new XYZ(0, 0, 0);
        }

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator /(XYZ a, double k) => new XYZ(a.X / k, a.Y / k, a.Z / k);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
    }

    public class UV
    {
    }

    /// <summary>Result of Curve.ComputeDerivatives: Origin is the point, BasisX the first derivative.</summary>
    public class Transform
    {
        internal Transform(XYZ origin, XYZ basisX) { Origin = origin; BasisX = basisX; }

        public XYZ Origin { get; }
        public XYZ BasisX { get; }
    }

    public class BoundingBoxXYZ
    {
        internal BoundingBoxXYZ(XYZ min, XYZ max) { Min = min; Max = max; }

        public XYZ Min { get; }
        public XYZ Max { get; }
    }

    // —— curves ——————————————————————————————————————————————————————————

    /// <summary>A bound curve over a raw parameter range; normalized parameters map 0..1 onto it.</summary>
    public abstract class Curve
    {
        internal Curve() { }

        public abstract double Length { get; }
        public virtual bool IsBound => true;
        public virtual bool IsCyclic => false;
        public virtual double Period => throw new InvalidOperationException("The curve is not cyclic.");

        public abstract double GetEndParameter(int index);

        public XYZ GetEndPoint(int index)
        {
            if (index != 0 && index != 1) throw new ArgumentOutOfRangeException(nameof(index));
            return PointAt(GetEndParameter(index));
        }

        public XYZ Evaluate(double parameter, bool normalized) => PointAt(Raw(parameter, normalized));

        /// <summary>Origin = point, BasisX = first derivative with respect to the raw parameter.</summary>
        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double t = Raw(parameter, normalized);
            return new Transform(PointAt(t), DerivativeAt(t));
        }

        double Raw(double parameter, bool normalized)
        {
            if (!normalized) return parameter;
            double t0 = GetEndParameter(0);
            return t0 + (GetEndParameter(1) - t0) * parameter;
        }

        internal abstract XYZ PointAt(double t);
        internal abstract XYZ DerivativeAt(double t);
    }

    /// <summary>Straight segment; its raw parameter is the distance from the start (0..Length).</summary>
    public class Line : Curve
    {
        readonly XYZ p0, p1, dir;
        readonly double length;

        Line(XYZ start, XYZ end)
        {
            p0 = start;
            p1 = end;
            length = (end - start).GetLength();
            dir = (end - start) / length;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1 == null || endpoint2 == null) throw new ArgumentNullException();
            // Revit refuses segments shorter than its short-curve tolerance, a limit far above the
            // 1e-9 ft checked here, so this stub accepts lines that Revit would reject.
            if ((endpoint2 - endpoint1).GetLength() < 1e-9) throw new ArgumentException("The end points are too close.");
            return new Line(endpoint1, endpoint2);
        }

        public override double Length => length;
        public override double GetEndParameter(int index) => index == 0 ? 0 : length;
        internal override XYZ PointAt(double t) => t == 0 ? p0 : t == length ? p1 : p0 + dir * t;
        internal override XYZ DerivativeAt(double t) => dir;
    }

    /// <summary>Circular arc; its raw parameter is the angle in radians from xAxis towards yAxis.</summary>
    public class Arc : Curve
    {
        readonly XYZ center, xAxis, yAxis;
        readonly double radius, start, end;

        Arc(XYZ center, double radius, double start, double end, XYZ xAxis, XYZ yAxis)
        {
            this.center = center; this.radius = radius; this.start = start; this.end = end;
            this.xAxis = xAxis.Normalize(); this.yAxis = yAxis.Normalize();
        }

        /// <summary>startAngle &lt; endAngle, in radians; xAxis and yAxis are perpendicular unit directions.</summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (center == null || xAxis == null || yAxis == null) throw new ArgumentNullException();
            if (radius <= 1e-9 || endAngle <= startAngle) throw new ArgumentException("Bad radius or angles.");
            return new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);
        }

        public override double Length => radius * (end - start);
        public override bool IsCyclic => true;
        public override double Period => 2 * Math.PI;
        public override double GetEndParameter(int index) => index == 0 ? start : end;
        internal override XYZ PointAt(double t) => center + xAxis * (radius * Math.Cos(t)) + yAxis * (radius * Math.Sin(t));
        internal override XYZ DerivativeAt(double t) => xAxis * (-radius * Math.Sin(t)) + yAxis * (radius * Math.Cos(t));
    }

    /// <summary>Type only: no geometry.</summary>
    public class Ellipse : Curve
    {
        /// <summary>
        /// Every member of this curve type throws NotSupportedException in this stub, while the
        /// Revit class gives a real length, end parameters and points.
        /// </summary>
        public override double Length => throw new NotSupportedException();
        public override double GetEndParameter(int index) => throw new NotSupportedException();
        internal override XYZ PointAt(double t) => throw new NotSupportedException();
        internal override XYZ DerivativeAt(double t) => throw new NotSupportedException();
    }

    /// <summary>Type only: no geometry.</summary>
    public class NurbSpline : Curve
    {
        public override double Length => throw new NotSupportedException();
        public override double GetEndParameter(int index) => throw new NotSupportedException();
        internal override XYZ PointAt(double t) => throw new NotSupportedException();
        internal override XYZ DerivativeAt(double t) => throw new NotSupportedException();
    }

    /// <summary>Type only: no geometry.</summary>
    public class HermiteSpline : Curve
    {
        public override double Length => throw new NotSupportedException();
        public override double GetEndParameter(int index) => throw new NotSupportedException();
        internal override XYZ PointAt(double t) => throw new NotSupportedException();
        internal override XYZ DerivativeAt(double t) => throw new NotSupportedException();
    }

    // —— locations and boundaries ——————————————————————————————————————————

    public abstract class Location
    {
        internal Location() { }
    }

    public class LocationPoint : Location
    {
        public LocationPoint(XYZ point) { Point = point; }

        public XYZ Point { get; }
    }

    public class LocationCurve : Location
    {
        public LocationCurve(Curve curve) { Curve = curve; }

        public Curve Curve { get; }
    }

    public class BoundarySegment
    {
        readonly Curve curve;

        public BoundarySegment(Curve curve, ElementId elementId)
        {
            this.curve = curve;
            ElementId = elementId ?? ElementId.InvalidElementId;
        }

        public ElementId ElementId { get; }

        public Curve GetCurve() => curve;
    }

    // —— solids and faces (never produced: the stand-in has no solid geometry) ——————————

    public abstract class GeometryObject
    {
        internal GeometryObject() { }
    }

    /// <summary>Always empty here.</summary>
    public class GeometryElement : IEnumerable<GeometryObject>
    {
        internal GeometryElement() { }

        public IEnumerator<GeometryObject> GetEnumerator() => new List<GeometryObject>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        internal Solid() { }

        public FaceArray Faces { get; } = new FaceArray();
        /// <summary>
        /// Fixed at zero in this stub; Revit gives the solid's actual volume.
        /// </summary>
        public double Volume => 0;
    }

    public class Face : GeometryObject
    {
        internal Face() { }

        public EdgeArrayArray EdgeLoops { get; } = new EdgeArrayArray();

        /// <summary>
        /// Always null in this stub; Revit returns null only when the point cannot be projected
        /// onto the face, and otherwise gives the projected point with its UV.
        /// </summary>
        public IntersectionResult Project(XYZ point) => null;
        /// <summary>
        /// Always null here, whereas Revit returns the face normal at the given UV point.
        /// </summary>
        public XYZ ComputeNormal(UV point) => null;
    }

    public class PlanarFace : Face
    {
        internal PlanarFace() { }

        /// <summary>
        /// Always null in this stub; Revit gives the normal of the plane.
        /// </summary>
        public XYZ FaceNormal => null;
    }

    public class FaceArray : IEnumerable<Face>
    {
        readonly List<Face> items = new List<Face>();

        internal FaceArray() { }

        public int Size => items.Count;

        public IEnumerator<Face> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Edge
    {
        internal Edge() { }

        /// <summary>
        /// Always null in this stub; Revit returns the edge as a curve oriented to follow the given
        /// face.
        /// </summary>
        public Curve AsCurveFollowingFace(Face faceForDirection) => null;
    }

    public class EdgeArray : IEnumerable<Edge>
    {
        readonly List<Edge> items = new List<Edge>();

        internal EdgeArray() { }

        public IEnumerator<Edge> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EdgeArrayArray : IEnumerable<EdgeArray>
    {
        readonly List<EdgeArray> items = new List<EdgeArray>();

        internal EdgeArrayArray() { }

        public IEnumerator<EdgeArray> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class IntersectionResult
    {
        internal IntersectionResult() { }

        public UV UVPoint => null;
        public XYZ XYZPoint => null;
    }

    public class Reference
    {
        internal Reference() { }
    }

    public static class HostObjectUtils
    {
        /// <summary>Always an empty list: the stand-in has no faces.</summary>
        public static IList<Reference> GetSideFaces(Wall hostObject, ShellLayerType side) => new List<Reference>();
    }
}
