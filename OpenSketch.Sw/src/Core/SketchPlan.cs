/*
 * Reads a sketch spec into named 2D points, drawable segments, relations named by their
 * SketchAddConstraints constant, and dimensions with a label position. From works in passes. It
 * first collects each point that has an id, then checks every other entity against that point
 * table and keeps those whose points exist, and then turns unused points into lone point segments.
 * Finally it checks each constraint's refs against points, kept segments and "origin", and makes
 * it a dimension or a relation. Each pass depends on the tables the earlier ones fill, so their
 * order cannot change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenSketch.Sw.Core
{
    // A sketch spec ("entities" and "constraints", in the words ReadSketch reports) read into what
    // DrawInto draws. Coordinates are mm in the sketch frame (u, v). What cannot be taken goes to
    // Notes, so the row reports it and the rest is still drawn.
    public sealed class SketchPlan
    {
        /// <summary>
        /// Kind is "line", "centerline", "circle", "arc" or "point". P1 and P2 are a line's ends, C
        /// the centre, S and E an arc's start and end, and P a lone point, each a key into Pts; R
        /// is the radius in mm.
        /// </summary>
        public sealed class Seg { public string Id, Kind, P1, P2, C, S, E, P; public double R; }
        public sealed class Rel { public string Sg, What, Source; public List<string> Refs; }
        /// <summary>
        /// How is "distance", "horizontal", "vertical", "diameter", "radius" or "angle"; LabelU and
        /// LabelV place the label in sketch mm.
        /// </summary>
        public sealed class Dim { public string How, Name, Source, Eq; public List<string> Refs; public double LabelU, LabelV, Value; public bool Driven; }

        public readonly Dictionary<string, (double U, double V)> Pts = new Dictionary<string, (double U, double V)>();
        public readonly List<Seg> Segs = new List<Seg>();
        public readonly List<Rel> Rels = new List<Rel>();
        public readonly List<Dim> Dims = new List<Dim>();
        public readonly List<string> Notes = new List<string>();

        // Relation words and what SketchAddConstraints takes for each.
        private static readonly Dictionary<string, string> Sgs = new Dictionary<string, string>
        {
            ["horizontal"] = "sgHORIZONTAL2D", ["vertical"] = "sgVERTICAL2D", ["coincident"] = "sgCOINCIDENT",
            ["parallel"] = "sgPARALLEL", ["perpendicular"] = "sgPERPENDICULAR", ["tangent"] = "sgTANGENT",
            ["concentric"] = "sgCONCENTRIC", ["coradial"] = "sgCORADIAL", ["equal"] = "sgSAMELENGTH",
            ["midpoint"] = "sgATMIDDLE", ["collinear"] = "sgCOLINEAR", ["fixed"] = "sgFIXED",
            ["symmetric"] = "sgSYMMETRIC", ["merge"] = "sgMERGEPOINTS",
        };

        public static SketchPlan From(Dictionary<string, object> f)
        {
            var p = new SketchPlan();
            // A missing list reads as empty, and items that map to null are dropped without a
            // note.
            List<Dictionary<string, object>> List(string key) => (J.Arr(f, key) ?? new List<object>()).Select(J.Obj).Where(x => x != null).ToList();
            var ents = List("entities");
            // points first: entities may name a point listed after them
            foreach (var e in ents.Where(e => J.Str(e, "type") == "point" && J.Has(e, "id")))
                p.Pts[J.Str(e, "id")] = (J.Num(e, "x", 0), J.Num(e, "y", 0));
            var used = new HashSet<string>();
            var segs = new Dictionary<string, Seg>();
            foreach (var e in ents)
            {
                string id = J.Str(e, "id"), type = J.Str(e, "type");
                // The id check comes before the type check, so an id-less point, skipped by the
                // first pass, is noted here too.
                if (id == null) { p.Notes.Add($"a {type ?? "entity"} without an id was not drawn"); continue; }
                if (type == "point") continue;
                // r is read for every kind but only a circle keeps it: an arc's radius is
                // recomputed below, and a line ignores it.
                var s = new Seg { Id = id, C = J.Str(e, "center"), R = J.Num(e, "r", 0) };
                switch (type)
                {
                    case "line": s.Kind = J.Bool(e, "construction", false) ? "centerline" : "line"; s.P1 = J.Str(e, "p1"); s.P2 = J.Str(e, "p2"); break;
                    case "circle": s.Kind = type; break;
                    case "arc": s.Kind = type; s.S = J.Str(e, "start"); s.E = J.Str(e, "end"); break;
                    // This continue moves on to the next entity rather than just leaving the
                    // switch, so an unknown type adds no segment.
                    default: p.Notes.Add($"{id}: a {type} is not drawn here"); continue;
                }
                var need = type == "line" ? new[] { s.P1, s.P2 } : type == "circle" ? new[] { s.C } : new[] { s.C, s.S, s.E };
                // A missing reference is shown as (none); a line L1 with no p2 notes "L1: no point
                // (none); not drawn".
                var missing = need.Where(x => x == null || !p.Pts.ContainsKey(x)).Select(x => x ?? "(none)").ToList();
                if (missing.Count > 0) { p.Notes.Add($"{id}: no point {string.Join(", ", missing)}; not drawn"); continue; }
                // An arc's radius is the distance from centre to start, so centre (0, 0) and start
                // (3, 4) give R = 5; the end point's distance plays no part.
                if (type == "arc") s.R = Dist(p.Pts[s.C], p.Pts[s.S]);
                if (type == "circle" && s.R <= 0) { p.Notes.Add($"{id}: r must be above 0; not drawn"); continue; }
                // Points are marked used only once their segment is kept, so the points of a
                // dropped segment are still drawn as lone points below.
                used.UnionWith(need);
                p.Segs.Add(s);
                segs[id] = s;
            }
            // a point no segment uses is drawn as a sketch point of its own
            foreach (var k in p.Pts.Keys.Where(k => !used.Contains(k)).ToList()) p.Segs.Add(new Seg { Id = k, Kind = "point", P = k });

            // where a dimension's label goes: beside what it measures
            (double, double) Anchor(string r, bool rim)
            {
                // "origin" is tested first, so a point whose id is origin is never used as an
                // anchor. Refs are checked before Anchor is called, so the segs lookup below finds
                // its key.
                if (r == "origin") return (0, 0);
                if (p.Pts.TryGetValue(r, out var pt)) return pt;
                var s = segs[r];
                if (s.Kind == "line" || s.Kind == "centerline") return Mid(p.Pts[s.P1], p.Pts[s.P2]);
                var c = p.Pts[s.C];
                // For a radius or diameter the label sits on the rim at 45 degrees, 0.7071 being
                // about cos 45°; centre (10, 0) with R 5 gives (13.54, 3.54). Otherwise the label
                // sits at the centre.
                return rim ? (c.U + s.R * 0.7071, c.V + s.R * 0.7071) : c;
            }
            var cons = List("constraints");
            for (int i = 0; i < cons.Count; i++)
            {
                var con = cons[i];
                // Without an id, the source is the type and the 1-based position, so an unnamed
                // third constraint of type parallel is "parallel 3".
                string type = J.Str(con, "type") ?? "", src = J.Str(con, "id") ?? type + " " + (i + 1);
                var refs = J.Strs(con, "refs");
                // An empty refs list passes this check; dimensions reject it below, relations do
                // not.
                var unknown = refs.Where(r => r != "origin" && !p.Pts.ContainsKey(r) && !segs.ContainsKey(r)).ToList();
                if (unknown.Count > 0) { p.Notes.Add($"{src}: the sketch has no {string.Join(", ", unknown)}; the {type} was left out"); continue; }
                if (type == "distance" || type == "diameter" || type == "radius" || type == "angle")
                {
                    string orient = J.Str(con, "orient");
                    // Only a distance turns into horizontal or vertical by its orient. Diameter,
                    // radius and angle keep their type as How, and any other orient leaves a plain
                    // distance.
                    string how = type != "distance" ? type : orient == "horizontal" || orient == "vertical" ? orient : "distance";
                    bool driven = J.Bool(con, "driven", false);
                    // A driven dimension may leave out value, and its Value is then read with the
                    // default 0.
                    if (!J.Has(con, "value") && !driven) { p.Notes.Add($"{src}: a {type} needs a value; left out"); continue; }
                    if (refs.Count == 0) { p.Notes.Add($"{src}: a {type} needs refs; left out"); continue; }
                    var at = refs.Select(r => Anchor(r, how == "diameter" || how == "radius")).ToList();
                    // The label sits at the mean of the anchors. A horizontal distance between (0,
                    // 0) and (20, 0) has its mean at (10, 0) and, after the offset below, its
                    // label at (10, 10).
                    double u = at.Average(a => a.Item1), v = at.Average(a => a.Item2);
                    // a horizontal or vertical dimension stands off the line it measures
                    p.Dims.Add(new Dim
                    {
                        How = how, Refs = refs, Source = src, Value = J.Num(con, "value", 0), Driven = driven,
                        Name = J.Str(con, "name"), Eq = J.Str(con, "eq"),
                        LabelU = u + (how == "vertical" ? 10 : 0), LabelV = v + (how == "horizontal" ? 10 : 0),
                    });
                    continue;
                }
                // an unlisted word SketchAddConstraints itself takes ("samelength") passes too
                string sg = Sgs.TryGetValue(type, out var g) ? g : Sgs.Values.FirstOrDefault(x => x == "sg" + type.ToUpperInvariant());
                if (sg == null) { p.Notes.Add($"{src}: '{type}' is not a relation the add-in knows; left out"); continue; }
                // horizontal or vertical between two points rather than along a line
                if ((type == "horizontal" || type == "vertical") && refs.Count == 2 && refs.All(r => r == "origin" || p.Pts.ContainsKey(r)))
                    sg = sg.Replace("2D", "POINTS2D");
                p.Rels.Add(new Rel { Sg = sg, Refs = refs, What = type, Source = src });
            }
            return p;
        }

        private static double Dist((double U, double V) a, (double U, double V) b) => Math.Sqrt((a.U - b.U) * (a.U - b.U) + (a.V - b.V) * (a.V - b.V));
        private static (double, double) Mid((double U, double V) a, (double U, double V) b) => ((a.U + b.U) / 2, (a.V + b.V) / 2);
    }
}
