using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenSketch.Sw;
using OpenSketch.Sw.Core;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace OpenSketch.Tests
{
    // Each command job through Commands.Run on the SOLIDWORKS stand-in, as the link calls it.
    public class CommandsTests : IDisposable
    {
        // Keeps what a command uploads; hands out one blob.
        sealed class IO : ICommandIO
        {
            /// <summary>
            /// Keyed by upload name, so a repeated name overwrites the earlier bytes and tests read
            /// the latest upload, such as io.Up["plate.step"].
            /// </summary>
            public readonly Dictionary<string, byte[]> Up = new Dictionary<string, byte[]>();
            public byte[] Blob = { 1, 2, 3 };
            public string CommandId => "c1";
            public void Upload(string name, byte[] data) => Up[name] = data;
            /// <summary>
            /// Only the blob name "file" yields bytes. Any other name gets null, which the import
            /// test relies on.
            /// </summary>
            public byte[] Download(string blobName) => blobName == "file" ? Blob : null;
        }

        readonly SldWorks app = new SldWorks();
        readonly Commands cmd;
        readonly IO io = new IO();
        /// <summary>
        /// Eight hex characters of a new GUID give each test instance its own folder under the temp
        /// path. xUnit builds a new instance for every test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "os-cmd-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public CommandsTests() { cmd = new Commands(app); }

        /// <summary>
        /// The folder may never have been made, or a file may still be held open, so an IOException
        /// on delete is ignored.
        /// </summary>
        public void Dispose() { try { Directory.Delete(dir, true); } catch (IOException) { } }

        /// <summary>
        /// Every occurrence of DIR in the text is replaced, including inside longer paths such as
        /// "DIR/Nope.SLDPRT".
        /// </summary>
        Dictionary<string, object> Run(string op, string args = "{}") => cmd.Run(op, Json.ParseObject(args.Replace("DIR", dir)), io);

        /// <summary>
        /// Fails the test unless the command throws UserError, and returns that error so its
        /// Message or Detail can be checked.
        /// </summary>
        UserError Err(string op, string args = "{}") => Assert.Throws<UserError>(() => Run(op, args));

        // The rows of a list in a result, whatever list type the command built.
        static List<Dictionary<string, object>> Rows(Dictionary<string, object> r, string key) =>
            ((System.Collections.IEnumerable)r[key]).Cast<object>().Select(J.Obj).ToList();

        /// <summary>
        /// Converts each element with J.Obj, so the rows read the same whether the command built a
        /// list or an array.
        /// </summary>
        static Dictionary<string, object> Row(Dictionary<string, object> r, string key, int i = 0) => Rows(r, key)[i];

        /// <summary>
        /// Returns the new document's full path, which the tests expect to be the folder plus the
        /// name plus .SLDPRT.
        /// </summary>
        string Part(string name = "Plate") => (string)Run("create_document", @"{""kind"":""part"",""name"":""" + name + @""",""folder"":""DIR""}")["doc"];

        // A closed 40 x 20 rectangle on Front (dimension W) and a 30 mm line on Top, for the features to use.
        void Sketches()
        {
            // Sketch1 has no plane, and the comment above places it on Front. Its rectangle is
            // made of four lines through four points, and a distance constraint named W on l1
            // gives the dimension W@Sketch1. Sketch2 is one line from (0,0) to (0,30) on Top
            // Plane, used as a loft profile and as a sweep path.
            Run("add_features", @"{""features"":[{""id"":""s1"",""type"":""sketch"",""entities"":[
                {""id"":""a"",""type"":""point"",""x"":0,""y"":0},{""id"":""b"",""type"":""point"",""x"":40,""y"":0},
                {""id"":""c"",""type"":""point"",""x"":40,""y"":20},{""id"":""d"",""type"":""point"",""x"":0,""y"":20},
                {""id"":""l1"",""type"":""line"",""p1"":""a"",""p2"":""b""},{""id"":""l2"",""type"":""line"",""p1"":""b"",""p2"":""c""},
                {""id"":""l3"",""type"":""line"",""p1"":""c"",""p2"":""d""},{""id"":""l4"",""type"":""line"",""p1"":""d"",""p2"":""a""}],
                ""constraints"":[{""id"":""w"",""type"":""distance"",""refs"":[""l1""],""value"":40,""name"":""W""}]},
              {""id"":""s2"",""type"":""sketch"",""plane"":{""ref"":""Top Plane""},""entities"":[
                {""id"":""a"",""type"":""point"",""x"":0,""y"":0},{""id"":""b"",""type"":""point"",""x"":0,""y"":30},
                {""id"":""l"",""type"":""line"",""p1"":""a"",""p2"":""b""}]}]}");
        }

        [Fact]
        public void DocumentsAreMadeOpenedSavedAndRead()
        {
            // A new Commands with no documents open answers ping and reports an empty document
            // list.
            Assert.Equal(true, Run("ping")["pong"]);
            Assert.Empty(J.Arr(Run("status"), "docs"));
            var doc = Part("Bracket");
            Assert.Equal(Path.Combine(dir, "Bracket.SLDPRT"), doc);
            Assert.True(File.Exists(doc));
            var st = Run("status");
            Assert.Equal(doc, st["active"]);
            // create_document saves the part on creation, so the file exists and the status row is
            // not unsaved.
            Assert.Equal(false, Row(st, "docs")["unsaved"]);
            var read = Run("read");
            Assert.Equal(new[] { "Front Plane", "Top Plane", "Right Plane" }, J.Arr(read, "features").Select(f => J.Str(J.Obj(f), "name")));
            // The default of -1 tells a missing solids count apart from the expected 0 on a part
            // with only the three default planes.
            Assert.Equal(0.0, J.Num(J.Obj(read, "body"), "solids", -1));
            Assert.Equal(true, Run("save")["saved"]);
            var copy = Path.Combine(dir, "sub", "Copy.SLDPRT");
            // The sub folder does not exist beforehand, so save with a path is expected to create
            // it and to report the new path as doc.
            Assert.Equal(copy, Run("save", @"{""path"":""" + copy + @"""}")["doc"]);
            Assert.True(File.Exists(copy));
            Assert.Equal("part", Run("open_document", @"{""path"":""" + doc + @"""}")["kind"]);
            Assert.Equal(doc, Run("status")["active"]);
            Assert.StartsWith("No such file", Err("open_document", @"{""path"":""DIR/Nope.SLDPRT""}").Message);
            Assert.StartsWith("No open document 'Nope'", Err("read", @"{""doc"":""Nope""}").Message);
            Assert.Contains("does not know the command 'explode'", Err("explode").Message);
        }

        // What each feature job returns on a part with sketches but no body.
        [Theory]
        [InlineData(@"{""type"":""plane"",""base"":{""ref"":""Top Plane""},""offset"":25}", "ok", null)]
        [InlineData(@"{""type"":""extrude"",""sketch"":""Sketch1"",""depth"":10}", "error", "added no material")]
        [InlineData(@"{""type"":""extrude"",""sketch"":""Sketch1"",""op"":""cut"",""end"":""through_all""}", "error", "removed no material")]
        [InlineData(@"{""type"":""revolve"",""sketch"":""Sketch1"",""axis"":""s4"",""angle"":180,""expect"":{""dv"":0}}", "ok", null)]
        [InlineData(@"{""type"":""loft"",""profiles"":[""Sketch1"",""Sketch2""],""expect"":{""dv"":0}}", "ok", null)]
        [InlineData(@"{""type"":""sweep"",""sketch"":""Sketch1"",""path"":""Sketch2""}", "ok", null)]
        [InlineData(@"{""type"":""hole"",""plane"":{""ref"":""Front Plane""},""x"":5,""y"":5,""diameter"":4}", "error", "removed no material")]
        [InlineData(@"{""type"":""fillet"",""radius"":2,""edges"":[{""mid"":[0,0,0]}]}", "error", "There is no body to work on yet.")]
        [InlineData(@"{""type"":""chamfer"",""distance"":1,""edges"":[{""mid"":[0,0,0]}]}", "error", "There is no body to work on yet.")]
        [InlineData(@"{""type"":""shell"",""thickness"":1,""faces"":[{""center"":[0,0,0]}]}", "error", "There is no body to work on yet.")]
        [InlineData(@"{""type"":""draft"",""angle"":3,""neutral_plane"":{""ref"":""Top Plane""},""faces"":[{""center"":[0,0,0]}]}", "error", "There is no body to work on yet.")]
        [InlineData(@"{""type"":""linear_pattern"",""features"":[""Sketch1""],""direction"":""X"",""count"":3,""spacing"":10}", "ok", null)]
        [InlineData(@"{""type"":""circular_pattern"",""features"":[""Sketch1""],""axis"":""Y"",""count"":4}", "ok", null)]
        [InlineData(@"{""type"":""mirror"",""features"":[""Sketch1""],""plane"":{""ref"":""Right Plane""}}", "ok", null)]
        [InlineData(@"{""type"":""knurl""}", "error", "knurl is not a feature type the add-in can make.")]
        public void FeaturesOnAPartWithNoBody(string feature, string state, string reason)
        {
            Part();
            Sketches();
            Dictionary<string, object> r;
            // A failed feature ends the call with a UserError whose message starts with "Stopped
            // at". Its Detail carries the same features rows a successful run returns, so one Row
            // call checks both outcomes.
            try { r = Run("add_features", @"{""features"":[" + feature + "]}"); }
            catch (UserError e) { r = e.Detail; Assert.StartsWith("Stopped at", e.Message); }
            var row = Row(r, "features");
            Assert.Equal(state, row["state"]);
            if (reason != null) Assert.Contains(reason, J.Str(row, "reason"));
            else Assert.Contains(J.Str(row, "name"), J.Arr(Run("read"), "features").Select(f => J.Str(J.Obj(f), "name")));
        }

        [Fact]
        public void ParametersAndEquationsDriveDimensions()
        {
            Part();
            Sketches();
            var p = Run("set_parameter", @"{""name"":""thick"",""expression"":""12""}");
            // The equation text quotes the variable name, and the value is the evaluated
            // expression, 12.
            Assert.Equal(("\"thick\" = 12", 12.0, "ok"), (J.Str(p, "equation"), J.Num(p, "value", 0), J.Str(p, "status")));
            var e = Run("set_equation", @"{""target"":""W@Sketch1"",""expression"":""thick*4""}");
            // thick is 12, so thick*4 gives W@Sketch1 = 12 × 4 = 48, which read must then show as
            // the sketch dimension's value.
            Assert.Equal(("\"W@Sketch1\" = \"thick\"*4", 48.0), (J.Str(e, "equation"), J.Num(e, "value", 0)));
            Assert.Contains(J.Arr(Run("read"), "dimensions"), d => J.Str(J.Obj(d), "name") == "W@Sketch1" && J.Num(J.Obj(d), "value", 0) == 48);
            Assert.Equal("thick", Run("set_parameter", @"{""name"":""thick"",""remove"":true}")["removed"]);
            Assert.StartsWith("A variable name is", Err("set_parameter", @"{""name"":""1x"",""expression"":""3""}").Message);
            // A target with a dot is read as feature.field, and Nope is not a feature in the part.
            Assert.Equal("No feature Nope.", Err("set_equation", @"{""target"":""Nope.depth"",""expression"":""3""}").Message);
            // A feature's field picks its own dimension by type: lengths, angles and counts.
            Run("add_features", @"{""features"":[{""type"":""linear_pattern"",""features"":[""Sketch1""],""direction"":""X"",""count"":3,""spacing"":10,""direction2"":""Y"",""count2"":2,""spacing2"":15},
                {""type"":""circular_pattern"",""features"":[""Sketch1""],""axis"":""Y"",""count"":4}]}");
            // The field names map onto the pattern's own dimensions. For LPattern1, count maps to
            // D2 and dir2.depth maps to D3; for CirPattern1, angle maps to D1.
            Assert.Equal("\"D2@LPattern1\" = 5", J.Str(Run("set_equation", @"{""target"":""LPattern1.count"",""expression"":""5""}"), "equation"));
            Assert.Equal("\"D3@LPattern1\" = 25", J.Str(Run("set_equation", @"{""target"":""LPattern1.dir2.depth"",""expression"":""25""}"), "equation"));
            Assert.Equal("\"D1@CirPattern1\" = 45", J.Str(Run("set_equation", @"{""target"":""CirPattern1.angle"",""expression"":""45""}"), "equation"));
            Assert.Contains(J.Arr(Run("read"), "dimensions"), d => J.Str(J.Obj(d), "name") == "D2@LPattern1" && J.Num(J.Obj(d), "value", 0) == 5);
            // A refused feature equation is a warning row of its own, not one more feature made.
            var made = Run("add_features", @"{""features"":[{""type"":""plane"",""offset"":5,""eq"":{""nonsense"":""3""}}]}");
            // The plane is made, so made is 1. The refused eq entry adds a second row, at index 1,
            // in the warning state.
            Assert.Equal((1.0, "warning"), (J.Num(made, "made", 0), Row(made, "features", 1)["state"]));
        }

        [Fact]
        public void DeleteDryRunThenDeleteThenUndo()
        {
            Part();
            Run("add_features", @"{""features"":[{""type"":""plane"",""base"":{""ref"":""Top Plane""},""offset"":5}]}");
            var dry = Run("delete", @"{""features"":[""Plane1""],""dry_run"":true}");
            // A dry run lists what would be deleted and changes nothing, so read still shows the
            // three default planes plus Plane1.
            Assert.Equal("RefPlane", Row(dry, "would_delete")["type"]);
            Assert.Equal(4, J.Arr(Run("read"), "features").Count);
            // One unknown name refuses the whole delete, and the later successful delete of Plane1
            // shows Plane1 was still there.
            Assert.StartsWith("Not found: Plane9", Err("delete", @"{""features"":[""Plane1"",""Plane9""]}").Message);
            Assert.Equal(new[] { "Plane1" }, J.Strs(Run("delete", @"{""features"":[""Plane1""]}"), "deleted"));
            Assert.Equal(3, J.Arr(Run("read"), "features").Count);
            Run("add_features", @"{""features"":[{""type"":""plane"",""base"":{""ref"":""Top Plane""},""offset"":5},{""type"":""plane"",""base"":{""ref"":""Front Plane""},""offset"":-7}]}");
            var u = Run("undo");
            // Before undo there are five features: three default planes plus the two new ones. One
            // undo takes the count back to 3, so both planes added by that single add_features
            // call go together.
            Assert.Equal((5.0, 3.0), (J.Num(u, "features_before", 0), J.Num(u, "features_now", 0)));
        }

        [Fact]
        public void AFailingBatchStepRollsBackThroughTheJournal()
        {
            Part();
            var e = Err("batch", @"{""steps"":[
                {""op"":""add_features"",""args"":{""features"":[{""type"":""plane"",""base"":{""ref"":""Front Plane""},""offset"":5}]}},
                {""op"":""set_parameter"",""args"":{""name"":""len"",""expression"":""7""}},
                {""op"":""add_features"",""args"":{""features"":[{""type"":""shell"",""thickness"":1,""faces"":[{""center"":[0,0,0]}]}]}}]}");
            // Steps are numbered from zero in the message: the shell, which is the third step,
            // fails as Step 2 after two completed steps.
            Assert.StartsWith("Step 2 (add_features) failed", e.Message);
            Assert.Equal((2.0, true), (J.Num(e.Detail, "completed", 0), e.Detail["rolled_back"]));
            var read = Run("read");
            // The rollback removes the plane from step 0 and the parameter from step 1, so read
            // shows only the three default planes and has no equations key.
            Assert.Equal(3, J.Arr(read, "features").Count);
            Assert.False(read.ContainsKey("equations"));
            // The same parameter step on its own then succeeds, so the rollback left no len behind
            // to collide with.
            var ok = Run("batch", @"{""steps"":[{""op"":""set_parameter"",""args"":{""name"":""len"",""expression"":""7""}}]}");
            Assert.Equal((true, 1.0), (ok["ok"], J.Num(ok, "completed", 0)));
        }

        [Fact]
        public void AWriteIsRefusedWhileASketchIsOpen()
        {
            var doc = Part();
            var m = (IModelDoc2)app.ActiveDoc;
            Assert.True(m.Extension.SelectByID2("Front Plane", "PLANE", 0, 0, 0, false, 0, null, 0));
            // Called with true, InsertSketch toggles: this call opens a sketch on the selected
            // Front Plane, and the second call below closes it.
            m.SketchManager.InsertSketch(true);
            Assert.StartsWith("A sketch is open for editing in Plate.SLDPRT", Err("add_features", @"{""features"":[{""type"":""plane"",""offset"":5}]}").Message);
            // Reads are still allowed while the sketch is open; only writes such as add_features
            // are refused.
            Assert.Equal(doc, Run("read")["doc"]);
            m.SketchManager.InsertSketch(true);
            Assert.Equal(1.0, J.Num(Run("add_features", @"{""features"":[{""type"":""plane"",""offset"":5}]}"), "made", 0));
        }

        [Theory]
        [InlineData("step", "plate.step")]
        [InlineData("stl", "plate.stl")]
        [InlineData("x_t", "plate.x_t")]
        [InlineData("igs", "plate.igs")]
        [InlineData("pdf", "plate.pdf")]
        [InlineData("sldprt", "plate.sldprt")]
        [InlineData("dxf", null)]
        [InlineData("obj", null)]
        public void ExportUploadsEachFormat(string format, string file)
        {
            Part();
            var args = @"{""format"":""" + format + @"""}";
            // An unsupported format must fail with either the drawing-only message for DXF and DWG
            // or the list of formats.
            if (file == null) { Assert.Matches("^(DWG and DXF are made from a drawing|Formats: )", Err("export", args).Message); return; }
            var r = Run("export", args);
            Assert.Equal(file, r["file"]);
            // The reported byte count must match what was uploaded under the returned file name,
            // which is the part name in lower case plus the format.
            Assert.Equal(io.Up[file].Length, J.Int(r, "bytes", 0));
            Assert.True(io.Up[file].Length > 0);
        }

        [Fact]
        public void ImportScreenshotAndGeometry()
        {
            var r = Run("import", @"{""filename"":""widget.step"",""folder"":""DIR""}");
            Assert.Equal((Path.Combine(dir, "widget.SLDPRT"), true), (r["doc"], r["saved"]));
            // The import writes the downloaded blob into the folder under the given filename
            // before making and saving widget.SLDPRT from it.
            Assert.Equal(io.Blob, File.ReadAllBytes(Path.Combine(dir, "widget.step")));
            Assert.Equal("isometric", Run("screenshot", @"{""view"":""isometric""}")["view"]);
            // The screenshot upload must begin with the first four bytes of the PNG file
            // signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, io.Up["view.png"].Take(4));
            Assert.Equal("widget.SLDPRT has no solid body yet.", Err("geometry").Message);
        }

        // issue 3: the pose asked for is the one insert_component answers and a later read gives.
        [Fact]
        public void InsertComponentPlacesThePoseAsked()
        {
            Part();
            Run("create_document", @"{""kind"":""assembly"",""name"":""Asm"",""folder"":""DIR""}");
            var r = Run("insert_component", @"{""part"":""Plate"",""position"":[100,20,-5],""rotation"":[30,45,60]}");
            // Rz(60) Ry(45) Rx(30), row by row, then the position.
            var want = new[] { 0.353553391, -0.573223305, 0.73919892, 100, 0.612372436, 0.73919892, 0.280330086, 20, -0.707106781, 0.353553391, 0.612372436, -5 };
            Assert.Equal(("Plate-1", true, true), (r["component"], r["fixed"], r["placed_as_asked"]));
            Assert.Equal(new[] { 100, 20, -5.0 }, J.Arr(r, "position").Select(Convert.ToDouble));
            Assert.Equal(want, J.Arr(r, "matrix").Select(Convert.ToDouble));
            var c = Row(Run("read"), "components");
            // A later read must give back the same matrix and position, not only the
            // insert_component answer.
            Assert.Equal(want, J.Arr(c, "matrix").Select(Convert.ToDouble));
            Assert.Equal(new[] { 100, 20, -5.0 }, J.Arr(c, "position").Select(Convert.ToDouble));
            // With no file of that name in the folder and no open document called Nope, insertion
            // is refused.
            Assert.Equal("No file or open document 'Nope'.", Err("insert_component", @"{""part"":""Nope""}").Message);
        }

        // Each mate type between two placed plates, and what it answers.
        [Theory]
        [InlineData("coincident", "", "ok")]
        [InlineData("parallel", "", "ok")]
        [InlineData("perpendicular", "", "ok")]
        [InlineData("distance", @",""value"":20", "ok")]
        [InlineData("angle", @",""value"":30", "ok")]
        [InlineData("limit_distance", @",""min"":10,""max"":30", "ok")]
        [InlineData("limit_angle", @",""min"":10,""max"":30", "ok")]
        [InlineData("lock", "", "ok")]
        [InlineData("concentric", "", "SOLIDWORKS would not make the concentric mate")]
        [InlineData("gear", "", "gear mates are not made in SOLIDWORKS by this add-in")]
        public void MatesOfEachType(string type, string extra, string expect)
        {
            Part();
            Run("create_document", @"{""kind"":""assembly"",""name"":""Asm"",""folder"":""DIR""}");
            Run("insert_component", @"{""part"":""Plate""}");
            Run("insert_component", @"{""part"":""Plate"",""position"":[0,50,0]}");
            // Both refs are the Top Plane of each plate, the first at the origin and the second
            // moved 50 along y.
            var args = @"{""mate"":{""type"":""" + type + @"""" + extra + @",""refs"":[{""component"":""Plate-1"",""ref"":""Top Plane""},{""component"":""Plate-2"",""ref"":""Top Plane""}]}}";
            if (expect != "ok") { Assert.StartsWith(expect, Err("add_mate", args).Message); return; }
            var r = Run("add_mate", args);
            Assert.Equal("ok", r["state"]);
            var mate = Row(Run("read"), "mates");
            // The check passes when the reported mate_type is a suffix of the requested type, so
            // limit_distance may report "distance".
            Assert.Equal((r["mate"], true), (mate["name"], type.EndsWith(J.Str(mate, "mate_type"))));
            Assert.Equal(new[] { "Plate-1", "Plate-2" }, J.Strs(mate, "components"));
        }

        [Fact]
        public void HingeNeedsBodiesAndDeleteTakesMatesAndComponents()
        {
            Part();
            Run("create_document", @"{""kind"":""assembly"",""name"":""Asm"",""folder"":""DIR""}");
            Run("insert_component", @"{""part"":""Plate""}");
            Run("insert_component", @"{""part"":""Plate""}");
            // A hinge is given by an axis on each component, and it is refused while the plates
            // have no solid body.
            Assert.Equal("Plate-1 has no solid body.", Err("add_mate", @"{""mate"":{""type"":""hinge"",""refs"":[
                {""component"":""Plate-1"",""axis"":{""point"":[0,0,0],""dir"":[0,0,1]}},{""component"":""Plate-2"",""axis"":{""point"":[0,0,0],""dir"":[0,0,1]}}]}}").Message);
            // These arguments give the mate's fields at the top level, without a mate object, and
            // the second ref names no component. The test expects a Distance1 to be made all the
            // same, since it is deleted below.
            Run("add_mate", @"{""type"":""distance"",""value"":20,""refs"":[{""component"":""Plate-2"",""ref"":""Front Plane""},{""ref"":""Front Plane""}]}");
            var one = Run("read", @"{""component"":""Plate-1""}");
            Assert.Equal(("Plate-1", "part"), (one["component"], one["kind"]));
            // One delete takes mates and components together and lists them in the order given.
            Assert.Equal(new[] { "Distance1", "Plate-2" }, J.Strs(Run("delete", @"{""mates"":[""Distance1""],""components"":[""Plate-2""]}"), "deleted"));
            var read = Run("read");
            Assert.Equal(("Plate-1", 0), (J.Str(Row(read, "components"), "name"), J.Arr(read, "mates").Count));
            var g = Run("geometry");
            // geometry keys its parts by full file path, and the body-less plate is reported as
            // empty.
            Assert.Equal(true, J.Obj(J.Obj(g, "parts"), Path.Combine(dir, "Plate.SLDPRT"))["empty"]);
            Assert.Empty(J.Arr(g, "components"));
        }
            string Drawing(bool dimensions)
        {
            // The part is saved before create_drawing, and the drawing is asked for by the part's
            // name.
            Part();
            Sketches();
            Run("save");
            return (string)Run("create_drawing", @"{""doc"":""Plate"",""dimensions"":" + (dimensions ? "true" : "false") + "}")["doc"];
        }

        [Fact]
        public void DrawingsAreMadeReadAndExported()
        {
            var doc = Drawing(true);
            Assert.Equal(Path.Combine(dir, "Plate.SLDDRW"), doc);
            var d = Run("read_drawing");
            Assert.Equal(doc, d["doc"]);
            var sheet = J.Obj(d, "sheet");
            // The default sheet is A3 landscape, 420 by 297 mm, in third-angle projection.
            Assert.Equal((420.0, 297.0, "third angle"), (J.Num(sheet, "width_mm", 0), J.Num(sheet, "height_mm", 0), J.Str(sheet, "projection")));
            Assert.Equal(new[] { "*Front", "*Top", "*Right", "*Isometric" }, Rows(d, "views").Select(v => J.Str(v, "orientation")));
            // Only the total is checked: create_drawing with dimensions true must place at least
            // one dimension in some view.
            Assert.True(Rows(d, "views").Sum(v => J.Num(v, "dimensions", 0)) > 0);
            Assert.Equal("plate.dxf", Run("export", @"{""format"":""dxf""}")["file"]);
            // Once the drawing is active, a part format such as step is refused, while dxf is
            // accepted.
            Assert.StartsWith("A drawing exports as pdf", Err("export", @"{""format"":""step""}").Message);
            Assert.Equal("Sheets: A4, A3, A2, A1, A0.", Err("create_drawing", @"{""doc"":""Plate"",""sheet"":""B9""}").Message);
            Assert.StartsWith("No open document 'Nope'", Err("create_drawing", @"{""doc"":""Nope""}").Message);
        }

        // One edit_drawing action on a fresh standard drawing (views 1 to 4): the key of its row, or the error.
        [Theory]
        [InlineData(@"{""do"":""view"",""orientation"":""back"",""at"":[350,200]}", "orientation", "\"*Back\"")]
        [InlineData(@"{""do"":""projected"",""from"":""Drawing View1"",""at"":[250,150]}", "type", "\"projected\"")]
        [InlineData(@"{""do"":""move"",""view"":""Drawing View1"",""to"":[100,120]}", "outline_mm", "[75,95,125,145]")]
        [InlineData(@"{""do"":""scale"",""view"":""Drawing View1"",""scale"":[1,5]}", "scale", "\"1:5\"")]
        [InlineData(@"{""do"":""display"",""view"":""Drawing View1"",""style"":""shaded""}", "display", "\"shaded\"")]
        [InlineData(@"{""do"":""rename"",""view"":""Drawing View4"",""name"":""Iso""}", "name", "\"Iso\"")]
        [InlineData(@"{""do"":""section"",""view"":""Drawing View1"",""place"":[100,250]}", "name", "\"Section View A-A\"")]
        [InlineData(@"{""do"":""detail"",""view"":""Drawing View1"",""place"":[380,60],""radius"":8}", "scale", "\"2:1\"")]
        [InlineData(@"{""do"":""dimensions""}", "dimensions_added", "1")]
        [InlineData(@"{""do"":""arrange_dimensions""}", "ok", "true")]
        [InlineData(@"{""do"":""centre_marks""}", "views", "0")]
        [InlineData(@"{""do"":""note"",""at"":[20,20],""text"":""hello""}", "at", "[20,20]")]
        [InlineData(@"{""do"":""properties"",""set"":{""APPROVED"":""AB""}}", "set", "[\"APPROVED\"]")]
        [InlineData(@"{""do"":""sheet"",""scale"":[1,5],""projection"":""first""}", "projection", "\"first angle\"")]
        [InlineData(@"{""do"":""bom"",""view"":""Drawing View1"",""at"":[400,280]}", "balloons", "1")]
        [InlineData(@"{""do"":""delete"",""view"":""Drawing View4""}", "deleted", "\"Drawing View4\"")]
        [InlineData(@"{""do"":""move"",""view"":""Nope"",""to"":[1,1]}", null, "Action 1 (move) failed: No view 'Nope'.")]
        [InlineData(@"{""do"":""explode""}", null, "Action 1 (explode) failed: Unknown action.")]
        public void EditDrawingActions(string action, string key, string expect)
        {
            Drawing(false);
            var args = @"{""actions"":[" + action + "]}";
            // Actions are numbered from one in the error message, so the single action here fails
            // as Action 1.
            if (key == null) { Assert.StartsWith(expect, Err("edit_drawing", args).Message); return; }
            var r = Run("edit_drawing", args);
            // The row value is compared as JSON text. For example, moving a view to [100,120]
            // expects an outline of 25 mm either side of that point: 75 and 95 up to 125 and 145.
            Assert.Equal(expect, Json.Write(Row(r, "results")[key]));
            var d = Run("read_drawing");
            // The views list in the edit result must match what a fresh read_drawing reports
            // afterwards.
            Assert.Equal(Json.Write(r["views"]), Json.Write(d["views"]));
        }
    }
}
