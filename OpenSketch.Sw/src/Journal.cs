using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace OpenSketch.Sw
{
    // Everything one command changed in this SOLIDWORKS session, so a bad model can be rolled back by
    // deleting our own features in reverse. It lives only in memory: closing SOLIDWORKS leaves nothing
    // to undo anyway, and a stale journal could only ever delete the wrong thing.
    public sealed class Journal
    {
        public readonly List<(IModelDoc2 doc, string name)> Features = new List<(IModelDoc2, string)>();
        public readonly List<(IModelDoc2 asm, string name)> Components = new List<(IModelDoc2, string)>();
        // Equation expressions as SOLIDWORKS wrote them, per document (one row per equation).
        public readonly List<(IModelDoc2 doc, List<string> before)> EquationsBefore = new List<(IModelDoc2, List<string>)>();

        public void Feature(IModelDoc2 doc, string name)
        {
            Features.Add((doc, name));
        }

        public void Component(IModelDoc2 asm, string name)
        {
            Components.Add((asm, name));
        }

        // Call this BEFORE a command touches a document's equations.
        public void Equations(IModelDoc2 doc)
        {
            // A document already recorded keeps its first snapshot, so repeated calls within one
            // command never overwrite the state from before it began.
            if (EquationsBefore.Any(e => ReferenceEquals(e.doc, doc) || SamePath(e.doc, doc))) return;
            var mgr = doc.GetEquationMgr();
            var rows = new List<string>();
            // A document without an equation manager is recorded with no rows, so rollback clears
            // whatever equations it gains later.
            if (mgr != null) for (int i = 0; i < mgr.GetCount(); i++) rows.Add(mgr.get_Equation(i));
            EquationsBefore.Add((doc, rows));
        }

        // Two IModelDoc2 handles to one file need not be the same COM object.
        static bool SamePath(IModelDoc2 a, IModelDoc2 b)
        {
            try { var p = a.GetPathName(); return !string.IsNullOrEmpty(p) && string.Equals(p, b.GetPathName(), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        // Returns the names that could not be removed.
        public List<string> Rollback()
        {
            var failed = new List<string>();
            // Equations first, while everything they might reference still exists.
            foreach (var (doc, before) in EquationsBefore)
            {
                try
                {
                    var mgr = doc.GetEquationMgr();
                    // Deleting from the highest index down keeps the remaining indices valid while
                    // rows are removed.
                    for (int i = mgr.GetCount() - 1; i >= 0; i--) mgr.Delete(i);
                    foreach (var e in before) Commands.AddEquation(mgr, e);
                    doc.ForceRebuild3(false);
                }
                catch (Exception ex) { failed.Add("equations: " + ex.Message); }
            }
            // Newest first: each one may depend on the one before it.
            for (int i = Features.Count - 1; i >= 0; i--)
            {
                var (doc, name) = Features[i];
                // Features are deleted before components, and each failure only adds its name, so
                // one stuck feature does not stop the rest from being removed.
                if (!Commands.DeleteFeature(doc, name, false)) failed.Add(name);
            }
            for (int i = Components.Count - 1; i >= 0; i--)
            {
                var (asm, name) = Components[i];
                try
                {
                    var c = ((IAssemblyDoc)asm).GetComponentByName(name);
                    asm.ClearSelection2(true);
                    // A component that is missing, cannot be selected or will not delete counts as
                    // a failure.
                    if (c == null || !c.Select4(false, null, false) || !asm.Extension.DeleteSelection2(0)) failed.Add(name);
                }
                catch (Exception) { failed.Add(name); }
            }
            // Each document is rebuilt once, even when several features or components came from
            // it; a failed rebuild is not reported.
            foreach (var doc in Features.Select(f => f.doc).Concat(Components.Select(c => c.asm)).Distinct())
                try { doc.ForceRebuild3(false); } catch (Exception) { }
            return failed;
        }
    }
}
