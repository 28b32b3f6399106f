/*
 * Parses a hand-written JSON audit input, runs the audit on it, writes the result back to JSON and
 * checks that keys, numbers and NaN values come through each step. AuditJson.ParseInput fills the
 * AuditConfig passed to it from the input's Config section and builds an AuditInput. AuditCore.Run
 * turns that input into an AuditResult. AuditJson.WriteResult serialises the result, and
 * Json.Parse reads the text back as dictionaries, lists and doubles so the test can inspect it.
 * WriteInput and ParseInput are then checked as a round trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XmlAgrZones;
using XmlAgrZones.Audit;
using Xunit;

public class AuditJsonTests
{
    /// <summary>
    /// The key casing is mixed on purpose ("levels", "minroomarea"), and the minimum room area is
    /// given as the string "0.2". The room has no flat-area key, and the wall gives only Exterior
    /// and a four-number Axis.
    /// </summary>
    const string Input = @"{
      ""DocTitle"": ""Т"",
      ""levels"": [{ ""Id"": 1, ""Name"": ""Этаж 1"", ""ElevMm"": 0 }],
      ""Zones"": [{ ""Id"": 10, ""Name"": ""А"", ""SchemeName"": ""Схема Х"", ""LevelId"": 1, ""AreaM2"": 100, ""PerimeterMm"": 40000,
                   ""Loops"": [[0, 0, 10000, 0, 10000, 10000, 0, 10000]], ""Params"": { ""АГР_Корпус"": """" },
                   ""AreaParams"": { ""ДГП_Площадь"": 95 }, ""Corpus"": ""1"" }],
      ""Rooms"": [{ ""Id"": 20, ""Name"": ""Кухня"", ""Number"": ""1"", ""LevelId"": 1, ""AreaM2"": 0.3, ""HeightMm"": 1500,
                   ""CenterX"": 5000, ""CenterY"": 5000, ""Loops"": [[4700, 4500, 5300, 4500, 5300, 5000, 4700, 5000]], ""Corpus"": ""1"" }],
      ""Walls"": [{ ""Id"": 30, ""LevelId"": 1, ""Exterior"": true, ""ThicknessMm"": 300, ""Axis"": [0, 20000, 100, 20000] }],
      ""AllSchemeNames"": [""Схема Х""],
      ""KindOverride"": { ""Схема Х"": ""total"" },
      ""Config"": { ""ParamTolAbs"": 10, ""minroomarea"": ""0.2"", ""Disabled"": [""R04""], ""AreaParamNames"": [""ДГП_Площадь""] }
    }";

    [Fact]
    public void ParseRunWriteKeepsKeysAndWritesNaNAsNull()
    {
        var cfg = new AuditConfig();
        var inp = AuditJson.ParseInput(Input, cfg);
        // ParamTolAbs comes from a JSON number, while MinRoomArea 0.2 is read from the lower-case
        // key and its string value.
        Assert.Equal((10, 0.2, "R04", "ДГП_Площадь"), (cfg.ParamTolAbs, cfg.MinRoomArea, cfg.Disabled.Single(), cfg.AreaParamNames.Single()));
        Assert.Equal(SchemeKind.Total, inp.KindOverride["Схема Х"]);
        Assert.Equal("Этаж 1", inp.Levels.Single().Name);
        // Placed is true for both elements, although the JSON has no Placed key.
        Assert.True(inp.Zones[0].Placed && inp.Rooms[0].Placed);
        Assert.True(double.IsNaN(inp.Rooms[0].FlatAreaM2));
        // The wall marked Exterior gets ExtSign 1, and its four axis numbers are kept as they are.
        Assert.Equal((1, 4), (inp.Walls[0].ExtSign, inp.Walls[0].Axis.Length));

        var res = AuditCore.Run(inp, cfg);
        // Json.Parse returns Dictionary<string, object> and List<object>, with every number as a
        // double, which is why each field below is cast.
        var root = (Dictionary<string, object>)Json.Parse(AuditJson.WriteResult(res));
        var issues = ((List<object>)root["Issues"]).Cast<Dictionary<string, object>>().ToList();
        // Z03 passes (tolerance 10), R04 is off, R06 passes (minimum 0.2), the scheme is «общая» by override
        Assert.Equal(new[] { "Z08|Error", "X02|Warn" }, issues.Select(i => i["Code"] + "|" + i["Severity"]));
        // The Z08 issue carries NaN Value and Limit, and WriteResult turns them into JSON null.
        Assert.Null(issues[0]["Value"]);
        Assert.Null(issues[0]["Limit"]);
        // X02 is reported on zone 10, and its Value 0.003 is the room's 0.3 m² over the zone's 100
        // m².
        Assert.Equal((10.0, false, 0.5), ((double)issues[1]["ElemId"], (bool)issues[1]["IsRoom"], (double)issues[1]["Limit"]));
        Assert.Equal(0.003, (double)issues[1]["Value"], 12);
        // Zone 10 has both issues but counts once in ZonesBad.
        Assert.Equal((1.0, 1.0, 0.0, 1.0, 1.0, 1.0), ((double)root["Errors"], (double)root["Warnings"], (double)root["Infos"],
            (double)root["ZonesTotal"], (double)root["ZonesBad"], (double)root["RoomsTotal"]));
        var row = (Dictionary<string, object>)((List<object>)root["Summary"]).Single();
        Assert.Equal(("Total", 100.0, 1.0), ((string)row["Kind"], (double)row["ZoneArea"], (double)row["Rooms"]));
        Assert.Equal(0.003, (double)row["Share"], 12);
        Assert.DoesNotContain((List<object>)root["Notes"], n => ((string)n).StartsWith("R04"));

        // This call passes no config, and writing the parsed copy must give the same text as the
        // first write.
        var back = AuditJson.ParseInput(AuditJson.WriteInput(inp));
        Assert.Equal(AuditJson.WriteInput(inp), AuditJson.WriteInput(back));
        Assert.True(double.IsNaN(back.Rooms[0].FlatAreaM2));
        Assert.Equal(SchemeKind.Total, back.KindOverride["Схема Х"]);
    }
}
