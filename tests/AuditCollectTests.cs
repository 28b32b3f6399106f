/*
 * Checks that AuditCollect.Collect turns a stub Revit Document into audit input, and that
 * AuditCore.Run then raises the expected issues, totals and notes. The helpers take every
 * coordinate in millimetres and build the stub elements in feet, so expected values come out as
 * round millimetre and square-metre numbers. Rect gives a zone or room an area, a perimeter, a
 * centre point and one rectangular boundary that all agree. AddWall lays a wall along a straight
 * location line, with an optional creation phase. The theories cover which walls and rooms survive
 * phase filtering, and the last test checks the unit conversion of each collected field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using XmlAgrZones.Audit;
using Xunit;

public class AuditCollectTests
{
    /// <summary>
    /// Ft is millimetres per foot and M2 is square metres per square foot, so a length in mm
    /// divided by Ft gives feet (10000 / 304.8 ≈ 32.81 ft), and an area in m² divided by M2 gives
    /// square feet.
    /// </summary>
    const double Ft = 304.8, M2 = 0.3048 * 0.3048;

    /// <summary>
    /// Converts a plan point from millimetres to the stub's feet, always at z = 0.
    /// </summary>
    static XYZ P(double xMm, double yMm) => new XYZ(xMm / Ft, yMm / Ft, 0);

    /// <summary>
    /// Reads the values as x,y pairs and joins each vertex to the next; j wraps to 0 on the last
    /// pair, so the loop closes. For example, 8 values give four segments, the last from (xy[6],
    /// xy[7]) back to (xy[0], xy[1]). An odd count runs past the array, and two equal neighbouring
    /// points make Line.CreateBound throw.
    /// </summary>
    static IList<BoundarySegment> Loop(params double[] xy)
    {
        var loop = new List<BoundarySegment>();
        for (int i = 0; i < xy.Length; i += 2)
        {
            int j = (i + 2) % xy.Length;
            loop.Add(new BoundarySegment(Line.CreateBound(P(xy[i], xy[i + 1]), P(xy[j], xy[j + 1])), ElementId.InvalidElementId));
        }
        return loop;
    }

    /// <summary>Places a zone or room on the rectangle (mm): area, perimeter, point, one boundary loop.</summary>
    static T Rect<T>(T e, double x0, double y0, double x1, double y1) where T : SpatialElement
    {
        // mm² divided by 1e6 gives m², then divided by M2 gives ft²; a 10000 × 10000 mm rectangle
        // gives 100 m², about 1076.39 ft².
        e.Area = (x1 - x0) * (y1 - y0) / 1e6 / M2;
        e.Perimeter = 2 * (x1 - x0 + y1 - y0) / Ft;
        e.Location = new LocationPoint(P((x0 + x1) / 2, (y0 + y1) / 2));
        // Vertices run (x0,y0), (x1,y0), (x1,y1), (x0,y1), which is counter-clockwise when x1 > x0
        // and y1 > y0.
        e.Boundary = new List<IList<BoundarySegment>> { Loop(x0, y0, x1, y0, x1, y1, x0, y1) };
        return e;
    }

    /// <summary>
    /// Without a created phase the wall gets InvalidElementId as its creation phase, which the
    /// phase theory below treats as a wall with no phase.
    /// </summary>
    static Wall AddWall(Document doc, WallType wt, Level lv, double x0, double y0, double x1, double y1, Phase created = null) =>
        doc.Add(new Wall { WallType = wt, LevelId = lv.Id, CreatedPhaseId = created?.Id ?? ElementId.InvalidElementId,
            Location = new LocationCurve(Line.CreateBound(P(x0, y0), P(x1, y1))) });

    static void Near(double[] expected, double[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        // Compares element by element to six decimal places, after first requiring equal lengths.
        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], 6);
    }

    [Fact]
    public void CollectThenRunRaisesWhatTheModelIsBuiltFor()
    {
        var doc = new Document { Title = "Дом" };
        var p1 = doc.Add(new Phase { Name = "Существующие" });
        var p2 = doc.Add(new Phase { Name = "Новая конструкция" });
        var l1 = doc.Add(new Level { Name = "Этаж 1", Elevation = 0 });
        var l2 = doc.Add(new Level { Name = "Этаж 2", Elevation = 3000 / Ft });
        var spp = doc.Add(new AreaScheme { Name = "СПП в ГНС" });
        var tot = doc.Add(new AreaScheme { Name = "Площадь этажа" });     // «общая» only through the window's kinds
        // СПП drawn on the wall axes (wrong: must follow the outer faces), «общая» on the inner faces (right)
        var zs = Rect(doc.Add(new Area { AreaScheme = spp, Name = "СПП", Number = "1", LevelId = l1.Id }), 0, 0, 10000, 10000);
        var zt = Rect(doc.Add(new Area { AreaScheme = tot, Name = "Общая", Number = "2", LevelId = l1.Id }), 150, 150, 9850, 9850);
        // A zone in a non-primary design option; Collect is expected to skip it, which keeps
        // ZonesTotal at 2 and produces the one-element design-option note.
        Rect(doc.Add(new Area { AreaScheme = tot, Name = "Вариант", LevelId = l1.Id, DesignOption = new DesignOption { IsPrimary = false } }), 0, 0, 5000, 5000);
        var wt = doc.Add(new WallType { Name = "НС 300", Width = 300 / Ft, Function = WallFunction.Exterior });
        double[] c = { 0, 0, 0, 10000, 10000, 10000, 10000, 0 };       // clockwise: the left-hand side is outside
        // Consecutive corner pairs give four walls; the % 8 makes the last one run from (10000, 0)
        // back to (0, 0). The first wall runs from (0, 0) to (0, 10000), so its middle is (0,
        // 5000), the point Z07 is expected at.
        var walls = Enumerable.Range(0, 4).Select(i => AddWall(doc, wt, l1, c[2 * i], c[2 * i + 1], c[(2 * i + 2) % 8], c[(2 * i + 3) % 8], p1)).ToList();
        // Created on p2, while the view below fixes p1 as the chosen phase, so this is the one
        // wall expected in the skipped-walls note; it still counts among the five in the model.
        AddWall(doc, wt, l1, 20000, 0, 25000, 0, p2);                // not yet built on the chosen phase
        var ra = Rect(doc.Add(new Room { Name = "Кухня", Number = "101", LevelId = l1.Id, PhaseId = p1.Id, UnboundedHeight = 3000 / Ft }), 150, 150, 5000, 9850);
        // Rooms ra and rb are each 4850 × 9700 mm, 47.045 m², so together 94.09 m²: more than the
        // 90 m² flat area set below, which gives the S01 value and limit.
        var rb = Rect(doc.Add(new Room { Name = "Комната", Number = "102", LevelId = l1.Id, PhaseId = p1.Id, UnboundedHeight = 3000 / Ft }), 5000, 150, 9850, 9850);
        foreach (var r in new[] { ra, rb })
        {
            r.Set("ADSK_Номер квартиры", "1");
            r.Set(AuditCollect.FlatAreaName, 90 / M2, isArea: true);
        }
        // A room on p2, expected to be skipped as another phase; this leaves RoomsTotal at 3 (ra,
        // rb, rc).
        Rect(doc.Add(new Room { Name = "Холл", Number = "103", LevelId = l1.Id, PhaseId = p2.Id, UnboundedHeight = 3000 / Ft }), 150, 150, 9850, 9850);
        var rc = Rect(doc.Add(new Room { Name = "Холл", Number = "201", LevelId = l2.Id, PhaseId = p1.Id, UnboundedHeight = 3000 / Ft }), 0, 0, 10000, 10000);
        // The view's level and phase are l1 and p1, and the first note expects p1 to be the
        // accepted phase.
        var view = doc.Add(new ViewPlan { GenLevel = l1, PhaseId = p1.Id });

        var cfg = new AuditConfig();
        // Kinds are held as ints, as the window stores them, and are cast back to SchemeKind for
        // KindOverride. Only the floor-area scheme is overridden; the summary still expects Spp
        // for the other scheme, whose kind is not set here.
        var kinds = new Dictionary<string, int> { { "Площадь этажа", (int)SchemeKind.Total } };
        var inp = AuditCollect.Collect(doc, cfg, out var notes, null, view);
        inp.KindOverride = new Dictionary<string, SchemeKind>();                  // as AuditWindow.Analyze
        foreach (var kv in kinds) inp.KindOverride[kv.Key] = (SchemeKind)kv.Value;
        var res = AuditCore.Run(inp, cfg);

        // Expected as (code, severity, element id) in this exact order: the error first, then the
        // warning, then the infos. X03 carries no element, so its id is 0.
        Assert.Equal(new[] { ("Z07", Sev.Error, zs.Id.Value), ("X03", Sev.Warn, 0L), ("S01", Sev.Info, ra.Id.Value), ("X02", Sev.Info, zt.Id.Value) },
            res.Issues.Select(i => (i.Code, i.Severity, i.ElemId)));
        var z07 = res.Issues[0];
        Assert.Equal(walls.Select(w => w.Id.Value), z07.Related);
        Assert.Equal(100, z07.Value, 6);
        Assert.Equal(25, z07.Limit);
        Assert.True(z07.HasPoint);
        // Z07's point is the middle of the first wall, at (0, 5000) mm.
        Assert.Equal(0, z07.X, 6); Assert.Equal(5000, z07.Y, 6);           // middle of the first wrong wall
        var x03 = res.Issues[1];
        Assert.Equal((l2.Id.Value, "Площадь этажа", 1.0, false), (x03.LevelId, x03.Scheme, x03.Value, x03.IsRoom));
        // 5000 is the centre of rc, which spans 0..10000 mm on level 2.
        Assert.Equal(5000, x03.X, 6);
        var s01 = res.Issues[2];
        Assert.Equal(94.09, s01.Value, 6);
        Assert.Equal(90, s01.Limit, 6);
        Assert.Equal(new[] { rb.Id.Value }, s01.Related);
        // The centre of ra: (150 + 5000) / 2 = 2575 and (150 + 9850) / 2 = 5000.
        Assert.Equal(2575, s01.X, 6); Assert.Equal(5000, s01.Y, 6);
        var x02 = res.Issues[3];
        Assert.Equal(1, x02.Value, 6);
        Assert.True(x02.HasPoint && x02.X > 150 && x02.X < 9850 && x02.Y > 150 && x02.Y < 9850);

        // The counts match the issue list: two zones (the option zone is skipped), three rooms,
        // and one error, one warning and two infos.
        Assert.Equal((2, 1, 3, 0, 1, 1, 2), (res.ZonesTotal, res.ZonesBad, res.RoomsTotal, res.RoomsBad, res.Errors, res.Warnings, res.Infos));
        // Rows come in the order listed, each with zones, zone area, rooms and rooms area rounded
        // to six places. Both rows count ra and rb (2 rooms, 94.09 m²); rc on level 2 is not among
        // them.
        Assert.Equal(new[] { ("Площадь этажа", SchemeKind.Total, 1, 94.09, 2, 94.09), ("СПП в ГНС", SchemeKind.Spp, 1, 100.0, 2, 94.09) },
            res.Summary.Select(s => (s.Scheme, s.Kind, s.Zones, Math.Round(s.ZoneArea, 6), s.Rooms, Math.Round(s.RoomsArea, 6))));
        Assert.Contains(notes, n => n.StartsWith("В проекте стадий: 2. Принята стадия «Существующие»"));
        Assert.Contains(notes, n => n.StartsWith("Стены: из 5 в модели собрано наружных (функция типа «Наружная»): 4."));
        Assert.Contains("Пропущено стен, снесённых или не построенных на принятой стадии: 1.", notes);
        Assert.Contains("Пропущено помещений другой стадии: 1.", notes);
        Assert.Contains("Пропущено элементов из неосновных вариантов конструкции (зоны, помещения, стены): 1.", notes);
        // The coefficient parameter is never set in this model, so a note about it is expected.
        Assert.Contains(notes, n => n.StartsWith("Нет параметра «ADSK_Коэффициент площади»"));
        // The flat-area parameter is set on the rooms here, so unlike the last test no S01 note
        // comes from Collect.
        Assert.DoesNotContain(notes, n => n.StartsWith("S01"));
        Assert.Contains(res.Notes, n => n.StartsWith("Z03:"));
        Assert.Contains(res.Notes, n => n.StartsWith("R04:"));
    }

    /// <summary>
    /// created and demolished are 1-based indices into P1..P3 (0 means none), and the view's phase
    /// is P2. The walls kept are those created on or before P2 and not demolished by it. When
    /// GetPhaseStatus throws, only the created phase's order decides.
    /// </summary>
    [Theory]
    [InlineData(1, 0, false, true)]     // existing
    [InlineData(2, 0, false, true)]     // new
    [InlineData(0, 0, false, true)]     // None: the wall has no phase
    [InlineData(3, 0, false, false)]    // future
    [InlineData(1, 1, false, false)]    // past
    [InlineData(1, 2, false, false)]    // demolished
    [InlineData(2, 2, false, false)]    // temporary
    [InlineData(1, 0, true, true)]      // GetPhaseStatus throws: created before the phase
    [InlineData(2, 0, true, true)]      //   created on it
    [InlineData(3, 0, true, false)]     //   created after it
    public void WallsAreKeptOnlyIfStandingOnTheChosenPhase(int created, int demolished, bool throws, bool kept)
    {
        var doc = new Document();
        var ph = new[] { "P1", "P2", "P3" }.Select(n => doc.Add(new Phase { Name = n })).ToList();
        var lv = doc.Add(new Level());
        var wt = doc.Add(new WallType { Width = 1, Function = WallFunction.Exterior });
        var w = AddWall(doc, wt, lv, 0, 0, 5000, 0, created > 0 ? ph[created - 1] : null);
        if (demolished > 0) w.DemolishedPhaseId = ph[demolished - 1].Id;
        // Replaces the stub wall's phase-status answer with one that always throws, to exercise
        // the fallback.
        if (throws) w.PhaseStatus = _ => throw new InvalidOperationException();

        var inp = AuditCollect.Collect(doc, new AuditConfig(), out var notes, null, new ViewPlan { PhaseId = ph[1].Id });

        Assert.Equal(kept ? new[] { w.Id.Value } : new long[0], inp.Walls.Select(x => x.Id));
        Assert.Equal(!kept, notes.Contains("Пропущено стен, снесённых или не построенных на принятой стадии: 1."));
    }

    /// <summary>
    /// Rooms are added as P1, P2, P3 and "-" in that order, so keptRooms lists them by insertion.
    /// The room with no phase is kept in every case; with a chosen phase the two other phased rooms
    /// are skipped.
    /// </summary>
    [Theory]
    [InlineData(3, 2, "P2 -", "«P2»")]          // the active view's phase
    [InlineData(3, 0, "P3 -", "«P3»")]          // a view without a phase: the last one
    [InlineData(0, 0, "P1 P2 P3 -", "Стадию определить не удалось")]
    public void RoomsOfOtherPhasesAreSkipped(int phases, int viewPhase, string keptRooms, string note)
    {
        var doc = new Document();
        var ph = Enumerable.Range(1, phases).Select(i => doc.Add(new Phase { Name = "P" + i })).ToList();
        var lv = doc.Add(new Level());
        foreach (int i in new[] { 1, 2, 3, 0 })
            Rect(doc.Add(new Room { Name = i > 0 ? "P" + i : "-", LevelId = lv.Id,
                PhaseId = i == 0 ? ElementId.InvalidElementId : i <= phases ? ph[i - 1].Id : new ElementId(100 + i) }), 0, 0, 1000, 1000);
        var view = new ViewPlan { PhaseId = viewPhase > 0 ? ph[viewPhase - 1].Id : ElementId.InvalidElementId };

        var inp = AuditCollect.Collect(doc, new AuditConfig(), out var notes, null, view);

        Assert.Equal(keptRooms, string.Join(" ", inp.Rooms.Select(r => r.Name)));
        Assert.Contains(notes, n => n.Contains(note));
        Assert.Equal(phases > 0, notes.Contains("Пропущено помещений другой стадии: 2."));
    }

    [Fact]
    public void LengthsComeInMillimetresAndAreasInSquareMetres()
    {
        var doc = new Document();
        // Elevation is 10 ft but ProjectElevation is 0, and the expected ElevMm of 0 follows
        // ProjectElevation.
        var lv = doc.Add(new Level { Name = "1", Elevation = 10, ProjectElevation = 0 });     // survey offset of 10 ft
        var sch = doc.Add(new AreaScheme { Name = "Общая площадь" });
        // 5000 × 4000 mm gives 20 m², and a perimeter of 2 × 9000 = 18000 mm.
        var z = Rect(doc.Add(new Area { AreaScheme = sch, LevelId = lv.Id, Number = "1" }), 0, 0, 5000, 4000);
        z.Set("АГР_Площадь", 20 / M2, isArea: true);
        z.Set("ДГП_Площадь", 19.5);                                                        // not an area spec: as is
        // 1000..3000 × 1000..2000 mm gives the centre (2000, 1500) and 2 m², with a height of 2700
        // mm.
        var r = Rect(doc.Add(new Room { LevelId = lv.Id, Number = "1", UnboundedHeight = 2700 / Ft }), 1000, 1000, 3000, 2000);
        // Only the alternative flat-area name is set, as the text "45,5 м²" with a decimal comma;
        // 45.5 is expected back.
        r.Set(AuditCollect.FlatAreaAltName, "45,5 м²");
        r.Set("АГР_Номер квартиры", "12");
        r.Set(AuditCollect.CoefName, 0.5);
        // A blank corpus value, so the expected corpus "К2" comes from the other parameter.
        r.Set("АГР_Корпус", " ");
        r.Set("ДГП_Номер объекта (корпуса)", "К2");
        var wt = doc.Add(new WallType { Width = 250 / Ft, Function = WallFunction.Exterior,
            Structure = new CompoundStructure(new[] { new CompoundStructureLayer(100 / Ft), new CompoundStructureLayer(200 / Ft) }) });
        // Value 2 of Revit's wall location-line parameter is the exterior finish face. The wall
        // runs along +y, and the axis is expected to move to x = 150, half of the 300 mm layer
        // total, so its exterior is on the −x side.
        AddWall(doc, wt, lv, 0, 0, 0, 10000).Set(BuiltInParameter.WALL_KEY_REF_PARAM, 2);  // located on its exterior face

        var inp = AuditCollect.Collect(doc, new AuditConfig(), out var notes);

        Assert.Equal(0, inp.Levels.Single().ElevMm, 6);
        var az = inp.Zones.Single();
        Assert.Equal(20, az.AreaM2, 9);
        Assert.Equal(18000, az.PerimeterMm, 6);
        Near(new double[] { 0, 0, 5000, 0, 5000, 4000, 0, 4000 }, az.Loops.Single().Xy);
        Assert.Equal(20, az.AreaParams["АГР_Площадь"], 9);
        Assert.Equal(19.5, az.AreaParams["ДГП_Площадь"]);
        var ar = inp.Rooms.Single();
        Assert.Equal((2700, 2000, 1500, 2), (Math.Round(ar.HeightMm, 6), Math.Round(ar.CenterX, 6), Math.Round(ar.CenterY, 6), Math.Round(ar.AreaM2, 9)));
        Assert.Equal((45.5, 0.5, "12", "К2"), (ar.FlatAreaM2, ar.AreaCoef, ar.FlatNumber, ar.Corpus));
        var aw = inp.Walls.Single();
        Assert.Equal(300, aw.ThicknessMm, 6);                                              // layers, wider than the type
        Near(new double[] { 150, 0, 150, 10000 }, aw.Axis);                                // moved to mid-thickness, inward
        // 3048 mm is 10 ft, the expected top; the base is 0.
        Assert.Equal((0, 3048, 1), (Math.Round(aw.BaseElevMm, 6), Math.Round(aw.TopElevMm, 6), aw.ExtSign));
        Assert.Contains(notes, n => n.StartsWith("Линия привязки пересчитана к середине толщины у 1 "));
        Assert.Contains(notes, n => n.StartsWith("S01: параметра «ADSK_Площадь квартиры» нет"));
    }
}
