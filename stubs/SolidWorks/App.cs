// SOLIDWORKS stand-in: the application (ISldWorks/SldWorks), its frame window, the add-in interface
// (swpublished ISwAddin), the 4x4 math utility, and how documents are written to and read from files.
// No SOLIDWORKS code or value: written from the add-in's calls, with a plain in-memory model behind them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin { bool ConnectToSW(object ThisSW, int Cookie); bool DisconnectFromSW(); }
}

namespace SolidWorks.Interop.sldworks
{
    public class MenuItem { public int DocType, Cookie; public string Text, Callback, Enable, Hint; }

    public class Frame
    {
        readonly ISldWorks app;
        public Frame(ISldWorks app) { this.app = app; }
        public long GetHWndx64() => app.FrameHandle;
    }

    public class SldWorks : ISldWorks { }

    public class ISldWorks
    {
        // What the host program reads and sets.
        public readonly List<IModelDoc2> Docs = new List<IModelDoc2>();
        public readonly List<MenuItem> MenuItems = new List<MenuItem>();
        public event Action MenusChanged;
        public object Callbacks;
        public long FrameHandle;
        public Func<string, int> AddInLoader;
        public readonly Dictionary<int, string> StringPrefs = new Dictionary<int, string>();
        public readonly Dictionary<int, bool> Toggles = new Dictionary<int, bool>();
        public string TemplateFolder;
        IModelDoc2 active;
        int made;

        // Blank templates (their text is the kind of document) and a BOM template, written on first use.
        public ISldWorks(string templateFolder = null)
        {
            TemplateFolder = templateFolder ?? Path.Combine(Path.GetTempPath(), "sw-stand-in-templates");
            Directory.CreateDirectory(TemplateFolder);
            foreach (var (pref, file, text) in new[] { ((int)swUserPreferenceStringValue_e.swDefaultTemplatePart, "Part.prtdot", "part"),
                ((int)swUserPreferenceStringValue_e.swDefaultTemplateAssembly, "Assembly.asmdot", "assembly"),
                ((int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing, "Drawing.drwdot", "drawing"), (22, "bom-standard.sldbomtbt", "bom") })
            {
                string p = Path.Combine(TemplateFolder, file);
                if (!File.Exists(p)) File.WriteAllText(p, text);
                StringPrefs[pref] = pref == 22 ? TemplateFolder : p;
            }
        }

        public object ActiveDoc => active;
        public object GetDocuments() => Docs.Cast<object>().ToArray();
        /// <summary>
        /// A fixed text here, whereas SOLIDWORKS returns its own revision number as text.
        /// </summary>
        public string RevisionNumber() => "stand-in";
        public object Frame() => new Frame(this);
        public object GetMathUtility() => new IMathUtility();
        public string GetUserPreferenceStringValue(int pref) => StringPrefs.TryGetValue(pref, out var s) ? s : "";
        public bool GetUserPreferenceToggle(int pref) => Toggles.TryGetValue(pref, out var b) && b;
        public void SetUserPreferenceToggle(int pref, bool value) => Toggles[pref] = value;

        /// <summary>
        /// Ignores the module and the cookie and always returns true, whereas SOLIDWORKS registers
        /// the callbacks for the add-in that the cookie identifies.
        /// </summary>
        public bool SetAddinCallbackInfo2(int module, object callbacks, int cookie) { Callbacks = callbacks; return true; }
        public int AddMenuItem5(int docType, int cookie, string text, int position, string callback, string enable, string hint, object bitmap)
        {
            MenuItems.Add(new MenuItem { DocType = docType, Cookie = cookie, Text = text, Callback = callback, Enable = enable, Hint = hint });
            MenusChanged?.Invoke();
            return MenuItems.Count;
        }
        public bool RemoveMenu(int docType, string text, string callback)
        {
            bool gone = MenuItems.RemoveAll(i => i.DocType == docType && i.Text == text) > 0;
            MenusChanged?.Invoke();
            return gone;
        }
        public int LoadAddIn(string path) => AddInLoader?.Invoke(path) ?? (int)swLoadAddinError_e.swAddinLoadFailed;

        public IModelDoc2 Find(string name) => string.IsNullOrEmpty(name) ? null : Docs.FirstOrDefault(d =>
            string.Equals(d.Path, name, StringComparison.OrdinalIgnoreCase) || string.Equals(d.Title, name, StringComparison.OrdinalIgnoreCase));
        public object GetOpenDocumentByName(string name) => Find(name);

        public IModelDoc2 Add(IModelDoc2 m, bool visible = true)
        {
            m.App = this; m.Visible = visible;
            Docs.Add(m);
            if (visible) active = m;
            return m;
        }

        public object NewDocument(string template, int paper, double width, double height)
        {
            string kind = File.Exists(template) ? File.ReadAllText(template).Trim() : null;
            IModelDoc2 m = kind == "part" ? new IPartDoc() : kind == "assembly" ? new IAssemblyDoc()
                : kind == "drawing" ? new IDrawingDoc(paper, width, height) : (IModelDoc2)null;
            if (m == null) return null;
            m.Title = (kind == "part" ? "Part" : kind == "assembly" ? "Assem" : "Draw") + ++made;
            m.Init();
            return Add(m);
        }

        /// <summary>
        /// The type and configuration arguments are ignored here, so a file opens as stored.
        /// SOLIDWORKS uses type for the kind of document and config to choose which configuration
        /// opens.
        /// </summary>
        public IModelDoc2 OpenDoc6(string path, int type, int options, string config, ref int errors, ref int warnings)
        {
            var m = Find(path);
            if (m != null) { if ((options & (int)swOpenDocOptions_e.swOpenDocOptions_Silent) == 0 || m.Visible) active = m; return m; }
            if (!File.Exists(path)) { errors = (int)swFileLoadError_e.swFileNotFoundError; return null; }
            m = Read(path);
            if (m == null) { errors = (int)swFileLoadError_e.swGenericError; return null; }
            return Add(m);
        }

        // A model the stand-in loads for a component or a view, in the background as SOLIDWORKS does.
        public IModelDoc2 Load(string path)
        {
            var m = Find(path);
            if (m != null || !File.Exists(path)) return m;
            return (m = Read(path)) == null ? null : Add(m, false);
        }

        static IModelDoc2 Read(string path)
        {
            IModelDoc2 m;
            try { m = Store.Read(path); } catch (Exception) { return null; }
            m.Path = path; m.Title = System.IO.Path.GetFileName(path); m.Dirty = false;
            return m;
        }

        public object ActivateDoc3(string name, bool useUserPreferences, int option, ref int errors)
        {
            var m = Find(name);
            if (m == null) { errors = 1; return null; }
            m.Visible = true;
            return active = m;
        }

        public void CloseDoc(string name)
        {
            var m = Find(name);
            if (m == null) return;
            Docs.Remove(m);
            if (active == m) active = Docs.LastOrDefault(d => d.Visible);
        }

        /// <summary>
        /// Returns an empty object for any path, whereas SOLIDWORKS returns an import-data object
        /// for the file's format, on which import options can be set.
        /// </summary>
        public object GetImportFileData(string path) => new object();

        // A native file opens as itself; any other file becomes a new part with no body (nothing is translated).
        public object LoadFile4(string path, string options, object data, ref int errors)
        {
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            int w = 0;
            if (ext == ".sldprt" || ext == ".sldasm" || ext == ".slddrw") return OpenDoc6(path, 0, 0, "", ref errors, ref w);
            if (!File.Exists(path)) { errors = (int)swFileLoadError_e.swFileNotFoundError; return null; }
            var m = new IPartDoc { Title = System.IO.Path.GetFileNameWithoutExtension(path) };
            m.Init();
            return Add(m);
        }
    }

    // Documents as files: the model serialised as XML, object references kept.
    public static class Store
    {
        static DataContractSerializer Serializer() => new DataContractSerializer(typeof(IModelDoc2),
            typeof(Store).Assembly.GetTypes().Where(t => t.IsSerializable && !t.IsGenericTypeDefinition && t.IsClass),
            int.MaxValue, false, true, null);
        public static void Write(IModelDoc2 m, string path)
        {
            using (var f = File.Create(path)) Serializer().WriteObject(f, m);
        }
        public static IModelDoc2 Read(string path)
        {
            using (var f = File.OpenRead(path)) return (IModelDoc2)Serializer().ReadObject(f);
        }
        public static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAACAAAAAYCAIAAAAUMWhjAAAAIklEQVR42mP4T2PAMGrBqAWjFoxaMGrBqAWjFoxaMDQsAACAo/d5Hxf/mgAAAABJRU5ErkJggg==");
    }

    // ------------------------------------------------------------------ math
    // Transforms hold 16 numbers: a 3x3 rotation in 0..8 (row i is where axis i goes), the translation
    // in 9..11 (metres), the scale at 12. A point p goes to s * (p R) + t.
    public class IMathUtility
    {
        public MathTransform CreateTransform(object data) => new MathTransform((double[])data);
        public MathPoint CreatePoint(object data) => new MathPoint((double[])data);
    }

    [Serializable]
    public class IMathTransform
    {
        public double[] D = new double[16];
        public dynamic ArrayData { get => (double[])D.Clone(); set => D = (double[])((double[])value).Clone(); }
        public double[] Apply(double[] p)
        {
            var r = new double[3];
            for (int j = 0; j < 3; j++) r[j] = (p[0] * D[j] + p[1] * D[3 + j] + p[2] * D[6 + j]) * D[12] + D[9 + j];
            return r;
        }
        public MathTransform Inverse()
        {
            var a = D; var v = new double[16];
            double det = a[0] * (a[4] * a[8] - a[5] * a[7]) - a[1] * (a[3] * a[8] - a[5] * a[6]) + a[2] * (a[3] * a[7] - a[4] * a[6]);
            if (Math.Abs(det) < 1e-15 || a[12] == 0) return null;
            v[0] = (a[4] * a[8] - a[5] * a[7]) / det; v[1] = (a[2] * a[7] - a[1] * a[8]) / det; v[2] = (a[1] * a[5] - a[2] * a[4]) / det;
            v[3] = (a[5] * a[6] - a[3] * a[8]) / det; v[4] = (a[0] * a[8] - a[2] * a[6]) / det; v[5] = (a[2] * a[3] - a[0] * a[5]) / det;
            v[6] = (a[3] * a[7] - a[4] * a[6]) / det; v[7] = (a[1] * a[6] - a[0] * a[7]) / det; v[8] = (a[0] * a[4] - a[1] * a[3]) / det;
            v[12] = 1 / a[12];
            for (int j = 0; j < 3; j++) v[9 + j] = -(a[9] * v[j] + a[10] * v[3 + j] + a[11] * v[6 + j]) / a[12];
            return new MathTransform(v);
        }
        // This transform, then the other one.
        public MathTransform Multiply(IMathTransform then)
        {
            var v = new double[16];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) v[i * 3 + j] = D[i * 3] * then.D[j] + D[i * 3 + 1] * then.D[3 + j] + D[i * 3 + 2] * then.D[6 + j];
            var t = then.Apply(new[] { D[9], D[10], D[11] });
            v[9] = t[0]; v[10] = t[1]; v[11] = t[2]; v[12] = D[12] * then.D[12];
            return new MathTransform(v);
        }
    }

    [Serializable]
    public class MathTransform : IMathTransform
    {
        public MathTransform(double[] d) { Array.Copy(d, D, Math.Min(16, d.Length)); }
        // Rows are where the x, y and z axes go; o the translation in metres.
        public static MathTransform Of(double[] x, double[] y, double[] z, double[] o, double s = 1) =>
            new MathTransform(new[] { x[0], x[1], x[2], y[0], y[1], y[2], z[0], z[1], z[2], o[0], o[1], o[2], s, 0, 0, 0 });
    }

    public class IMathPoint
    {
        public double[] P;
        public dynamic ArrayData { get => (double[])P.Clone(); set => P = (double[])value; }
        public MathPoint MultiplyTransform(object xf) => new MathPoint(((IMathTransform)xf).Apply(P));
    }

    public class MathPoint : IMathPoint { public MathPoint(double[] p) { P = new[] { p[0], p[1], p.Length > 2 ? p[2] : 0 }; } }
}
