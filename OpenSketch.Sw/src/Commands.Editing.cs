/*
 * Turns spec dictionaries into SOLIDWORKS editing features: edge and face treatments, mirrors,
 * patterns and holes. Each method validates its spec and converts millimetre lengths to metres
 * with a factor of 0.001 and degrees to radians with Units.Rad. It then gives Variants a number of
 * tries and a callback. Each try selects the entities under a selection mark, calls the feature
 * API, clears the selection and returns the feature or null. State on Ctx is shared across calls:
 * the axis cache, the hole counter, and the Names, Multi and Sketches maps that Hole fills and
 * Seeds and later specs read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using OpenSketch.Sw.Core;

namespace OpenSketch.Sw {
    public sealed partial class Commands {
        // ---- fillet and chamfer -------------------------------------------

        /// <summary>
        /// A constant-radius fillet: IFeatureManager::FeatureFillet3 on the
        /// first two tries, an ISimpleFilletFeatureData2 definition when those
        /// will not run.
        /// </summary>
        private void Fillet(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row) {
            // Radius is in millimetres and becomes metres below, so 2.0 is passed as 0.002.
            double r = J.Num(f, "radius", 1.0);
            if (r <= 0) { throw new UserError("radius must be greater than 0."); }
            var notes = new List<string>();
            // Only this first pick records notes; they are added to the row once, after every try
            // has run.
            var items = Picks(c, f, false, notes);
            // Counts callback runs, so the first try uses the picks made above and each later try
            // resolves them again.
            int calls = 0;

            // A one-element placeholder passed for each per-item array argument of FeatureFillet3.
            double[] none = new double[1];
            // Selection marks for tries 0 and 1: the first tries mark 1, the second mark 0; the
            // definition try uses mark 1.
            int[] marks = { 1, 0 };

            Variants(c, f, row, "fillet", 3, t => {
                // Later picks pass null so repeated notes are not collected twice.
                if (calls++ > 0) { items = Picks(c, f, false, null); }
                if (!SelectPicks(c.Doc, items, t < 2 ? marks[t] : 1, null)) {
                    throw new InvalidOperationException("not every edge could be selected");
                }
                IFeature made;
                if (t < 2) {
                    // Tries 0 and 1 differ only in the selection mark; the radius is the only
                    // non-zero size passed.
                    made = c.Doc.FeatureManager.FeatureFillet3(195, r * 0.001, 0, 0, 0, 0, 0,
                        none, none, none, none, none, none, none) as IFeature;
                } else {
                    var d = (ISimpleFilletFeatureData2)c.Doc.FeatureManager.CreateDefinition(1);
                    // A null definition gives no feature for this try rather than an exception.
                    if (d == null) { return null; }
                    d.Initialize((int)swSimpleFilletType_e.swConstRadiusFillet);
                    d.DefaultRadius = r * 0.001;
                    // The definition takes the picked edges directly, as well as the selection
                    // made above.
                    d.Edges = items.ToArray();
                    made = (IFeature)c.Doc.FeatureManager.CreateFeature(d);
                }
                c.Doc.ClearSelection2(true);
                return made;
            });

            // Notes are copied after Variants, so they reach the row whether or not a try
            // succeeded.
            foreach (var n in notes) { Note(row, n); }
        }

        /// <summary>
        /// A chamfer, by InsertFeatureChamfer: options, type 1 (angle-distance)
        /// 2 (distance-distance), width, angle in radians after that, then the
        /// two distances (zeros for angle-distance), then an unused zero. Type
        /// three, vertex chamfer, is not offered here.
        /// </summary>
        private void Chamfer(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row) {
            double d1 = J.Num(f, "distance", 1.0);
            if (d1 <= 0) { throw new UserError("distance must be greater than 0."); }
            // Any mode other than "distance_distance" is treated as angle-distance.
            bool dd = J.Str(f, "mode", "angle_distance") == "distance_distance";
            double ang = J.Num(f, "angle", 45.0);
            // The second distance defaults to the first, which gives an equal-distance chamfer.
            double d2 = J.Num(f, "distance2", d1);

            var notes = new List<string>();
            var items = Picks(c, f, false, notes);
            int calls = 0;
            // Tangent propagation is set on every try; flipping is added per try.
            const int opts = (int)swFeatureChamferOption_e.swFeatureChamferTangentPropagation;
            int type = dd ? (int)swChamferType_e.swChamferDistanceDistance : (int)swChamferType_e.swChamferAngleDistance;

            // Each try is a selection mark plus a flip flag; the first two never flip.
            var ways = new List<(int Mark, bool Flip)> {
                (0, false),
                (1, false),
            };
            // Flipping changes the result only when the chamfer is asymmetric: two different
            // distances, or an angle other than 45. For example, angle 30 gives four tries and
            // angle 45 gives two.
            if (dd ? Math.Abs(d1 - d2) > 1e-9 : Math.Abs(ang - 45.0) > 1e-9) {
                ways.Add((0, true));
                ways.Add((1, true));
            }

            // The try index walks the ways list in order, so unflipped marks 0 and 1 come before
            // the flipped ones.
            Variants(c, f, row, "chamfer", ways.Count, t => {
                if (calls++ > 0) { items = Picks(c, f, false, null); }
                if (!SelectPicks(c.Doc, items, ways[t].Mark, null)) {
                    throw new InvalidOperationException("not every edge could be selected");
                }
                // The flip bit is OR-ed onto the fixed tangent-propagation option only for the
                // flipped ways.
                int opt = opts | (ways[t].Flip ? (int)swFeatureChamferOption_e.swFeatureChamferFlipDirection : 0);
                var made = (Feature)c.Doc.FeatureManager.InsertFeatureChamfer(opt, type,
                    d1 * 0.001, Units.Rad(ang), dd ? d2 * 0.001 : 0, dd ? d1 * 0.001 : 0, dd ? d2 * 0.001 : 0, 0);
                c.Doc.ClearSelection2(true);
                return made;
            });

            foreach (var n in notes) { Note(row, n); }
        }

        // ---- shell --------------------------------------------------------

        /// <summary>
        /// A shell: IModelDoc2::InsertFeatureShell on the picked faces, tried
        /// with two selection marks.
        /// </summary>
        private void Shell(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row) {
            double th = J.Num(f, "thickness", 1.0);
            if (th <= 0) { throw new UserError("thickness must be greater than 0."); }
            bool outward = J.Bool(f, "outward", false);

            var notes = new List<string>();
            // The true argument here and in Draft asks Picks for faces, whereas Fillet and Chamfer
            // pass false.
            var items = Picks(c, f, true, notes);
            int calls = 0;
            int[] marks = { 1, 0 };

            Variants(c, f, row, "shell", 2, t => {
                if (calls++ > 0) { items = Picks(c, f, true, null); }
                if (!SelectPicks(c.Doc, items, marks[t], null)) {
                    throw new InvalidOperationException("not every face could be selected");
                }
                // InsertFeatureShell returns nothing, so success is judged by whether the last
                // added feature changes.
                var before = c.Doc.Extension.GetLastFeatureAdded();
                c.Doc.InsertFeatureShell(th * 0.001, outward);
                c.Doc.ClearSelection2(true);
                var made = c.Doc.Extension.GetLastFeatureAdded();
                // An unchanged last-feature name means no shell was made, and the try reports
                // null.
                return made != null && made.Name != before?.Name ? made : null;
            }, null, outward ? 1 : -1);

            foreach (var n in notes) { Note(row, n); }
        }

        // ---- draft --------------------------------------------------------

        /// <summary>
        /// A draft of the picked faces about a neutral plane; a second try
        /// flips the direction when the spec expects it.
        /// </summary>
        private void Draft(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row) {
            double ang = J.Num(f, "angle", 1.0);
            // Both ends are excluded, so 0 and 90 are rejected.
            if (ang <= 0 || ang >= 90) { throw new UserError("angle must be between 0 and 90 degrees."); }
            var np = J.Obj(f, "neutral_plane") ?? throw new UserError("neutral_plane is missing.");
            // The neutral plane is resolved once to the name InsertMoldFolder3 takes, and is
            // reused by each try.
            string neutral = NeutralOf(c, np);
            var notes = new List<string>();
            var items = Picks(c, f, true, notes);
            int calls = 0;
            bool reverse = J.Bool(f, "reverse", false);

            // A second, flipped try is offered only when the spec's expect block has a "dv" entry.
            Variants(c, f, row, "draft", J.Has(J.Obj(f, "expect"), "dv") ? 2 : 1, t => {
                if (calls++ > 0) { items = Picks(c, f, true, null); }
                if (!SelectPicks(c.Doc, items, (int)swSelectType_e.swSelFACES, null)) {
                    throw new InvalidOperationException("not every face could be selected");
                }
                // Equality binds tighter than XOR, so this is (t == 1) XOR reverse; with reverse
                // set, try 0 flips and try 1 does not.
                bool flip = t == 1 ^ reverse;
                var made = (IFeature)c.Doc.FeatureManager.InsertMoldFolder3(neutral, false,
                    (int)swDraftSplitDirection_e.swDraftSplitNeutralPlane, Units.Rad(ang), flip, 0, 0, 0, 0, 0, 1);
                c.Doc.ClearSelection2(true);
                // Anything returned that is not of type "Draft" counts as a failed try.
                return made != null && made.GetTypeName2() == "Draft" ? made : null;
            });

            foreach (var n in notes) { Note(row, n); }
        }

        // ---- mirror and patterns ------------------------------------------

        private List<IFeature> Seeds(Ctx c, Dictionary<string, object> f) {
            var list = new List<IFeature>();
            foreach (var n in J.Strs(f, "features")) {
                // Names in Multi, such as a multi-part hole id, expand to all their recorded
                // features.
                if (c.Multi.TryGetValue(n, out var names)) {
                    list.AddRange(names.Select(x => Named(c, x, "feature")));
                } else {
                    var one = Named(c, n, "feature");
                    list.Add(one);
                    // A hole stands for its parts: the pattern must take them all.
                    if (Regex.IsMatch(one.Name, @"^Hole\d+$")) {
                        // Follows the Hole{n}-2, Hole{n}-3 naming that Hole gives its later cuts,
                        // stopping at the first gap and never past -9.
                        for (int i = 2; i < 10; i++) {
                            var next = Feature(c.Doc, one.Name + "-" + i);
                            if (next == null) { break; }
                            list.Add(next);
                        }
                    }
                }
            }
            return list;
        }

        private void Mirror(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row) {
            var m = c.Doc;
            // The mirror plane defaults to a reference to "Right Plane" when the spec names none.
            var target = ResolvePlane(c, J.Obj(f, "plane") ?? J.O("ref", "Right Plane"));
            var seeds = Seeds(c, f);
            // With no features named, the whole bodies are mirrored instead.
            bool body = seeds.Count == 0;

            Variants(c, f, row, "mirror", 1, t => {
                m.ClearSelection2(true);
                // The plane goes in with mark 2 and replaces any earlier selection.
                if (!SelectEntity(m, target.Entity, false, 2)) {
                    throw new UserError("Could not select the mirror plane.");
                }
                if (body) {
                    foreach (var b in Bodies(m)) {
                        // Bodies are selected with mark 256 through select data; features are
                        // selected with mark 1.
                        b.Select2(true, (SelectData)CreateSel(m, 256));
                    }
                } else {
                    foreach (var s in seeds) {
                        s.Select2(true, 1);
                    }
                }
                // The body flag passed here must agree with what was selected above.
                var made = (Feature)m.FeatureManager.InsertMirrorFeature2(body, false, true, false, 0);
                m.ClearSelection2(true);
                return made;
            });
        }

        /// <summary>
        /// Selection data carrying the given mark, made by the document's
        /// selection manager.
        /// </summary>
        private ISelectData CreateSel(IModelDoc2 m, int mark) {
            var sd = ((ISelectionMgr)m.SelectionManager).CreateSelectData();
            sd.Mark = mark;
            return sd;
        }

        // Reference axes, made from two standard planes with InsertAxis2 and
        // kept by name in the pass, so each is made only once.
        private IFeature Axis(Ctx c, string xyz) {
            // Case is folded so "x" and "X" share one cached axis.
            xyz = xyz.ToUpperInvariant();
            // Later patterns reuse an axis already made in this pass instead of adding another.
            if (c.Axes.TryGetValue(xyz, out var got)) { return got; }
            var m = c.Doc;
            int a, b;
            // Each axis is the intersection of two of the standard planes, numbered as StdPlane
            // takes them.
            switch (xyz) {
                case "X": a = 1; b = 2; break;
                case "Y": a = 1; b = 3; break;
                case "Z": a = 2; b = 3; break;
                default: throw new UserError("Axis is X, Y or Z.");
            }
            m.ClearSelection2(true);
            // The first plane replaces the selection and the second is appended, so exactly these
            // two are selected for InsertAxis2.
            StdPlane(m, a).Select2(false, 0);
            StdPlane(m, b).Select2(true, 0);
            if (!m.InsertAxis2(true)) { throw new UserError("SOLIDWORKS did not make a reference axis along " + xyz + "."); }
            IFeature f = m.Extension.GetLastFeatureAdded() ?? throw new UserError("No axis made.");
            m.ClearSelection2(true);
            // A failed rename is ignored, and the axis keeps the name SOLIDWORKS gave it; the
            // cache key is still the letter.
            try { f.Name = "Axis " + xyz; } catch (Exception) { }
            c.Axes[xyz] = f;
            c.Journal?.Feature(m, f.Name);
            return f;
        }

        /// <summary>
        /// A pattern direction: X, Y, Z, a straight edge or an axis-aligned
        /// vector. Returns what gets selected and the same direction as a vector.
        /// </summary>
        private object Direction(Ctx c, object spec, out Vec3 dir) {
            // A bare string must be an axis letter, and selects the reference axis made by Axis.
            if (spec is string name) {
                switch (name.ToUpperInvariant()) {
                    case "X": dir = Vec3.XAxis; return Axis(c, "X");
                    case "Y": dir = Vec3.YAxis; return Axis(c, "Y");
                    case "Z": dir = Vec3.ZAxis; return Axis(c, "Z");
                    default: throw new UserError("direction is X, Y, Z or {\"edge\": ref}.");
                }
            }
            var o = J.Obj(spec) ?? throw new UserError("direction is X, Y, Z or {\"edge\": ref}.");
            var edir = J.Obj(o, "edge");
            if (edir != null) {
                var e = FindEdge(Bodies(c.Doc), edir);
                // X is the fallback direction when the edge is not a straight line.
                dir = Vec3.XAxis;
                // A straight edge gives its own direction.
                if (e.GetCurve() is ICurve cu && cu.IsLine() && cu.LineParams is double[] lp) {
                    // LineParams holds a root point and then a direction, so entries 3 to 5 are
                    // the direction, normalised here.
                    dir = new Vec3(lp[3], lp[4], lp[5]).Unit();
                }
                return e;
            }
            var v = J.V3(o, "vector");
            if (v.HasValue) {
                dir = v.Value.Unit();
                // A vector is accepted only when it lies along X, Y or Z within 1e-9. The axis
                // feature is selected and the vector's sign is kept: (0, 0, -5) gives -Z and
                // selects the Z axis.
                foreach (var axis in new[] { ("X", Vec3.XAxis), ("Y", Vec3.YAxis), ("Z", Vec3.ZAxis) }) {
                    if (Math.Abs(Math.Abs(dir.Dot(axis.Item2)) - 1) < 1e-9) {
                        dir = dir.Dot(axis.Item2) < 0 ? -axis.Item2 : axis.Item2;
                        return Axis(c, axis.Item1);
                    }
                }
            }
            // Reached by an object with neither an edge nor an axis-aligned vector.
            throw new UserError("Pattern directions here are X, Y, Z, an axis-aligned vector or a straight edge.");
        }

        private void LinearPattern(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row) {
            var m = c.Doc;
            var seeds = Seeds(c, f);
            if (seeds.Count == 0) { throw new UserError("features is empty: name the features to pattern."); }
            // A missing or null direction falls back to X.
            var d1 = Direction(c, f.TryGetValue("direction", out var dirSpec) && dirSpec != null ? dirSpec : "X", out var dir1);
            int n1 = J.Int(f, "count", 2);
            double s1 = J.Num(f, "spacing", 10);
            if (n1 < 1 || s1 <= 0) { throw new UserError("count must be at least 1 and spacing more than 0."); }
            object d2 = null; int n2 = 1; double s2 = 0;
            if (f.TryGetValue("direction2", out var dir2Spec) && dir2Spec != null) {
                // The second direction's vector is not kept; only its selection is used.
                d2 = Direction(c, dir2Spec, out _);
                n2 = J.Int(f, "count2", 1);
                s2 = J.Num(f, "spacing2", 10);
            }
            // The direction the copies should run, used by the check after each try.
            var want = dir1 * (J.Bool(f, "reverse", false) ? -1 : 1);
            var center = CenterOf(seeds);
            // The second try flips the first direction; the check flags a
            // pattern whose copies did not go the way asked.
            Variants(c, f, row, "linear pattern", 2, t => {
                bool flip = t == 1;
                m.ClearSelection2(true);
                // The marks are 1 for the first direction, 2 for the second and 4 for the seed
                // features.
                if (!SelectEntity(m, d1, false, 1)) {
                    throw new UserError("Could not select the pattern direction.");
                }
                if (d2 != null && !SelectEntity(m, d2, true, 2)) {
                    throw new UserError("Could not select the second pattern direction.");
                }
                foreach (var s in seeds) { s.Select2(true, 4); }
                var made = (Feature)m.FeatureManager.FeatureLinearPattern5(n1, s1 * 0.001, n2, s2 * 0.001,
                    flip, false, "NULL", "NULL", false, false, false, false, false, false, true, true, false, false, 0, 0,
                    false, false);
                m.ClearSelection2(true);
                // Records which flip setting produced the feature.
                if (made != null) { row["sw"] = J.O("FlipDir1", flip); }
                return made;
            }, feat => {
                var span = Span(feat, center, want);
                // The check passes when Span gives no result or there is a single copy. Otherwise
                // Item2 must reach half the full run: count 3 at spacing 10 runs 20, so Item2
                // below 10 is flagged.
                if (span == null || n1 <= 1 || span.Value.Item2 >= s1 * (n1 - 1) * 0.5) { return null; }
                return "copied the other way";
            });
        }

        /// <summary>
        /// Gives the centre of the bounding box of all the features' faces, in millimetres.
        /// </summary>
        private static Vec3 CenterOf(List<IFeature> feats) {
            var lo = new Vec3(double.MaxValue, double.MaxValue, double.MaxValue);
            var hi = new Vec3(double.MinValue, double.MinValue, double.MinValue);
            foreach (var fe in feats) {
                // A feature with no faces adds nothing.
                foreach (var fc in (object[])fe.GetFaces() ?? new object[0]) {
                    if (!(fc is IFace2 f)) { continue; }
                    // GetBox gives the minimum corner, then the maximum corner, in metres.
                    if (!(f.GetBox() is double[] b) || b.Length < 6) { continue; }
                    lo = new Vec3(Math.Min(lo.X, b[0]), Math.Min(lo.Y, b[1]), Math.Min(lo.Z, b[2]));
                    hi = new Vec3(Math.Max(hi.X, b[3]), Math.Max(hi.Y, b[4]), Math.Max(hi.Z, b[5]));
                }
            }
            // If no box was read, lo still exceeds hi and the result is the origin. Otherwise the
            // midpoint is scaled by 1000 to millimetres.
            return lo.X > hi.X ? Vec3.Zero : (lo + hi) * 0.5 * 1000;
        }

        private void CircularPattern(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row) {
            var m = c.Doc;
            var seeds = Seeds(c, f);
            if (seeds.Count == 0) { throw new UserError("features is empty: name the features to pattern."); }
            object axis;
            // A string axis names X, Y or Z; anything else must be an object with an origin and a
            // direction.
            if (f.TryGetValue("axis", out var av) && av is string an) {
                axis = Axis(c, an);
            } else {
                var a = J.Obj(f, "axis");
                var org = J.V3(a, "origin") ?? Vec3.Zero;
                var dir = J.V3(a, "dir") ?? throw new UserError("axis is X, Y, Z or {origin, dir}.");
                // Only an axis through the origin is taken; Direction then
                // requires it to lie along X, Y or Z.
                if ((org.Cross(dir.Unit())).Length > 1e-6) {
                    throw new UserError("A pattern axis off the origin is not supported here yet: pattern about X, Y or Z.");
                }
                axis = Direction(c, J.O("vector", J.Pt(dir)), out _);
            }
            int n = J.Int(f, "count", 4);
            double angle = J.Num(f, "angle", 360.0);
            bool equalSpacing = J.Bool(f, "equal_spacing", true);
            if (n < 2) { throw new UserError("count must be at least 2."); }
            // With equal spacing, a full 360 is split into n gaps and a partial sweep into n - 1.
            // Four copies give 90 over 360, and 60 over 180, which puts copies at 0, 60, 120 and
            // 180. Without equal spacing the spec's step is used, default 90.
            double step = equalSpacing
                ? (Math.Abs(angle - 360.0) < 1e-9 ? angle / n : angle / Math.Max(n - 1, 1))
                : J.Num(f, "step", 90.0);
            // When the copies close the circle exactly, a flipped pattern lands in the same
            // places, so only one try is made.
            bool fits = Math.Abs(step * n - 360) < 1e-6;

            // A second try flips the direction, unless the copies close the
            // full circle.
            Variants(c, f, row, "circular pattern", fits ? 1 : 2, t => {
                m.ClearSelection2(true);
                if (!SelectEntity(m, axis, false, 1)) {
                    throw new UserError("Could not select the pattern axis.");
                }
                foreach (var s in seeds) { s.Select2(true, 4); }
                // The step goes in as radians, and try 1 flips the direction.
                var made = (Feature)m.FeatureManager.FeatureCircularPattern5(n, Units.Rad(step), t == 1,
                    "NULL", false, false, false, false, false, false, 1, 0, "NULL", false);
                m.ClearSelection2(true);
                // Records which direction setting produced the feature.
                if (made != null) { row["sw"] = J.O("FlipDirection", t == 1); }
                return made;
            });
        }

        // ---- hole ---------------------------------------------------------

        private void Hole(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row) {
            var plane = J.Obj(f, "plane") ?? throw new UserError("plane is missing.");
            double x = J.Num(f, "x", 0.0), y = J.Num(f, "y", 0.0);
            double d = J.Num(f, "diameter", 0.0);
            if (d <= 0) { throw new UserError("diameter must be greater than 0."); }
            bool through = J.Str(f, "end", "blind") == "through_all";
            double depth = J.Num(f, "depth", 10.0);
            bool reverse = J.Bool(f, "reverse", false);
            string style = J.Str(f, "style", "simple");
            // The hole number comes from the pass-wide counter, so each hole's sketch and feature
            // names are distinct.
            int n = ++c.Holes;

            // A hole is cut from circle sketches: one for a simple hole, two
            // for a counterbore or countersink, the second on the first one's
            // plane.
            var parts = new List<string>();
            string firstSketch = null;
            // Builds a sketch spec: a centre point at (x, y), a circle of the given diameter, and
            // dimensions to the origin. Dimensions use absolute offsets, so the point's signed
            // coordinates fix the side.
            Dictionary<string, object> circle(string sid, double dia, Dictionary<string, object> on) {
                var entities = new List<object>();
                entities.Add(J.O("id", "c", "type", "point", "x", x, "y", y));
                entities.Add(J.O("id", "h", "type", "circle", "center", "c", "r", dia / 2));
                var constraints = new List<object>();
                constraints.Add(J.O("id", "dd", "type", "diameter", "refs", J.L("h"), "value", dia));
                constraints.Add(J.O("id", "dx", "type", "distance", "refs", J.L("c", "origin"), "orient", "horizontal", "value", Math.Abs(x)));
                constraints.Add(J.O("id", "dy", "type", "distance", "refs", J.L("c", "origin"), "orient", "vertical", "value", Math.Abs(y)));
                // A coordinate of zero gets no dimension.
                if (Math.Abs(x) < 1e-9) { constraints.RemoveAll(con => J.Str((Dictionary<string, object>)con, "id") == "dx"); }
                if (Math.Abs(y) < 1e-9) { constraints.RemoveAll(con => J.Str((Dictionary<string, object>)con, "id") == "dy"); }
                return J.O("id", sid, "type", "sketch", "plane", on, "entities", entities, "constraints", constraints);
            }
            void sketchFor(string sid, double dia) {
                // Only the first sketch goes on the spec's plane; the second goes on the first
                // sketch, so both circles share its plane and centre.
                var spec = circle(sid, dia, firstSketch == null ? plane : J.O("ref", firstSketch));
                if (firstSketch == null) { firstSketch = sid; }
                var sketchRow = new Dictionary<string, object>();
                var made = DrawSketch(c, spec, sketchRow);
                // Registering the sketch id lets the extrude spec below refer to it by name.
                c.Sketches[sid] = made;
                c.Journal?.Feature(c.Doc, made.Name);
                if (sketchRow.TryGetValue("notes", out var nn) && nn is List<string> nl) {
                    foreach (var s in nl) { Note(row, s); }
                }
            }
            // Cuts from a registered sketch through Extrude and names the result Hole{n}, then
            // Hole{n}-2, as Seeds expects.
            void cutFrom(string sid, double dia, string end, double dep, double draft) {
                var sp = J.O("sketch", sid, "op", "cut", "end", end, "depth", dep,
                    "reverse", reverse, "draft", draft);
                var cutRow = new Dictionary<string, object>();
                Extrude(c, sp, cutRow);
                // Extrude reports the new feature's name in cutRow, and that is how the feature is
                // found.
                var feat = Feature(c.Doc, J.Str(cutRow, "name"));
                try { feat.Name = $"Hole{n}" + (parts.Count == 0 ? "" : "-" + (parts.Count + 1)); }
                catch (Exception) { }
                // Records the name the feature actually has, even when the rename was refused.
                parts.Add(feat.Name);
                c.Journal?.Feature(c.Doc, feat.Name);
            }

            switch (style) {
                case "simple":
                    sketchFor($"__hole{n}a", d);
                    cutFrom($"__hole{n}a", d, through ? "through_all" : "blind", depth, 0);
                    break;

                case "counterbore": {
                    double bore = J.Num(f, "bore_diameter", 0.0);
                    double boreDepth = J.Num(f, "bore_depth", 0.0);
                    if (bore <= d || boreDepth <= 0) { throw new UserError("The counterbore needs bore_diameter > diameter and bore_depth > 0."); }
                    // Both sketches are made before either cut, then the wider bore is cut to
                    // bore_depth before the hole itself.
                    sketchFor($"__hole{n}a", bore);
                    sketchFor($"__hole{n}b", d);
                    cutFrom($"__hole{n}a", bore, "blind", boreDepth, 0);
                    cutFrom($"__hole{n}b", d, through ? "through_all" : "blind", depth, 0);
                    break;
                }
                case "countersink": {
                    double sinkDiameter = J.Num(f, "sink_diameter", 0.0);
                    double includedAngle = J.Num(f, "sink_angle", 90.0);
                    if (sinkDiameter <= d || includedAngle <= 0 || includedAngle >= 180) { throw new UserError("The countersink needs sink_diameter > diameter and 0 < sink_angle < 180."); }
                    // This is the cone height that narrows the sink diameter to the hole diameter
                    // at half the included angle. For sink 10, hole 5 and 90 degrees it is 2.5 /
                    // tan 45 = 2.5.
                    double cone = (sinkDiameter - d) / 2 / Math.Tan(Units.Rad(includedAngle / 2));
                    sketchFor($"__hole{n}a", sinkDiameter);
                    sketchFor($"__hole{n}b", d);
                    // The sink cut is blind to the cone height, with a draft of half the included
                    // angle.
                    cutFrom($"__hole{n}a", sinkDiameter, "blind", cone, includedAngle / 2);
                    cutFrom($"__hole{n}b", d, through ? "through_all" : "blind", depth, 0);
                    break;
                }
                default: throw new UserError("style is simple, counterbore or countersink.");
            }

            // The first part names the hole; made_as lists every cut in order.
            row["name"] = parts[0];
            row["made_as"] = parts;
            // With an id, Names maps it to the first cut and Multi to all cuts, so Seeds expands
            // the id to every part.
            if (J.Str(f, "id") != null) { c.Names[J.Str(f, "id")] = parts[0]; c.Multi[J.Str(f, "id")] = parts; }
        }
    }
}
