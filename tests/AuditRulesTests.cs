/*
 * Builds audit inputs in code from rectangular zones, rooms, levels and walls, runs AuditCore.Run
 * on them and checks what each rule code reports. A test may run with the default AuditConfig or
 * with codes disabled. Coordinates are millimetres and areas square metres, so a 10000 × 10000
 * rectangle is 100 m². The Zone and Room helpers derive area, perimeter and centre from the same
 * rectangle as the outline, so only the fields a test changes on purpose disagree. The tests check
 * the issues, the notes written when a rule has nothing to work on, the ordering and counters of
 * the result, and the per-level summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XmlAgrZones.Audit;
using Xunit;

public class AuditRulesTests
{
    /// <summary>
    /// These scheme names are used as zone SchemeName values; the X04 test expects TOT to be
    /// summarised as SchemeKind.Total and SPP as SchemeKind.Spp.
    /// </summary>
    const string SPP = "СПП в ГНС", TOT = "Общая площадь", APT = "Площадь квартир", NR = "Нежилая площадь", OTH = "Прочее";

    /// <summary>
    /// Lists the corners as flat x,y pairs in the order (x0,y0), (x1,y0), (x1,y1), (x0,y1), which
    /// runs counterclockwise when y points up.
    /// </summary>
    internal static Ring Rect(double x0, double y0, double x1, double y1) => new Ring { Xy = new[] { x0, y0, x1, y0, x1, y1, x0, y1 } };

    /// <summary>
    /// Area is mm² / 1e6 and the perimeter is 2 × (width + height) in mm; for example, 0..5000 ×
    /// 0..5000 gives 25 m² and 20000 mm, on level 1 with an empty corpus.
    /// </summary>
    static AZone Zone(long id, string scheme, double x0, double y0, double x1, double y1, long lv = 1, string name = null, string corpus = "") =>
        new AZone { Id = id, SchemeName = scheme, LevelId = lv, Name = name ?? "З" + id, Corpus = corpus,
            AreaM2 = (x1 - x0) * (y1 - y0) / 1e6, PerimeterMm = 2 * (x1 - x0 + y1 - y0), Loops = { Rect(x0, y0, x1, y1) } };

    /// <summary>
    /// Height is 3000 mm and the number is the id as text, so rooms only share a number where a
    /// test sets one.
    /// </summary>
    static ARoom Room(long id, double x0, double y0, double x1, double y1, long lv = 1, string name = "Комната") =>
        new ARoom { Id = id, LevelId = lv, Name = name, Number = id.ToString(), AreaM2 = (x1 - x0) * (y1 - y0) / 1e6,
            HeightMm = 3000, Loops = { Rect(x0, y0, x1, y1) }, CenterX = (x0 + x1) / 2, CenterY = (y0 + y1) / 2 };

    /// <summary>
    /// Adds hole rings to the outline and lowers AreaM2 by their signed areas, keeping the stored
    /// area consistent with the outline so that Z02 stays quiet; Rect(1000, 1000, 2000, 2000) takes
    /// off 1 m².
    /// </summary>
    static AZone Holes(AZone z, params Ring[] holes)
    {
        z.Loops.AddRange(holes);
        z.AreaM2 -= holes.Sum(h => AuditGeom.SignedArea(h.Xy)) / 1e6;
        return z;
    }

    /// <summary>
    /// Sorts the arguments by runtime type into the input's lists; a string becomes a scheme name
    /// with no zones of its own, and any other type is dropped.
    /// </summary>
    static AuditInput In(params object[] items)
    {
        var inp = new AuditInput();
        foreach (object o in items)
        {
            if (o is ALevel l) inp.Levels.Add(l);
            else if (o is AZone z) inp.Zones.Add(z);
            else if (o is ARoom r) inp.Rooms.Add(r);
            else if (o is AWall w) inp.Walls.Add(w);
            else if (o is string s) inp.AllSchemeNames.Add(s);
        }
        return inp;
    }

    /// <summary>
    /// Off disables the given codes, Run falls back to a default config, and Of keeps the issues of
    /// one code in the order the result lists them.
    /// </summary>
    static AuditConfig Off(params string[] codes) => new AuditConfig { Disabled = new HashSet<string>(codes) };
    static AuditResult Run(AuditInput inp, AuditConfig cfg = null) => AuditCore.Run(inp, cfg ?? new AuditConfig());
    static List<Issue> Of(AuditResult r, string code) => r.Issues.Where(i => i.Code == code).ToList();

    [Fact]
    public void Z01_UnplacedEmptyAndOutlinelessZones()
    {
        // Zone 2 is unplaced, zone 3 has zero area, zone 4 has no loops, and zone 5 has a ring
        // whose three points all lie on the x axis; zone 1 is valid and must not appear.
        var unplaced = Zone(2, OTH, 0, 0, 5000, 5000); unplaced.Placed = false;
        var zero = Zone(3, OTH, 0, 0, 5000, 5000); zero.AreaM2 = 0;
        var noLoops = Zone(4, OTH, 0, 0, 5000, 5000); noLoops.Loops.Clear();
        var flat = Zone(5, OTH, 0, 0, 5000, 5000); flat.Loops = new List<Ring> { new Ring { Xy = new double[] { 0, 0, 1000, 0, 2000, 0 } } };
        var r = Run(In(Zone(1, OTH, 0, 0, 5000, 5000), unplaced, zero, noLoops, flat));
        var z01 = Of(r, "Z01");
        Assert.Equal(new long[] { 2, 3, 4, 5 }, z01.Select(i => i.ElemId));
        Assert.All(z01, i => Assert.Equal((Sev.Error, false), (i.Severity, i.HasPoint)));
        // Zones 4 and 5 get the same text, so a ring with no area is treated like a missing
        // outline.
        Assert.Equal(new[] { "не размещена", "равна нулю", "нет контуров", "нет контуров" },
            z01.Select(i => new[] { "не размещена", "равна нулю", "нет контуров" }.First(i.Text.Contains)));
    }

    [Theory]
    [InlineData(2000, 0.04, false)]     // 4 m²: within 0.05 m²
    [InlineData(2000, 0.06, true)]      //   the 0.5 % would be 0.02 m²
    [InlineData(10000, 0.45, false)]    // 100 m²: within 0.5 %
    [InlineData(10000, -0.55, true)]
    public void Z02_RevitAreaAgainstOutlineWithinAbsoluteOrPercent(double side, double delta, bool error)
    {
        var z = Zone(1, OTH, 0, 0, side, side);
        // gauss is the outline area before the stored area is shifted; side 2000 with delta 0.06
        // gives Value 4.06 against Limit 4.
        double gauss = z.AreaM2;
        z.AreaM2 += delta;
        var i = Of(Run(In(z)), "Z02").SingleOrDefault();
        Assert.Equal(error, i != null);
        if (error) Assert.Equal((Sev.Error, z.AreaM2, gauss), (i.Severity, i.Value, Math.Round(i.Limit, 9)));
    }

    [Fact]
    public void Z03R03_AreaCopiesAgainstAreaOrNoteWhenNoneAreSet()
    {
        // z1's 100.01 passes and its 99.9 fails against the 100 m² outline, and z2's 100.015
        // passes too, so the default tolerance lets through 0.015 m² but not 0.1.
        var z1 = Zone(1, OTH, 0, 0, 10000, 10000);
        z1.AreaParams["ДГП_Площадь"] = 100.01;
        z1.AreaParams["агр_площадь"] = 99.9;                 // name matched case-insensitively
        var z2 = Zone(2, OTH, 20000, 0, 30000, 10000);
        z2.AreaParams["АГР_Площадь"] = 100.015;
        // z3 is unplaced, and its copy of 5 m² against 1 m² is not reported.
        var z3 = Zone(3, OTH, 0, 0, 1000, 1000); z3.Placed = false; z3.AreaParams["АГР_Площадь"] = 5;
        // r1's 20.5 against 20 m² fails and r2's 19.99 passes.
        var r1 = Room(4, 0, 0, 4000, 5000); r1.AreaParams["ДГП_Площадь"] = 20.5;
        var r2 = Room(5, 0, 0, 4000, 5000); r2.AreaParams["ДГП_Площадь"] = 19.99;
        var res = Run(In(z1, z2, z3, r1, r2));
        var z03 = Of(res, "Z03").Single();
        Assert.Equal((1L, Sev.Error, 99.9, 100.0), (z03.ElemId, z03.Severity, z03.Value, z03.Limit));
        var r03 = Of(res, "R03").Single();
        Assert.Equal((4L, Sev.Error, 20.5, 20.0), (r03.ElemId, r03.Severity, r03.Value, r03.Limit));
        Assert.DoesNotContain(res.Notes, n => n.StartsWith("Z03") || n.StartsWith("R03"));

        // The unplaced z3 still holds an area parameter, yet the Z03 note appears, so only placed
        // zones decide whether zones have these parameters at all.
        var bare = Run(In(Zone(1, OTH, 0, 0, 1000, 1000), z3, Room(4, 0, 0, 100, 100)));
        Assert.Contains(bare.Notes, n => n.StartsWith("Z03: у зон нет параметров"));
        Assert.Contains(bare.Notes, n => n.StartsWith("R03: у помещений нет параметров"));
    }

    [Fact]
    public void Z04_SmallHugeAndSlitZones()
    {
        var strip = Zone(2, OTH, 0, 0, 200, 50000); strip.PerimeterMm = 0;     // perimeter from the rings
        var square = Zone(3, OTH, 0, 0, 10000, 10000); square.PerimeterMm = 0;
        var longPerim = Zone(5, OTH, 0, 0, 10000, 10000); longPerim.PerimeterMm = 1e6;  // Revit's perimeter wins
        // Zone 1 is 0.25 m², the strip is 10 m² with a ring perimeter of 100400 mm, zone 4 is
        // 22500 m², and longPerim is 100 m² with a 1e6 mm perimeter; the square with 40000 mm
        // passes.
        var r = Run(In(Zone(1, OTH, 0, 0, 500, 500), strip, square, Zone(4, OTH, 0, 0, 150000, 150000), longPerim));
        Assert.Equal(new long[] { 1, 2, 4, 5 }, Of(r, "Z04").Select(i => i.ElemId));
        Assert.All(Of(r, "Z04"), i => Assert.Equal(Sev.Warn, i.Severity));
    }

    [Fact]
    public void Z05_HolesBySizeClassOrOneNoteOnTheFirstFloorOfSpp()
    {
        // Levels are told apart only by elevation, and the level at 0 gets the single summarised
        // issue whose title names the first above-ground floor.
        var under = new ALevel { Id = 9, ElevMm = -3000 };
        var first = new ALevel { Id = 10, ElevMm = 0 };
        var upper = new ALevel { Id = 11, ElevMm = 3000 };
        // The holes of z1 are 1, 4 and 49 m², and the 1 m² island inside the big hole must not be
        // reported.
        var z1 = Holes(Zone(1, SPP, 0, 0, 20000, 20000, 11), Rect(1000, 1000, 2000, 2000), Rect(3000, 1000, 5000, 3000),
            Rect(8000, 8000, 15000, 15000), Rect(11000, 11000, 12000, 12000));       // the last one: an island in the big hole
        var z2 = Holes(Zone(2, SPP, 0, 0, 20000, 20000, 10), Rect(1000, 1000, 2000, 2000), Rect(3000, 1000, 5000, 3000));
        var z3 = Holes(Zone(3, APT, 0, 0, 20000, 20000, 11), Rect(1000, 1000, 2000, 2000));
        var z4 = Holes(Zone(4, SPP, 0, 0, 20000, 20000, 9), Rect(1000, 1000, 2000, 2000));
        var z05 = Of(Run(In(under, first, upper, z1, z2, z3, z4)), "Z05");
        // z4, on the level below ground, reports its 1 m² hole on its own; z2 gives a single issue
        // whose Value 5 is its holes' 1 + 4 m². z1's holes follow one by one, in order of
        // elevation, and the APT zone z3 raises nothing.
        Assert.Equal(new[] { (4L, 1.0), (2L, 5.0), (1L, 1.0), (1L, 4.0), (1L, 49.0) }, z05.Select(i => (i.ElemId, Math.Round(i.Value, 9))));
        Assert.Equal("Отверстия в СПП 1-го надземного этажа", z05[1].Title);
        Assert.All(z05, i => Assert.Equal(Sev.Info, i.Severity));
        // Each hole issue is placed inside its own hole.
        Assert.True(z05[4].X > 8000 && z05[4].X < 15000 && z05[4].Y > 8000 && z05[4].Y < 15000);
        Assert.True(z05[3].X > 3000 && z05[3].X < 5000 && z05[3].Y > 1000 && z05[3].Y < 3000);
    }

    [Fact]
    public void Z06_OverlapInOneSchemeAndLevelOnly()
    {
        // Zone 7 shares zone 3's footprint under another scheme, and zone 8 shares it on level 2,
        // so neither is paired with zone 3.
        var r = Run(In(Zone(3, TOT, 0, 0, 10000, 10000), Zone(1, TOT, 20000, 0, 30000, 10000),
            Zone(2, TOT, 5000, 0, 15000, 10000),                 // overlaps 3 by 50 m²; found only with zones sorted by x
            Zone(6, TOT, 29995, 0, 40000, 10000),                // overlaps 1 by 0.05 m² ≤ 0.1
            Zone(7, OTH, 0, 0, 10000, 10000), Zone(8, TOT, 0, 0, 10000, 10000, 2)));
        var i = Of(r, "Z06").Single();
        // The 50 m² is the 5000 × 10000 mm overlap; the issue is reported on zone 2, with zone 3
        // as related.
        Assert.Equal((2L, Sev.Error, 50.0), (i.ElemId, i.Severity, Math.Round(i.Value, 6)));
        Assert.Equal(new long[] { 3 }, i.Related);
        Assert.True(i.HasPoint && i.X > 5000 && i.X < 10000 && i.Y > 0 && i.Y < 10000);
    }

    static IEnumerable<AWall> Square(bool ccw, double bottom = 0, double top = 3000)
    {
        // The corners (0,0), (0,10000), (10000,10000), (10000,0) run clockwise when y points up.
        double[] c = { 0, 0, 0, 10000, 10000, 10000, 10000, 0 };
        for (int k = 0; k < 4; k++)
        {
            // Axis k joins corner k to corner k + 1, and the % 8 makes k = 3 join (10000, 0) back
            // to (0, 0).
            double[] a = { c[2 * k], c[2 * k + 1], c[(2 * k + 2) % 8], c[(2 * k + 3) % 8] };
            // ccw reverses each axis and flips ExtSign, so both forms put the exterior on the same
            // side. With thickness 300, the outer faces lie 150 mm outside the axis square and the
            // inner faces 150 mm inside it.
            yield return new AWall { Id = 100 + k, LevelId = 1, Exterior = true, ThicknessMm = 300, BaseElevMm = bottom, TopElevMm = top,
                Axis = ccw ? new[] { a[2], a[3], a[0], a[1] } : a, ExtSign = ccw ? -1 : 1 };
        }
    }

    [Theory]
    [InlineData(SPP, 150, false, null)]          // outer faces
    [InlineData(SPP, 150, true, null)]
    [InlineData(SPP, 0, false, "Error")]         // axes
    [InlineData(SPP, 0, true, "Error")]
    [InlineData(SPP, -150, false, "Error")]      // inner faces
    [InlineData(TOT, -150, true, null)]
    [InlineData(TOT, 150, false, "Error")]
    [InlineData(NR, 0, false, "Error")]
    [InlineData(TOT, -250, false, "Warn")]       // between faces: 100 mm inside
    [InlineData(APT, 0, false, null)]            // not checked
    public void Z07_OutlineAgainstWallFaces(string scheme, double outward, bool ccw, string sev)
    {
        // outward grows the zone on every side: 150 puts the outline on the outer faces, −150 on
        // the inner faces, and −250 100 mm inside the inner faces.
        var inp = In(Zone(1, scheme, -outward, -outward, 10000 + outward, 10000 + outward));
        inp.Walls.AddRange(Square(ccw));
        var i = Of(Run(inp), "Z07").SingleOrDefault();
        Assert.Equal(sev, i?.Severity.ToString());
        // Every error case, in either wall orientation, relates all four walls of the square.
        if (sev == "Error") Assert.Equal((100.0, 25.0, 4), (Math.Round(i.Value, 6), i.Limit, i.Related.Count));
        if (sev == "Warn") Assert.Equal((0.0, 5.0), (i.Value, i.Limit));
    }

    [Fact]
    public void Z07_NotesForUnreadOutlinesZonesWithoutWallsAndNoWalls()
    {
        // Zone 2's stored area is 1 m² above its outline, so it goes into the note about outlines
        // that could not be read rather than into the wall check.
        var bad = Zone(2, TOT, 150, 150, 9850, 9850); bad.AreaM2 += 1;
        var inp = In(Zone(1, TOT, 150, 150, 9850, 9850), bad);
        inp.Walls.AddRange(Square(false, -3000, 500));           // walls of the storey below
        var r = Run(inp);
        Assert.Empty(Of(r, "Z07"));
        // Only zone 1 is counted as lacking exterior walls, since the walls lie on another storey.
        Assert.Contains(r.Notes, n => n.StartsWith("Z07: у 1 зон площадь по контуру не совпадает"));
        Assert.Contains(r.Notes, n => n.StartsWith("Z07: у 1 зон схем СПП/общая/нежилая нет наружных стен"));
        Assert.DoesNotContain(r.Notes, n => n.StartsWith("Z07: в данных нет наружных стен"));
        Assert.DoesNotContain(Run(inp, Off("Z07")).Notes, n => n.StartsWith("Z07"));
        foreach (var w in inp.Walls) w.Exterior = false;
        // Once no wall is exterior, the data-wide note appears instead.
        Assert.Contains(Run(inp).Notes, n => n.StartsWith("Z07: в данных нет наружных стен"));
    }

    [Fact]
    public void Z08_EmptyOrDifferingRequiredParameters()
    {
        var z1 = Zone(1, OTH, 0, 0, 1000, 1000);
        // "" and " " both count as empty and give the Error that names the corpus. Section 1
        // against 2 gives the Warn. "A1" against "a1" gives nothing, so that pair is compared
        // ignoring letter case.
        z1.Params["АГР_Корпус"] = ""; z1.Params["ДГП_Номер объекта (корпуса)"] = " ";
        z1.Params["АГР_Секция"] = "1"; z1.Params["ДГП_Номер подобъекта (секции)"] = "2";
        z1.Params["АГР_Код помещения и зоны МССК"] = "A1"; z1.Params["ДГП_Код помещения и зоны МССК"] = "a1";
        var z2 = Zone(2, OTH, 0, 0, 1000, 1000);
        // z2 sets only one parameter of one pair and raises no issue.
        z2.Params["АГР_Корпус"] = "К1";
        var z08 = Of(Run(In(z1, z2)), "Z08");
        Assert.Equal(new[] { (1L, Sev.Error), (1L, Sev.Warn) }, z08.Select(i => (i.ElemId, i.Severity)));
        Assert.Contains("корпус", z08[0].Text);
        Assert.DoesNotContain("секция", z08[0].Text);
        Assert.Contains("секция", z08[1].Text);
        Assert.DoesNotContain("МССК", z08[1].Text);
    }

    [Theory]
    [InlineData(null, 0, SPP, null)]
    [InlineData(null, -3000, SPP, "СПП на подземном уровне")]
    [InlineData("Да", 0, SPP, "СПП на подземном уровне")]
    [InlineData("Да", -3000, SPP, "СПП на подземном уровне")]
    [InlineData("Нет", -3000, SPP, "Флаг подземного этажа не совпадает с отметкой")]
    [InlineData("Нет", 0, SPP, null)]
    [InlineData(null, -3000, TOT, null)]
    public void Z09_SppUndergroundByFlagOrElevation(string flag, double elev, string scheme, string title)
    {
        var z = Zone(1, scheme, 0, 0, 1000, 1000);
        if (flag != null) z.Params["АГР_Подземный этаж"] = flag;
        // An SPP zone is reported when the flag is set or the level lies below −1000 mm. The flag
        // that denies it, on a level at −3000, gives the mismatch title instead, and TOT zones are
        // not checked.
        var i = Of(Run(In(new ALevel { Id = 1, ElevMm = elev }, z)), "Z09").SingleOrDefault();
        Assert.Equal(title, i?.Title);
        // Value is always the level elevation, even when the flag alone raised the issue, as in
        // the case at 0.
        if (i != null) Assert.Equal((Sev.Warn, elev, -1000.0), (i.Severity, i.Value, i.Limit));
    }

    [Fact]
    public void Z10_LevelAreaFarFromTheMedianOfThreeOrMoreLevels()
    {
        var zones = new List<object>();
        // The level totals are 100, 100, 100, 100, 50 and 250 m², whose median is 100. Levels 5
        // and 6 stand out and are reported on their first zone, 5 and 10. The OTH zones span only
        // two levels and are not checked.
        double[] heights = { 10000, 10000, 10000, 10000, 5000 };          // ×10 m: 100, 100, 100, 100, 50 m²
        for (int k = 0; k < heights.Length; k++) zones.Add(Zone(k + 1, TOT, 0, 0, 10000, heights[k], k + 1));
        zones.Add(Zone(10, TOT, 0, 0, 10000, 15000, 6));                   // level 6: 150 + 100 m²
        zones.Add(Zone(11, TOT, 20000, 0, 30000, 10000, 6));
        zones.Add(Zone(12, OTH, 0, 0, 10000, 10000, 1));                   // two levels only
        zones.Add(Zone(13, OTH, 0, 0, 100000, 10000, 2));
        var z10 = Of(Run(In(zones.ToArray())), "Z10");
        Assert.Equal(new[] { (5L, 50.0, 100.0), (10L, 250.0, 100.0) }, z10.Select(i => (i.ElemId, Math.Round(i.Value, 6), i.Limit)).OrderBy(t => t.Item1));
        Assert.All(z10, i => Assert.Equal(Sev.Info, i.Severity));
    }

    [Fact]
    public void Z11_SameNameInSchemeLevelCorpusAndSection()
    {
        // Zone 3 is in another section and zone 4 is unplaced; the empty names of zones 5 and 6
        // are never compared.
        var other = Zone(3, OTH, 0, 0, 1000, 1000, name: "Кв"); other.Section = "2";
        var unplaced = Zone(4, OTH, 0, 0, 1000, 1000, name: "Кв"); unplaced.Placed = false;
        var r = Run(In(Zone(1, OTH, 0, 0, 1000, 1000, name: "Кв"), Zone(2, OTH, 0, 0, 1000, 1000, name: "Кв"), other, unplaced,
            Zone(5, OTH, 0, 0, 1000, 1000, name: ""), Zone(6, OTH, 0, 0, 1000, 1000, name: "")));
        var i = Of(r, "Z11").Single();
        Assert.Equal((1L, Sev.Warn), (i.ElemId, i.Severity));
        Assert.Equal(new long[] { 2 }, i.Related);
    }

    [Fact]
    public void R01R05R06_UnplacedRoomsDuplicateNumbersOddAreas()
    {
        // Rooms 1 and 6 are unplaced and room 2 has zero area, so all three get R01.
        var unplaced = Room(1, 0, 0, 1000, 1000); unplaced.Placed = false;
        var zero = Room(2, 0, 0, 1000, 1000); zero.AreaM2 = 0;
        var a = Room(3, 0, 0, 2000, 2000); a.Number = "101";
        // " 101 " matches "101" after trimming, so R05 links rooms 3 and 4. Room 5 is in another
        // section and room 6 is unplaced, so neither joins them.
        var b = Room(4, 0, 0, 2000, 2000); b.Number = " 101 ";
        var c = Room(5, 0, 0, 2000, 2000); c.Number = "101"; c.Section = "2";
        var d = Room(6, 0, 0, 2000, 2000); d.Number = "101"; d.Placed = false;
        // Room 7 is 0.4 m², below the 0.5 minimum, and room 8 is 6000 m², above the 5000 maximum.
        var r = Run(In(unplaced, zero, a, b, c, d, Room(7, 0, 0, 400, 1000), Room(8, 0, 0, 60000, 100000)));
        Assert.Equal(new long[] { 1, 2, 6 }, Of(r, "R01").Select(i => i.ElemId).OrderBy(x => x));
        Assert.All(Of(r, "R01"), i => Assert.Equal(Sev.Error, i.Severity));
        var r05 = Of(r, "R05").Single();
        Assert.Equal((3L, Sev.Warn), (r05.ElemId, r05.Severity));
        Assert.Equal(new long[] { 4 }, r05.Related);
        Assert.Equal(new[] { (7L, 0.4, 0.5), (8L, 6000.0, 5000.0) }, Of(r, "R06").Select(i => (i.ElemId, Math.Round(i.Value, 9), i.Limit)));
    }

    [Fact]
    public void R02R04_RoomsAgainstTheTotalZone()
    {
        var low = Room(1, 1000, 1000, 4000, 4000); low.HeightMm = 1500;
        var lowOut = Room(7, 20000, 0, 22000, 2000); lowOut.HeightMm = 1500;      // in no zone: R02 but no R04
        // A height of 0 keeps room 8 out of R04, while room 1's 1500 mm falls below the 1800 limit
        // of the TOT zone around it.
        var noHeight = Room(8, 1000, 5000, 4000, 8000); noHeight.HeightMm = 0;
        var r = Run(In(Zone(100, TOT, 0, 0, 10000, 10000), low, lowOut, noHeight,
            Room(2, 6000, 1000, 10030, 3000),                       // out by 30 mm ≤ 50
            Room(3, 8000, 4000, 11000, 6000),                       // out by 2 m²
            Room(4, 9000, 7000, 10200, 7400),                       // out by 0.08 m²
            Room(5, 9000, 8000, 13000, 9000, name: "Балкон")));
        var r02 = Of(r, "R02").OrderBy(i => i.ElemId).ToList();
        Assert.Equal(new[] { (3L, Sev.Error, 2.0), (4L, Sev.Warn, 0.08), (7L, Sev.Error, 4.0) },
            r02.Select(i => (i.ElemId, i.Severity, Math.Round(i.Value, 6))));
        // Room 3 sticks out by 1000 × 2000 mm = 2 m² (an Error), and room 4 by 200 × 400 mm = 0.08
        // m² (a Warn). The balcony, though partly outside, raises nothing, and room 3's point is
        // expected at (11000, 4000).
        Assert.Equal(("Помещение частично вне зоны", 11000.0, 4000.0, 50.0), (r02[0].Title, r02[0].X, r02[0].Y, r02[0].Limit));
        Assert.Equal("Помещение вне зоны", r02[2].Title);
        var r04 = Of(r, "R04").Single();
        Assert.Equal((1L, Sev.Warn, 1500.0, 1800.0, TOT), (r04.ElemId, r04.Severity, r04.Value, r04.Limit, r04.Scheme));
    }

    [Theory]
    [InlineData(SPP, 90, 1.0, "Error", 1.0)]
    [InlineData(SPP, 99, 1.0, null, 0)]          // within ExtraTol
    [InlineData(SPP, 140, 1.0, "Warn", 1.3)]
    [InlineData(SPP, 105, 1.1, "Error", 1.1)]    // minimum above 1: the limit is still the minimum
    [InlineData(APT, 103, 1.0, "Error", 1.02)]
    [InlineData(APT, 101, 1.0, null, 0)]
    [InlineData(NR, 103, 1.0, "Error", 1.02)]
    public void X01_SchemeSumAgainstTotal(string scheme, double area, double sppMin, string sev, double limit)
    {
        // Zone 2 is 10000 mm wide and area × 100 mm high, so its area in m² equals area, and Value
        // is its ratio to the 100 m² total zone. For example, SPP at 140 gives 1.4, which is above
        // the 1.3 warning limit.
        var r = Run(In(Zone(1, TOT, 0, 0, 10000, 10000), Zone(2, scheme, 0, 0, 10000, area * 100)), new AuditConfig { SppTotalMin = sppMin });
        var i = Of(r, "X01").SingleOrDefault();
        Assert.Equal(sev, i?.Severity.ToString());
        if (i == null) return;
        // The issue sits on the scheme zone, with the total zone as related.
        Assert.Equal((2L, area / 100, limit), (i.ElemId, Math.Round(i.Value, 9), i.Limit));
        Assert.Equal(new long[] { 1 }, i.Related);
    }

    [Fact]
    public void X01_PerCorpusOnlyWhenBothSchemesHaveTheSameCorpora()
    {
        // Both schemes have corpora 1 and 2, so corpus 1 is checked on its own: 90 m² against 100
        // m² gives 0.9.
        var r = Run(In(Zone(1, TOT, 0, 0, 10000, 10000, corpus: "1"), Zone(2, TOT, 0, 0, 10000, 10000, corpus: "2"),
            Zone(3, SPP, 0, 0, 10000, 9000, corpus: "1"), Zone(4, SPP, 0, 0, 10000, 12000, corpus: "2")));
        var i = Of(r, "X01").Single();                          // the level sums, 210 against 200, would pass
        Assert.Equal((3L, Sev.Error, 0.9), (i.ElemId, i.Severity, Math.Round(i.Value, 9)));
        Assert.Contains("по уровню и корпусу «1»", i.Text);

        // Here SPP has only corpus 1, so the corpora differ and the level sums are compared
        // instead: 150 m² against 200 m² gives 0.75.
        r = Run(In(Zone(1, TOT, 0, 0, 10000, 10000, corpus: "1"), Zone(2, TOT, 0, 0, 10000, 10000, corpus: "2"),
            Zone(3, SPP, 0, 0, 10000, 15000, corpus: "1")));
        i = Of(r, "X01").Single();                              // corpus 1 alone, 150 against 100, would warn
        Assert.Equal((Sev.Error, 0.75), (i.Severity, Math.Round(i.Value, 9)));
        Assert.Contains("(по уровню;", i.Text);
    }

    [Theory]
    [InlineData(103, 0, "Error", 1.0)]
    [InlineData(101, 0, "Info", double.NaN)]
    [InlineData(40, 0, "Warn", 0.5)]
    [InlineData(60, 50, "Info", double.NaN)]       // the balcony is not counted
    public void X02_ShareOfRoomsInTheTotalZone(double rooms, double balcony, string sev, double limit)
    {
        // The outline is 64 m², but AreaM2 is overwritten, so the share is rooms / 100. The
        // balcony's 50 m² would lift the 60 m² case to 1.1, yet it stays at 0.6.
        var room = Room(2, 1000, 1000, 9000, 9000); room.AreaM2 = rooms;
        var b = Room(3, 1000, 1000, 2000, 2000, name: "Балкон"); b.AreaM2 = balcony;
        var i = Of(Run(In(Zone(1, TOT, 0, 0, 10000, 10000), room, b)), "X02").Single();
        Assert.Equal((1L, sev, rooms / 100, limit), (i.ElemId, i.Severity.ToString(), Math.Round(i.Value, 9), i.Limit));
    }

    [Fact]
    public void X03_LevelsWithoutTotalZonesAndEmptyTotalZones()
    {
        // With no TOT scheme in the project there is no X03 issue, only a note.
        var rooms = new object[] { Zone(1, SPP, 0, 0, 10000, 10000), Room(2, 1000, 1000, 2000, 2000), Room(3, 3000, 1000, 4000, 2000) };
        var r = Run(In(rooms));
        Assert.Empty(Of(r, "X03"));
        Assert.Contains(r.Notes, n => n.StartsWith("X03: в проекте нет схемы «общая площадь»"));

        r = Run(In(rooms.Append(TOT).ToArray()));                // the scheme exists, with no zones
        var i = Of(r, "X03").Single();
        // The issue belongs to level 1 rather than to an element, and its Value 2 counts the rooms
        // on that level.
        Assert.Equal((0L, false, 1L, TOT, 2.0, Sev.Warn), (i.ElemId, i.IsRoom, i.LevelId, i.Scheme, i.Value, i.Severity));

        // Zone 1 holds room 2, so only the empty zone 4 is reported.
        r = Run(In(Zone(1, TOT, 0, 0, 10000, 10000), Zone(4, TOT, 20000, 0, 30000, 10000), Room(2, 1000, 1000, 2000, 2000)));
        Assert.Equal(new[] { (4L, "Пустая зона «общая площадь»") }, Of(r, "X03").Select(x => (x.ElemId, x.Title)));

        var unplaced = Room(2, 1000, 1000, 2000, 2000); unplaced.Placed = false;
        // With only an unplaced room, neither X02 nor X03 runs, and one shared note explains why.
        r = Run(In(Zone(4, TOT, 20000, 0, 30000, 10000), unplaced));
        Assert.Empty(Of(r, "X03"));
        Assert.Empty(Of(r, "X02"));
        Assert.Contains(r.Notes, n => n.StartsWith("X02/X03: в проекте нет размещённых помещений"));
    }

    [Fact]
    public void S01_FlatAreaAgainstTheSumOfItsRooms()
    {
        // Builds a room with a 1 m² outline whose area, flat fields, section and coefficient come
        // from the arguments.
        ARoom F(long id, double area, string flat, double fa, string section = "1", string name = "Комната", double coef = double.NaN)
        {
            var x = Room(id, 0, 0, 1000, 1000, name: name);
            x.AreaM2 = area; x.FlatNumber = flat; x.FlatAreaM2 = fa; x.Section = section; x.AreaCoef = coef;
            return x;
        }
        // Flat 1 raises nothing. Rooms 5 and 6 form flat 2 (" 2" is trimmed) with 20 + 25 = 45 m²
        // against 50 m². Room 7 shares the number but is in section 2, and room 8, whose flat area
        // is NaN, is left out of that sum.
        var r = Run(In(F(1, 20, "1", 50.04), F(2, 30, "1", 50.04), F(3, 5, "1", 50.04, name: "Лоджия"), F(4, 4, "1", 50.04, name: "Кладовая", coef: 0.3),
            F(5, 20, "2", 50), F(6, 25, " 2", 50), F(7, 10, "2", 10, section: "2"), F(8, 10, "2", double.NaN)));
        var i = Of(r, "S01").Single();
        Assert.Equal((5L, Sev.Info, 45.0, 50.0), (i.ElemId, i.Severity, i.Value, i.Limit));
        Assert.Equal(new long[] { 6 }, i.Related);
        Assert.Empty(Of(Run(In(F(5, 20, "2", 50)), Off("S01")), "S01"));

        var none = Run(In(Room(1, 0, 0, 1000, 1000)));
        Assert.Contains(none.Notes, n => n.StartsWith("S01: у помещений нет номера квартиры"));
        Assert.DoesNotContain(Run(In(Room(1, 0, 0, 1000, 1000)), Off("S01")).Notes, n => n.StartsWith("S01"));
    }

    /// <summary>One input raising every code from Z01 to S01 (the comments name what raises each).</summary>
    static AuditInput Busy()
    {
        var z1 = Zone(1, TOT, 0, 0, 10000, 10000, name: "Общая");
        z1.Params["АГР_Корпус"] = "";                                                    // Z08
        z1.AreaParams["ДГП_Площадь"] = 90;                                               // Z03
        var z3 = Zone(3, SPP, 0, 0, 10000, 10000); z3.AreaM2 = 90; z3.Params["АГР_Подземный этаж"] = "Да";   // Z02, X01, Z09
        var z4 = Zone(4, OTH, 0, 0, 1000, 1000); z4.Placed = false;                      // Z01
        var r1 = Room(11, 1000, 1000, 9000, 9000); r1.AreaM2 = 150; r1.HeightMm = 1500; r1.AreaParams["ДГП_Площадь"] = 1;  // X02, R04, R03
        r1.FlatNumber = "1"; r1.FlatAreaM2 = 10;                                         // S01
        var r2 = Room(12, 1000, 9500, 2000, 11000); r2.Number = "11";                    // R02, R05
        var r3 = Room(13, 0, 0, 1000, 1000); r3.Placed = false;                          // R01
        var inp = In(z1, Zone(2, TOT, 5000, 0, 15000, 10000, name: "Общая"),             // Z06, Z11
            z3, z4, Zone(5, TOT, 50000, 0, 50500, 500),                                  // Z04, X03
            Holes(Zone(6, NR, 60000, 0, 70000, 10000, 2), Rect(61000, 1000, 62000, 2000)),  // Z05
            Zone(7, OTH, 0, 0, 10000, 10000, 3), Zone(8, OTH, 0, 0, 10000, 10000, 4), Zone(9, OTH, 0, 0, 10000, 30000, 5),  // Z10
            r1, r2, r3, Room(14, 0, 0, 100, 100));                                       // R06
        inp.Walls.AddRange(Square(false));                                               // Z07
        return inp;
    }

    [Theory]
    [InlineData("Z01")] [InlineData("Z02")] [InlineData("Z03")] [InlineData("Z04")] [InlineData("Z05")] [InlineData("Z06")]
    [InlineData("Z07")] [InlineData("Z08")] [InlineData("Z09")] [InlineData("Z10")] [InlineData("Z11")]
    [InlineData("R01")] [InlineData("R02")] [InlineData("R03")] [InlineData("R04")] [InlineData("R05")] [InlineData("R06")]
    [InlineData("X01")] [InlineData("X02")] [InlineData("X03")] [InlineData("S01")]
    public void DisablingACodeDropsItsIssuesOnly(string code)
    {
        // Busy raises every code, and disabling one must leave the other codes in the same order
        // of first appearance.
        var all = Run(Busy()).Issues.Select(i => i.Code).Distinct().ToList();
        Assert.Contains(code, all);
        var r = Run(Busy(), Off(code));
        Assert.Equal(all.Where(c => c != code), r.Issues.Select(i => i.Code).Distinct());
        Assert.NotEmpty(r.Summary);
        // Disabling X04 empties the summary, while disabling any rule code leaves it filled.
        Assert.Empty(Run(Busy(), Off("X04")).Summary);
    }

    [Fact]
    public void Finish_SortsBySeverityCodeElevationAndCountsBadElementsOnce()
    {
        var z1 = Zone(1, OTH, 0, 0, 1000, 1000, 11); z1.Placed = false;
        var z2 = Zone(2, OTH, 0, 0, 1000, 1000, 10); z2.Placed = false;
        var r4 = Room(4, 0, 0, 1000, 1000, 10); r4.Placed = false;
        var r5 = Room(5, 0, 0, 3000, 3000, 11); r5.Number = "7";
        var r6 = Room(6, 0, 0, 3000, 3000, 11); r6.Number = "7";
        // The levels are listed out of elevation order, so the expected order can only come from
        // sorting by elevation.
        var r = Run(In(new ALevel { Id = 11, ElevMm = 3000 }, new ALevel { Id = 10, ElevMm = 0 }, new ALevel { Id = 12, ElevMm = 6000 },
            z1, z2, Zone(3, TOT, 0, 0, 500, 500, 10), Holes(Zone(8, NR, 0, 0, 10000, 10000, 12), Rect(1000, 1000, 2000, 2000)), r4, r5, r6));
        // Errors come first, then warnings, then infos, and within a severity the issues are
        // ordered by code. Zone 2, at elevation 0, comes before zone 1, at 3000, and zone 3's X03
        // on level 10 comes before the level-11 X03 with no element.
        Assert.Equal(new[] { ("R01", 4L), ("Z01", 2L), ("Z01", 1L), ("R05", 5L), ("X03", 3L), ("X03", 0L), ("Z04", 3L), ("Z05", 8L) },
            r.Issues.Select(i => (i.Code, i.ElemId)));
        Assert.Equal((3, 4, 1), (r.Errors, r.Warnings, r.Infos));
        // Zone 3 has two issues but counts once, and zone 8, with only an Info issue, is not
        // counted; room 6 appears only as related and is not counted either.
        Assert.Equal((4, 3, 3, 2), (r.ZonesTotal, r.ZonesBad, r.RoomsTotal, r.RoomsBad));
    }

    [Fact]
    public void X04_SummaryByLevelSchemeAndCorpus()
    {
        // r1 lies in both total zones of level 2 and is counted only under its own corpus 2.
        var r1 = Room(1, 7000, 4000, 8000, 6000, 2); r1.Corpus = "2";               // in both total zones: goes to its own corpus
        var r2 = Room(2, 2000, 4000, 3000, 8000, 2); r2.Corpus = "1";
        var r3 = Room(3, 12000, 4000, 13000, 6000, 2, "Балкон");
        var r = Run(In(new ALevel { Id = 1, Name = "Этаж 2", ElevMm = 3000 }, new ALevel { Id = 2, Name = "Этаж 1", ElevMm = 0 },
            Zone(10, TOT, 0, 0, 10000, 10000, 1, corpus: "1"),
            Zone(11, TOT, 0, 0, 10000, 10000, 2, corpus: "1"), Zone(12, TOT, 5000, 0, 15000, 10000, 2, corpus: "2"),
            Zone(13, SPP, 0, 0, 15000, 10000, 2), r1, r2, r3));
        // Level 2 comes first because it sits lower. The balcony r3 is counted in no row: corpus 2
        // holds only r1's 2 m², and SPP holds 2 + 4 = 6 m².
        Assert.Equal(new[]
        {
            ("Этаж 1", TOT, "1", SchemeKind.Total, 1, 100.0, 1, 4.0),
            ("Этаж 1", TOT, "2", SchemeKind.Total, 1, 100.0, 1, 2.0),
            ("Этаж 1", SPP, "", SchemeKind.Spp, 1, 150.0, 2, 6.0),
            ("Этаж 2", TOT, "1", SchemeKind.Total, 1, 100.0, 0, 0.0),
        }, r.Summary.Select(s => (s.LevelName, s.Scheme, s.Corpus, s.Kind, s.Zones, Math.Round(s.ZoneArea, 9), s.Rooms, Math.Round(s.RoomsArea, 9))));
        // Share is room area over zone area: 4 / 100.
        Assert.Equal(0.04, r.Summary[0].Share, 9);
    }
}
