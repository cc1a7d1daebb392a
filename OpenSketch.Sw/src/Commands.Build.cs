/*
 * Turns feature specs into SOLIDWORKS sketches' frames, reference planes, extrusions and revolves,
 * working in millimetres while the API works in metres. SketchFor and ResolvePlane give each
 * builder an entity to select and a SketchFrame to reason with. Extrude and Revolve hand Variants
 * a make delegate, an optional shape check and the expected sign of the volume change. Variants
 * tries each direction in turn, judges it against an "expect" prediction or the shape check, and
 * deletes each rejected feature. Ctx carries the document, the sketch and plane dictionaries keyed
 * by id, and an optional journal.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenSketch.Sw
{
    public sealed partial class Commands
    {
        /// <summary>
        /// A cached entry in c.Sketches wins. Otherwise the named feature must be a 2D or 3D
        /// profile feature, and a fresh SketchMade is built from its sketch and transform.
        /// </summary>
        SketchMade SketchFor(Ctx c, string idOrName)
        {
            if (idOrName != null && c.Sketches.TryGetValue(idOrName, out var cached)) return cached;
            var feat = Named(c, idOrName, "sketch");
            if (feat.GetTypeName2() != "ProfileFeature" && feat.GetTypeName2() != "3DProfileFeature")
                throw new Core.UserError(feat.Name + " is not a sketch.");
            ISketch sk = feat.GetSpecificFeature2();
            // Inverting the model-to-sketch transform gives the sketch-to-model mapping that
            // FromSketch applies.
            IMathTransform toModel = sk.ModelToSketchTransform.Inverse();
            Core.Vec3 FromSketch(double x, double y, double z)
            {
                // The array holds a 3x3 rotation in a[0..8], a translation in a[9..11] and a scale
                // in a[12], all in metres. The result is multiplied by 1000 to give millimetres.
                var a = (double[])toModel.ArrayData;
                double s = a[12];
                return new Core.Vec3(
                    (x * a[0] + y * a[3] + z * a[6]) * s + a[9],
                    (x * a[1] + y * a[4] + z * a[7]) * s + a[10],
                    (x * a[2] + y * a[5] + z * a[8]) * s + a[11]) * 1000;
            }
            // Takes in-plane coordinates in millimetres. For example (10, 0) becomes
            // FromSketch(0.01, 0, 0), the model point 10 mm along the sketch x axis.
            Core.Vec3 OnSketch(double u, double v) => FromSketch(u * 0.001, v * 0.001, 0);
            // The frame's normal is the sketch's own z axis; SketchFrame derives Y from it and X.
            Core.Vec3 o = FromSketch(0, 0, 0), xa = FromSketch(1, 0, 0), za = FromSketch(0, 0, 1);
            // Subtracting the mapped origin removes the translation, so xa - o and za - o are pure
            // directions. Each is the transform's scale times 1000 long.
            var frame = new Core.SketchFrame(o, xa - o, za - o);
            var made = new SketchMade { Name = feat.Name, Feature = feat };
            made.Os = frame;
            made.SwNormal = frame.N;
            made.ToModel = OnSketch;
            int i = 0;
            // Segments get ids s1, s2, … in the order the sketch returns them. A null segment list
            // gives none. Revolve looks its axis up by these ids.
            foreach (ISketchSegment s in sk.GetSketchSegments() as object[] ?? new object[0])
                made.Segs["s" + (++i)] = s;
            return made;
        }

        // ----- planes --------------------------------------------------------

        PlaneTarget ResolvePlane(Ctx c, Dictionary<string, object> spec, Dictionary<string, object> predicted = null)
        {
            // A ref is tried in this order: a standard plane, a plane id made earlier, a sketch
            // id, then any named feature. With no ref, origin and normal are required, and the
            // type chooses between a solid face and a fixed plane parallel to a standard one.
            string p = Core.J.Str(spec, "ref");
            if (p != null)
            {
                // A positive index marks one of the three standard planes, the same 1 to 3 the
                // fixed-plane loop below walks.
                int std = Core.SketchFrame.StdIndex(p);
                if (std > 0) return new PlaneTarget { Entity = StdPlane(c.Doc, std), Os = Core.SketchFrame.Std(std) };
                if (c.Planes.TryGetValue(p, out var made)) return new PlaneTarget { Entity = made.feature, Os = made.os };
                if (c.Sketches.TryGetValue(p, out var sk))
                {
                    // For a sketch that sat on a face, a face coplanar with its frame is looked up
                    // in the current document and used instead. The stored entity is the fallback
                    // when none is found.
                    if (sk.PlaneEntity is IFace2)
                    {
                        IFace2 again = CoplanarFace(c.Doc, sk.Os);
                        if (again != null) return new PlaneTarget { Entity = again, Os = sk.Os };
                    }
                    return new PlaneTarget { Entity = sk.PlaneEntity, Os = sk.Os };
                }
                var f = Named(c, p, "plane");
                if (f.GetTypeName2() == "RefPlane") return new PlaneTarget { Entity = f, Os = FrameOf(f) };
                if (f.GetTypeName2() == "ProfileFeature") { SketchFor(c, f.Name); throw new Core.UserError("To sketch on the plane of " + f.Name + ", give that plane (or face) itself."); }
                throw new Core.UserError(p + " is not a plane.");
            }
            var orig = Core.J.V3(spec, "origin") ?? throw new Core.UserError("A face or fixed plane needs origin, normal and xdir.");
            var wantN = Core.J.V3(spec, "normal") ?? throw new Core.UserError("The plane needs a normal.");
            // Only the normal is normalised. A missing xdir defaults to a perpendicular of it.
            Core.Vec3 n = wantN.Unit();
            Core.Vec3 xdir = Core.J.V3(spec, "xdir") ?? Core.SketchFrame.Perp(n);

            if (Core.J.Str(spec, "type", "fixed") == "face")
            {
                List<IBody2> bodies = Bodies(c.Doc);
                IFace2 best = null;
                double bestD = double.MaxValue;
                foreach (IBody2 b in bodies)
                    foreach (IFace2 f in b.GetFaces() as object[] ?? new object[0])
                    {
                        Core.Vec3? fn = PlanarNormal(f);
                        if (fn == null) continue;
                        // The face normal must lie within about 0.81 degrees of n (dot at least
                        // 0.9999). A face whose normal points the opposite way is skipped.
                        if (fn.Value.Dot(n) < 0.9999) continue;
                        // The nearest qualifying face to the stored origin wins. On a tie, the
                        // first one met is kept.
                        double dd = Dist(f, orig, out _);
                        if (dd < bestD) { bestD = dd; best = f; }
                    }
                if (best == null)
                    throw new Core.UserError(string.Format("No planar face faces {0}. Read the faces with sw_body_topology.", n));
                Dist(best, orig, out Core.Vec3 foot);
                // The stored origin is moved along n onto the face plane. With orig (0,0,0), n
                // (0,0,1) and foot (5,3,10), o becomes (0,0,10).
                Core.Vec3 o = orig + n * (foot - orig).Dot(n);
                var res = new PlaneTarget { Entity = best, Os = new Core.SketchFrame(o, xdir, n) };
                // The note is added only when the shift exceeds 1e-6 mm, so a face that still sits
                // at the stored origin stays silent.
                if ((o - orig).Length > 1e-6)
                    res.Note = string.Format("the face is {0:0.###} mm from the stored origin; the sketch follows the face", (o - orig).Length);
                return res;
            }

            // The normal may match a standard normal or its opposite. The signed distance is taken
            // along the standard normal. With that normal (0,0,1) and orig (4,2,-7), dist is -7
            // and the plane goes 7 mm to the negative side. The returned frame still uses the
            // given orig, xdir and n.
            for (int std = 1; std <= 3; std++)
            {
                var stdFrame = Core.SketchFrame.Std(std);
                if (Math.Abs(Math.Abs(stdFrame.N.Dot(n)) - 1) > 1e-9) continue;
                double dist = orig.Dot(stdFrame.N);
                IFeature basePlane = StdPlane(c.Doc, std);
                // Within 1e-9 mm of the base plane, the standard plane itself is used and no new
                // feature is made.
                if (Math.Abs(dist) < 1e-9) return new PlaneTarget { Entity = basePlane, Os = new Core.SketchFrame(orig, xdir, n) };
                IFeature off = OffsetPlane(c, basePlane, stdFrame, dist);
                return new PlaneTarget { Entity = off, Os = new Core.SketchFrame(orig, xdir, n) };
            }
            throw new Core.UserError("A fixed sketch plane must be parallel to Front, Top or Right here. For another angle, make a `plane` feature (offset from a face or plane) and sketch on its id.");
        }

        // A reference plane at an exact signed distance; both flip states are tried and the one that lands there is kept.
        IFeature OffsetPlane(Ctx c, object basePlane, Core.SketchFrame baseFrame, double distMm)
        {
            IModelDoc2 m = c.Doc;
            // The point the new plane must pass through: the base origin moved distMm along the
            // base normal.
            Core.Vec3 want = baseFrame.O + baseFrame.N * distMm;
            for (int arrow = 0; arrow < 2; arrow++)
            {
                m.ClearSelection2(true);
                // InsertRefPlane works on the current selection, so the base must be the only
                // thing selected.
                if (!SelectEntity(m, basePlane, false, 0)) throw new Core.UserError("Could not select the base plane.");
                int type = 8;                                     // offset at a distance
                // The first try sets the flip bit exactly when the distance is negative, and the
                // second try inverts that choice. For -5 mm the first try is flipped and the
                // second is not.
                if ((arrow == 1) ^ distMm < 0) type |= 256;          // flipped to the other side
                // The distance goes in as a positive length in metres. The side comes only from
                // the flip bit.
                var f = m.FeatureManager.InsertRefPlane(type, Math.Abs(distMm) * 0.001, 0, 0, 0, 0) as IFeature;
                m.ClearSelection2(true);
                if (f == null) continue;
                // Only the offset along the base normal is compared, so a plane origin that slid
                // within the plane still counts. The tolerance is 1e-4 mm.
                double off = (FrameOf(f).O - want).Dot(baseFrame.N);
                if (Math.Abs(off) < 1e-4) { c.Journal?.Feature(m, f.Name); return f; }
                // The plane on the wrong side is removed before the other flip is tried, so at
                // most one plane survives.
                DeleteFeature(m, f.Name, false);
            }
            throw new Core.UserError(string.Format("SOLIDWORKS did not make a plane {0} mm from the base plane.", distMm));
        }

        // a plane, on a face, a base plane or a point and a normal; offset accepts either sign
        void Plane(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row)
        {
            // With no base given, the Front Plane is used.
            var baseSpec = Core.J.Obj(f, "base") ?? Core.J.O("ref", "Front Plane");
            PlaneTarget bp = ResolvePlane(c, baseSpec, null);
            // flip negates the offset, so offset 5 with flip gives -5.
            double dist = Core.J.Num(f, "offset", 0) * (Core.J.Bool(f, "flip", false) ? -1 : 1);
            IFeature made;
            Core.SketchFrame fr;
            // With no offset, the plane is made on the base entity and keeps the base frame.
            if (Math.Abs(dist) < 1e-9)
            {
                c.Doc.ClearSelection2(true);
                if (!SelectEntity(c.Doc, bp.Entity, false, 0)) throw new Core.UserError("Could not select the base plane.");
                made = c.Doc.FeatureManager.InsertRefPlane(4, 0, 0, 0, 0, 0) as IFeature
                       ?? throw new Core.UserError("SOLIDWORKS did not make the plane.");
                c.Journal?.Feature(c.Doc, made.Name);
                fr = bp.Os;
            }
            else
            {
                made = OffsetPlane(c, bp.Entity, bp.Os, dist);
                // The frame origin moves dist along the base normal and keeps the base X. With
                // flip, the normal is reversed too. Base origin 0, normal +z, offset 5 and flip
                // give origin z = -5 and normal -z.
                fr = new Core.SketchFrame(bp.Os.O + bp.Os.N * dist, bp.Os.X,
                    Core.J.Bool(f, "flip", false) ? -bp.Os.N : bp.Os.N);
            }
            // Storing the plane and its frame by id lets a later ResolvePlane ref reach them.
            if (Core.J.Str(f, "id") != null) c.Planes[Core.J.Str(f, "id")] = (made, fr);
            row["name"] = made.Name;
            row["origin"] = Core.J.Pt(fr.O, 4);
            row["normal"] = Core.J.Pt(fr.N, 6);
        }

        // ---------------- extruded boss or cut ------------------------------

        static int EndCond(string end)
        {
            // A null end means blind. Any other unknown word is rejected.
            switch (end ?? "blind")
            {
                case "blind": return (int)swEndConditions_e.swEndCondBlind;
                case "through_all": return (int)swEndConditions_e.swEndCondThroughAll;
                case "up_to_next": return (int)swEndConditions_e.swEndCondUpToNext;
                case "midplane": return (int)swEndConditions_e.swEndCondMidPlane;
                default: throw new Core.UserError("Unknown end condition " + end + "; use blind, through_all, up_to_next or midplane.");
            }
        }

        /// <summary>
        /// Projects all eight corners of every face's bounding box (metres to mm, relative to from)
        /// onto dir and returns the least and greatest projection. Boxes overreach curved faces, so
        /// the span is coarse. A box from z = 0 to 0.01 m, with from at the origin and dir +z,
        /// gives (0, 10).
        /// </summary>
        static (double lo, double hi)? Span(IFeature feat, Core.Vec3 from, Core.Vec3 dir)
        {
            // Both ends start out inverted, so a feature with no usable face boxes leaves lo
            // greater than hi and returns null.
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (object o in feat.GetFaces() as object[] ?? new object[0])
            {
                IFace2 f = o as IFace2;
                if (f == null) continue;
                var box = f.GetBox() as double[];
                if (box == null || box.Length < 6) continue;
                // Bits 0, 1 and 2 of i choose the min or max corner in x, y and z.
                for (int i = 0; i < 8; i++)
                {
                    var p = new Core.Vec3((i & 1) == 0 ? box[0] : box[3], (i & 2) == 0 ? box[1] : box[4],
                        (i & 4) == 0 ? box[2] : box[5]) * 1000 - from;
                    double s = p.Dot(dir);
                    lo = Math.Min(lo, s);
                    hi = Math.Max(hi, s);
                }
            }
            return lo > hi ? ((double, double)?)null : (lo, hi);
        }

        void Extrude(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row)
        {
            IModelDoc2 m = c.Doc;
            SketchMade sk = SketchFor(c, Core.J.Str(f, "sketch"));
            bool cut = Core.J.Str(f, "op", "boss") == "cut";
            string end = Core.J.Str(f, "end", "blind");
            double depth = Core.J.Num(f, "depth", 10);
            // The requested direction is the sketch frame normal, negated when reverse is set.
            Core.Vec3 dir = sk.Os.N * (Core.J.Bool(f, "reverse", false) ? -1 : 1);
            var dir2Spec = Core.J.Obj(f, "dir2");
            bool mid = end == "midplane";
            // A second direction counts only when dir2 is given and the end is not midplane.
            bool twoSided = dir2Spec != null && !mid;
            // draftIn is 1 for an inward draft unless draft_outward is set.
            double draft = Core.J.Num(f, "draft", 0), draftIn = Core.J.Bool(f, "draft_outward", false) ? 0 : 1;
            bool merge = Core.J.Bool(f, "merge", true);
            bool flipSide = cut && Core.J.Bool(f, "flip_side", false);
            // Depth matters only for blind and midplane ends, so only they reject a depth of 0 or
            // less.
            if (end != "through_all" && end != "up_to_next" && depth <= 0)
                throw new Core.UserError("depth must be greater than 0.");

            bool along = dir.Dot(sk.SwNormal) > 0;
            // The first try's direction flag equals along for a cut and is its negation for a
            // boss.
            bool dirFirst = cut ? along : !along;
            int t1 = EndCond(end), t2 = twoSided ? EndCond(Core.J.Str(dir2Spec, "end", "blind")) : 0;
            // Depths go to the API in metres. The second depth is 0.01 m when there is no second
            // direction.
            double d1 = depth * 0.001, d2 = twoSided ? Core.J.Num(dir2Spec, "depth", 10) * 0.001 : 0.01;
            double ang = Core.Units.Rad(draft);
            double depth2 = twoSided ? Core.J.Num(dir2Spec, "depth", 10) : 0;
            // A midplane extrusion gets one try. Others get two, the second with the direction
            // flag inverted.
            Variants(c, f, row, cut ? "cut" : "boss", mid ? 1 : 2, t =>
            {
                // With dirFirst true, try 0 passes true and try 1 passes false.
                bool dir1 = dirFirst ^ (t == 1);
                m.ClearSelection2(true);
                if (!SelectEntity(m, sk.Feature, false, 0)) throw new Core.UserError("Could not select " + sk.Name + ".");
                IFeature made;
                if (cut)
                    made = m.FeatureManager.FeatureCut4(!twoSided, flipSide, dir1, t1, t2, d1, d2,
                        draft > 0, false, draftIn == 1, false, ang, 0,
                        false, false, false, false, false, true, true, true, true, false, 0, 0, false, false);
                else
                    made = m.FeatureManager.FeatureExtrusion3(!twoSided, false, dir1,
                        t1, t2, d1, d2, draft > 0, false, draftIn == 1, false, ang, 0,
                        false, false, false, false, merge, true, true, 0, 0, false);
                m.ClearSelection2(true);
                if (made != null) row["sw"] = Core.J.O("Dir", dir1);
                return made;
            }, feat =>
            {
                // Midplane and flip-side cuts have no reliable one-sided span, so the shape check
                // is skipped for them.
                if (mid || flipSide) return null;
                var sp = Span(feat, sk.Os.O, dir);
                if (sp == null) return cut ? "cut nothing" : "made no faces";
                double lo = sp.Value.lo, hi = sp.Value.hi;
                // The tolerance is at least 0.02 mm and grows with 0.2% of the depth. A 50 mm
                // depth gives 0.1 mm.
                double tol = Math.Max(0.02, 0.002 * Math.Max(depth, 1));
                // When the two depths clearly differ, the far end of the span should be nearer the
                // first depth. Depth 20 and depth2 5 with hi 20.01 pass, while hi 5 fails.
                if (twoSided && Math.Abs(depth - depth2) > 2 * tol)
                {
                    return Math.Abs(hi - depth) <= Math.Abs(hi - depth2) ? null : "the two directions came out swapped";
                }
                // Faces that lie wholly behind the sketch plane mean the feature went against the
                // requested direction.
                if (hi <= tol && lo < -tol) return string.Format("went the other way (its faces lie {0:0.##} to {1:0.##} mm along the direction)", lo, hi);
                return null;
            }, cut ? -1 : (merge ? 1 : 0));
        }

        void Variants(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row, string what, int count,
            Func<int, IFeature> make, Func<IFeature, string> looks = null, int sign = 0)
        {
            IModelDoc2 m = c.Doc;
            // The volume before any try is the base for each try's volume change.
            double before = Volume(m, out _);
            var expect = Core.J.Obj(f, "expect");
            bool byCheck = expect != null && (Core.J.Has(expect, "dv") || Core.J.Has(expect, "bbox"));
            var mismatches = new double[count];
            string why = "";
            for (int t = 0; t < count; t++)
            {
                mismatches[t] = double.MaxValue;
                IFeature made;
                // A UserError stops everything at once. Any other exception is logged for this
                // try, and the next one is tried.
                try { made = make(t); }
                catch (Core.UserError) { throw; }
                catch (Exception ex) { why += string.Format(" way {0}: {1};", t + 1, ex.Message); continue; }
                if (made == null) { why += string.Format(" way {0}: SOLIDWORKS made nothing;", t + 1); continue; }
                int code = made.GetErrorCode2(out bool warningOnly);
                // Only hard errors reject a try. Warning-only codes pass here and are reported by
                // WarnIfAny.
                string verdict = code != 0 && !warningOnly ? ErrorText(code) : null;
                double after = Volume(m, out _);
                // The sign check demands a volume change in the expected direction. It is waived
                // when the prediction itself is a zero volume change.
                if (verdict == null && sign != 0 && (after - before) * sign <= 1e-6 &&
                    !(byCheck && Core.J.Has(expect, "dv") && Math.Abs(Core.J.Num(expect, "dv", 0)) < 1e-6))
                    verdict = sign > 0 ? "added no material" : "removed no material";
                // When a dv or bbox prediction exists, it replaces the shape check entirely.
                if (verdict == null && byCheck)
                {
                    mismatches[t] = Mismatch(m, expect, after - before, after);
                    // A score above 1 means outside the tolerance.
                    if (mismatches[t] > 1)
                        verdict = string.Format("does not match the prediction (volume change {0:0.###} mm3, predicted {1:0.###})",
                            after - before, Core.J.Num(expect, "dv", 0));
                }
                else if (verdict == null) verdict = looks != null ? looks(made) : null;
                if (verdict == null)
                {
                    row["name"] = made.Name;
                    // The note lists why each earlier try was rejected.
                    if (t > 0) Note(row, "made the other way round after:" + why);
                    WarnIfAny(made, row);
                    return;
                }
                why += string.Format(" way {0}: {1};", t + 1, verdict);
                // Deleting the rejected feature makes every try start from the same model and
                // volume.
                DeleteFeature(m, made.Name, false);
            }
            // Picks the lowest score. When no try was scored, every entry is still MaxValue and
            // the remake below is skipped.
            int best = System.Array.IndexOf(mismatches, mismatches.Min());
            if (byCheck && mismatches[best] < double.MaxValue)
            {
                IFeature keep = null;
                // The closest try was deleted in the loop, so it is made again.
                try { keep = make(best); }
                catch (Exception e2) when (!(e2 is Core.UserError)) { why += string.Format(" remaking way {0}: {1};", best + 1, e2.Message); }
                if (keep != null)
                {
                    row["name"] = keep.Name;
                    row["state"] = "warning";
                    Note(row, "no way matched OpenSketch's prediction; kept the closest:" + why);
                    WarnIfAny(keep, row);
                    return;
                }
            }
            throw new Core.UserError("SOLIDWORKS could not make the " + what + " as meant:" + why);
        }

        double Mismatch(IModelDoc2 m, Dictionary<string, object> expect, double dv, double total)
        {
            // Each prediction gives a ratio of error to tolerance, and the worst ratio is
            // returned. A result of 1 or less means within tolerance, and 0 means nothing was
            // checked.
            double r = 0;
            if (Core.J.Has(expect, "dv"))
            {
                double want = Core.J.Num(expect, "dv", 0);
                // The tolerance widens with the total volume and with 2% of the predicted change.
                double tol = FindTolMm + 2e-5 * Math.Abs(total) + 0.02 * Math.Abs(want);
                r = Math.Max(r, Math.Abs(dv - want) / tol);
            }
            var box = Core.J.Arr(expect, "bbox");
            if (box != null && box.Count == 2)
            {
                var lo = Core.J.V3(box[0]); var hi = Core.J.V3(box[1]);
                if (lo != null && hi != null)
                {
                    var bounds = Box(Bodies(m));
                    if (bounds != null)
                    {
                        var gotMin = Core.J.V3(bounds["min"]); var gotMax = Core.J.V3(bounds["max"]);
                        // The tolerance is 0.02 mm plus 1e-4 of the predicted box diagonal. A 100
                        // mm diagonal gives 0.03 mm, so a corner 0.06 mm off scores 2.
                        double tol = 0.02 + 1e-4 * (hi.Value - lo.Value).Length;
                        // The worse of the two corner distances counts.
                        double miss = Math.Max((gotMin.Value - lo.Value).Length, (gotMax.Value - hi.Value).Length);
                        r = Math.Max(r, miss / tol);
                    }
                }
            }
            return r;
        }

        static void WarnIfAny(IFeature feat, Dictionary<string, object> row)
        {
            int code = feat.GetErrorCode2(out bool warningOnly);
            // A code of 0 leaves the row as it was.
            if (code != 0) { row["state"] = warningOnly ? "warning" : "error"; row["reason"] = ErrorText(code); }
        }

        void Revolve(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row)
        {
            IModelDoc2 m = c.Doc;
            SketchMade sk = SketchFor(c, Core.J.Str(f, "sketch"));
            string axisName = Core.J.Str(f, "axis");
            ISketchSegment axis = null;
            // An axis given by segment id wins. Otherwise there must be exactly one construction
            // line in the sketch.
            if (axisName != null && sk.Segs.TryGetValue(axisName, out var found)) axis = found;
            if (axis == null)
            {
                var lines = sk.Segs.Values.Where(s => s.ConstructionGeometry && s.GetType() == (int)swSketchSegments_e.swSketchLINE).ToList();
                if (lines.Count == 1) axis = lines[0];
                else throw new Core.UserError("No axis line '" + axisName + "' in " + sk.Name + ": give the id of a line in that sketch (sw_get_document sketches=true lists them).");
            }

            bool cut = Core.J.Str(f, "op", "boss") == "cut";
            double ang = Core.J.Num(f, "angle", 360);
            // The negated comparisons also reject NaN, which fails both tests.
            if (!(ang > 0) || !(ang <= 360)) throw new Core.UserError("angle must be more than 0 and at most 360 degrees.");
            bool mid = Core.J.Str(f, "end") == "midplane";
            var expect = Core.J.Obj(f, "expect");
            bool reverse = Core.J.Bool(f, "reverse", false);
            // Only a partial revolve that is not midplane has a second way to sweep, so only then
            // are two tries made.
            Variants(c, f, row, "revolve", (ang < 360 && !mid) ? 2 : 1, t =>
            {
                bool rev = reverse ^ (t == 1);
                m.ClearSelection2(true);
                if (!SelectEntity(m, sk.Feature, false, 0)) throw new Core.UserError("Could not select " + sk.Name + ".");
                // The axis is added to the sketch selection under AxisMark.
                if (!SelectEntity(m, axis, true, AxisMark)) throw new Core.UserError("Could not select the axis line in " + sk.Name + ".");
                var made = m.FeatureManager.FeatureRevolve2(true, true, false, cut, rev, false, mid ? (int)swEndConditions_e.swEndCondMidPlane : 0,
                    0, Core.Units.Rad(ang), 0, false, false,
                    0, 0, 0, 0, 0, Core.J.Bool(f, "merge", true), true, true);
                m.ClearSelection2(true);
                if (made != null) row["sw"] = Core.J.O("ReverseDir", rev);
                return made;
            }, feat =>
            {
                // The check runs only when a tool_bbox of two points is predicted.
                var arr = Core.J.Arr(expect, "tool_bbox");
                if (arr == null || arr.Count != 2) return null;
                var lo = Core.J.V3(arr[0]); var hi = Core.J.V3(arr[1]);
                if (lo == null || hi == null) return null;
                if (!FacesInside(feat, lo.Value, hi.Value, FindTolMm + 0.01 * (hi.Value - lo.Value).Length))
                    return "swept the other way round";
                return null;
            }, cut ? -1 : (Core.J.Bool(f, "merge", true) ? 1 : 0));
        }

        /// <summary>
        /// True when every face box, in mm, lies within lo and hi widened by tol. Faces without a
        /// box are skipped, so a feature with no faces passes.
        /// </summary>
        static bool FacesInside(IFeature feat, Core.Vec3 lo, Core.Vec3 hi, double tol)
        {
            foreach (object o in feat.GetFaces() as object[] ?? new object[0])
            {
                IFace2 f = o as IFace2;
                if (f == null) continue;
                var box = f.GetBox() as double[];
                if (box == null || box.Length < 6) continue;
                if (box[0] * 1000 < lo.X - tol || box[1] * 1000 < lo.Y - tol || box[2] * 1000 < lo.Z - tol ||
                    box[3] * 1000 > hi.X + tol || box[4] * 1000 > hi.Y + tol || box[5] * 1000 > hi.Z + tol)
                    return false;
            }
            return true;
        }

        List<object> Refs(Dictionary<string, object> f, string key)
        {
            // A missing or empty list fails at once, before any lookup.
            var arr = Core.J.Arr(f, key);
            if (arr == null || arr.Count == 0) throw new Core.UserError(key + " is empty: pass refs from sw_body_topology.");
            return arr;
        }

        List<object> Picks(Ctx c, Dictionary<string, object> f, bool faces, List<string> notes)
        {
            // Each ref is resolved against the current bodies. Notes from the lookups gather in
            // the caller's list.
            var bodies = Bodies(c.Doc);
            if (bodies.Count == 0) throw new Core.UserError("There is no body to work on yet.");
            return Refs(f, faces ? "faces" : "edges").Select(o =>
                  faces ? (object)FindFace(bodies, Core.J.Obj(o) ?? throw new Core.UserError("A face ref must be an object."), notes, null)
                        : FindEdge(bodies, Core.J.Obj(o) ?? throw new Core.UserError("An edge ref must be an object."), notes, null)).ToList();
        }

        bool SelectPicks(IModelDoc2 m, List<object> items, int mark, Action before = null)
        {
            m.ClearSelection2(true);
            // The hook runs after the selection is cleared, so it can select items before the
            // picks.
            before?.Invoke();
            int got = 0;
            foreach (object it in items) if (SelectEntity(m, it, true, mark)) got++;
            // True only when every item was selected.
            return got == items.Count;
        }
    }
}
