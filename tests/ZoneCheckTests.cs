/*
 * Builds small Revit documents with levels, phases, area schemes, walls and boundary lines, turns
 * them into plans with ZoneCollect.Scopes and ZoneCollect.Collect, runs ZoneCheck.Run with the
 * default Config settings, and checks each problem's kind, ids, value and point. The threshold
 * theories skip the document and give hand-built PlanIn objects to ZoneCheck, with one value just
 * inside and one just outside each limit. The last tests cover how ZoneCollect filters walls and
 * lines by phase and level, tessellates arcs and converts area units. They also cover how ZoneNav
 * switches to a plan, zooms, selects, and registers a Marker that only its owner can clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using XmlAgrZones;
using Xunit;

/// <summary>«Зоны и помещения»: ZoneCollect on a stand-in model, then ZoneCheck with Config's thresholds.</summary>
public class ZoneCheckTests
{
    /// <summary>
    /// Millimetres per foot. Revit lengths are in feet, so every mm figure is divided by this; for
    /// example 3000 mm becomes about 9.84 ft.
    /// </summary>
    const double Ft = 304.8;
    /// <summary>
    /// Plan point at z = 0 from coordinates in millimetres.
    /// </summary>
    static XYZ P(double x, double y) => new XYZ(x / Ft, y / Ft, 0);

    /// <summary>
    /// Adds a curve element of the given category on the level. Room separation lines pass a null
    /// scheme.
    /// </summary>
    static CurveElement Line(Document doc, Level lv, AreaScheme s, BuiltInCategory cat, XYZ a, XYZ b) =>
        doc.Add(new CurveElement { GeometryCurve = Autodesk.Revit.DB.Line.CreateBound(a, b), Category = cat, AreaScheme = s, LevelId = lv.Id });

    /// <summary>
    /// Every wall gets a new wall type of its own, so widths never leak between walls. The width is
    /// converted from mm to feet.
    /// </summary>
    static Wall Wall(Document doc, Level lv, Phase ph, double widthMm, XYZ a, XYZ b) =>
        doc.Add(new Wall { WallType = doc.Add(new WallType { Name = "Стена", Width = widthMm / Ft }), LevelId = lv.Id, CreatedPhaseId = ph.Id,
            Location = new LocationCurve(Autodesk.Revit.DB.Line.CreateBound(a, b)) });

    /// <summary>Closed loop of scheme or separation lines through the points, with its boundary segments.</summary>
    static List<BoundarySegment> Loop(Document doc, Level lv, AreaScheme s, BuiltInCategory cat, params XYZ[] pts) =>
        Enumerable.Range(0, pts.Length).Select(i => Line(doc, lv, s, cat, pts[i], pts[(i + 1) % pts.Length]))
            .Select(l => new BoundarySegment(l.GeometryCurve, l.Id)).ToList();

    /// <summary>
    /// Compares both coordinates to one decimal place, which is enough for the mm values checked
    /// here.
    /// </summary>
    static void Near(double x, double y, double[] pt) { Assert.Equal(x, pt[0], 1); Assert.Equal(y, pt[1], 1); }

    [Fact]
    public void LineShortOfWallAndShortRoomSegmentAreFoundCleanPlanGivesNone()
    {
        var doc = new Document { Title = "Проект" };
        var ph = doc.Add(new Phase { Name = "Новая" });
        var l1 = doc.Add(new Level { Name = "Этаж 1", Elevation = 0 });
        var l2 = doc.Add(new Level { Name = "Этаж 2", Elevation = 3000 / Ft });
        var spp = doc.Add(new AreaScheme { Name = "СПП в ГНС" });
        var total = doc.Add(new AreaScheme { Name = "Общая площадь" });
        // A marks area scheme lines and R marks room separation lines.
        const BuiltInCategory A = BuiltInCategory.OST_AreaSchemeLines, R = BuiltInCategory.OST_RoomSeparationLines;

        // Level 1, СПП: a clean 6 × 4 m zone and a line from its north side that stops 30 mm short of a wall.
        doc.Add(new Area { AreaScheme = spp, LevelId = l1.Id, Number = "1", Area = 24e6 / (Ft * Ft), Location = new LocationPoint(P(3000, 2000)),
            Boundary = new List<IList<BoundarySegment>> { Loop(doc, l1, spp, A, P(0, 0), P(6000, 0), P(6000, 4000), P(0, 4000)) } });
        // The stub rises from the zone's north side at y = 4000 and stops at y = 5970.
        var stub = Line(doc, l1, spp, A, P(3000, 4000), P(3000, 5970));
        // The wall is 300 mm wide and centred on y = 6150, so its south face is at 6000 and the
        // stub ends 6000 − 5970 = 30 mm short of it.
        var wall = Wall(doc, l1, ph, 300, P(0, 6150), P(6000, 6150));
        // Level 1, общая площадь: a clean zone away from the wall.
        doc.Add(new Area { AreaScheme = total, LevelId = l1.Id, Number = "2", Area = 24e6 / (Ft * Ft), Location = new LocationPoint(P(23000, 2000)),
            Boundary = new List<IList<BoundarySegment>> { Loop(doc, l1, total, A, P(20000, 0), P(26000, 0), P(26000, 4000), P(20000, 4000)) } });
        // Level 2: a room closed by three separation lines and two walls whose faces step by 5 mm.
        var wa = Wall(doc, l2, ph, 200, P(5100, 0), P(5100, 2000));
        // The 200 mm wall centred on x = 5100 has its face at 5000, and the 190 mm wall has its
        // face at 5005. That leaves a 5 mm step in the room boundary along y = 2000.
        var wb = Wall(doc, l2, ph, 190, P(5100, 2000), P(5100, 4000));
        // Separation lines have no area scheme. The north line starts at 5005 so it meets the face
        // of the thinner wall.
        var s = Line(doc, l2, null, R, P(0, 0), P(5000, 0));
        var n = Line(doc, l2, null, R, P(5005, 4000), P(0, 4000));
        var w = Line(doc, l2, null, R, P(0, 4000), P(0, 0));
        // 20e6 mm² is 20 m², stated here in square feet.
        var room = doc.Add(new Room { LevelId = l2.Id, PhaseId = ph.Id, Number = "201", Name = "Кухня", Area = 20e6 / (Ft * Ft), Location = new LocationPoint(P(2500, 2000)),
            Boundary = new List<IList<BoundarySegment>> { new List<BoundarySegment> {
                // Segments are listed in loop order. The 5 mm jog at y = 2000 is attributed to
                // wall wa.
                new(s.GeometryCurve, s.Id),
                new(Autodesk.Revit.DB.Line.CreateBound(P(5000, 0), P(5000, 2000)), wa.Id),
                new(Autodesk.Revit.DB.Line.CreateBound(P(5000, 2000), P(5005, 2000)), wa.Id),
                new(Autodesk.Revit.DB.Line.CreateBound(P(5005, 2000), P(5005, 4000)), wb.Id),
                new(n.GeometryCurve, n.Id), new(w.GeometryCurve, w.Id) } } });

        var scopes = ZoneCollect.Scopes(doc);
        // Each area scheme with zones on level 1 gives one "areas" scope, and the room's phase
        // gives one "rooms" scope.
        Assert.Equal(new[] { "areas", "areas", "rooms" }, scopes.Select(x => x.Kind));
        var plans = ZoneCollect.Collect(doc, scopes, null);
        // Default thresholds from Config drive every check below.
        var found = ZoneCheck.Run(plans, new Config().ToSettings());

        // Only two problems are expected, so the clean zones and the closed room must produce
        // nothing else.
        Assert.Equal(2, found.Count);
        var gap = found.Single(p => p.Kind == ZoneCheck.Gap);
        Assert.Equal("СПП в ГНС", gap.Plan.Scheme);
        Assert.Null(gap.Area);                       // the line belongs to no contour
        // Ids come in the order of the line first, then the wall it falls short of.
        Assert.Equal(new[] { Rvt.Id(stub.Id), Rvt.Id(wall.Id) }, gap.Ids);
        // Value is the gap in mm, and Pt is the free end of the stub.
        Assert.Equal(30, gap.Value, 3);
        Near(3000, 5970, gap.Pt);
        var seg = found.Single(p => p.Kind == ZoneCheck.ShortSeg);
        Assert.Equal(Rvt.Id(room.Id), seg.Area.Id);
        Assert.Equal(new[] { Rvt.Id(wa.Id) }, seg.Ids);
        Assert.Equal(5, seg.Value, 3);
        // Pt is the midpoint of the jog: (5000 + 5005) / 2 = 5002.5.
        Near(5002.5, 2000, seg.Pt);
        Assert.Contains("5 мм", seg.Text);
    }

    // —— ZoneCheck on plans in mm, one test per kind of problem at its threshold ——————————————
    static CurveIn C(long id, params double[] xy) =>
        new CurveIn { Id = id, Kind = "line", Pts = Enumerable.Range(0, xy.Length / 2).Select(i => new[] { xy[2 * i], xy[2 * i + 1] }).ToList() };

    /// <summary>
    /// Runs ZoneCheck on one plan with the default thresholds.
    /// </summary>
    static List<Problem> Check(PlanIn plan) => ZoneCheck.Run(new List<PlanIn> { plan }, new Config().ToSettings());

    /// <summary>
    /// A plan made only of loose lines, with no zones.
    /// </summary>
    static PlanIn Lines(params CurveIn[] lines) => new PlanIn { Kind = "areas", Lines = lines.ToList() };

    /// <summary>A zone whose single loop runs through the points, one segment per side (ids 1..n).</summary>
    static PlanIn Zone(params double[] xy)
    {
        // Side i + 1 runs from point i to point i + 1, and the last side wraps back to the first
        // point.
        int n = xy.Length / 2;
        var loop = Enumerable.Range(0, n).Select(i => C(i + 1, xy[2 * i], xy[2 * i + 1], xy[2 * ((i + 1) % n)], xy[2 * ((i + 1) % n) + 1])).ToList();
        // AreaM2 is 1, so the zone is not treated as having zero area. The area id is fixed at
        // 100.
        return new PlanIn { Kind = "areas", Areas = { new AreaIn { Id = 100, AreaM2 = 1, Loops = { loop } } } };
    }

    /// <summary>
    /// An empty string means no problem was found.
    /// </summary>
    static string Kinds(List<Problem> found) => string.Join(",", found.Select(p => p.Kind));

    /// <summary>
    /// The short-line limit lies between 9.9 and 10.1 mm.
    /// </summary>
    [Theory]
    [InlineData(9.9, ZoneCheck.Short)]
    [InlineData(10.1, "")]
    public void ShortLine(double len, string kinds) => Assert.Equal(kinds, Kinds(Check(Lines(C(1, 0, 0, len, 0)))));

    [Theory]
    [InlineData(9.5, ZoneCheck.Overhang)]
    [InlineData(10.5, "")]
    public void TailPastACrossingSticksOut(double tail, string kinds)
    {
        var found = Check(Lines(C(1, 0, 0, 1000, 0), C(2, 500, -1000, 500, tail)));
        Assert.Equal(kinds, Kinds(found));
        // Value is the tail length, and Pt is the tail's end point.
        if (found.Count > 0) { Assert.Equal(tail, found[0].Value, 6); Near(500, tail, found[0].Pt); }
    }

    [Theory]
    [InlineData(49.5, ZoneCheck.Gap)]
    [InlineData(50.5, "")]
    public void FreeEndShortOfWallFace(double gap, string kinds)
    {
        // The wall lies along y = 0 and is 200 mm wide, so its face is at y = 100. The line starts
        // at 100 + gap, exactly gap mm from the face.
        var plan = Lines(C(1, 1000, 100 + gap, 1000, 2000));
        plan.Walls.Add(new CurveIn { Id = 9, Kind = "wall", Width = 200, Pts = { new double[] { 0, 0 }, new double[] { 2000, 0 } } });
        var found = Check(plan);
        Assert.Equal(kinds, Kinds(found));
        // Ids list the line first, then the wall.
        if (found.Count > 0) Assert.Equal(new long[] { 1, 9 }, found[0].Ids);
    }

    [Theory]
    [InlineData(49.5, ZoneCheck.Open)]
    [InlineData(50.5, "")]
    public void FreeEndShortOfNextLine(double gap, string kinds)
    {
        var found = Check(Lines(C(1, 0, 0, 1000, 0), C(2, 500, gap, 500, 1000)));
        Assert.Equal(kinds, Kinds(found));
        // The free-ended line comes first in Ids, then the line it falls short of.
        if (found.Count > 0) { Assert.Equal(new long[] { 2, 1 }, found[0].Ids); Assert.Equal(gap, found[0].Value, 6); }
    }

    [Theory]
    [InlineData(1300, ZoneCheck.InWall)]    // 700 of 1200 mm inside the wall
    [InlineData(1500, "")]                  // 500 of 1200 mm
    public void LineInsideWallThickness(double x0, string kinds)
    {
        var plan = Lines(C(1, x0, 0, x0 + 1200, 0));
        // Wall outline as a closed rectangle 2000 × 200 mm around y = 0. The first point is
        // repeated at the end.
        plan.WallPolys.Add(C(9, 0, -100, 2000, -100, 2000, 100, 0, 100, 0, -100));
        Assert.Equal(kinds, Kinds(Check(plan)));
    }

    [Theory]
    [InlineData(10.5, ZoneCheck.Overlap)]
    [InlineData(9.5, "")]
    public void LinesLyingOnEachOther(double overlap, string kinds)
    {
        var found = Check(Lines(C(1, 0, 0, 1000, 0), C(2, 1000 - overlap, 0.5, 2000, 0.5)));
        Assert.Equal(kinds, Kinds(found));
        // Pt is the middle of the shared stretch, at x = 1000 − overlap / 2.
        if (found.Count > 0) { Assert.Equal(overlap, found[0].Value, 3); Near(1000 - overlap / 2, 0.5, found[0].Pt); }
    }

    [Theory]
    [InlineData(9.5, ZoneCheck.Sharp)]
    [InlineData(10.5, "")]
    public void SharpContourAngle(double deg, string kinds)
    {
        double a = deg * Math.PI / 180;
        // A triangle whose angle at the origin is deg degrees.
        var found = Check(Zone(0, 0, 5000, 0, 5000 * Math.Cos(a), 5000 * Math.Sin(a)));
        Assert.Equal(kinds, Kinds(found));
        // Side 3 closes the loop back to the origin and side 1 leaves it, so both are named.
        if (found.Count > 0) { Assert.Equal(deg, found[0].Value, 6); Near(0, 0, found[0].Pt); Assert.Equal(new long[] { 3, 1 }, found[0].Ids); }
    }

    [Theory]
    [InlineData(0.5, ZoneCheck.Touch)]
    [InlineData(9.5, ZoneCheck.Narrow)]
    [InlineData(10.5, "")]
    public void SlotInContourTouchesOrNarrows(double w, string kinds)
    {
        // A 2.5 m slot of width w cut into the zone from its east side, ending in a 0.5 × 1 m chamber.
        var found = Check(Zone(0, 0, 4000, 0, 4000, 1000, 1500, 1000, 1500, 500, 1000, 500, 1000, 1500, 1500, 1500,
            1500, 1000 + w, 4000, 1000 + w, 4000, 2000, 0, 2000));
        // Sides 3 and 9 are the slot's long edges, w mm apart. At 0.5 mm they count as touching.
        Assert.Equal(kinds, Kinds(found));
        if (found.Count > 0) { Assert.Equal(w, found[0].Value, 6); Assert.Subset(found[0].Ids.ToHashSet(), new HashSet<long> { 3, 9 }); }
    }

    [Fact]
    public void HoleTouchingTheOuterLoop()
    {
        var plan = Zone(0, 0, 3000, 0, 3000, 2000, 0, 2000);
        // The hole's bottom edge is only 0.5 mm above the outer loop's bottom edge.
        plan.Areas[0].Loops.Add(Zone(500, 0.5, 2500, 0.5, 2500, 1000, 500, 1000).Areas[0].Loops[0]);
        var p = Check(plan).Single();
        Assert.Equal(ZoneCheck.Touch, p.Kind);
        Assert.Contains("другого контура", p.Text);
    }

    [Fact]
    public void ContourThatDoesNotCloseOrIsNotPlaced()
    {
        var plan = Zone(0, 0, 4000, 0, 4000, 3000, 0, 3000);
        // Moving the start of side 2 by 0.5 mm stays within the joint tolerance.
        plan.Areas[0].Loops[0][1].Pts[0] = new double[] { 4000, 0.5 };      // within the joint tolerance
        Assert.Empty(Check(plan));
        // A 2 mm displacement leaves sides 1 and 2 unjoined, and the gap becomes the problem's
        // value.
        plan.Areas[0].Loops[0][1].Pts[0] = new double[] { 4000, 2 };
        var gap = Check(plan).Single();
        Assert.Equal((ZoneCheck.NotClosed, 2.0), (gap.Kind, gap.Value));
        Assert.Equal(new long[] { 1, 2 }, gap.Ids);
        // A zone with a location but zero area is reported as NotClosed, while Placed = false
        // gives NotPlaced.
        plan.Areas.Add(new AreaIn { Id = 7, AreaM2 = 0, Loc = new double[] { 5, 6 } });
        plan.Areas.Add(new AreaIn { Id = 8, Placed = false });
        var found = Check(plan);
        Assert.Equal(ZoneCheck.NotClosed, found.Single(p => p.Area.Id == 7).Kind);
        Assert.Equal(ZoneCheck.NotPlaced, found.Single(p => p.Area.Id == 8).Kind);
    }

    [Fact]
    public void LineProblemGoesToEveryContourThatUsesTheLine()
    {
        var plan = Zone(0, 0, 4000, 0, 4000, 3000, 0, 3000);
        // The second zone reuses line id 3, the first zone's north side.
        plan.Areas.Add(new AreaIn { Id = 101, AreaM2 = 1, Loops = { new List<CurveIn> { C(3, 4000, 3000, 0, 3000), C(5, 0, 3000, 0, 6000), C(6, 0, 6000, 4000, 3000) } } });
        plan.Lines.Add(C(3, 4000, 3000, 3995, 3000));      // short line, used by both zones
        plan.Lines.Add(C(40, 9000, 0, 9005, 0));            // short line in no contour
        var found = Check(plan).Where(p => p.Kind == ZoneCheck.Short).ToList();
        // The short-line problem is reported once for each zone that uses the line, then once with
        // no zone for the line that no contour uses.
        Assert.Equal(new long?[] { 100, 101, null }, found.Select(p => p.Area?.Id));
    }

    // —— ZoneCollect and ZoneNav on the stand-in ——————————————————————————————————————
    [Fact]
    public void RoomPlanKeepsWallsAndLinesOfTheRoomPhaseAndLevel()
    {
        var doc = new Document();
        var old = doc.Add(new Phase { Name = "Существующие" });
        var ph = doc.Add(new Phase { Name = "Новая" });
        var l1 = doc.Add(new Level { Name = "Этаж 1", Elevation = 0 });
        var l0 = doc.Add(new Level { Name = "Подвал", Elevation = -4000 / Ft });
        foreach (var p in new[] { old, ph })
            doc.Add(new Room { LevelId = l1.Id, PhaseId = p.Id, Number = p.Name, Area = 1, Location = new LocationPoint(P(0, 0)) });
        var kept = Wall(doc, l1, ph, 200, P(0, 0), P(3000, 0));
        // This wall starts at −4000 mm and is 8000 mm tall, so it reaches past level 1. It was
        // created in the older phase, so it still stands in the new one.
        var tall = Wall(doc, l0, old, 200, P(0, 5000), P(3000, 5000));         // from the level below, through this one
        tall.Height = 8000 / Ft;
        // A wall that is not room bounding must be left out.
        Wall(doc, l1, ph, 200, P(0, 9000), P(3000, 9000)).Set(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 0);
        var gone = Wall(doc, l1, old, 200, P(0, 7000), P(3000, 7000));
        // Demolished in the older phase, so absent from the new one.
        gone.DemolishedPhaseId = old.Id;
        var line = Line(doc, l1, null, BuiltInCategory.OST_RoomSeparationLines, P(0, 0), P(0, 1000));
        // A line created in a later phase does not yet exist in the new phase.
        Line(doc, l1, null, BuiltInCategory.OST_RoomSeparationLines, P(0, 0), P(0, 2000)).CreatedPhaseId = doc.Add(new Phase { Name = "Будущая" }).Id;
        var view = doc.Add(new ViewPlan { Name = "Этаж 1 — новая", GenLevel = l1, PhaseId = ph.Id });
        doc.Add(new ViewPlan { Name = "Этаж 1 — старая", GenLevel = l1, PhaseId = old.Id });

        var scopes = ZoneCollect.Scopes(doc);
        Assert.Equal(new[] { "Помещения · Новая", "Помещения · Существующие" }, scopes.Select(x => x.Scheme).OrderBy(x => x));
        // For room scopes the SchemeId is the phase id.
        var plan = ZoneCollect.Collect(doc, scopes.Where(x => x.SchemeId == Rvt.Id(ph.Id)), null).Single();
        Assert.Equal(Rvt.Id(view.Id), plan.ViewId);
        Assert.Equal(new[] { Rvt.Id(kept.Id), Rvt.Id(tall.Id) }, plan.WallPolys.Select(c => c.Id));
        // The wall from (0,0) to (3000,0) with width 200 becomes a closed ±100 mm rectangle
        // starting at (0,100).
        Assert.Equal(new[] { new double[] { 0, 100 }, new double[] { 3000, 100 }, new double[] { 3000, -100 }, new double[] { 0, -100 }, new double[] { 0, 100 } },
            plan.WallPolys[0].Pts.Select(p => p.Select(v => Math.Round(v, 6)).ToArray()));
        Assert.Equal(new[] { Rvt.Id(line.Id) }, plan.Lines.Select(c => c.Id));
        // The room numbered after the new phase is the only one in this plan.
        Assert.Equal("Новая", plan.Areas.Single().Number);
    }

    [Fact]
    public void ArcIsTessellatedWithItsToleranceAndAreaUnitsAreMetres()
    {
        var doc = new Document();
        var lv = doc.Add(new Level { Name = "1" });
        var s = doc.Add(new AreaScheme { Name = "СПП" });
        // A quarter circle of radius 2000 mm from the x axis to the y axis.
        var arc = doc.Add(new CurveElement { Category = BuiltInCategory.OST_AreaSchemeLines, AreaScheme = s, LevelId = lv.Id,
            GeometryCurve = Arc.Create(P(0, 0), 2000 / Ft, 0, Math.PI / 2, new XYZ(1, 0, 0), new XYZ(0, 1, 0)) });
        // 10 m² stated in square feet. The test expects it back as 10 in AreaM2.
        doc.Add(new Area { AreaScheme = s, LevelId = lv.Id, Area = 10 / (0.3048 * 0.3048) });     // not placed: no location
        var plan = ZoneCollect.Collect(doc, ZoneCollect.Scopes(doc), null).Single();
        var c = plan.Lines.Single();
        Assert.Equal(Rvt.Id(arc.Id), c.Id);
        Assert.Equal("arc", c.Kind);
        // Arc length π/2 · 2000 ≈ 3141.6 mm at 10 mm per chord gives 315 chords and so 316 points.
        Assert.Equal(316, c.Pts.Count);                            // ceil(3141.6 mm / 10) segments
        Near(2000, 0, c.Pts[0]); Near(0, 2000, c.Pts[^1]);
        double step = Math.PI / 2 / 315;
        // Tol is r(1 − cos(θ/2)) for a chord angle θ of π/2 / 315.
        Assert.Equal(2000 * (1 - Math.Cos(step / 2)), c.Tol, 6);   // sagitta of one chord
        var a = plan.Areas.Single();
        Assert.False(a.Placed);
        Assert.Equal(10, a.AreaM2, 9);
    }

    [Fact]
    public void ZoneNavShowsOnThePlanAndMarksThePlace()
    {
        var doc = new Document { Title = "Проверенный" };
        var lv = doc.Add(new Level { Name = "2", Elevation = 10 });
        // The area plan on a level at elevation 10 ft is the view to show; other is the view
        // active at first.
        var view = doc.Add(new ViewPlan { GenLevel = lv, ViewType = ViewType.AreaPlan });
        var other = doc.Add(new ViewPlan { GenLevel = lv });
        var el = doc.Add(new Level { Name = "x" });
        var ui = new UIDocument(doc) { ActiveView = other };
        var app = new UIApplication(ui);

        // The active document is a different one, so Show returns a message naming doc's title
        // instead of navigating.
        Assert.Contains("«Проверенный»", ZoneNav.Show(new UIApplication(new UIDocument(new Document())), doc, Rvt.Id(view.Id), 0, 0, 1, 1, null, null));
        // An unknown view id returns a message starting "Нет плана".
        Assert.StartsWith("Нет плана", ZoneNav.Show(app, doc, -1, 0, 0, 1, 1, null, null));

        var owner = new object();
        // A null return means success. Id 999 is not in the document, and owner is what later
        // clears the marker.
        Assert.Null(ZoneNav.Show(app, doc, Rvt.Id(view.Id), 0, 304.8, 3048, 6096, new long[] { Rvt.Id(el.Id), 999 }, new double[] { 304.8, 304.8, 700 }, owner));
        Assert.Same(view, ui.ActiveView);
        var uv = ui.GetOpenUIViews().Single(v => v.ViewId.Equals(view.Id));
        // The mm box converts to feet: 0/304.8 = 0, 304.8/304.8 = 1, 3048/304.8 = 10 and
        // 6096/304.8 = 20. Z is the level elevation, 10.
        Assert.Equal((0, 1, 10, 10, 20, 10), (uv.ZoomCorner1.X, uv.ZoomCorner1.Y, uv.ZoomCorner1.Z, uv.ZoomCorner2.X, uv.ZoomCorner2.Y, uv.ZoomCorner2.Z));
        // Only the id found in the document is selected.
        Assert.Equal(new[] { el.Id }, ui.Selection.ElementIds);
        var svc = (Autodesk.Revit.DB.ExternalService.MultiServerService)Autodesk.Revit.DB.ExternalService.ExternalServiceRegistry.GetService(
            Autodesk.Revit.DB.ExternalService.ExternalServices.BuiltInExternalServices.DirectContext3DService);
        // Show has registered exactly one Marker server with the DirectContext3D service.
        var marker = (Marker)svc.GetRegisteredServerIds().Select(svc.GetServer).Single(s => s is Marker);
        Assert.Contains(marker.GetServerId(), svc.GetActiveServerIds());
        // The marker draws on the shown plan only.
        Assert.True(marker.CanExecute(view));
        Assert.False(marker.CanExecute(other));
        Marker.Clear(app, new object());                           // someone else's clear leaves it
        Assert.True(marker.CanExecute(view));
        // Clearing with the owner given to Show removes the marker.
        Marker.Clear(app, owner);
        Assert.False(marker.CanExecute(view));
    }
}
