/*
 * Exercises the add_features and read commands: each test builds one feature from JSON in a fresh
 * document, then checks the row add_features returns for it and what read reports about the
 * resulting sketch. The tests cover a rectangle with relations and dimensions, a hole's circle, a
 * constraint naming an unknown entity, and how horizontal maps onto the sketch plane's axes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenSketch.Sw;
using OpenSketch.Sw.Core;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace OpenSketch.Tests
{
    // add_features' sketches, drawn on the SOLIDWORKS stand-in and read back through the add-in.
    public class SketchTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own Commands and
        /// document.
        /// </summary>
        readonly Commands cmd = new Commands(new SldWorks());
        readonly string doc;

        public SketchTests()
        {
            var dir = Path.Combine(Path.GetTempPath(), "os-sketch-tests");
            // create_document returns the value under doc that every later call passes to name the
            // document.
            doc = (string)cmd.Run("create_document", J.O("folder", dir, "name", "Sketch"), null)["doc"];
        }

        // One feature through add_features; its row, also when add_features stops at it.
        Dictionary<string, object> Add(string feature)
        {
            Dictionary<string, object> r;
            // add_features stops by throwing UserError; its Detail has the same features list, so
            // the row is read the same way in both cases.
            try { r = cmd.Run("add_features", J.O("doc", doc, "features", J.L(Json.ParseObject(feature))), null); }
            catch (UserError e) { r = e.Detail; }
            return J.Obj(J.Arr(r, "features")[0]);
        }

        /// <summary>
        /// read with sketches true lists each sketch by name; this picks one and returns its
        /// content.
        /// </summary>
        Dictionary<string, object> Content(string sketch) =>
            J.Obj(J.Obj(J.Obj(cmd.Run("read", J.O("doc", doc, "sketches", true), null), "sketches"), sketch), "content");

        static List<string> Types(Dictionary<string, object> content, string key) =>
            J.Arr(content, key).Select(e => J.Str(J.Obj(e), "type")).ToList();

        [Fact]
        public void LinesSharingCornersTakeTheirRelationsAndDimensions()
        {
            // A 40 by 20 rectangle with corner a on the origin.
            var row = Add(@"{""id"":""s1"",""type"":""sketch"",""name"":""Box"",""entities"":[
                {""id"":""a"",""type"":""point"",""x"":0,""y"":0},{""id"":""b"",""type"":""point"",""x"":40,""y"":0},
                {""id"":""c"",""type"":""point"",""x"":40,""y"":20},{""id"":""d"",""type"":""point"",""x"":0,""y"":20},
                {""id"":""l1"",""type"":""line"",""p1"":""a"",""p2"":""b""},{""id"":""l2"",""type"":""line"",""p1"":""b"",""p2"":""c""},
                {""id"":""l3"",""type"":""line"",""p1"":""c"",""p2"":""d""},{""id"":""l4"",""type"":""line"",""p1"":""d"",""p2"":""a""}],
              ""constraints"":[{""id"":""h1"",""type"":""horizontal"",""refs"":[""l1""]},{""id"":""h3"",""type"":""horizontal"",""refs"":[""l3""]},
                {""id"":""v2"",""type"":""vertical"",""refs"":[""l2""]},{""id"":""v4"",""type"":""vertical"",""refs"":[""l4""]},
                {""id"":""o"",""type"":""coincident"",""refs"":[""a"",""origin""]},
                {""id"":""w"",""type"":""distance"",""orient"":""horizontal"",""refs"":[""a"",""b""],""value"":40,""name"":""W""},
                {""id"":""h"",""type"":""distance"",""orient"":""vertical"",""refs"":[""b"",""c""],""value"":20}]}");
            Assert.Equal("ok", row["state"]);
            Assert.Equal("Box", row["name"]);
            Assert.Equal("9 of 9", row["relations"]);      // four corners merged, five relations
            Assert.Equal("2 of 2", row["dimensions"]);
            // Eight degrees of freedom from four points: the origin takes 2, the four horizontal
            // and vertical relations take 4, the width and height take the last 2.
            Assert.Equal("fully defined", row["sketch"]);
            // The dimension named W is listed as W@Box, its name at the sketch's name.
            Assert.Contains("W@Box", J.Arr(row, "dimension_names").Select(x => J.Str(J.Obj(x), "dimension")));
            var content = Content("Box");
            Assert.Equal(4, Types(content, "entities").Count(t => t == "point"));
            Assert.Equal(4, Types(content, "entities").Count(t => t == "line"));
            // read lists the five relations but not the corner merges, which show as shared
            // points: four points for four lines.
            Assert.Equal(5, J.Arr(content, "relations").Count);
        }

        [Fact]
        public void HoleDrawsItsCircleAndDimensions()
        {
            // No sketch name is given, so the hole's sketch reads back as Sketch1.
            Add(@"{""id"":""h1"",""type"":""hole"",""plane"":{""ref"":""Front Plane""},""x"":10,""y"":-5,""diameter"":6}");
            var content = Content("Sketch1");
            var circle = J.Obj(J.Arr(content, "entities").First(e => J.Str(J.Obj(e), "type") == "circle"));
            // Diameter 6 gives radius 3.
            Assert.Equal(3.0, J.Num(circle, "r", 0), 6);
            var centre = J.Obj(J.Arr(content, "entities").First(e => J.Str(J.Obj(e), "id") == J.Str(circle, "center")));
            Assert.Equal((10.0, -5.0), (J.Num(centre, "x", 0), J.Num(centre, "y", 0)));
            var dims = J.Arr(cmd.Run("read", J.O("doc", doc), null), "dimensions").Select(d => J.Num(J.Obj(d), "value", 0)).ToList();
            // Three dimensions: the diameter 6 and the centre's offsets 10 and 5, the y of -5
            // reading as 5.
            Assert.Equal(new[] { 5.0, 6.0, 10.0 }, dims.OrderBy(v => v));
        }

        [Fact]
        public void AConstraintNamingAnUnknownIdIsANote()
        {
            var row = Add(@"{""id"":""s1"",""type"":""sketch"",""entities"":[
                {""id"":""a"",""type"":""point"",""x"":0,""y"":0},{""id"":""b"",""type"":""point"",""x"":30,""y"":5},
                {""id"":""l1"",""type"":""line"",""p1"":""a"",""p2"":""b""}],
              ""constraints"":[{""id"":""k"",""type"":""parallel"",""refs"":[""l1"",""l9""]}]}");
            // An unknown reference does not fail the feature.
            Assert.NotEqual("error", row["state"]);
            Assert.Contains(J.Strs(row, "notes"), n => n.StartsWith("k:") && n.Contains("l9"));
            // The dropped parallel is not counted, and with no shared points there is no other
            // relation.
            Assert.Equal("0 of 0", row["relations"]);
        }

        // Frame u along model Y puts it a quarter turn from the Front plane's sketch x: horizontal
        // becomes SOLIDWORKS' vertical. At 45 degrees it cannot be given, and the row says so.
        [Fact]
        public void HorizontalFollowsTheSketchAxes()
        {
            // The same one-line sketch on the XY plane; only its name and the plane's x direction
            // change.
            string line(string name, string xdir) => @"{""type"":""sketch"",""name"":""" + name + @""",""plane"":{""origin"":[0,0,0],""normal"":[0,0,1],""xdir"":" + xdir + @"},
                ""entities"":[{""id"":""a"",""type"":""point"",""x"":0,""y"":0},{""id"":""b"",""type"":""point"",""x"":20,""y"":0},
                {""id"":""l1"",""type"":""line"",""p1"":""a"",""p2"":""b""}],""constraints"":[{""id"":""h"",""type"":""horizontal"",""refs"":[""l1""]}]}";
            var row = Add(line("Quarter", "[0,1,0]"));
            Assert.Equal("1 of 1", row["relations"]);
            Assert.Equal(new[] { "vertical" }, Types(Content("Quarter"), "relations"));
            row = Add(line("Slant", "[1,1,0]"));
            // [1,1,0] lies 45 degrees from model X; the skipped relation is listed by type and id
            // together with the angle.
            Assert.Contains(J.Strs(row, "relations_not_added"), n => n.StartsWith("horizontal (h)") && n.Contains("45"));
        }
    }
}
