// SOLIDWORKS stand-in: drawings (IDrawingDoc), the sheet, views of a model placed where asked, the
// annotations the add-in inserts, notes, tables and balloons. Nothing is rendered: a view's outline is
// a nominal 100 mm square of model at the view's scale. Written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    [Serializable]
    public class IDrawingDoc : IModelDoc2
    {
        public ISheet Sheet;
        public IView SheetView;
        public List<IView> Views = new List<IView>();
        public List<string> Notes = new List<string>();
        public List<string> Tables = new List<string>();
        public IView ActiveView;
        public int ViewCount;

        public IDrawingDoc(int paper, double width, double height)
        {
            Sheet = new ISheet { Paper = paper, W = width > 0 ? width : 0.42, H = height > 0 ? height : 0.297 };
            SheetView = new IView { Name = "Sheet1", Drawing = this };
        }
        protected override int Kind => (int)swDocumentTypes_e.swDocDRAWING;
        public override void Init() { }

        public object GetCurrentSheet() => Sheet;
        /// <summary>
        /// Always 1 in this stub; SOLIDWORKS counts the drawing's sheets.
        /// </summary>
        public int GetSheetCount() => 1;
        public object GetFirstView() => SheetView;
        public IView View(string name) => Views.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool ActivateView(string name) => (ActiveView = View(name)) != null;
        public ISketch ViewSketch() => ActiveView == null ? null : ActiveView.Sketch ?? (ActiveView.Sketch = new ISketch(this, MathTransform.Of(new[] { 1.0, 0, 0 }, new[] { 0, 1.0, 0 }, new[] { 0, 0, 1.0 }, new double[3])));

        // Sheet x and y axes, in model space, for each named view.
        static readonly Dictionary<string, double[][]> Orientations = new Dictionary<string, double[][]>
        {
            ["*Front"] = new[] { new[] { 1.0, 0, 0 }, new[] { 0, 1.0, 0 } }, ["*Back"] = new[] { new[] { -1.0, 0, 0 }, new[] { 0, 1.0, 0 } },
            ["*Top"] = new[] { new[] { 1.0, 0, 0 }, new[] { 0, 0, -1.0 } }, ["*Bottom"] = new[] { new[] { 1.0, 0, 0 }, new[] { 0, 0, 1.0 } },
            ["*Right"] = new[] { new[] { 0, 0, -1.0 }, new[] { 0, 1.0, 0 } }, ["*Left"] = new[] { new[] { 0, 0, 1.0 }, new[] { 0, 1.0, 0 } },
            ["*Isometric"] = new[] { new[] { Math.Sqrt(0.5), 0, -Math.Sqrt(0.5) }, new[] { -1 / Math.Sqrt(6), 2 / Math.Sqrt(6), -1 / Math.Sqrt(6) } },
        };

        IView Place(string model, double[] r, double[] u, int type, double x, double y, IView like = null)
        {
            var v = new IView { Name = "Drawing View" + ++ViewCount, Drawing = this, Model = model, R = r, U = u, Type = type, Pos = new[] { x, y },
                Orient = Orientations.FirstOrDefault(o => o.Value[0].SequenceEqual(r) && o.Value[1].SequenceEqual(u)).Key ?? "" };
            if (like != null) { v.UseSheet = like.UseSheet; v.Ratio = (double[])like.Ratio.Clone(); }
            Views.Add(v); Changed();
            return v;
        }

        /// <summary>
        /// Only the seven orientations in the table are known in this stub, so a view name that the
        /// model defines for itself gives null, where SOLIDWORKS would place that view; z is
        /// ignored.
        /// </summary>
        public IView CreateDrawViewFromModelView3(string model, string view, double x, double y, double z) =>
            Orientations.TryGetValue(view ?? "", out var o) && App?.Load(model) != null
                ? Place(model, o[0], o[1], (int)swDrawingViewTypes_e.swDrawingNamedView, x, y) : null;

        // Front, then top and right where the projection puts them.
        bool Standard(string model, int side)
        {
            var front = CreateDrawViewFromModelView3(model, "*Front", Sheet.W * 0.3, Sheet.H * 0.45, 0);
            if (front == null) return false;
            front.Type = (int)swDrawingViewTypes_e.swDrawingStandardView;
            Project(front, 0, side * 0.1);
            Project(front, side * 0.12, 0);
            return true;
        }
        public bool Create3rdAngleViews2(string model) => Standard(model, 1);
        public bool Create1stAngleViews2(string model) => Standard(model, -1);

        // Folded off the parent towards the side it is placed on (third-angle sense).
        IView Project(IView p, double dx, double dy)
        {
            double[] r = p.R, u = p.U, d = Cross(r, u), nd = d.Select(c => -c).ToArray();
            bool side = Math.Abs(dx) >= Math.Abs(dy);
            return Place(p.Model, side ? (dx > 0 ? nd : d) : r, side ? u : (dy > 0 ? nd : d), (int)swDrawingViewTypes_e.swDrawingProjectedView, p.Pos[0] + dx, p.Pos[1] + dy, p);
        }
        static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        T Picked<T>() where T : class => Selection.Items.Select(s => s.Obj).OfType<T>().FirstOrDefault();
        IView ViewOf(ISketchSegment s) => s == null ? null : Views.FirstOrDefault(v => v.Sketch == s.Sketch);

        /// <summary>
        /// notAligned and z are ignored in this stub.
        /// </summary>
        public IView CreateUnfoldedViewAt3(double x, double y, double z, bool notAligned)
        {
            var p = Picked<IView>();
            return p == null ? null : Project(p, x - p.Pos[0], y - p.Pos[1]).At(x, y);
        }

        /// <summary>
        /// options, excluded, depth and z are ignored in this stub.
        /// </summary>
        public IView CreateSectionViewAt5(double x, double y, double z, string label, int options, object excluded, int depth)
        {
            var p = ViewOf(Picked<ISketchLine>());
            if (p == null) return null;
            var v = Place(p.Model, p.R, p.U, (int)swDrawingViewTypes_e.swDrawingSectionView, x, y, p);
            v.Name = "Section View " + label + "-" + label;
            return v;
        }

        /// <summary>
        /// style, showType and the outline and jagged flags are ignored in this stub.
        /// </summary>
        public object CreateDetailViewAt4(double x, double y, double z, int style, double num, double den, string label, int showType, bool fullOutline, bool jagged, bool noOutline, int shape)
        {
            var arc = Picked<ISketchArc>();
            var p = ViewOf(arc);
            if (p == null || arc.Start != null) return null;
            var v = Place(p.Model, p.R, p.U, (int)swDrawingViewTypes_e.swDrawingDetailView, x, y);
            v.Name = "Detail View " + label; v.UseSheet = 0; v.Ratio = new[] { num, den };
            return v;
        }

        // The model's dimensions, each onto the first of the asked views that shows its model, once.
        public object InsertModelAnnotations3(int source, int types, bool allViews, bool dup, bool hidden, bool useDimPlacement)
        {
            var into = allViews ? Views : Selection.Items.Select(s => s.Obj).OfType<IView>().ToList();
            var shown = new HashSet<string>(Views.SelectMany(v => v.Dims).Select(d => d.Dim.Name));
            var got = new List<object>();
            foreach (var v in into)
                foreach (var d in (App?.Load(v.Model)?.All() ?? new IFeature[0]).SelectMany(f => f.Dims))
                    if (shown.Add(d.Dim.FullName))
                    {
                        var dd = new DisplayDimension { Dim = new IDimension { Name = d.Dim.FullName, Value = d.Dim.Value, Kind = d.Dim.Kind }, Kind = d.Kind, List = v.Dims };
                        v.Dims.Add(dd); got.Add(dd);
                    }
            if (got.Count > 0) Changed();
            return got.Count > 0 ? got.ToArray() : null;
        }

        /// <summary>
        /// Returns the text itself in this stub, where SOLIDWORKS returns the note it creates;
        /// position, height and angle are ignored.
        /// </summary>
        public object CreateText2(string text, double x, double y, double z, double height, double angle)
        {
            Notes.Add(text); Changed();
            return text;
        }

        public AutoBalloonOptions CreateAutoBalloonOptions() => new AutoBalloonOptions();
        // One balloon per component the selected views show (a part is one item).
        public object AutoBalloon5(AutoBalloonOptions options) => Selection.Items.Select(s => s.Obj).OfType<IView>()
            .SelectMany(v => App?.Load(v.Model) is IAssemblyDoc a ? a.Components.Select(c => (object)c.Name2) : new object[] { v.Model }).ToArray();
    }

    public class AutoBalloonOptions { public int Layout; public bool IgnoreMultiple; }

    // Properties as GetProperties2 gives them: paper, template, scale, first angle, width, height (m), same properties.
    [Serializable]
    public class ISheet
    {
        public string Name = "Sheet1";
        public double Paper, Num = 1, Den = 1, W, H;
        public bool FirstAngle, Same;
        public object GetProperties2() => new[] { Paper, 0, Num, Den, FirstAngle ? 1 : 0, W, H, Same ? 1 : 0 };
        public bool SetProperties2(int paper, int template, double num, double den, bool firstAngle, double w, double h, bool same)
        {
            if (num <= 0 || den <= 0) return false;
            Paper = paper; Num = num; Den = den; FirstAngle = firstAngle; W = w; H = h; Same = same;
            return true;
        }
        public string GetName() => Name;
    }

    [Serializable]
    public class IView
    {
        public string Name, Orient, Model;
        public int Type, UseSheet = 1, Mode = (int)swDisplayMode_e.swHIDDEN;
        public double[] Pos = new double[2], Ratio = { 1.0, 1.0 }, R, U;
        public IDrawingDoc Drawing;
        public ISketch Sketch;
        public List<IDisplayDimension> Dims = new List<IDisplayDimension>();

        internal IView At(double x, double y) { Pos = new[] { x, y }; return this; }
        double[] Scale => UseSheet != 0 ? new[] { Drawing.Sheet.Num, Drawing.Sheet.Den } : Ratio;
        public object ScaleRatio { get => Scale; set => Ratio = (double[])value; }
        public int UseSheetScale { get => UseSheet; set => UseSheet = value; }
        public double ScaleDecimal => Scale[0] / Scale[1];
        public object Position { get => (double[])Pos.Clone(); set => Pos = (double[])value; }
        public object GetOutline() { double h = 0.05 * ScaleDecimal; return new[] { Pos[0] - h, Pos[1] - h, Pos[0] + h, Pos[1] + h }; }
        public string GetOrientationName() => Orient;
        public string GetReferencedModelName() => Model;
        public int GetDisplayMode2() => Mode;
        /// <summary>
        /// Only mode is kept in this stub; useParent, facetted and edges are ignored.
        /// </summary>
        public bool SetDisplayMode3(bool useParent, int mode, bool facetted, bool edges) { Mode = mode; return true; }
        public bool SetName2(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || Drawing.View(name) != null) return false;
            Name = name; Drawing.Changed();
            return true;
        }
        public object GetNextView() { var l = Drawing.Views; int i = this == Drawing.SheetView ? -1 : l.IndexOf(this); return i + 1 < l.Count ? l[i + 1] : null; }
        public DisplayDimension GetFirstDisplayDimension5() => (DisplayDimension)Dims.FirstOrDefault();
        /// <summary>
        /// Inserts nothing and always returns false in this stub, where SOLIDWORKS adds centre
        /// marks to the view.
        /// </summary>
        public bool AutoInsertCenterMarks2(int type, int options, bool holes, bool slots, bool fillets, double gap, double extend, bool useDoc, bool lines, int style) => false;
        // Model (m) to sheet (m): the view's axes, its scale, its centre.
        public MathTransform ModelToViewTransform
        {
            get { var d = new[] { R[1] * U[2] - R[2] * U[1], R[2] * U[0] - R[0] * U[2], R[0] * U[1] - R[1] * U[0] };
                  return MathTransform.Of(new[] { R[0], U[0], d[0] }, new[] { R[1], U[1], d[1] }, new[] { R[2], U[2], d[2] }, new[] { Pos[0], Pos[1], 0 }, ScaleDecimal); }
        }
        /// <summary>
        /// Returns a text label in this stub, where SOLIDWORKS returns the BOM table annotation;
        /// every argument but template is ignored.
        /// </summary>
        public object InsertBomTable4(bool useAnchor, double x, double y, int anchor, int type, string config, string template, bool hidden, int indent, bool detailed)
        {
            if (!File.Exists(template)) return null;
            Drawing.Tables.Add(Name + ": " + Path.GetFileName(template)); Drawing.Changed();
            return Drawing.Tables.Last();
        }
    }
}
