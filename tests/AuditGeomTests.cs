/*
 * Tests the plan geometry of the audit on rings given in metres and stored in millimetres.
 * AuRegion.Build is checked for dropping degenerate rings, assigning hole and island depths and
 * making every ring counter-clockwise, and Contains for the even-odd rule. InteriorPoint must land
 * inside a concave region, IntersectArea must give the same area both ways round with a centre
 * point inside both regions, and Triangulate must cover a concave ring exactly with
 * counter-clockwise triangles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XmlAgrZones.Audit;
using Xunit;

public class AuditGeomTests
{
    static Ring R(params double[] xy) => new Ring { Xy = xy.Select(v => v * 1000).ToArray() };      // metres in, mm stored

    // U-shape 30×20 m with a 10×10 m notch at the top middle: 500 m²
    static readonly double[] U = { 0, 0, 30, 0, 30, 20, 20, 20, 20, 10, 10, 10, 10, 20, 0, 20 };

    [Fact]
    public void BuildGivesHolesAndIslandsByDepthAndContainsIsEvenOdd()
    {
        var reg = AuRegion.Build(new List<Ring>
        {
            R(6, 6, 6, 2, 2, 2, 2, 6),                                  // hole, clockwise
            R(0, 0, 0, 10, 5, 10, 10, 10, 10, 10, 10, 0, 0, 0),        // outer, clockwise, a collinear vertex, a duplicate, closed
            R(3, 3, 4, 3, 4, 4, 3, 4),                                  // island in the hole
            R(20, 20, 20.001, 20, 20, 20.0005),                         // sliver under 1 mm²
            R(0, 0, 1, 1, 2, 2),                                        // collinear
        });
        // The sliver and the collinear ring are dropped. The rest are expected at depths 0, 1 and
        // 2, each down to 4 vertices once the collinear point, the duplicate and the closing
        // repeat are removed.
        Assert.Equal(new[] { (0, 4), (1, 4), (2, 4) }, reg.Rings.Select(r => (r.Depth, r.Count)));
        Assert.All(reg.Rings, r => Assert.True(AuditGeom.SignedArea(r.Xy) > 0));
        Assert.Equal(85, reg.AreaM2, 9);                                // 100 − 16 + 1
        Assert.Equal((true, false, true, false, false),
            (reg.Contains(1000, 1000), reg.Contains(2500, 2500), reg.Contains(3500, 3500), reg.Contains(11000, 5000), reg.Contains(20000, 20000)));
        Assert.False(AuRegion.Build(null).Valid);
    }

    [Fact]
    public void InteriorPointOfAConcaveRegionLiesInsideIt()
    {
        var reg = AuRegion.Build(new List<Ring> { R(U), R(2, 6, 4, 6, 4, 14, 2, 14), R(26, 6, 28, 6, 28, 14, 26, 14) });
        reg.InteriorPoint(out double x, out double y);
        Assert.True(reg.Contains(x, y));
        // (15000, 10001) mm lies in the notch, which spans 10..20 m across and 10..20 m up.
        Assert.False(reg.Contains(15000, 10001));                       // the box centre, in the notch
    }

    [Fact]
    public void IntersectAreaOfConcaveRingsWithHoles()
    {
        var a = AuRegion.Build(new List<Ring> { R(U), R(2, 6, 4, 6, 4, 8, 2, 8) });
        var b = AuRegion.Build(new List<Ring> { R(0, 5, 30, 5, 30, 15, 0, 15), R(3, 6, 5, 6, 5, 8, 3, 8) });
        // U∩B 250 − holeA∩B 4 − U∩holeB 4 + holeA∩holeB 2
        Assert.Equal(244, AuditGeom.IntersectArea(a, b, out double cx, out double cy), 6);
        Assert.True(a.Contains(cx, cy) && b.Contains(cx, cy));
        Assert.Equal(244, AuditGeom.IntersectArea(b, a, out _, out _), 6);
        // This square only touches the U along x = 30 m, so the shared area is 0.
        Assert.Equal(0, AuditGeom.IntersectArea(a, AuRegion.Build(new List<Ring> { R(30, 0, 40, 0, 40, 20, 30, 20) }), out _, out _));
        // This square lies inside the notch, so it shares no area with the U.
        Assert.Equal(0, AuditGeom.IntersectArea(a, AuRegion.Build(new List<Ring> { R(11, 12, 19, 12, 19, 19, 11, 19) }), out _, out _));
    }

    [Fact]
    public void TriangulateCoversAConcavePolygonWithCcwTrianglesInside()
    {
        // a comb: three teeth up, two slots 2×8; a collinear vertex on the base: 100 − 32 = 68
        double[] xy = { 0, 0, 5, 0, 10, 0, 10, 10, 8, 10, 8, 2, 6, 2, 6, 10, 4, 10, 4, 2, 2, 2, 2, 10, 0, 10 };
        // Indices into the vertex list, three per triangle.
        int[] t = AuditGeom.Triangulate(xy);
        Assert.Equal(0, t.Length % 3);
        double sum = 0;
        for (int i = 0; i < t.Length; i += 3)
        {
            double[] tri = { xy[2 * t[i]], xy[2 * t[i] + 1], xy[2 * t[i + 1]], xy[2 * t[i + 1] + 1], xy[2 * t[i + 2]], xy[2 * t[i + 2] + 1] };
            double s = AuditGeom.SignedArea(tri);
            Assert.True(s > 0);
            Assert.True(AuditGeom.PointInRing((tri[0] + tri[2] + tri[4]) / 3, (tri[1] + tri[3] + tri[5]) / 3, xy));
            sum += s;
        }
        Assert.Equal(68, sum, 9);
    }
}
