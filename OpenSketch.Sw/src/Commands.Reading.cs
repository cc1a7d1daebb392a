/*
 * Turns a SolidWorks document into plain dictionaries and lists for the host to serialise. It
 * reads sketch entities and their relations, dimensions, equations, part mass and size, assembly
 * components and mates, and drawing sheets and views, and it also applies a batch of drawing
 * edits. Lengths come back from SolidWorks in metres, so they are multiplied into millimetres and
 * rounded through R. Object ids are turned into string keys by Key so that a relation's entities
 * can be matched to the ids handed out earlier. Drawing actions go through DrawingDoc, which
 * rejects other document kinds, and Views skips the sheet itself when listing views.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenSketch.Sw.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using static OpenSketch.Sw.Core.J;

namespace OpenSketch.Sw
{
    /// <summary>
    /// The actions and what they read. Each returns an object the host turns into JSON;
    /// failures say what to do about them.
    /// </summary>
    public sealed partial class Commands
    {
        // ------------------------------------------------------------------------ sketches

        /// <summary>Reads a sketch on its own: geometry and the constraints between those lines,
        /// not the lines being joined end to end.</summary>
        private static Dictionary<string, object> ReadSketch(ISketch sk)
        {
            // The entity list is shared by Pid and the segment loop. Pid runs while a segment's
            // O(...) arguments are evaluated, so a point's entry always lands before the first
            // segment that uses it.
            var ents = new List<object>();
            // Keys are Key(GetID()) strings. The dictionary's size gives the next number, so ids
            // run p1, p2, … densely in order of first reference.
            var ids = new Dictionary<string, string>();   // solidworks id -> ours ("p1")
            // Returns null for a null point and otherwise a stable id. On first sight it also
            // emits the point in mm rounded to 4 places, e.g. X = 0.0125 m becomes 12.5.
            string Pid(ISketchPoint sp)
            {
                if (sp == null) return null;
                var key = Key(sp.GetID());
                if (!ids.TryGetValue(key, out var id))
                {
                    id = "p" + (ids.Count + 1);
                    ids[key] = id;
                    ents.Add(O("id", id, "type", "point", "x", R(sp.X * 1000), "y", R(sp.Y * 1000)));
                }
                return id;
            }
            // Maps each segment's key to its "s" id so the relation loop below can resolve
            // segments.
            var segIds = new Dictionary<string, string>();
            int n = 0;
            // A null or non-array result falls back to an empty array, so a sketch with no
            // segments gives an empty loop.
            foreach (ISketchSegment seg in sk.GetSketchSegments() as object[] ?? new object[0])
            {
                // Pre-increment makes the first segment s1. Every segment gets an id, including
                // types that are not decoded.
                var id = "s" + ++n;
                segIds[Key(seg.GetID())] = id;
                bool cons = seg.ConstructionGeometry;
                switch ((swSketchSegments_e)seg.GetType())
                {
                    case swSketchSegments_e.swSketchLINE:
                        var ln = (ISketchLine)seg;
                        ents.Add(O("id", id, "type", "line",
                            "p1", Pid(ln.GetStartPoint2() as ISketchPoint), "p2", Pid(ln.GetEndPoint2() as ISketchPoint),
                            "construction", cons ? (object)true : null));
                        break;
                    case swSketchSegments_e.swSketchARC:
                        var arc = (ISketchArc)seg;
                        var c = Pid(arc.GetCenterPoint2() as ISketchPoint);
                        // A full circle reports only its centre and radius. Its start and end
                        // points are not passed to Pid here, so any id they get comes from the
                        // free-point loop below.
                        if (arc.IsCircle() == 1)
                            ents.Add(O("id", id, "type", "circle", "center", c, "r", R(arc.GetRadius() * 1000),
                                "construction", cons ? (object)true : null));
                        else
                        {
                            // Arcs are normalised to counter-clockwise. When the rotation
                            // direction is not 1, start and end are swapped, so a clockwise arc
                            // from A to B is reported as start B, end A.
                            bool ccw = arc.GetRotationDir() == 1;
                            // Pid runs on start before end whatever the direction, so point
                            // numbering follows the segment's own start/end order.
                            var s = Pid(arc.GetStartPoint2() as ISketchPoint);
                            var e = Pid(arc.GetEndPoint2() as ISketchPoint);
                            ents.Add(O("id", id, "type", "arc", "center", c, "start", ccw ? s : e, "end", ccw ? e : s,
                                "construction", cons ? (object)true : null));
                        }
                        break;
                    default:
                        // Other segment kinds get only an id and a type name: the enum name
                        // without "swSketch", lowercased, e.g. swSketchSPLINE becomes "spline". A
                        // value with no enum name becomes "other".
                        ents.Add(O("id", id,
                            "type", Enum.GetName(typeof(swSketchSegments_e), seg.GetType())?.Replace("swSketch", "").ToLowerInvariant() ?? "other"));
                        break;
                }
            }
            // Points not reached through any segment get ids here. Points already seen are no-ops
            // because Pid only emits on first sight.
            foreach (ISketchPoint sp in sk.GetSketchPoints2() as object[] ?? new object[0]) Pid(sp);

            // Relations are read after every segment and point has an id, so their entities can be
            // resolved.
            var rels = new List<object>();
            try
            {
                foreach (ISketchRelation rel in sk.RelationManager.GetRelations(0) /*all*/ as object[] ?? new object[0])
                {
                    var refs = new List<object>();
                    foreach (object e in rel.GetEntities() as object[] ?? new object[0])
                    {
                        var seg = e as ISketchSegment;
                        // Each entity is tried first as a segment, then as a point of this sketch.
                        // Anything unmatched is recorded as "external", so refs keeps one entry
                        // per entity.
                        if (seg != null && segIds.TryGetValue(Key(seg.GetID()), out var sid)) { refs.Add(sid); continue; }
                        var p = e as ISketchPoint;
                        if (p != null && ids.TryGetValue(Key(p.GetID()), out var pid)) { refs.Add(pid); continue; }
                        refs.Add("external");
                    }
                    // The relation name is lowercased and its prefixes stripped, e.g.
                    // swConstraintType_COINCIDENT becomes "swconstrainttype_coincident", then
                    // "constrainttype_coincident", then "coincident".
                    rels.Add(O("type", Enum.GetName(typeof(swConstraintType_e), rel.GetRelationType())?
                                .ToLowerInvariant().Replace("sw", "").Replace("constrainttype_", "").Replace("constraint_", ""),
                               "refs", refs));
                }
            }
            catch (Exception ex) { rels.Add(O("note", "relations could not be read: " + ex.Message)); }
            return O("entities", ents, "relations", rels);
        }

        /// <summary>
        /// SolidWorks ids come back as int or object arrays. Joining them gives a comparable
        /// dictionary key, e.g. {3, 7} becomes "3,7". Anything else goes through Convert.ToString.
        /// </summary>
        private static string Key(object id)
        {
            if (id is int[] ints) return string.Join(",", ints);
            if (id is object[] objs) return string.Join(",", objs);
            return Convert.ToString(id);
        }

        private static double R(double v, int d = 4) => Math.Round(v, d);

        // --------------------------------------------------------------------- dimensions

        private List<object> Dimensions(IModelDoc2 m)
        {
            var outp = new List<object>();
            // Walks each top-level feature and its direct sub-features. The 300 cap is checked
            // only after a whole top feature, so the list can end up somewhat longer than 300.
            foreach (IFeature top in Tree(m))
            {
                AddDims(top, outp);
                for (IFeature sf = top.GetFirstSubFeature() as IFeature; sf != null; sf = sf.GetNextSubFeature() as IFeature)
                    AddDims(sf, outp);
                if (outp.Count > 300) break;
            }
            return outp;
        }

        private static void AddDims(IFeature f, List<object> into)
        {
            // Walks one feature's display dimensions. The guard stops after 500 even if the chain
            // does not end.
            IDisplayDimension dd = f.GetFirstDisplayDimension() as IDisplayDimension;
            int guard = 0;
            while (dd != null && guard++ < 500)
            {
                IDimension d = dd.GetDimension2(0);
                if (d != null)
                {
                    // Angles are turned into degrees, count dimensions keep their raw number with
                    // no unit, and everything else is treated as a length in mm, e.g. 0.025
                    // becomes 25 "mm".
                    bool isAngle = d.GetType() == (int)swDimensionParamType_e.swDimensionParamTypeDoubleAngular, isCount = d.GetType() == DimCount;
                    // Prefers the value in the active configuration and falls back to SystemValue
                    // when no array or an empty array comes back.
                    var sv = d.GetSystemValue3((int)swInConfigurationOpts_e.swThisConfiguration, null) as double[];
                    double si = sv != null && sv.Length != 0 ? sv[0] : d.SystemValue;
                    into.Add(O("name", d.FullName,
                              "value", R(isAngle ? Units.Deg(si) : isCount ? si : si * 1000),
                              "unit", isAngle ? "deg" : isCount ? null : "mm",
                              "driven", d.DrivenState == (int)swDimensionDrivenState_e.swDrivenStateDriven ? (object)true : null));
                }
                dd = f.GetNextDisplayDimension(dd) as IDisplayDimension;
            }
        }

        // ---------------------------------------------------------------------- equations

        private List<object> Equations(IModelDoc2 m)
        {
            var outp = new List<object>();
            // With no equation manager the result is an empty list rather than an error.
            var eq = m.GetEquationMgr();
            if (eq == null) return outp;
            // Values are rounded to 6 places. The error field comes from the manager-wide Status,
            // so an unsolved state is repeated on every row.
            for (int i = 0; i < eq.GetCount(); i++)
                outp.Add(O("equation", eq.get_Equation(i),
                          "value", R((double)eq.Value[i], 6),
                          "global", eq.get_GlobalVariable(i) ? (object)true : null,
                          "error", eq.Status != (int)swEquationMgrStatus_e.swEquationSolved ? (object)eq.Status : null));
            return outp;
        }

        // --------------------------------------------------------------------- mass, size

        /// <summary>Mass properties of the parts' solid bodies (all of them).</summary>
        private Dictionary<string, object> Body(IModelDoc2 m)
        {
            // Only visible solid bodies of a part count. With none, the result is just solids = 0.
            var bodies = Bodies(m);
            if (bodies.Count == 0) return O("solids", 0);
            IMassProperty mp = m.Extension.CreateMassProperty();
            var o = O("solids", bodies.Count);
            if (mp != null)
            {
                // Unit conversions: m³ × 1e9 gives mm³, m² × 1e6 gives mm², kg × 1000 gives g, and
                // the centre of mass is scaled to mm with 3 places.
                o["volume_mm3"] = R(mp.Volume * 1e9, 3);
                o["area_mm2"] = R(mp.SurfaceArea * 1e6, 3);
                if (mp.CenterOfMass is double[] com) o["center_of_mass"] = J.Pt(Vec3.From(com, 0) * 1000, 3);
                o["mass_g"] = R(mp.Mass * 1000, 3);
            }
            var box = Box(bodies);
            if (box != null) o["bbox"] = box;
            // Face and edge counts are totals summed across all bodies.
            int faces = 0, edges = 0;
            foreach (var b in bodies) { faces += b.GetFaceCount(); edges += b.GetEdgeCount(); }
            o["faces"] = faces; o["edges"] = edges;
            // The material lookup needs a part document. Any exception, or an empty name, just
            // leaves "material" out.
            try
            {
                var mat = ((IPartDoc)m).GetMaterialPropertyName2("", out _);
                if (!string.IsNullOrEmpty(mat)) o["material"] = mat;
            }
            catch (Exception) { }
            return o;
        }

        /// <summary>
        /// Only part documents yield bodies, so other kinds give an empty list. The true argument
        /// limits the result to visible bodies.
        /// </summary>
        private static List<IBody2> Bodies(IModelDoc2 m)
        {
            var outp = new List<IBody2>();
            // visible only
            if (m is IPartDoc pd && pd.GetBodies2((int)swBodyType_e.swSolidBody, true) is object[] arr)
                foreach (object o in arr) if (o is IBody2 b) outp.Add(b);
            return outp;
        }

        /// <summary>Bounding box over all the bodies, found by asking for the extreme point
        /// along each axis.</summary>
        private static Dictionary<string, object> Box(List<IBody2> bodies)
        {
            if (bodies.Count == 0) return null;
            // min starts at MaxValue and max at MinValue, so the first extreme point found
            // replaces both.
            var min = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var max = new double[] { double.MinValue, double.MinValue, double.MinValue };
            var dirs = new[] { Vec3.XAxis, Vec3.YAxis, Vec3.ZAxis };
            foreach (var b in bodies)
                for (int k = 0; k < 3; k++)
                    foreach (double sign in new[] { 1.0, -1.0 })
                    {
                        // Each axis is probed in both + and − directions, and only that axis's
                        // coordinate of the returned point is kept, e.g. +X returning px = 0.05
                        // raises max[0] to 50.
                        var d = dirs[k] * sign;
                        if (b.GetExtremePoint(d.X, d.Y, d.Z, out double px, out double py, out double pz))
                        {
                            // metres, turned to mm on the way out
                            double v = new[] { px, py, pz }[k] * 1000;
                            min[k] = Math.Min(min[k], v); max[k] = Math.Max(max[k], v);
                        }
                    }
            // If no extreme-point call succeeded, min still exceeds max, and the box is reported
            // as absent instead of as infinities.
            if (min[0] > max[0]) return null;
            return O("min", L(R(min[0]), R(min[1]), R(min[2])),
                     "max", L(R(max[0]), R(max[1]), R(max[2])),
                     "size", L(R(max[0] - min[0]), R(max[1] - min[1]), R(max[2] - min[2])));
        }

        /// <summary>
        /// Sums element 3 of each body's mass-property array, requested with density 1.0, then
        /// scales it by 1e9. solids is set even when there are no bodies and the total is 0.
        /// </summary>
        private double Volume(IModelDoc2 m, out int solids)
        {
            var bodies = Bodies(m);
            solids = bodies.Count;
            double total = 0;
            foreach (var b in bodies)
                if (b.GetMassProperties(1.0) is double[] mp && mp.Length > 3) total += mp[3];
            return total * 1e9;       // m^3 -> mm^3
        }

        // ------------------------------------------------------------------------ assembly

        private Dictionary<string, object> ReadAssembly(IModelDoc2 m)
        {
            IAssemblyDoc asm = (IAssemblyDoc)m;
            var comps = new List<object>();
            var under = new List<object>();
            // Only top-level components are listed. Sub-assembly children are not walked.
            foreach (object co in asm.GetComponents(true /*top level only*/) as object[] ?? new object[0])
            {
                IComponent2 c = (IComponent2)co;
                var pose = PoseOf(c);
                // The constrained status is read once and used for both the state text and the
                // under-defined list.
                int st = c.GetConstrainedStatus();
                var row = O("name", c.Name2,
                            "file", c.GetPathName(),
                            "fixed", c.IsFixed() ? (object)true : null,
                            "suppressed", c.IsSuppressed() ? (object)true : null,
                            "hidden", c.IsHidden(false) ? (object)true : null,
                            "position", J.Pt(pose.T),
                            "matrix", pose.ToList12(),
                            "state", c.IsFixed() ? "fixed" : SketchState(st).Replace("constrained", "defined"));
                comps.Add(row);
                // Lists the names of non-fixed components that are under-constrained.
                if (!c.IsFixed() && st == (int)swConstrainedStatus_e.swUnderConstrained)
                    under.Add(c.Name2);
            }
            var mates = new List<object>();
            foreach (IFeature top in Tree(m))          // mates are gathered in a folder at the top
            {
                // Only top-level features of type MateGroup are searched, and each of their
                // sub-features becomes one mate row.
                if (top.GetTypeName2() != "MateGroup") continue;
                for (IFeature f = top.GetFirstSubFeature() as IFeature; f != null; f = f.GetNextSubFeature() as IFeature)
                {
                    var row = FeatureRow(f, false);
                    // Sub-features that are not mates still get a row, with only the FeatureRow
                    // fields.
                    if (f.GetSpecificFeature2() is IMate2 mate)
                    {
                        row["mate_type"] = Enum.GetName(typeof(swMateType_e), mate.Type)?.Replace("sw", "").Replace("MATE", "").ToLowerInvariant();
                        var comp = new List<object>();
                        for (int i = 0; i < mate.GetMateEntityCount(); i++)
                        {
                            var ent = mate.MateEntity(i);
                            // Only entities that reference a component add a name, so the list can
                            // be shorter than the entity count.
                            if (ent != null && ent.ReferenceComponent is IComponent2 c) comp.Add(c.Name2);
                        }
                        row["components"] = comp;
                    }
                    mates.Add(row);
                }
            }
            var outp = O("doc", Ref(m), "title", m.GetTitle(), "kind", "assembly",
                         "components", comps, "mates", mates, "under_defined", under,
                         "update_stamp", m.GetUpdateStamp());
            var eqs = Equations(m);
            // Equations are added only when there are any.
            if (eqs.Count > 0) outp["equations"] = eqs;
            return outp;
        }

        /// <summary>
        /// Builds a pose by pushing the origin and the three unit axes through the component
        /// transform. The differences from the moved origin are the rotation's columns, stored
        /// row-major, e.g. a 90° turn about Z maps X to (0, 1, 0), giving cx = (0, 1, 0).
        /// Translation is in mm.
        /// </summary>
        private Pose PoseOf(IComponent2 c)
        {
            var xf = (IMathTransform)c.Transform2;
            Vec3 Apply(Vec3 p)
            {
                var pt = (IMathPoint)math.CreatePoint(p.Arr());
                var moved = (IMathPoint)pt.MultiplyTransform(xf);
                return Vec3.From((double[])moved.ArrayData, 0);
            }
            // Apply is only called after this null check, and a component with no transform
            // reports the identity pose.
            if (xf == null) return Pose.Identity;
            var origin = Apply(Vec3.Zero);
            // columns are where x, y, z go
            var cx = Apply(Vec3.XAxis) - origin;
            var cy = Apply(Vec3.YAxis) - origin;
            var cz = Apply(Vec3.ZAxis) - origin;
            return new Pose { R = new[] { cx.X, cy.X, cz.X, cx.Y, cy.Y, cz.Y, cx.Z, cy.Z, cz.Z }, T = origin * 1000 };
        }

        // ------------------------------------------------------------------------ drawings

        private IModelDoc2 DrawingDoc(Dictionary<string, object> a)
        {
            var d = Doc(a);
            // Any other document kind raises a UserError that names the kind and how to get a
            // drawing.
            if (Kind(d) != "drawing")
                throw new UserError(d.GetTitle() + " is a " + Kind(d) + ", not a drawing: make one with sw_create_drawing.");
            return d;
        }

        private static List<IView> Views(IDrawingDoc drw)
        {
            var outp = new List<IView>();
            // GetFirstView is the blank sheet; GetNextView walks the rest
            var sheetView = drw.GetFirstView() as IView;
            // Starting from the sheet's next view keeps the sheet out of the list. A missing sheet
            // view gives an empty list.
            for (IView v = sheetView?.GetNextView() as IView; v != null; v = v.GetNextView() as IView)
                outp.Add(v);
            return outp;
        }

        private static IView ViewNamed(IDrawingDoc drw, string name)
        {
            var views = Views(drw);
            // An empty name is refused, and the error lists the available view names.
            if (string.IsNullOrWhiteSpace(name))
                throw new UserError("Name the view. Views: " + string.Join(", ", views.Select(v => v.Name)) + ".");
            // Matching ignores case, and the first view whose name matches wins.
            var v = views.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (v == null)
                throw new UserError("No view '" + name + "'. Views: " + string.Join(", ", views.Select(x => x.Name)) + ".");
            return v;
        }

        private static string ViewType(IView v)
        {
            switch ((swDrawingViewTypes_e)v.Type)
            {
                case swDrawingViewTypes_e.swDrawingSectionView: return "section";
                case swDrawingViewTypes_e.swDrawingDetailView: return "detail";
                case swDrawingViewTypes_e.swDrawingProjectedView: return "projected";
                case swDrawingViewTypes_e.swDrawingAuxiliaryView: return "auxiliary";
                // Standard, named and relative views are all reported as "model". Unlisted types
                // become "other".
                case swDrawingViewTypes_e.swDrawingStandardView:
                case swDrawingViewTypes_e.swDrawingNamedView:
                case swDrawingViewTypes_e.swDrawingRelativeView: return "model";
                default: return "other";
            }
        }

        private static Dictionary<string, object> ViewInfo(IView v)
        {
            var outline = Box(v);
            int dims = 0;
            // The count sits inside a try. A failure partway keeps the count reached so far.
            try { for (DisplayDimension dd = v.GetFirstDisplayDimension5(); dd != null; dd = dd.GetNext5()) dims++; }
            catch (Exception) { }
            // The scale is written as "a:b" from the first two ratio entries, or null when fewer
            // than two come back.
            var sr = v.ScaleRatio as double[];
            var mode = (swDisplayMode_e)v.GetDisplayMode2();
            return O("name", v.Name,
                "type", ViewType(v),
                "orientation", v.GetOrientationName(),
                "scale", sr != null && sr.Length >= 2 ? Num(sr[0]) + ":" + Num(sr[1]) : null,
                "uses_sheet_scale", v.UseSheetScale != 0,
                "outline_mm", outline == null ? null
                    : L(Math.Round(outline[0], 1), Math.Round(outline[1], 1), Math.Round(outline[2], 1), Math.Round(outline[3], 1)),
                "display", DisplayStyles.FirstOrDefault(kv => kv.Value == mode).Key ?? mode.ToString(),
                "dimensions", dims,
                "model", v.GetReferencedModelName());
        }

        private Dictionary<string, object> ReadDrawing(Dictionary<string, object> a)
        {
            var d = DrawingDoc(a);
            var drw = (IDrawingDoc)d;
            var sheet = drw.GetCurrentSheet() as ISheet;
            // The sheet block is only built when the properties array has at least 7 entries.
            // Entries 5 and 6 are width and height in m, 2 and 3 are the scale, and a non-zero
            // entry 4 means first-angle projection.
            var p = sheet?.GetProperties2() as double[];
            var props = new Dictionary<string, object>();
            try
            {
                // Reads document-level custom properties, preferring the evaluated value over the
                // raw text. Any failure leaves whatever was collected so far.
                var cpm = d.Extension.CustomPropertyManager[""];
                if (cpm.GetNames() is object[] names)
                    foreach (string n in names.OfType<string>())
                    {
                        cpm.Get6(n, false, out string raw, out string val, out _, out _);
                        props[n] = val ?? raw;
                    }
            }
            catch (Exception) { }
            return O("doc", Ref(d), "title", d.GetTitle(),
                "sheet", p == null || p.Length < 7 ? null : O("name", sheet.GetName(),
                    "width_mm", Math.Round(p[5] * 1000, 1), "height_mm", Math.Round(p[6] * 1000, 1),
                    "scale", Num(p[2]) + ":" + Num(p[3]),
                    "projection", p[4] != 0 ? "first angle" : "third angle"),
                "sheets", drw.GetSheetCount(),
                "views", Views(drw).Select(ViewInfo).ToList(),
                "properties", props);
        }

        /// <summary>
        /// Runs the actions in order, tagging each result with its "do" name and ok = true. The
        /// first failure stops the batch, and earlier actions stay applied.
        /// </summary>
        private Dictionary<string, object> EditDrawing(Dictionary<string, object> a)
        {
            var d = DrawingDoc(a);
            var drw = (IDrawingDoc)d;
            var actions = Arr(a, "actions") ?? new List<object>();
            var done = new List<object>();
            for (int i = 0; i < actions.Count; i++)
            {
                // A non-object entry becomes an empty dictionary, so Act decides what a missing or
                // unknown "do" means.
                var act = Obj(actions[i]) ?? new Dictionary<string, object>();
                var name = Str(act, "do");
                try
                {
                    var row = Act(d, drw, name, act);
                    row["do"] = name;
                    row["ok"] = true;
                    done.Add(row);
                }
                catch (Exception ex)
                {
                    // UserError messages are passed through as they are. Other exceptions are
                    // prefixed with their type name.
                    var why = ex is UserError ? ex.Message : ex.GetType().Name + ": " + ex.Message;
                    done.Add(O("do", name, "ok", false, "error", why));
                    // Clears the selection and rebuilds before throwing, so the views returned
                    // with the error reflect the actions already done.
                    d.ClearSelection2(true);
                    drw.EditRebuild();
                    throw new UserError(string.Format("Action {0} ({1}) failed: {2} The actions before it were done.",
                        i + 1, name, why),
                        O("results", done, "views", Views(drw).Select(ViewInfo).ToList()));
                }
            }
            // After a full run, the selection is cleared and the drawing is rebuilt once before
            // the views are read back.
            d.ClearSelection2(true);
            drw.EditRebuild();
            return O("doc", Ref(d), "results", done, "views", Views(drw).Select(ViewInfo).ToList(),
                "unsaved", "Changes are not saved yet: sw_save when the drawing is right.");
        }
    }
}
