// SOLIDWORKS stand-in: documents (IModelDoc2, IPartDoc), their extension, selections, custom properties,
// equations, the feature tree, reference planes, dimensions, the feature manager, and the solid-body types,
// which stay empty: the stand-in models no bodies. Written from the add-in's calls, not from SOLIDWORKS.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    [Serializable]
    public class IModelDoc2
    {
        [NonSerialized] public ISldWorks App;
        public string Title, Path;
        public bool Visible = true, Dirty;
        public int Stamp;
        public List<IFeature> Features = new List<IFeature>();
        public Dictionary<int, int> IntPrefs = new Dictionary<int, int>();
        public Dictionary<int, bool> Toggles = new Dictionary<int, bool>();
        public List<List<IFeature>> UndoSteps = new List<List<IFeature>>();
        public List<IFeature> Recording;
        public ModelDocExtension Extension;
        public SketchManager SketchManager;
        public FeatureManager FeatureManager;
        [NonSerialized] ISelectionMgr selection;
        public ISelectionMgr Selection => selection ?? (selection = new ISelectionMgr());
        public IFeature LastAdded;
        public IEquationMgr Equations;
        public CustomPropertyManager Props = new CustomPropertyManager();

        public IModelDoc2()
        {
            Extension = new ModelDocExtension { Doc = this };
            SketchManager = new SketchManager { Doc = this };
            FeatureManager = new FeatureManager { Doc = this };
            Equations = new IEquationMgr { Doc = this };
        }

        protected virtual int Kind => 0;
        // The standard planes and the origin every new part and assembly has.
        public virtual void Init()
        {
            // Only these three planes and the origin start the tree, so walking from FirstFeature
            // meets fewer items than in SOLIDWORKS, whose trees also open with folders such as
            // Annotations and Sensors.
            string[] names = { "Front Plane", "Top Plane", "Right Plane" };
            double[][] n = { new[] { 0, 0, 1.0 }, new[] { 0, 1.0, 0 }, new[] { 1.0, 0, 0 } }, x = { new[] { 1.0, 0, 0 }, new[] { 1.0, 0, 0 }, new[] { 0, 0, -1.0 } };
            for (int i = 0; i < 3; i++) Features.Add(new Feature(this, names[i], "RefPlane") { Specific = new IRefPlane(new double[3], x[i], n[i]) });
            Features.Add(new Feature(this, "Origin", "OriginProfileFeature"));
        }

        public new int GetType() => Kind;
        public string GetTitle() => Title;
        public string GetPathName() => Path ?? "";
        public bool GetSaveFlag() => Dirty;
        public int GetUpdateStamp() => Stamp;
        public object SelectionManager => Selection;
        public IEquationMgr GetEquationMgr() => Equations;
        public object FirstFeature() => Features.FirstOrDefault();
        public void Changed() { Dirty = true; Stamp++; }

        public IEnumerable<IFeature> All() => Features.SelectMany(f => new[] { f }.Concat(f.Subs));
        public IFeature Named(string name) => All().FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        public object FeatureByName(string name) => Named(name);
        // "D1@Sketch1", with or without "@document" after it.
        public IDimension Dimension(string full)
        {
            var p = (full ?? "").Split('@');
            return p.Length < 2 ? null : Named(p[1])?.Dims.Select(d => d.Dim).FirstOrDefault(d => string.Equals(d.Name, p[0], StringComparison.OrdinalIgnoreCase));
        }

        // A new feature at the end of the tree, named base + the first free number, one undo step unless one is recorded.
        public T Add<T>(T f, string baseName) where T : IFeature
        {
            int k = 1;
            while (Named(baseName + k) != null) k++;
            f.name = baseName + k; f.Owner = this;
            Features.Add(f); LastAdded = f;
            if (Recording != null) Recording.Add(f); else UndoSteps.Add(new List<IFeature> { f });
            Changed();
            return f;
        }

        // Out of the tree; what it absorbed goes back to the top level in its place.
        public void Remove(IFeature f)
        {
            if (f.Parent != null) { f.Parent.Subs.Remove(f); f.Parent = null; }
            else
            {
                int at = Features.IndexOf(f);
                if (at < 0) return;
                Features.RemoveAt(at);
                foreach (var s in f.Subs) s.Parent = null;
                Features.InsertRange(at, f.Subs);
                f.Subs.Clear();
            }
            if (SketchManager.Active == f) SketchManager.Active = null;
            Changed();
        }

        public bool Select(object o, bool append, int mark, IComponent2 comp = null) => Selection.Add(o, append, mark, comp);
        public void ClearSelection2(bool all) => Selection.Items.Clear();

        /// <summary>
        /// This only re-applies equations and bumps the stamp, whereas SOLIDWORKS also regenerates
        /// the geometry; ForceRebuild3 ignores topOnly here.
        /// </summary>
        public bool EditRebuild3() { Equations.Apply(); Stamp++; return true; }
        public bool ForceRebuild3(bool topOnly) => EditRebuild3();
        public bool EditRebuild() => EditRebuild3();

        public bool Save3(int options, ref int errors, ref int warnings) => Extension.Write(Path, options, ref errors);

        /// <summary>
        /// Only added features are undone here, one recorded step at a time, whereas SOLIDWORKS
        /// undoes any of its operations, such as renames, dimension edits or placed components.
        /// </summary>
        public void EditUndo2(int steps)
        {
            for (; steps > 0 && UndoSteps.Count > 0; steps--)
            {
                var last = UndoSteps[UndoSteps.Count - 1];
                UndoSteps.RemoveAt(UndoSteps.Count - 1);
                for (int i = last.Count - 1; i >= 0; i--) Remove(last[i]);
            }
        }

        public bool EditSuppress2()
        {
            var fs = Selection.Items.Select(s => s.Obj).OfType<IFeature>().ToList();
            foreach (var f in fs) f.Suppressed = true;
            Changed();
            return fs.Count > 0;
        }

        public void EditDelete() => Extension.DeleteSelection2(0);

        /// <summary>
        /// These three view methods do nothing here, whereas SOLIDWORKS changes or redraws the
        /// graphics view.
        /// </summary>
        public void ShowNamedView2(string name, int view) { }
        public void ViewZoomtofit2() { }
        public void GraphicsRedraw2() { }

        // An axis where two selected planes meet.
        public bool InsertAxis2(bool autoSize)
        {
            var planes = Selection.Items.Select(s => (s.Obj as IFeature)?.Specific).OfType<IRefPlane>().ToList();
            if (planes.Count != 2) return false;
            Add(new Feature(this, null, "RefAxis"), "Axis");
            return true;
        }

        // No bodies, so no shell.
        public void InsertFeatureShell(double thickness, bool outward) { }

        public void SketchAddConstraints(string relation) => SketchManager.Active?.Relate(relation, Selection.Items.Select(s => s.Obj).ToList());
        /// <summary>
        /// Each of these dimension methods ignores the x, y, z placement, which SOLIDWORKS uses to
        /// position the dimension text.
        /// </summary>
        public object AddDimension2(double x, double y, double z) => SketchManager.Active?.Dimension("smart", Selection.Items.Select(s => s.Obj).ToList(), App);
        public object AddHorizontalDimension2(double x, double y, double z) => SketchManager.Active?.Dimension("horizontal", Selection.Items.Select(s => s.Obj).ToList(), App);
        public object AddVerticalDimension2(double x, double y, double z) => SketchManager.Active?.Dimension("vertical", Selection.Items.Select(s => s.Obj).ToList(), App);
        public object AddDiameterDimension2(double x, double y, double z) => SketchManager.Active?.Dimension("diameter", Selection.Items.Select(s => s.Obj).ToList(), App);
        public object AddRadialDimension2(double x, double y, double z) => SketchManager.Active?.Dimension("radius", Selection.Items.Select(s => s.Obj).ToList(), App);
    }

    [Serializable]
    public class IPartDoc : IModelDoc2
    {
        protected override int Kind => (int)swDocumentTypes_e.swDocPART;
        public object GetBodies2(int type, bool visibleOnly) => null;
        /// <summary>
        /// This gives null, whereas SOLIDWORKS returns the part's bounding box as six doubles.
        /// </summary>
        public object GetPartBox(bool noUpdate) => null;
        /// <summary>
        /// This always reports no material and an empty database, whereas SOLIDWORKS returns the
        /// material applied to the given configuration.
        /// </summary>
        public string GetMaterialPropertyName2(string config, out string database) { database = ""; return ""; }
    }

    [Serializable]
    public class ModelDocExtension
    {
        public IModelDoc2 Doc;
        public CustomPropertyManager CustomPropertyManager => Doc.Props;
        public CustomPropertyManager get_CustomPropertyManager(string config) => Doc.Props;
        public bool SetUserPreferenceInteger(int pref, int option, int value)
        {
            Doc.IntPrefs[pref] = value;
            if (pref == (int)swUserPreferenceIntegerValue_e.swUnitSystem)
                Doc.IntPrefs[(int)swUserPreferenceIntegerValue_e.swUnitsLinear] = value == (int)swUnitSystem_e.swUnitSystem_IPS ? 1 : (int)swLengthUnit_e.swMM;
            return true;
        }
        /// <summary>
        /// A preference that was never set reads 0 here, whereas SOLIDWORKS returns the document's
        /// current setting.
        /// </summary>
        public int GetUserPreferenceInteger(int pref, int option) => Doc.IntPrefs.TryGetValue(pref, out int v) ? v : 0;
        public bool SetUserPreferenceToggle(int pref, int option, bool value) { Doc.Toggles[pref] = value; return true; }
        public IFeature GetLastFeatureAdded() => Doc.All().Contains(Doc.LastAdded) ? Doc.LastAdded : null;
        /// <summary>
        /// This gives null, whereas SOLIDWORKS returns a mass-property object for the document.
        /// </summary>
        public IMassProperty CreateMassProperty() => null;
        public void StartRecordingUndoObject() => Doc.Recording = new List<IFeature>();
        public bool FinishRecordingUndoObject2(string name, bool hidden)
        {
            if (Doc.Recording?.Count > 0) Doc.UndoSteps.Add(Doc.Recording);
            Doc.Recording = null;
            return true;
        }
        /// <summary>
        /// This moves nothing and reports success, whereas SOLIDWORKS rearranges the selected
        /// dimensions.
        /// </summary>
        public bool AlignDimensions(int how, double gap) => true;

        // Native types write the model; the rest a plain placeholder. Options bit 2 saves a copy.
        public bool SaveAs(string path, int version, int options, object exportData, ref int errors, ref int warnings)
        {
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            bool native = ext == ".sldprt" || ext == ".sldasm" || ext == ".slddrw";
            if (native && (options & 2) == 0)
            {
                if (!Write(path, options, ref errors)) return false;
                Doc.Path = path; Doc.Title = System.IO.Path.GetFileName(path);
                return true;
            }
            try
            {
                if (native) Store.Write(Doc, path);
                else if (ext == ".png" || ext == ".bmp") File.WriteAllBytes(path, Store.BlankPng);
                else File.WriteAllText(path, "SOLIDWORKS stand-in export of " + Doc.Title + " as " + ext + ": the stand-in models no bodies.\n");
                return true;
            }
            catch (Exception) { errors = (int)swFileSaveError_e.swGenericSaveError; return false; }
        }

        public bool Write(string path, int options, ref int errors)
        {
            try { Store.Write(Doc, path); Doc.Dirty = false; return true; }
            catch (Exception) { errors = (int)swFileSaveError_e.swGenericSaveError; return false; }
        }

        // By name: a drawing view, the origin's point, a feature, a component.
        public bool SelectByID2(string name, string type, double x, double y, double z, bool append, int mark, object callout, int option)
        {
            object o = null;
            if (type == "DRAWINGVIEW") o = (Doc as IDrawingDoc)?.View(name);
            else if (type == "EXTSKETCHPOINT" && name.StartsWith("Point1@")) o = Doc.Named(name.Substring(7)) != null ? ISketchPoint.Origin : null;
            else o = (object)Doc.Named(name) ?? (Doc as IAssemblyDoc)?.GetComponentByName(name);
            return o != null && Doc.Select(o, append, mark);
        }

        // Features (with what depends on them when asked), components with their mates, drawing views.
        public bool DeleteSelection2(int options)
        {
            var items = Doc.Selection.Items.Select(s => s.Obj).ToList();
            if (items.Count == 0) return false;
            foreach (var o in items)
            {
                if (o is IFeature f)
                {
                    var target = f.Ref ?? f;
                    if ((options & (int)swDeleteSelectionOptions_e.swDelete_Children) != 0)
                        foreach (IFeature ch in target.GetChildren() as object[] ?? new object[0]) Doc.Remove(ch);
                    Doc.Remove(target);
                }
                else if (o is IComponent2 c) ((IAssemblyDoc)Doc).RemoveComponent(c);
                else if (o is IView v) ((IDrawingDoc)Doc).Views.Remove(v);
            }
            Doc.ClearSelection2(true);
            Doc.Changed();
            return true;
        }
    }

    [Serializable]
    public class ISelectData { public int Mark; }
    [Serializable]
    public class SelectData : ISelectData { }

    [Serializable]
    public class Selected { public object Obj; public int Mark; public IComponent2 Comp; }

    [Serializable]
    public class ISelectionMgr
    {
        public List<Selected> Items = new List<Selected>();
        public SelectData CreateSelectData() => new SelectData();
        public int GetSelectedObjectCount2(int mark) => Items.Count(s => mark == -1 || s.Mark == mark);
        public bool Add(object o, bool append, int mark, IComponent2 comp)
        {
            if (!append) Items.Clear();
            if (!Items.Any(s => s.Obj == o)) Items.Add(new Selected { Obj = o, Mark = mark, Comp = comp });
            return true;
        }
        public List<object> Marked(int mark) => Items.Where(s => s.Mark == mark).Select(s => s.Obj).ToList();
    }

    [Serializable]
    public class CustomPropertyManager
    {
        public Dictionary<string, string> Values = new Dictionary<string, string>();
        /// <summary>
        /// Every configuration name gives this same manager, so all configurations share one set of
        /// properties, unlike SOLIDWORKS, which keeps properties per configuration.
        /// </summary>
        public CustomPropertyManager this[string config] => this;
        public int Add3(string name, int type, string value, int option)
        {
            if (string.IsNullOrEmpty(name)) return 1;
            // The type and option arguments are ignored and an existing value is always replaced,
            // whereas in SOLIDWORKS the option decides whether an existing property is kept,
            // replaced, or deleted and added again.
            Values[name] = value;
            return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged;
        }
        public object GetNames() => Values.Count == 0 ? null : Values.Keys.Cast<object>().ToArray();
        public int Get6(string name, bool useCached, out string raw, out string resolved, out bool wasResolved, out bool linked)
        {
            Values.TryGetValue(name, out raw);
            // The resolved value is just the raw text, so linked or expression values are not
            // evaluated as they are in SOLIDWORKS, and useCached is ignored.
            resolved = raw; wasResolved = raw != null; linked = false;
            return raw == null ? 1 : 0;
        }
    }

    // Equations as text, "lhs" = expression 'comment; values worked out when read.
    [Serializable]
    public class IEquationMgr
    {
        public IModelDoc2 Doc;
        public List<string> Rows = new List<string>();
        public int AngularEquationUnits;
        public int GetCount() => Rows.Count;
        public string get_Equation(int i) => Rows[i];
        public void set_Equation(int i, string text) { Rows[i] = text; Doc.Changed(); }
        public bool get_GlobalVariable(int i) => Lhs(Rows[i])?.Contains("@") == false;
        /// <summary>
        /// The configuration arguments are ignored, so every equation applies to all
        /// configurations.
        /// </summary>
        public int Add3(int index, string text, bool solve, int config, object configNames) => Add2(index, text, solve);
        public int Add2(int index, string text, bool solve)
        {
            if (Lhs(text) == null) return -1;
            if (index < 0 || index > Rows.Count) index = Rows.Count;
            Rows.Insert(index, text); Doc.Changed();
            return index;
        }
        public int Delete(int i) { Rows.RemoveAt(i); Doc.Changed(); return 0; }
        // An equation that does not solve reads 0 and sets Status.
        public double this[int i] { get { double v = Eval(i, 0); return Bad(v) ? 0 : v; } }
        public double[] Value => Enumerable.Range(0, Rows.Count).Select(i => this[i]).ToArray();
        public int Status => Enumerable.Range(0, Rows.Count).Any(i => Bad(Eval(i, 0))) ? 1 : (int)swEquationMgrStatus_e.swEquationSolved;
        static bool Bad(double v) => double.IsNaN(v) || double.IsInfinity(v);

        static string Lhs(string eq)
        {
            var m = System.Text.RegularExpressions.Regex.Match(eq ?? "", "^\\s*\"([^\"]+)\"\\s*=");
            return m.Success ? m.Groups[1].Value : null;
        }

        // Each dimension an equation names takes its value (mm and degrees to metres and radians).
        public void Apply()
        {
            for (int i = 0; i < Rows.Count; i++)
            {
                var d = Doc.Dimension(Lhs(Rows[i]));
                double v = Eval(i, 0);
                if (d != null && !Bad(v)) d.Value = d.Kind == 2 ? v * Math.PI / 180 : d.Kind == 3 ? v : v / 1000;
            }
        }

        double Eval(int i, int depth)
        {
            string t = Rows[i];
            int eq = t.IndexOf('=', t.IndexOf('"', t.IndexOf('"') + 1)), q = t.IndexOf('\'', eq);
            try { return depth > 20 ? double.NaN : new Expr { Src = q < 0 ? t.Substring(eq + 1) : t.Substring(eq + 1, q - eq - 1), Mgr = this, Depth = depth }.Run(); }
            catch (Exception) { return double.NaN; }
        }

        // A value an expression names: a global variable, or a dimension in mm or degrees.
        double Named(string name, int depth)
        {
            for (int i = 0; i < Rows.Count; i++) if (string.Equals(Lhs(Rows[i]), name, StringComparison.OrdinalIgnoreCase) && !name.Contains("@")) return Eval(i, depth + 1);
            var d = Doc.Dimension(name) ?? throw new ArgumentException(name);
            return d.Kind == 2 ? d.Value * 180 / Math.PI : d.Kind == 3 ? d.Value : d.Value * 1000;
        }

        // Numbers (with a unit), "names", + - * / ^, brackets and the functions equations take.
        class Expr
        {
            public string Src; public IEquationMgr Mgr; public int Depth; int p;
            public double Run() { double v = Sum(); Skip(); if (p < Src.Length) throw new FormatException(); return v; }
            void Skip() { while (p < Src.Length && char.IsWhiteSpace(Src[p])) p++; }
            bool Eat(char c) { Skip(); if (p < Src.Length && Src[p] == c) { p++; return true; } return false; }
            double Sum() { double v = Prod(); for (;;) { if (Eat('+')) v += Prod(); else if (Eat('-')) v -= Prod(); else return v; } }
            double Prod() { double v = Pow(); for (;;) { if (Eat('*')) v *= Pow(); else if (Eat('/')) v /= Pow(); else return v; } }
            double Pow() { double v = Unary(); return Eat('^') ? Math.Pow(v, Pow()) : v; }
            double Unary() => Eat('-') ? -Unary() : Eat('+') ? Unary() : Atom();
            string Word() { Skip(); int s = p; while (p < Src.Length && (char.IsLetterOrDigit(Src[p]) || Src[p] == '_')) p++; return Src.Substring(s, p - s).ToLowerInvariant(); }
            double Atom()
            {
                Skip();
                if (Eat('(')) { double v = Sum(); if (!Eat(')')) throw new FormatException(); return v; }
                if (Eat('"')) { int e = Src.IndexOf('"', p); string n = Src.Substring(p, e - p); p = e + 1; return Mgr.Named(n, Depth); }
                if (p < Src.Length && (char.IsDigit(Src[p]) || Src[p] == '.'))
                {
                    int s = p; while (p < Src.Length && (char.IsDigit(Src[p]) || Src[p] == '.' || Src[p] == 'e' && p + 1 < Src.Length && char.IsDigit(Src[p + 1]))) p++;
                    double v = double.Parse(Src.Substring(s, p - s), CultureInfo.InvariantCulture);
                    int back = p; string u = Word();
                    switch (u) { case "mm": case "deg": return v; case "cm": return v * 10; case "m": return v * 1000; case "in": return v * 25.4; case "ft": return v * 304.8; }
                    p = back; return v;
                }
                string f = Word();
                if (f == "pi") return Math.PI;
                if (f.Length == 0 || !Eat('(')) throw new FormatException();
                var a = new List<double> { Sum() };
                while (Eat(',')) a.Add(Sum());
                if (!Eat(')')) throw new FormatException();
                double deg = Mgr.AngularEquationUnits == 1 ? Math.PI / 180 : 1, x = a[0];
                switch (f)
                {
                    case "sin": return Math.Sin(x * deg); case "cos": return Math.Cos(x * deg); case "tan": return Math.Tan(x * deg);
                    case "arcsin": return Math.Asin(x) / deg; case "arccos": return Math.Acos(x) / deg; case "atn": return Math.Atan(x) / deg;
                    case "abs": return Math.Abs(x); case "sqr": return Math.Sqrt(x); case "int": return Math.Floor(x); case "round": return Math.Round(x);
                    case "sgn": return Math.Sign(x); case "log": return Math.Log(x); case "exp": return Math.Exp(x);
                    case "min": return a.Min(); case "max": return a.Max();
                    case "if": case "iif": return x != 0 ? a[1] : a[2];
                }
                throw new FormatException(f);
            }
        }
    }

    // ------------------------------------------------------------------ features
    [Serializable]
    public class IFeature
    {
        public string name, TypeName;
        public IModelDoc2 Owner;
        public IFeature Parent, Ref;
        public IComponent2 Comp;
        public object Specific;
        public bool Suppressed;
        public List<IFeature> Subs = new List<IFeature>();
        public List<IDisplayDimension> Dims = new List<IDisplayDimension>();

        public string Name
        {
            get => name;
            set
            {
                if (Owner?.All().Any(f => f != this && string.Equals(f.Name, value, StringComparison.OrdinalIgnoreCase)) == true || string.IsNullOrWhiteSpace(value))
                    throw new ArgumentException("The name " + value + " is taken.");
                name = value; Owner?.Changed();
            }
        }
        public string GetTypeName2() => TypeName;
        public dynamic GetSpecificFeature2() => Specific;
        /// <summary>
        /// This always reports no error, whereas SOLIDWORKS returns the feature's rebuild error
        /// code.
        /// </summary>
        public int GetErrorCode2(out bool warning) { warning = false; return 0; }
        public bool IsSuppressed() => Suppressed;
        public object GetNextFeature() { var l = Owner?.Features; int i = l?.IndexOf(this) ?? -1; return i >= 0 && i + 1 < l.Count ? l[i + 1] : null; }
        public object GetFirstSubFeature() => Subs.FirstOrDefault();
        public object GetNextSubFeature() { var l = Parent?.Subs; int i = l?.IndexOf(this) ?? -1; return i >= 0 && i + 1 < l.Count ? l[i + 1] : null; }
        public object GetFirstDisplayDimension() => Dims.FirstOrDefault();
        public object GetNextDisplayDimension(object dd) { int i = Dims.IndexOf(dd as IDisplayDimension); return i >= 0 && i + 1 < Dims.Count ? Dims[i + 1] : null; }
        public bool Select2(bool append, int mark) => Owner != null && Owner.Select(this, append, mark, Comp);
        // The features that absorbed this one.
        public object GetChildren() { var c = Owner?.All().Where(f => f.Subs.Contains(this)).Cast<object>().ToArray(); return c?.Length > 0 ? c : null; }
        public object GetFaces() => null;

        public IDimension AddDim(double value, int kind, int display = 0)
        {
            var d = new IDimension { Name = "D" + (Dims.Count + 1), Value = value, Kind = kind, Feature = this };
            Dims.Add(new DisplayDimension { Dim = d, Kind = display, List = Dims });
            return d;
        }
    }

    [Serializable]
    public class Feature : IFeature
    {
        public Feature(IModelDoc2 owner, string name, string type) { Owner = owner; this.name = name; TypeName = type; }
    }

    // A reference plane: where it is, in metres, and its axes.
    [Serializable]
    public class IRefPlane
    {
        public double[] O, X, Y, N;
        public IRefPlane(double[] o, double[] x, double[] n)
        {
            O = o; X = x; N = n;
            Y = new[] { n[1] * x[2] - n[2] * x[1], n[2] * x[0] - n[0] * x[2], n[0] * x[1] - n[1] * x[0] };
        }
        public MathTransform Transform => MathTransform.Of(X, Y, N, O);
        public object CornerPoints
        {
            get
            {
                var c = new List<double>();
                foreach (var (u, v) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) })
                    for (int k = 0; k < 3; k++) c.Add(O[k] + 0.05 * (u * X[k] + v * Y[k]));
                return c.ToArray();
            }
        }
    }

    [Serializable]
    public class IDimension
    {
        public string Name;
        public double Value;
        public int Kind;              // 1 length (m), 2 angle (rad), 3 count
        public int Driven;
        public IFeature Feature;
        public string FullName => Name + "@" + Feature?.Name;
        public double SystemValue { get => Value; set => Value = value; }
        public new int GetType() => Kind;
        /// <summary>
        /// GetSystemValue3 and SetSystemValue3 ignore option and configs, so one value serves every
        /// configuration, unlike SOLIDWORKS, where a dimension can differ between configurations.
        /// </summary>
        public object GetSystemValue3(int option, object configs) => new[] { Value };
        public int SetSystemValue3(double value, int option, object configs) { Value = value; Feature?.Owner?.Changed(); return 0; }
        public int DrivenState { get => Driven; set => Driven = value; }
    }

    [Serializable]
    public class IDisplayDimension
    {
        public IDimension Dim;
        public int Kind;              // 6 a diameter
        public List<IDisplayDimension> List;
        public IDimension GetDimension2(int i) => Dim;
        public new int GetType() => Kind;
        public DisplayDimension GetNext5() { int i = List.IndexOf(this); return i >= 0 && i + 1 < List.Count ? (DisplayDimension)List[i + 1] : null; }
        public object GetAnnotation() => new IAnnotation();
    }

    [Serializable]
    public class DisplayDimension : IDisplayDimension { }

    /// <summary>
    /// Select3 reports success without selecting anything, unlike SOLIDWORKS, which adds the
    /// annotation to the selection.
    /// </summary>
    public class IAnnotation { public bool Select3(bool append, object data) => true; }

    // Features from what is selected; none needs a body, and those that would cut or add one make no body here.
    [Serializable]
    public class FeatureManager
    {
        public IModelDoc2 Doc;
        List<object> Marked(int mark) => Doc.Selection.Marked(mark);
        List<IFeature> Sketches(int mark = -1) => Doc.Selection.Items.Where(s => mark < 0 || s.Mark == mark).Select(s => s.Obj)
            .OfType<ISketch>().Where(s => s.Segments.Count > 0 && Doc.SketchManager.Active != s).Cast<IFeature>().ToList();

        Feature Make(string baseName, string type, List<IFeature> absorb)
        {
            var f = Doc.Add(new Feature(Doc, null, type), baseName);
            foreach (var s in absorb.Distinct())
            {
                if (s.Parent != null) s.Parent.Subs.Remove(s); else Doc.Features.Remove(s);
                s.Parent = f; f.Subs.Add(s);
            }
            return f;
        }

        public object InsertRefPlane(int type, double distance, int t2, double d2, int t3, double d3)
        {
            var b = Doc.Selection.Items.Select(s => ((s.Obj as IFeature)?.Ref ?? s.Obj as IFeature)?.Specific).OfType<IRefPlane>().FirstOrDefault();
            if (b == null || (type & 12) == 0) return null;
            double d = (type & 8) == 0 ? 0 : (type & 256) != 0 ? -distance : distance;
            var f = Make("Plane", "RefPlane", new List<IFeature>());
            f.Specific = new IRefPlane(new[] { b.O[0] + b.N[0] * d, b.O[1] + b.N[1] * d, b.O[2] + b.N[2] * d }, b.X, b.N);
            if ((type & 8) != 0) f.AddDim(distance, 1);
            return f;
        }

        IFeature Extrude(string name, string type, bool single, int t1, double d1, double d2)
        {
            var sk = Sketches();
            if (sk.Count == 0) return null;
            var f = Make(name, type, sk);
            if (t1 != (int)swEndConditions_e.swEndCondThroughAll) f.AddDim(d1, 1);
            if (!single) f.AddDim(d2, 1);
            return f;
        }
        public IFeature FeatureExtrusion3(bool single, bool flip, bool dir, int t1, int t2, double d1, double d2, params object[] rest) => Extrude("Boss-Extrude", "Extrusion", single, t1, d1, d2);
        public IFeature FeatureCut4(bool single, bool flip, bool dir, int t1, int t2, double d1, double d2, params object[] rest) => Extrude("Cut-Extrude", "Cut", single, t1, d1, d2);

        public IFeature FeatureRevolve2(bool single, bool solid, bool thin, bool cut, bool reverse, bool both, int t1, int t2, double a1, double a2, params object[] rest)
        {
            var sk = Sketches();
            if (sk.Count != 1 || !Doc.Selection.Items.Any(s => s.Obj is ISketchLine)) return null;
            var f = Make(cut ? "Cut-Revolve" : "Revolve", cut ? "RevCut" : "Revolution", sk);
            f.AddDim(a1, 2);
            return f;
        }

        IFeature Sweep(bool cut)
        {
            var p = Sketches(1); var path = Sketches(4);
            return p.Count == 1 && path.Count == 1 ? Make(cut ? "Cut-Sweep" : "Sweep", cut ? "SweepCut" : "Sweep", p.Concat(path).ToList()) : null;
        }
        public IFeature InsertProtrusionSwept4(params object[] args) => Sweep(false);
        public IFeature InsertCutSwept5(params object[] args) => Sweep(true);

        IFeature Loft(bool cut) { var p = Sketches(1); return p.Count >= 2 ? Make(cut ? "Cut-Loft" : "Loft", cut ? "BlendCut" : "Blend", p) : null; }
        public IFeature InsertProtrusionBlend2(params object[] args) => Loft(false);
        public IFeature InsertCutBlend(params object[] args) => Loft(true);

        // These work on edges and faces of a body; with no bodies nothing can be picked, so nothing is made.
        public object FeatureFillet3(params object[] args) => null;
        /// <summary>
        /// The type argument is ignored and fillet data is always returned, whereas SOLIDWORKS
        /// returns the definition object for the requested feature type.
        /// </summary>
        public object CreateDefinition(int type) => new ISimpleFilletFeatureData2();
        public object CreateFeature(object definition) => null;
        public object InsertFeatureChamfer(params object[] args) => null;
        public object InsertMoldFolder3(params object[] args) => null;

        public object InsertMirrorFeature2(bool bodies, params object[] rest)
        {
            var seeds = Marked(1).OfType<IFeature>().ToList();
            if (bodies || seeds.Count == 0 || !Marked(2).Any()) return null;
            return Make("Mirror", "MirrorPattern", new List<IFeature>());
        }
        public object FeatureLinearPattern5(int n1, double s1, int n2, double s2, params object[] rest)
        {
            if (!Marked(1).Any() || !Marked(4).Any()) return null;
            var f = Make("LPattern", "LPattern", new List<IFeature>());
            f.AddDim(s1, 1); f.AddDim(n1, 3);
            if (n2 > 1) { f.AddDim(s2, 1); f.AddDim(n2, 3); }
            return f;
        }
        public object FeatureCircularPattern5(int n, double step, bool flip, params object[] rest)
        {
            if (!Marked(1).Any() || !Marked(4).Any()) return null;
            var f = Make("CirPattern", "CirPattern", new List<IFeature>());
            f.AddDim(step, 2); f.AddDim(n, 3);
            return f;
        }
    }

    public class ISimpleFilletFeatureData2
    {
        public double DefaultRadius;
        public object Edges;
        public void Initialize(int type) { }
    }

    // ------------------------------------------------------------------ bodies: never made by the stand-in
    public class IMassProperty { public double Volume, SurfaceArea, Mass; public object CenterOfMass; }
    public class IEntity { public bool Select4(bool append, SelectData data) => false; }
    public class IBody2 : IEntity
    {
        public object GetFaces() => null;
        public object GetEdges() => null;
        public object GetVertices() => null;
        public int GetFaceCount() => 0;
        public int GetEdgeCount() => 0;
        public bool GetExtremePoint(double x, double y, double z, out double px, out double py, out double pz) { px = py = pz = 0; return false; }
        public object GetMassProperties(double density) => null;
        public bool Select2(bool append, SelectData data) => false;
    }
    public class IFace2 : IEntity
    {
        public object GetSurface() => null;
        public object GetClosestPointOn(double x, double y, double z) => null;
        public object Normal => null;
        public object GetBox() => null;
    }
    public class IEdge : IEntity
    {
        public object GetClosestPointOn(double x, double y, double z) => null;
        public object GetCurve() => null;
    }
    public class IVertex : IEntity { public object GetPoint() => null; }
    public class ISurface
    {
        public bool IsCylinder() => false;
        public bool IsCone() => false;
        public bool IsPlane() => false;
        public object CylinderParams => null;
        public object ConeParams => null;
        public object PlaneParams => null;
    }
    public class ICurve { public bool IsLine() => false; public object LineParams => null; }
}
