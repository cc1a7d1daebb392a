// SOLIDWORKS stand-in: sketches (SketchManager, ISketch, points, lines, arcs, circles, relations and
// sketch dimensions). Geometry stays where it was drawn: nothing is solved. Written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    [Serializable]
    public class SketchManager
    {
        public IModelDoc2 Doc;
        public ISketch Active;
        public bool AddToDB, DisplayWhenAdded = true;
        public ISketch ActiveSketch => Active;

        // Opens a sketch on the selected plane (or the selected sketch again), or closes the open one.
        public void InsertSketch(bool rebuild)
        {
            // rebuild is ignored in this stub.
            if (Active != null) { Active = null; Doc.Changed(); return; }
            var sel = Doc.Selection.Items.Select(s => s.Obj as IFeature).FirstOrDefault();
            if (sel is ISketch again) { Active = again; return; }
            if ((sel?.Ref ?? sel)?.Specific is IRefPlane plane) Active = Doc.Add(new ISketch(Doc, plane.Transform), "Sketch");
        }

        ISketch Target => Active ?? (Doc as IDrawingDoc)?.ViewSketch();
        /// <summary>
        /// The z arguments here and in the creators below are dropped in this stub, so points keep
        /// only x and y.
        /// </summary>
        public ISketchSegment CreateLine(double x1, double y1, double z1, double x2, double y2, double z2) => Target?.Line(x1, y1, x2, y2, false);
        public ISketchSegment CreateCenterLine(double x1, double y1, double z1, double x2, double y2, double z2) => Target?.Line(x1, y1, x2, y2, true);
        public ISketchSegment CreateCircleByRadius(double x, double y, double z, double r) => r > 0 ? Target?.Arc(x, y, r, null, null, 1) : null;
        public ISketchSegment CreateArc(double cx, double cy, double cz, double x1, double y1, double z1, double x2, double y2, double z2, short dir)
        {
            double r = Math.Sqrt((x1 - cx) * (x1 - cx) + (y1 - cy) * (y1 - cy));
            return r > 0 ? Target?.Arc(cx, cy, r, new[] { x1, y1 }, new[] { x2, y2 }, dir) : null;
        }
        public ISketchPoint CreatePoint(double x, double y, double z) => Target?.Point(x, y);
    }

    [Serializable]
    public class ISketch : Feature
    {
        public MathTransform ToModel;
        public List<ISketchPoint> Points = new List<ISketchPoint>();
        public List<ISketchSegment> Segments = new List<ISketchSegment>();
        public List<ISketchRelation> Relations = new List<ISketchRelation>();
        public int Next;

        public ISketch(IModelDoc2 owner, MathTransform toModel) : base(owner, null, "ProfileFeature") { ToModel = toModel; Specific = this; }

        public MathTransform ModelToSketchTransform => ToModel.Inverse();
        public object GetSketchSegments() => Segments.Cast<object>().ToArray();
        public object GetSketchPoints2() => Points.Cast<object>().ToArray();
        public SketchRelationManager RelationManager => new SketchRelationManager { Sketch = this };

        public ISketchPoint Point(double x, double y)
        {
            var p = new ISketchPoint { X = x, Y = y, Id = ++Next, Sketch = this };
            Points.Add(p); Owner?.Changed();
            return p;
        }
        T Seg<T>(T s) where T : ISketchSegment { s.Id = ++Next; s.Sketch = this; Segments.Add(s); Owner?.Changed(); return s; }
        public ISketchLine Line(double x1, double y1, double x2, double y2, bool construction) =>
            x1 == x2 && y1 == y2 ? null : Seg(new ISketchLine { Start = Point(x1, y1), End = Point(x2, y2), ConstructionGeometry = construction, Kind = (int)swSketchSegments_e.swSketchLINE });
        public ISketchArc Arc(double cx, double cy, double r, double[] s, double[] e, int dir) => Seg(new ISketchArc
        {
            Center = Point(cx, cy), R = r, Dir = dir, Kind = (int)swSketchSegments_e.swSketchARC,
            Start = s == null ? null : Point(s[0], s[1]), End = e == null ? null : Point(e[0], e[1]),
        });

        // "sgNAME" or "sgNAME2D" between the selected entities; merging two points makes them one.
        public void Relate(string sg, List<object> ents)
        {
            string n = sg.StartsWith("sg") ? sg.Substring(2) : sg;
            if (n.EndsWith("2D")) n = n.Substring(0, n.Length - 2);
            if (n == "MERGEPOINTS")
            {
                if (ents.Count == 2 && ents[0] is ISketchPoint a && ents[1] is ISketchPoint b && a != b && b.Sketch == this)
                {
                    foreach (var s in Segments) s.Swap(b, a);
                    foreach (var r in Relations) for (int i = 0; i < r.Ents.Length; i++) if (r.Ents[i] == b) r.Ents[i] = a;
                    Points.Remove(b); Owner?.Changed();
                }
                return;
            }
            if (ents.Count == 0 || !Enum.TryParse("swCONSTRAINT_" + n, out swConstraintType_e t)) return;
            if (Relations.Any(r => r.Type == (int)t && r.Ents.SequenceEqual(ents))) return;
            Relations.Add(new ISketchRelation { Type = (int)t, Ents = ents.ToArray() });
            Owner?.Changed();
        }

        static double[] At(object o) => o is ISketchPoint p ? new[] { p.X, p.Y }
            : o is ISketchLine l ? new[] { (l.Start.X + l.End.X) / 2, (l.Start.Y + l.End.Y) / 2 }
            : o is ISketchArc a ? new[] { a.Center.X, a.Center.Y } : null;

        // A dimension measured from the selected entities, as it stands (metres, radians).
        public object Dimension(string how, List<object> ents, ISldWorks app)
        {
            if (ents.Count == 0 || ents.Count > 2 || ents.Any(e => At(e) == null)) return null;
            double v; int kind = 1, display = 0;
            var line = ents[0] as ISketchLine; var arc = ents[0] as ISketchArc;
            if (how == "diameter" || how == "radius")
            {
                if (ents.Count != 1 || arc == null) return null;
                v = how == "diameter" ? 2 * arc.R : arc.R; display = how == "diameter" ? 6 : 0;
            }
            else if (ents.Count == 1)
            {
                if (line != null)
                {
                    double dx = line.End.X - line.Start.X, dy = line.End.Y - line.Start.Y;
                    v = how == "horizontal" ? Math.Abs(dx) : how == "vertical" ? Math.Abs(dy) : Math.Sqrt(dx * dx + dy * dy);
                }
                else if (arc != null && how == "smart") { v = arc.Start == null ? 2 * arc.R : arc.R; display = arc.Start == null ? 6 : 0; }
                else return null;
            }
            else
            {
                double[] p = At(ents[0]), q = At(ents[1]);
                var l1 = ents[0] as ISketchLine; var l2 = ents[1] as ISketchLine;
                if (how == "horizontal") v = Math.Abs(p[0] - q[0]);
                else if (how == "vertical") v = Math.Abs(p[1] - q[1]);
                else if (l1 != null && l2 != null && Math.Abs(l1.Dir()[0] * l2.Dir()[1] - l1.Dir()[1] * l2.Dir()[0]) > 1e-9)
                {
                    v = Math.Acos(Math.Max(-1, Math.Min(1, l1.Dir()[0] * l2.Dir()[0] + l1.Dir()[1] * l2.Dir()[1]))); kind = 2;
                }
                else if (l1 != null || l2 != null)
                {
                    var l = l2 ?? l1; var o = l2 != null ? p : q; var d = l.Dir();
                    v = Math.Abs((o[0] - l.Start.X) * d[1] - (o[1] - l.Start.Y) * d[0]);
                }
                else v = Math.Sqrt((p[0] - q[0]) * (p[0] - q[0]) + (p[1] - q[1]) * (p[1] - q[1]));
            }
            bool over = Dof() <= 0 && app != null && app.GetUserPreferenceToggle((int)swUserPreferenceToggle_e.swSketchOverdefiningDimsSetDrivenByDefault);
            var dim = AddDim(v, kind, display);
            if (over) dim.Driven = (int)swDimensionDrivenState_e.swDimensionDriven;
            Owner?.Changed();
            return Dims[Dims.Count - 1];
        }

        // Degrees of freedom left: two a point, a circle's radius, less one an arc's equal radii, less
        // what each relation and driving dimension takes.
        public int Dof()
        {
            int dof = Points.Count * 2 + Segments.OfType<ISketchArc>().Sum(a => a.Start == null ? 1 : -1);
            foreach (var r in Relations)
            {
                string n = Enum.GetName(typeof(swConstraintType_e), r.Type) ?? "";
                bool points = r.Ents.All(e => e is ISketchPoint);
                dof -= n.EndsWith("FIXED") ? r.Ents.Sum(e => e is ISketchPoint ? 2 : e is ISketchLine ? 4 : 3)
                    : n.EndsWith("CORADIAL") ? 3
                    : n.EndsWith("COLINEAR") || n.EndsWith("CONCENTRIC") || n.EndsWith("ATMIDDLE") || n.EndsWith("SYMMETRIC") || n.EndsWith("COINCIDENT") && points ? 2 : 1;
            }
            return dof - Dims.Count(d => d.Dim.Driven == 0);
        }

        /// <summary>
        /// Worked out in this stub by counting freedoms in Dof, not by a solver as in SOLIDWORKS. A
        /// lone line has two points, so 4 freedoms, and reads under constrained. A FIXED relation
        /// on the line takes 4, leaving 0, so it reads fully constrained. One more driving
        /// dimension takes it to -1, over constrained.
        /// </summary>
        public int GetConstrainedStatus()
        {
            int dof = Dof();
            return (int)(dof > 0 ? swConstrainedStatus_e.swUnderConstrained : dof == 0 ? swConstrainedStatus_e.swFullyConstrained : swConstrainedStatus_e.swOverConstrained);
        }
    }

    [Serializable]
    public class SketchRelationManager
    {
        public ISketch Sketch;
        /// <summary>
        /// filter is ignored here and in GetRelationsCount in this stub, so every relation is
        /// returned and counted, where SOLIDWORKS gives only the kind asked for.
        /// </summary>
        public object GetRelations(int filter) => Sketch.Relations.Cast<object>().ToArray();
        public int GetRelationsCount(int filter) => Sketch.Relations.Count;
    }

    [Serializable]
    public class ISketchRelation
    {
        public int Type;
        public object[] Ents;
        public int GetRelationType() => Type;
        public object GetEntities() => Ents;
    }

    // Coordinates in metres in the sketch's own frame.
    [Serializable]
    public class ISketchPoint
    {
        public static readonly ISketchPoint Origin = new ISketchPoint { Id = -1 };
        public double X, Y, Z;
        public int Id;
        public ISketch Sketch;
        public object GetID() => new[] { 0, Id };
        public bool Select4(bool append, SelectData data) => Sketch?.Owner?.Select(this, append, data?.Mark ?? 0) == true;
    }

    [Serializable]
    public class ISketchSegment
    {
        public int Id, Kind;
        public bool ConstructionGeometry;
        public ISketch Sketch;
        public object GetID() => new[] { 0, Id };
        public new int GetType() => Kind;
        public bool Select4(bool append, SelectData data) => Sketch?.Owner?.Select(this, append, data?.Mark ?? 0) == true;
        public virtual void Swap(ISketchPoint from, ISketchPoint to) { }
    }

    [Serializable]
    public class ISketchLine : ISketchSegment
    {
        public ISketchPoint Start, End;
        public ISketchPoint GetStartPoint2() => Start;
        public ISketchPoint GetEndPoint2() => End;
        public double[] Dir() { double dx = End.X - Start.X, dy = End.Y - Start.Y, l = Math.Sqrt(dx * dx + dy * dy); return new[] { dx / l, dy / l }; }
        public override void Swap(ISketchPoint from, ISketchPoint to) { if (Start == from) Start = to; if (End == from) End = to; }
    }

    [Serializable]
    public class ISketchArc : ISketchSegment
    {
        public ISketchPoint Center, Start, End;   // a circle has no start and end
        public double R;
        public int Dir;
        public int IsCircle() => Start == null ? 1 : 0;
        public double GetRadius() => R;
        public int GetRotationDir() => Dir;
        public ISketchPoint GetCenterPoint2() => Center;
        public ISketchPoint GetStartPoint2() => Start;
        public ISketchPoint GetEndPoint2() => End;
        public override void Swap(ISketchPoint from, ISketchPoint to) { if (Center == from) Center = to; if (Start == from) Start = to; if (End == from) End = to; }
    }
}
