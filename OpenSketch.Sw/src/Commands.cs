/*
 * Implements the assembly commands of a SOLIDWORKS add-in: it inserts a part or assembly file into
 * an open assembly at a requested pose, and it adds mates between references resolved to planes,
 * faces, axes, edges or vertices. Requests arrive as string-keyed dictionaries read through J, and
 * results go back the same way. InsertComponent and AddMate both get their target document through
 * Assembly, and AddMate turns each mate reference into a selectable entity through Resolve.
 * Lengths in requests are millimetres and are scaled by 0.001 before they reach SOLIDWORKS. Hinge
 * builds its result by feeding fresh concentric, coincident and limit-angle requests back into
 * AddMate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenSketch.Sw.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OpenSketch.Sw
{
    public sealed partial class Commands
    {
        readonly ISldWorks app;
        /// <summary>
        /// Obtained once in the constructor and used by Transform to build transforms and probe
        /// points.
        /// </summary>
        readonly IMathUtility math;

        const double Margin = 15.0;
        const double TitleBand = 65.0;
        const double Gap = 25.0;
        const int AxisMark = 16;
        const double FindTolMm = 0.05;

        public Commands(ISldWorks app) { this.app = app; math = (IMathUtility)app.GetMathUtility(); }

        // --- Assemblies -----------------------------------------------------------

        IModelDoc2 Assembly(Dictionary<string, object> a)
        {
            var doc = Doc(a, true);
            // Rejects any other document kind with a message naming its actual kind, so callers
            // can cast the result to IAssemblyDoc.
            if (Kind(doc) != "assembly")
                throw new UserError(doc.GetTitle() + " is a " + Kind(doc) + ", not an assembly.", null);
            return doc;
        }

        // The component transform in metres. The rotation is built both as given and transposed,
        // and the one that sends a probe point where our pose does is kept.
        IMathTransform Transform(Pose pose)
        {
            // The probe sits off every axis, so a rotation and its transpose move it to different
            // places unless the rotation is symmetric.
            var probe = new Vec3(0.031, -0.017, 0.023);            // metres, already off-axis
            // Pose works in millimetres, so the probe is scaled up before Apply and the result is
            // scaled back to metres.
            Vec3 want = pose.Apply(probe * 1000.0) * 0.001;
            Func<bool, IMathTransform> make = transposed =>
            {
                var r = pose.R;
                // Array layout for CreateTransform: entries 0 to 8 hold the rotation, 9 to 11 the
                // translation in metres, 12 the scale of 1.0, and the rest stay zero.
                var d = new double[16];
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        d[i * 3 + j] = transposed ? r[j * 3 + i] : r[i * 3 + j];
                d[9] = pose.T.X * 0.001; d[10] = pose.T.Y * 0.001; d[11] = pose.T.Z * 0.001;
                d[12] = 1.0;
                return math.CreateTransform(d);
            };
            Func<IMathTransform, double> off = xf =>
            {
                // Each candidate is applied to the probe in metres and scored by its distance from
                // the wanted point.
                double[] g = ((IMathPoint)math.CreatePoint(probe.Arr())).MultiplyTransform(xf).ArrayData;
                return (new Vec3(g[0], g[1], g[2]) - want).Length;
            };
            var plain = make(false);
            var flipped = make(true);
            // On a tie the untransposed matrix is kept.
            return off(flipped) < off(plain) ? flipped : plain;
        }

        Dictionary<string, object> InsertComponent(Dictionary<string, object> a, Journal journal)
        {
            var doc = Assembly(a);
            var asm = (IAssemblyDoc)doc;
            string part = J.Str(a, "part") ?? throw new UserError("part is missing.", null);
            string file = part;

            // A value that is not an existing path is taken as the name of an open document: first
            // by SOLIDWORKS's own lookup, then by a case-insensitive title match, then by a match
            // on Stem of both names.
            if (!File.Exists(file))
            {
                var open = (app.GetOpenDocumentByName(part) as IModelDoc2)
                           ?? OpenDocs().FirstOrDefault(d => string.Equals(d.GetTitle(), part, StringComparison.OrdinalIgnoreCase))
                           ?? OpenDocs().FirstOrDefault(d => Stem(d.GetTitle()) == Stem(part));
                if (open == null) throw new UserError("No file or open document '" + part + "'.", null);
                // Insertion needs a file on disk, so a document without a path cannot be used.
                if (string.IsNullOrEmpty(open.GetPathName()))
                    throw new UserError(open.GetTitle() + " was never saved: sw_save it with a path first.", null);
                int e = 0, w = 0;
                // A modified document is saved silently first, so the inserted file matches what
                // is open in memory.
                if (open.GetSaveFlag()) open.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref e, ref w);
                file = open.GetPathName();
            }

            // The first component is the fixed one unless the caller says otherwise.
            bool first = asm.GetComponentCount(true) == 0;

            // Open this file first so the insert takes the file given, then return to the assembly.
            if (app.GetOpenDocumentByName(file) == null)
            {
                int oe = 0, ow = 0;
                // A .sldasm extension opens as an assembly and anything else opens as a part.
                app.OpenDoc6(file, file.ToLowerInvariant().EndsWith(".sldasm") ? (int)swDocumentTypes_e.swDocASSEMBLY
                                                                               : (int)swDocumentTypes_e.swDocPART, (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref oe, ref ow);
                Activate(doc);
            }

            // The component is inserted at the origin; its real pose is written to Transform2
            // afterwards.
            var comp = asm.AddComponent5(file, 0, "", false, "", 0.0, 0.0, 0.0);
            if (comp == null) throw new UserError("SOLIDWORKS did not insert " + file + ".", null);

            journal?.Component(doc, comp.Name2);

            var position = J.V3(a, "position") ?? Vec3.Zero;
            var rotation = J.V3(a, "rotation") ?? Vec3.Zero;
            // A missing position or rotation defaults to zero, so a bare request places the
            // component exactly at the assembly origin.
            var pose = Pose.FromEuler(position, rotation);
            comp.Transform2 = (MathTransform)Transform(pose);

            doc.ClearSelection2(true);
            // An explicit "fixed" value wins; otherwise only the first component in an empty
            // assembly is fixed.
            bool fix = J.Has(a, "fixed") ? J.Bool(a, "fixed", false) : first;
            // FixComponent and UnfixComponent act on the selection, so the fix state is left
            // unchanged when the component cannot be selected.
            if (comp.Select4(false, null, false))
            {
                if (fix) asm.FixComponent();
                else asm.UnfixComponent();
            }
            doc.ClearSelection2(true);
            doc.EditRebuild3();

            // The pose is read back after the rebuild, and placed_as_asked is true only when the
            // translation lands within 0.001 mm of the request; otherwise both points are
            // returned.
            var placed = PoseOf(comp);
            return J.O("doc", Ref(doc), "component", comp.Name2, "file", file,
                "fixed", comp.IsFixed(), "position", J.Pt(placed.T, 4), "matrix", placed.ToList12(),
                "placed_as_asked", (placed.T - pose.T).Length < 0.001 ? (object)true
                                   : J.O("asked", J.Pt(pose.T, 4), "got", J.Pt(placed.T, 4)));
        }

        // Which entity a reference names: a wrapped plane, axis, face or edge, a point, or a named ref.
        static Dictionary<string, object> Ent(Dictionary<string, object> r, out string kind)
        {
            // The keys are checked in this order, so a reference holding both "face" and "point"
            // resolves as a face.
            foreach (string k in new[] { "plane", "axis", "face", "edge" })
            {
                var o = J.Obj(r, k);
                if (o != null) { kind = k; return o; }
            }
            // With no wrapped entity the reference itself is returned, and kind becomes "point",
            // "ref" or null.
            kind = J.Has(r, "point") ? "point" : J.Has(r, "ref") ? "ref" : null;
            return r;
        }

        // The solid bodies of a component.
        List<IBody2> CompBodies(IComponent2 c)
        {
            var bodies = new List<IBody2>();
            object[] raw = c.GetBodies3((int)swBodyType_e.swSolidBody, out _) as object[];
            // A null result from GetBodies3 gives an empty list, and entries that are not IBody2
            // are skipped.
            if (raw != null) foreach (object b in raw) if (b is IBody2 bb) bodies.Add(bb);
            return bodies;
        }

        // The entity a mate reference names, in the assembly or on one of its components.
        MateRef Resolve(IModelDoc2 asmDoc, Dictionary<string, object> r)
        {
            string comp = J.Str(r, "component");
            var e = Ent(r, out string kind);
            if (comp == null)
            {
                // StdIndex returns 0 for names it does not recognise, which is rejected here.
                int k = SketchFrame.StdIndex(J.Str(r, "ref"));
                if (k == 0) throw new UserError("A reference without component must be the assembly's Front, Top or Right Plane.", null);
                return new MateRef { Entity = StdPlane(asmDoc, k), What = "assembly " + J.Str(r, "ref") };
            }
            var c = Component(asmDoc, comp);
            if (kind == "ref")
            {
                int which = SketchFrame.StdIndex(J.Str(r, "ref"));
                // A lightweight component has no model document, so its planes cannot be reached.
                var cm = c.GetModelDoc2() as IModelDoc2 ?? throw new UserError(comp + " is lightweight: resolve it first.", null);
                if (which == 0) throw new UserError("Named references are Front Plane, Top Plane or Right Plane; got " + J.Str(r, "ref") + ".", null);
                // The component's own feature of the same name is preferred, and the part
                // document's plane is the fallback.
                var p = StdPlane(cm, which); var f = c.FeatureByName(p.Name);
                return new MateRef { Entity = f ?? p, What = comp + " " + p.Name, Comp = c };
            }

            var bodies = CompBodies(c);
            if (bodies.Count == 0)
                throw new UserError(comp + " has no solid body.", null);
            var compPose = PoseOf(c);

            // The first pass looks up the coordinates as given; the second pass maps them through
            // the component's pose first. Only a failure in the first pass is swallowed, so a
            // failure in the second pass propagates from the finder.
            foreach (Pose? place in new Pose?[] { null, compPose })
            {
                try
                {
                    switch (kind)
                    {
                        case "plane":
                        {
                            // A plane is turned into a face query built from its point, or its
                            // center, and its normal; center is null when neither is given.
                            var pt = J.V3(e, "point") ?? J.V3(e, "center");
                            return new MateRef { Entity = FindFace(bodies, new Dictionary<string, object>
                            {
                                ["center"] = pt.HasValue ? (object)J.Pt(pt.Value, 9) : null,
                                ["normal"] = J.Arr(e, "normal"),
                            }, null, place), What = comp + " plane", Comp = c };
                        }
                        case "face":
                            return new MateRef { Entity = FindFace(bodies, e, null, place), What = comp + " face", Comp = c };
                        case "axis":
                            return new MateRef { Entity = FindRound(bodies, e, place), What = comp + " axis", Comp = c };
                        case "edge":
                            return new MateRef { Entity = FindEdge(bodies, e, null, place), What = comp + " edge", Comp = c };
                        case "point":
                        {
                            var pt = J.V3(r, "point").Value;
                            if (place.HasValue) pt = place.Value.Apply(pt);
                            return new MateRef { Entity = FindVertex(bodies, pt), What = comp + " point", Comp = c };
                        }
                    }
                }
                catch (UserError) when (place == null) { }            // retry in the component's frame
            }
            // Reached only when kind matches no case, for example a reference with none of the
            // recognised keys.
            throw new UserError("Could not find " + kind + " " + Json.Write(e) + " on " + comp +
                                ". Read its faces with sw_body_topology component=" + comp + ".", null);
        }

        // The cylindrical or conical face whose axis lies closest to the given line.
        IFace2 FindRound(List<IBody2> bodies, Dictionary<string, object> axis, Pose? place)
        {
            var pt = J.V3(axis, "point") ?? throw new UserError("An axis needs point and dir.", null);
            var dir = J.V3(axis, "dir") ?? throw new UserError("An axis needs point and dir.", null);
            var u = dir.Unit();
            // In the component frame, the query point is moved by the pose and the direction is
            // only rotated.
            if (place.HasValue) { pt = place.Value.Apply(pt); u = place.Value.Rotate(u); }
            IFace2 best = null; double bestOff = double.MaxValue;
            foreach (var body in bodies)
                foreach (object o in body.GetFaces() as object[] ?? new object[0])
                {
                    var f = (IFace2)o;
                    var s = f.GetSurface() as ISurface;
                    double[] cu = null;
                    // The first six values of both parameter arrays are the axis origin in metres
                    // followed by the axis direction.
                    if (s != null && s.IsCylinder()) cu = s.CylinderParams as double[];
                    else if (s != null && s.IsCone()) cu = s.ConeParams as double[];
                    if (cu == null || cu.Length < 6) continue;
                    // The origin is scaled to millimetres so it matches the query point.
                    var q = new Vec3(cu[0], cu[1], cu[2]) * 1000.0;
                    var d = new Vec3(cu[3], cu[4], cu[5]).Unit();
                    // Only faces whose axis is parallel to the requested direction, in either
                    // sense, within 1e-6 are considered.
                    if (System.Math.Abs(System.Math.Abs(d.Dot(u)) - 1.0) > 1e-6) continue;
                    // The perpendicular distance from pt to the face's axis line, since d is a
                    // unit vector: pt (10,5,0), q at the origin and d (1,0,0) give 5.
                    double off = (pt - q).Cross(d).Length;
                    if (off < bestOff) { bestOff = off; best = f; }
                }
            // The best axis must also pass within 0.02 mm of the point.
            if (best == null || bestOff > 0.02)
                throw new UserError($"No round face with the axis through {pt} along {u}.", null);
            return best;
        }

        // Mate alignment: aligned, anti-aligned, or closest for anything else.
        static int MateAlign(string s) { switch (s) { case "aligned": return (int)swMateAlign_e.swMateAlignALIGNED; case "anti": return (int)swMateAlign_e.swMateAlignANTI_ALIGNED; default: return (int)swMateAlign_e.swMateAlignCLOSEST; } }

        Dictionary<string, object> AddMate(Dictionary<string, object> a, Journal journal)
        {
            var doc = Assembly(a);
            var asm = (IAssemblyDoc)doc;
            // Mate fields may be nested under "mate" or sit directly in the request.
            var mate = J.Obj(a, "mate") ?? a;
            string type = J.Str(mate, "type") ?? throw new UserError("type is missing.", null);
            var refs = (J.Arr(mate, "refs") ?? new List<object>()).Select(o => J.Obj(o)).ToList();
            string align = J.Str(mate, "align", "auto");
            bool flip = J.Bool(mate, "flip", false);

            if (type == "hinge")
                return Hinge(doc, mate, journal);

            if (refs.Count != 2 || refs.Any(x => x == null)) throw new UserError("A mate takes two refs.", null);
            var first = Resolve(doc, refs[0]);
            var second = Resolve(doc, refs[1]);

            // swMateType_e: COINCIDENT 0, CONCENTRIC 1, PERPENDICULAR 2, PARALLEL 3, DISTANCE 5, ANGLE 6, LOCK 16.
            int mateType = type switch { "coincident" => 0, "concentric" => 1, "parallel" => 3, "perpendicular" => 2, "lock" => 16,
                                  "distance" => 5, "angle" => 6,
                                  "limit_distance" => 5, "limit_angle" => 6,
                                  _ => -1 };
            if (mateType < 0) throw new UserError(type + " mates are not made in SOLIDWORKS by this add-in (coupler and contact are OpenSketch-only).", null);

            double dist = 0.0, dmin = 0.0, dmax = 0.0, ang = 0.0, amin = 0.0, amax = 0.0;
            // Plain distance and angle mates set both bounds equal to the value.
            if (type == "distance") { dist = J.Num(mate, "value", 0.0) * 0.001; dmin = dmax = dist; }
            if (type == "angle") { ang = Units.Rad(J.Num(mate, "value", 0.0)); amin = amax = ang; }
            // For example, min 10 and max 30 give dmin 0.010 and dmax 0.030 in metres, with the
            // nominal distance at 0.020.
            if (type == "limit_distance") { dmin = J.Num(mate, "min", 0.0) * 0.001; dmax = J.Num(mate, "max", 0.0) * 0.001; dist = (dmin + dmax) / 2; }
            if (type == "limit_angle") { amin = Units.Rad(J.Num(mate, "min", 0.0)); amax = Units.Rad(J.Num(mate, "max", 0.0)); ang = (amin + amax) / 2; }

            // Try the asked alignment first and then the others; concentric and lock mates only
            // try the asked one.
            var tried = new List<string> { align };
            // "aligned" gives the order aligned, anti, auto; the default "auto" gives auto, anti,
            // aligned.
            foreach (string alt in new[] { "anti", "aligned", "auto" }) if (!tried.Contains(alt)) tried.Add(alt);
            if (type == "concentric" || type == "lock") tried = new List<string> { align };
            string why = "";
            for (int k = 0; k < tried.Count; k++)
            {
                string al = tried[k];
                // Each further attempt re-resolves the references so it selects fresh picks.
                if (k > 0) { first = Resolve(doc, refs[0]); second = Resolve(doc, refs[1]); }
                doc.ClearSelection2(true);
                // The second selection is appended to the first, so both references are selected
                // when the mate is added.
                if (!SelectEntity(doc, first.Entity, false, (int)swInConfigurationOpts_e.swThisConfiguration) ||
                    !SelectEntity(doc, second.Entity, true, (int)swInConfigurationOpts_e.swThisConfiguration))
                    throw new UserError("Could not select " + first.What + " and " + second.What + ".", null);

                int error = 0;
                // dmax and dmin are passed as the upper and lower distance bounds, the two 1.0
                // values as the gear ratio, and amax and amin as the angle bounds.
                var mb = asm.AddMate5(mateType, MateAlign(al), flip, dist, dmax, dmin, 1.0, 1.0, ang, amax, amin,
                                      false, false, (int)swMateWidthOptions_e.swMateWidth_Centered, out error);
                doc.ClearSelection2(true);
                if (mb == null || error != (int)swAddMateError_e.swAddMateError_NoError)
                {
                    // Each failure is logged by its swAddMateError_e name, or by its number when
                    // the name is unknown.
                    why += " " + al + ": " + (Enum.GetName(typeof(swAddMateError_e), error) ?? error.ToString()) + ";";
                    // A failed call may still leave a mate feature behind; it is deleted only when
                    // the last feature added is a mate.
                    var dangling = doc.Extension.GetLastFeatureAdded();
                    if (mb != null && dangling != null && dangling.GetSpecificFeature2() is IMate2)
                        DeleteFeature(doc, dangling.Name, false);
                    continue;
                }
                // A mate that rebuilds with an error is deleted and the next alignment tried,
                // unless the error is overridden, which is reported as a warning.
                doc.EditRebuild3();
                var mfeat = (IFeature)mb;
                // warningOnly separates an overridden error from one that breaks the mate.
                int code = mfeat.GetErrorCode2(out bool warningOnly);
                if (code != 0 && !warningOnly)
                {
                    why += " " + al + ": " + ErrorText(code) + ";";
                    DeleteFeature(doc, mfeat.Name, false);
                    doc.EditRebuild3();
                    continue;
                }
                string name = J.Str(mate, "name");
                // If the rename fails, the name SOLIDWORKS chose is kept.
                if (!string.IsNullOrEmpty(name)) try { mfeat.Name = name; } catch (Exception) { }
                journal?.Feature(doc, mfeat.Name);
                // reason is null for a clean mate, and tried lists the alignments that failed
                // before this one.
                return J.O("doc", Ref(doc), "mate", mfeat.Name, "type", type, "align", al,
                    "state", code != 0 ? "warning" : "ok", "reason", code != 0 ? ErrorText(code) : null,
                    "between", J.L(first.What, second.What),
                    "tried", why.Length > 0 ? why.Trim() : null,
                    "components", MatedPlaces(doc, first.Comp, second.Comp));
            }
            // Reached once every alignment has failed; the message gathers the reason from each
            // attempt.
            throw new UserError("SOLIDWORKS would not make the " + type + " mate between " + first.What + " and " + second.What + ":" + why, null);
        }

        // Where the mated components end up: the positions come back from SOLIDWORKS's
        // solved assembly, so a call can confirm the layout rather than trust its maths.
        List<object> MatedPlaces(IModelDoc2 m, params IComponent2[] cs)
        {
            var places = new List<object>();
            foreach (var c in cs)
            {
                // References to the assembly's standard planes carry no component and are skipped.
                if (c == null) continue;
                var pose = PoseOf(c);
                places.Add(J.O("component", c.Name2, "position", J.Pt(pose.T, 4), "matrix", pose.ToList12()));
            }
            return places;
        }

        // A hinge is made as a concentric mate of the two axes, optionally a coincident mate of
        // two planes and an angle limit.
        Dictionary<string, object> Hinge(IModelDoc2 m, Dictionary<string, object> mate, Journal journal)
        {
            // Only the axis refs are checked here; the planes and angle refs are optional.
            if ((J.Arr(mate, "refs") ?? new List<object>()).Count != 2)
                throw new UserError("A hinge takes two axes in refs.", null);
            var made = new List<object>();
            // Each part of the hinge goes back through AddMate as a fresh request on the same
            // document, so concentric tries only the requested alignment.
            var concentric = J.O("type", "concentric", "refs", J.Arr(mate, "refs"), "align", J.Str(mate, "align", "auto"));
            made.Add(AddMate(J.O("doc", Ref(m), "mate", concentric), journal));
            // The two planes are mated coincident and anti-aligned.
            var planes = J.Arr(mate, "planes");
            // The coincident mate is made only when exactly two planes are given.
            if (planes != null && planes.Count == 2)
            {
                var coincident = J.O("type", "coincident", "refs", planes, "align", "anti");
                made.Add(AddMate(J.O("doc", Ref(m), "mate", coincident), journal));
            }
            var angles = J.Arr(mate, "angle_refs");
            // The angle limit is added only when there are two angle refs and both angle_min and
            // angle_max are present.
            if (angles != null && angles.Count == 2 && J.Has(mate, "angle_min") && J.Has(mate, "angle_max"))
            {
                var limit = J.O("type", "limit_angle", "refs", angles, "min", J.Num(mate, "angle_min", 0.0), "max", J.Num(mate, "angle_max", 0.0));
                made.Add(AddMate(J.O("doc", Ref(m), "mate", limit), journal));
            }
            return J.O("doc", Ref(m), "type", "hinge", "made_as", made,
                       "note", "Made as its standard mates (concentric, coincident, angle limit), which hold the same motion as a Hinge mate.");
        }
    }
}
