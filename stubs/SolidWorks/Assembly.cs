// SOLIDWORKS stand-in: assemblies (IAssemblyDoc), their components with transforms, and mates.
// Mates are recorded, not solved: components stay where they were put. Written from the add-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    [Serializable]
    public class IAssemblyDoc : IModelDoc2
    {
        public List<IComponent2> Components = new List<IComponent2>();
        protected override int Kind => (int)swDocumentTypes_e.swDocASSEMBLY;
        public override void Init() { base.Init(); Features.Add(new Feature(this, "Mates", "MateGroup")); }

        public IComponent2 GetComponentByName(string name) => Components.FirstOrDefault(c => string.Equals(c.Name2, name, StringComparison.OrdinalIgnoreCase));
        /// <summary>
        /// The topOnly argument is ignored and the flat component list is returned as it is,
        /// whereas SOLIDWORKS also returns the components nested in subassemblies when topOnly is
        /// false.
        /// </summary>
        public object GetComponents(bool topOnly) => Components.Cast<object>().ToArray();
        public int GetComponentCount(bool topOnly) => Components.Count;
        /// <summary>
        /// This gives null, whereas SOLIDWORKS returns the assembly's bounding box as six doubles.
        /// </summary>
        public object GetBox(int options) => null;

        public IComponent2 AddComponent5(string path, int configOption, string config, bool useConfigForPartRefs, string newConfig, double x, double y, double z)
        {
            if (App?.Load(path) == null || string.Equals(path, Path, StringComparison.OrdinalIgnoreCase)) return null;
            string stem = System.IO.Path.GetFileNameWithoutExtension(path);
            int n = 1;
            while (GetComponentByName(stem + "-" + n) != null) n++;
            var c = new IComponent2 { Name2 = stem + "-" + n, File = path, Asm = this,
                Transform2 = MathTransform.Of(new[] { 1.0, 0, 0 }, new[] { 0, 1.0, 0 }, new[] { 0, 0, 1.0 }, new[] { x, y, z }) };
            Components.Add(c); Changed();
            return c;
        }

        void Fix(bool fixd) { foreach (var c in Selection.Items.Select(s => s.Obj).OfType<IComponent2>()) c.Fixed = fixd; Changed(); }
        public void FixComponent() => Fix(true);
        public void UnfixComponent() => Fix(false);

        public void RemoveComponent(IComponent2 c)
        {
            Components.Remove(c);
            foreach (var m in All().Where(f => (f.Specific as IMate2)?.Ents.Any(e => e.ReferenceComponent == c) == true).ToList()) Remove(m);
        }

        static readonly Dictionary<int, string> MateNames = new Dictionary<int, string> { [0] = "Coincident", [1] = "Concentric", [2] = "Perpendicular",
            [3] = "Parallel", [5] = "Distance", [6] = "Angle", [16] = "Lock" };

        // Planes mate every way but concentric, which needs round faces; lock takes two components.
        public object AddMate5(int type, int align, bool flip, double distance, double dMax, double dMin, double gearNum, double gearDen,
            double angle, double aMax, double aMin, bool forPositioningOnly, bool lockRotation, int width, out int error)
        {
            var sel = Selection.Items.ToList();
            bool planes = sel.All(s => ((s.Obj as IFeature)?.Ref ?? s.Obj as IFeature)?.Specific is IRefPlane);
            error = sel.Count != 2 || !MateNames.ContainsKey(type) || type == 1 || type == 16 && !sel.All(s => s.Comp != null) || type != 16 && !planes
                ? (int)swAddMateError_e.swAddMateError_IncorrectSelections : (int)swAddMateError_e.swAddMateError_NoError;
            if (error != 0) return null;
            var folder = Features.First(f => f.TypeName == "MateGroup");
            var mate = Add(new Feature(this, null, "Mate" + MateNames[type])
                { Specific = new IMate2 { Type = type, Ents = sel.Select(s => new MateEntity2 { ReferenceComponent = s.Comp }).ToArray() } }, MateNames[type]);
            Features.Remove(mate);
            mate.Parent = folder; folder.Subs.Add(mate);
            if (type == 5) mate.AddDim(distance, 1);
            if (type == 6) mate.AddDim(angle, 2);
            return mate;
        }
    }

    [Serializable]
    public class IMate2
    {
        public int Type;
        public MateEntity2[] Ents;
        public int GetMateEntityCount() => Ents.Length;
        public MateEntity2 MateEntity(int i) => Ents[i];
    }

    [Serializable]
    public class MateEntity2 { public IComponent2 ReferenceComponent; }

    // A placed model: its file, and the transform from its own space to the assembly's.
    [Serializable]
    public class IComponent2
    {
        public string Name2, File;
        public IAssemblyDoc Asm;
        public MathTransform Transform2;
        public bool Fixed, Suppressed, Hidden;
        public string GetPathName() => File;
        public object GetModelDoc2() => Suppressed ? null : Asm.App?.Load(File);
        public bool Select4(bool append, SelectData data, bool callout) => Asm.Select(this, append, data?.Mark ?? 0);
        public bool IsFixed() => Fixed;
        public bool IsSuppressed() => Suppressed;
        public bool IsHidden(bool considerSuppressed) => Hidden;
        /// <summary>
        /// This follows only the Fixed flag, so mates never make a component fully constrained
        /// here, unlike SOLIDWORKS.
        /// </summary>
        public int GetConstrainedStatus() => (int)(Fixed ? swConstrainedStatus_e.swFullyConstrained : swConstrainedStatus_e.swUnderConstrained);
        public object GetBodies3(int type, out object info) { info = null; return null; }
        /// <summary>
        /// The requested state is ignored and the component is always unsuppressed, whereas
        /// SOLIDWORKS applies the state it is given.
        /// </summary>
        public int SetSuppression2(int state) { Suppressed = false; return 1; }

        // The model's feature as seen in the assembly, so selecting it selects it on this component.
        public object FeatureByName(string name)
        {
            var f = (GetModelDoc2() as IModelDoc2)?.Named(name);
            return f == null ? null : new Feature(Asm, f.Name, f.TypeName) { Ref = f, Comp = this, Specific = f.Specific };
        }
    }
}
