/*
 * Draws a SketchPlan into an open SOLIDWORKS sketch and reports what went in, adding to the result
 * row rather than throwing for anything SOLIDWORKS refuses. Plan points are mapped from the
 * plane's (u,v) frame into sketch coordinates, and each plan point id gets a list in the shared
 * pts field of getters for the sketch points drawn at it. The order matters: geometry goes in with
 * inference off, the plan's anchor positions are recorded, and then repeated points are merged
 * before relations and dimensions are added. After that the sketch is checked for moved points and
 * closed with InsertSketch, and only then are the feature name, dimension names and equations
 * settled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenSketch.Sw.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OpenSketch.Sw
{
    public sealed partial class Commands
    {
        // ----------------------------------------------------------- sketch

        // one argument per thing DrawInto takes; a wrapper class to hold them
        // adds nothing
        #pragma warning disable S107
        private SketchMade DrawInto(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row, SketchPlan plan, PlaneTarget target, ISketch sk)
        #pragma warning restore S107
        {
            var m = c.Doc;
            var sm = m.SketchManager;
            var made = new SketchMade { Plan = plan, Os = target.Os, PlaneEntity = target.Entity, PlaneSpec = J.Obj(f, "plane") };
            var notes = new List<string>(plan.Notes);
            if (target.Note != null) notes.Add(target.Note);
            // The mapper carries both directions of the sketch transform; the inverse is taken
            // once here and is used for ToModel, the z axis and DimPos.
            var map = new Mapper { ModelToSketch = sk.ModelToSketchTransform, Math = math, Os = target.Os };
            map.SketchToModel = (IMathTransform)map.ModelToSketch.Inverse();
            // handedness and the quarter turns, measured from the two axes
            double[] ox = map.Sk(0, 0), xx = map.Sk(1, 0), yx = map.Sk(0, 1);
            // ox, xx and yx are the sketch positions of the frame's origin and unit x and y; cross
            // is the z of their cross product, so a negative value means the frame is mirrored
            // against the sketch.
            double cross = (xx[0] - ox[0]) * (yx[1] - ox[1]) - (xx[1] - ox[1]) * (yx[0] - ox[0]);
            map.Flip = cross < 0;
            double ang = Math.Atan2(xx[1] - ox[1], xx[0] - ox[0]) * 180.0 / Math.PI;
            // quarter is 0 when the frame's x lies along the sketch's x at 0 or 180 degrees, 1 at
            // 90 or -90, and -1 at any other angle: for -90, Round gives -1, -1 % 2 is -1, and (-1
            // + 2) % 2 is 1.
            int quarter = Math.Abs(ang - 90 * Math.Round(ang / 90)) < 0.0001 ? ((int)Math.Round(ang / 90) % 2 + 2) % 2 : -1;

            made.ToModel = (u, v) => map.Model(u, v);
            var at = map.Model(0, 0);
            // The sketch's (0,0,1) is taken to the model and scaled by 1000 before at is
            // subtracted, so the difference is the sketch normal as a direction; only its unit
            // vector is kept.
            var zAxis = Vec3.From((double[])((IMathPoint)((IMathPoint)math.CreatePoint(new[] { 0.0, 0.0, 1.0 })).MultiplyTransform(map.SketchToModel)).ArrayData, 0) * 1000.0 - at;
            made.SwNormal = zAxis.Unit();

            // pts is rebuilt for every sketch, so getters from an earlier call never reach this
            // one.
            pts = new Dictionary<string, List<Func<ISketchPoint>>>();
            var anchor = new Dictionary<string, double[]>();   // where the user put each point
            var skipped = new List<string>();
            // AddToDB puts geometry straight into the sketch without snapping or inference, so
            // points stay where the plan put them.
            sm.AddToDB = true;
            sm.DisplayWhenAdded = false;
            try
            {
                for (int i = 0; i < plan.Segs.Count; i++)
                {
                    var s = plan.Segs[i];
                    object entity = null;
                    switch (s.Kind)
                    {
                        case "line":
                        case "centerline":
                            // Both ends go through map.Sk, giving sketch coordinates in metres as
                            // CreateLine takes them.
                            double[] a = map.Sk(plan.Pts[s.P1].U, plan.Pts[s.P1].V), b = map.Sk(plan.Pts[s.P2].U, plan.Pts[s.P2].V);
                            entity = s.Kind == "line"
                                ? sm.CreateLine(a[0], a[1], 0, b[0], b[1], 0)
                                : sm.CreateCenterLine(a[0], a[1], 0, b[0], b[1], 0);
                            if (entity is ISketchLine ln)
                            {
                                var lStart = (ISketchPoint)ln.GetStartPoint2();
                                var lEnd = (ISketchPoint)ln.GetEndPoint2();
                                // SOLIDWORKS may return either end as the start, so AtP decides
                                // which drawn end stands at P1 and the getters follow that choice.
                                bool p1Start = (object)AtP(lStart, lEnd, s.P1) == (object)lStart;
                                // The getters fetch the point again from the line on each call
                                // instead of holding lStart or lEnd.
                                Pt(s.P1, () => p1Start ? ln.GetStartPoint2() : ln.GetEndPoint2());
                                Pt(s.P2, () => p1Start ? ln.GetEndPoint2() : ln.GetStartPoint2());
                            }
                            break;
                        case "circle":
                            double[] cr = map.Sk(plan.Pts[s.C].U, plan.Pts[s.C].V);
                            // The plan's radius is in mm and the API takes metres, so 5 becomes
                            // 0.005.
                            entity = sm.CreateCircleByRadius(cr[0], cr[1], 0, s.R * 0.001);
                            if (entity is ISketchArc cir) Pt(s.C, () => cir.GetCenterPoint2());
                            break;
                        case "arc":
                            double[] ctr = map.Sk(plan.Pts[s.C].U, plan.Pts[s.C].V), e1 = map.Sk(plan.Pts[s.S].U, plan.Pts[s.S].V), e2 = map.Sk(plan.Pts[s.E].U, plan.Pts[s.E].V);
                            // the chirality of the sketch decides which direction is "counterclockwise"
                            short dir = (short)(map.Flip ? -1 : 1);
                            // dir is 1 for counterclockwise and -1 for clockwise; in a mirrored
                            // frame the plan's counterclockwise is clockwise in the sketch.
                            entity = sm.CreateArc(ctr[0], ctr[1], 0, e1[0], e1[1], 0, e2[0], e2[1], 0, dir);
                            if (entity is ISketchArc arc)
                            {
                                Pt(s.C, () => arc.GetCenterPoint2());
                                var aStart = (ISketchPoint)arc.GetStartPoint2();
                                var aEnd = (ISketchPoint)arc.GetEndPoint2();
                                bool sStart = (object)AtP(aStart, aEnd, s.S) == (object)aStart;
                                Pt(s.S, () => sStart ? arc.GetStartPoint2() : arc.GetEndPoint2());
                                Pt(s.E, () => sStart ? arc.GetEndPoint2() : arc.GetStartPoint2());
                            }
                            break;
                        case "point":
                            double[] p = map.Sk(plan.Pts[s.P].U, plan.Pts[s.P].V);
                            entity = sm.CreatePoint(p[0], p[1], 0);
                            if (entity is ISketchPoint pt) Pt(s.P, () => pt);
                            break;
                    }
                    // a geometry op SOLIDWORKS refused arrives as a null; the rest of the
                    // sketch still goes in, and what was left out is reported
                    if (entity == null) skipped.Add(s.Id);
                    // Sketch points are not segments, so a "point" entry can only be reached
                    // through pts, while lines, circles and arcs are also kept by id in made.Segs.
                    if (entity is ISketchSegment sg) made.Segs[s.Id] = sg;
                }
                // where the user put every point, before a relation moves one
                foreach (var kv in plan.Pts) anchor[kv.Key] = map.Sk(kv.Value.U, kv.Value.V);
            }
            finally
            {
                // Restored in finally so an exception while drawing does not leave the sketch
                // manager adding without display.
                sm.AddToDB = false;
                sm.DisplayWhenAdded = true;
            }

            // -------------------------------------------------- relations + dims
            int relsTried = 0, relsAdded = 0;
            var relsNotAdded = new List<string>();
            var rm = sk.RelationManager;
            // a point drawn more than once under one id is merged into one point
            foreach (string id in pts.Keys.ToList())
            {
                var refs = pts[id];
                // Every later reference to an id is merged into reference 0, so a point shared by
                // three segments takes two merge attempts.
                for (int i = 1; i < refs.Count; i++)
                {
                    relsTried++;
                    m.ClearSelection2(true);
                    var a = PointAt(id, 0);
                    var b = PointAt(id, i);
                    // Two references that already return the same sketch point count as joined
                    // without a relation.
                    if (a != null && b != null && (object)a == (object)b) { relsAdded++; continue; }
                    if (a != null && b != null && SelectEntity(m, a, false, 0) && SelectEntity(m, b, true, 0) && SelectedCount(m) == 2)
                    { m.SketchAddConstraints("sgMERGEPOINTS"); relsAdded++; }
                    else relsNotAdded.Add("join at " + id);
                }
            }
            foreach (var rel in plan.Rels)
            {
                relsTried++;
                // was is the relation count before this relation, compared after
                // SketchAddConstraints to see whether anything was added.
                int was = ConstraintCount();
                try
                {
                    var cmd = GeoCommand(rel.Sg);
                    // cmd is null only when the frame is at a non-quarter angle and the relation
                    // mentions horizontal or vertical.
                    if (cmd == null) { relsNotAdded.Add($"{rel.What} ({rel.Source}): the sketch's x axis is at {ang:0.##} deg to SOLIDWORKS' here, so horizontal/vertical cannot be added"); continue; }
                    if (!Select(rel.Refs)) { relsNotAdded.Add(rel.What + " (" + rel.Source + "): could not select " + string.Join(", ", rel.Refs)); continue; }
                    // whether SOLIDWORKS took the relation shows only in the relation count
                    m.SketchAddConstraints(cmd);
                    // A merge is counted as added even when the relation count does not grow.
                    if (ConstraintCount() > was || cmd == "sgMERGEPOINTS") relsAdded++;
                    else relsNotAdded.Add(rel.What + " (" + rel.Source + "): SOLIDWORKS added no relation (already implied, or it would over-define)");
                }
                catch (Exception e) { relsNotAdded.Add(rel.What + " (" + rel.Source + "): " + (e is UserError ? e.Message : BridgeClient.Describe(e))); }
            }

            int dimsAdded = 0;
            var dimMade = new List<(IDimension dim, SketchPlan.Dim spec, double read)>();
            var dimsNotAdded = new List<string>();
            foreach (var d in plan.Dims)
            {
                try
                {
                    // GeoCommand swaps or refuses horizontal and vertical dimensions by the same
                    // rule as relations.
                    var cmd = GeoCommand(d.How);
                    if (cmd == null) { dimsNotAdded.Add($"{d.Source}: the sketch's x axis is at {ang:0.##} deg to SOLIDWORKS' here, so a horizontal/vertical dimension cannot be added"); continue; }
                    if (!Select(d.Refs)) { dimsNotAdded.Add(d.Source + ": could not select " + string.Join(", ", d.Refs)); continue; }
                    // the label's place, as a model point in metres
                    var labelAt = DimPos(map, d.LabelU, d.LabelV);
                    // Any How other than the four named ones goes to AddDimension2, which takes
                    // its kind from the current selection.
                    object obj = cmd switch
                    {
                        "horizontal" => m.AddHorizontalDimension2(labelAt[0], labelAt[1], labelAt[2]),
                        "vertical" => m.AddVerticalDimension2(labelAt[0], labelAt[1], labelAt[2]),
                        "diameter" => m.AddDiameterDimension2(labelAt[0], labelAt[1], labelAt[2]),
                        "radius" => m.AddRadialDimension2(labelAt[0], labelAt[1], labelAt[2]),
                        _ => m.AddDimension2(labelAt[0], labelAt[1], labelAt[2])
                    };
                    // A result that is not a display dimension means SOLIDWORKS made nothing; it
                    // is reported and the loop moves on.
                    if (!(obj is IDisplayDimension dd)) { dimsNotAdded.Add(d.Source + ": SOLIDWORKS made no dimension"); continue; }
                    dimsAdded++;
                    var dim = dd.GetDimension2(0);
                    bool angle = d.How == "angle";   // radians in the API, degrees in the feature
                    double read = angle ? Units.Deg(dim.SystemValue) : dim.SystemValue * 1000;   // metres in the API, mm here
                    double want = d.Value;
                    // SOLIDWORKS gives the dimension a name of its own; the one the plan
                    // wrote is the one its equations use, so it is set first.
                    if (!string.IsNullOrEmpty(d.Name)) { try { dim.Name = d.Name; } catch (Exception ex) { notes.Add($"{d.Source}: SOLIDWORKS would not name it {d.Name} ({ex.Message})"); } }
                    // A driven dimension is only measured. Otherwise a value within 1e-6 relative
                    // of the plan (2.5e-5 mm for 25 mm) is written back as the exact planned
                    // value, and a larger gap is left in the geometry and noted.
                    if (d.Driven) dim.DrivenState = (int)swDimensionDrivenState_e.swDimensionDriven; // measure, never overrides
                    else if (Math.Abs(read - want) < 1e-6 * Math.Max(1, Math.Abs(want)))
                        dim.SetSystemValue3(angle ? Units.Rad(want) : want * 0.001, (int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration, null);
                    else if (angle && Math.Abs(180 - read - want) < 0.0001) notes.Add($"{d.Source}: SOLIDWORKS measures the other angle ({read:0.###} deg, the geometry is as meant)");
                    else if (Math.Abs(read - want) > 0.0001) notes.Add($"{d.Source}: SOLIDWORKS reads {read:0.####} where the sketch says {want:0.####}; the geometry was left as drawn");
                    dimMade.Add((dim, d, read));
                    // SOLIDWORKS can make a dimension driven by itself when it would over-define
                    // the sketch, and that shows here.
                    if (dim.DrivenState == (int)swDimensionDrivenState_e.swDimensionDriven && !d.Driven)
                        notes.Add(d.Source + ": SOLIDWORKS made it a driven (reference) dimension: it over-defines the sketch");
                }
                catch (Exception e) { dimsNotAdded.Add(d.Source + ": " + (e is UserError ? e.Message : BridgeClient.Describe(e))); }
            }
            m.ClearSelection2(true);

            // Did any point move while the relations and dimensions went in?
            var moved = new List<string>();
            // Only reference 0 of each id is compared with its anchor, at 1e-7 in sketch metres; a
            // point that cannot be read is passed over.
            foreach (var kv in pts)
                if (anchor.TryGetValue(kv.Key, out double[] anchorAt))
                    try { var sp = PointAt(kv.Key, 0); if (sp != null && (Math.Abs(sp.X - anchorAt[0]) > 1e-7 || Math.Abs(sp.Y - anchorAt[1]) > 1e-7)) moved.Add(kv.Key); } catch { }
            // The constrained status is read while the sketch is still open for editing, before
            // InsertSketch closes it.
            int cstate = sk.GetConstrainedStatus();
            var feat = sk as IFeature;
            sm.InsertSketch(true);
            // When the sketch object is not itself a feature, the feature just added is taken as
            // the sketch.
            if (feat == null) feat = m.Extension.GetLastFeatureAdded();
            if (feat == null) throw new UserError("SOLIDWORKS made the sketch but did not hand it back.");
            // the name the plan asked for, when SOLIDWORKS gave it another
            string wantName = J.Str(f, "name");
            // A failed rename leaves SOLIDWORKS' name in place and adds a note; made.Name and the
            // row then use that name.
            if (!string.IsNullOrEmpty(wantName) && wantName != feat.Name)
                try { feat.Name = wantName; } catch { notes.Add("could not rename it to " + wantName + " (name taken?)"); }
            made.Feature = feat;
            made.Name = feat.Name;
            row["name"] = feat.Name;
            // every dimension's full name (`Dxx@Sketch1`), and the equations that use it
            var dims = new List<object>();
            foreach (var (dim, spec, read) in dimMade)
            {
                string id = null;
                // A dimension whose name cannot be read is left out of dimension_names, and its
                // equation is not queued.
                try { id = dim.Name + "@" + feat.Name; }
                catch { notes.Add(spec.Source + ": SOLIDWORKS would not give the dimension's name" + (string.IsNullOrEmpty(spec.Eq) ? "" : "; its equation (" + spec.Eq + ") was not added")); continue; }
                dims.Add(J.O("dimension", id, "from", spec.Source, "value", Math.Round(read, 6)));
                // The queued pair holds the full dimension name and the plan's equation text.
                if (!string.IsNullOrEmpty(spec.Eq)) c.Equations.Add((id, spec.Eq));
            }
            row["sketch"] = SketchState(cstate);
            row["relations"] = $"{relsAdded} of {relsTried}";
            row["dimensions"] = $"{dimsAdded} of {plan.Dims.Count}";
            if (dims.Count > 0) row["dimension_names"] = dims;
            if (skipped.Count > 0) notes.Add("not drawn: " + string.Join(", ", skipped));
            if (relsNotAdded.Count > 0) row["relations_not_added"] = relsNotAdded;
            if (dimsNotAdded.Count > 0) row["dimensions_not_added"] = dimsNotAdded;
            if (moved.Count > 0) notes.Add("adding relations and dimensions moved points " + string.Join(", ", moved.Take(12)) + ": check the sketch");
            if (notes.Count > 0) row["notes"] = notes;
            // A skipped segment makes the row an error; otherwise moved points, refused relations
            // or dimensions, or an over-defined sketch make it a warning.
            row["state"] = skipped.Count > 0 ? "error"
                : (moved.Count > 0 || relsNotAdded.Count > 0 || dimsNotAdded.Count > 0 || cstate == (int)swConstrainedStatus_e.swOverConstrained) ? "warning" : "ok";
            if (cstate == (int)swConstrainedStatus_e.swOverConstrained) row["reason"] = "over defined";
            return made;

            // whichever end of a drawn segment stands at the plan's point
            ISketchPoint AtP(ISketchPoint a, ISketchPoint b, string id)
            {
                var w = map.Sk(plan.Pts[id].U, plan.Pts[id].V);
                // Distance here is |dx| + |dy| in sketch metres; on a tie the first point, a,
                // wins.
                return Math.Abs(a.X - w[0]) + Math.Abs(a.Y - w[1]) <= Math.Abs(b.X - w[0]) + Math.Abs(b.Y - w[1]) ? a : b;
            }
            // horizontal and vertical are SOLIDWORKS' sketch axes: swapped a quarter turn off the frame's, lost at other angles
            string GeoCommand(string g)
            {
                bool h = g.IndexOf("horizontal", StringComparison.OrdinalIgnoreCase) >= 0;
                // A command is kept as it is when the frames agree or when it names neither
                // horizontal nor vertical.
                if (quarter == 0 || !h && g.IndexOf("vertical", StringComparison.OrdinalIgnoreCase) < 0) return g;
                if (quarter < 0) return null;
                // At a quarter turn the sketch's horizontal is the frame's vertical, so
                // "horizontal" becomes "vertical" and the other way round, in lower and upper
                // case.
                return h ? g.Replace("HORIZONTAL", "VERTICAL").Replace("horizontal", "vertical") : g.Replace("VERTICAL", "HORIZONTAL").Replace("vertical", "horizontal");
            }
            bool Select(List<string> refs)
            {
                m.ClearSelection2(true);
                bool all = true;
                // The first reference starts a new selection and the rest append; &= still tries
                // every reference after one fails.
                for (int i = 0; i < refs.Count; i++)
                    all &= refs[i] == "origin" ? SelectOrigin(m, i > 0)
                        : PointAt(refs[i], 0) is ISketchPoint p ? SelectEntity(m, p, i > 0, 0)
                        : made.Segs.TryGetValue(refs[i], out var sg) && SelectEntity(m, sg, i > 0, 0);
                return all;
            }
            // GetRelations(0) may return null, which counts as zero relations.
            int ConstraintCount() => (rm.GetRelations(0) as object[])?.Length ?? 0;
        }

        // where a drawing unit goes as a model point
        private static double[] DimPos(Mapper map, double u, double v) =>
            (map.Os.ToModel(u, v) * 0.001).Arr();

        private bool SelectOrigin(IModelDoc2 m, bool append)
        {
            // When OriginFeature returns null, the origin feature is assumed to be named "Origin".
            var f = OriginFeature(m);
            string name = "Point1@" + (f?.Name ?? "Origin");
            return m.Extension.SelectByID2(name, "EXTSKETCHPOINT", 0, 0, 0, append, 0, null, 0);
        }

        /// <summary>
        /// The body vertex nearest a point given in mm, no further off than FindTolMm.
        /// </summary>
        private static IVertex FindVertex(List<IBody2> bodies, Vec3 pMm)
        {
            // Every vertex of every body is scanned; a body whose GetVertices returns null counts
            // as having none, and on a tie the first vertex found is kept.
            IVertex best = null;
            double bestDist = double.MaxValue;
            foreach (var b in bodies)
                foreach (IVertex v in (b.GetVertices() as object[]) ?? new object[0])
                {
                    double d = Dist(v, pMm, out Vec3 _);
                    if (d < bestDist) { bestDist = d; best = v; }
                }
            // With no vertices at all, or none within FindTolMm, the search ends in a UserError
            // that names the point.
            if (best == null || bestDist > FindTolMm) throw new UserError($"No model vertex at {pMm}.");
            return best;
        }
    }
}
