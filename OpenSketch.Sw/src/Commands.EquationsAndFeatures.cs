using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using OpenSketch.Sw.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using J = OpenSketch.Sw.Core.J;

namespace OpenSketch.Sw
{
    /// <summary>The SOLIDWORKS commands. Every command returns a JSON object. A mistake
    /// the add-in can see (a feature that does not exist, say) is a UserError, which
    /// may carry the data the caller needs in "detail".</summary>
    public sealed partial class Commands
    {
        // The angular unit the equation manager uses for degrees.
        private const int EquationDegrees = 1;

        // Dimension types as SOLIDWORKS gives them (1 is a linear one) and as they are sorted here.
        private const int DimAngular = 2;
        private const int DimCount = 3;
        private const int DisplayDimDiameter = 6;

        /// <summary>The global variables of the document's equations. An identifier that
        /// matches one of these is the value's name and goes quoted; any other bare word
        /// in an expression is taken for a SOLIDWORKS function.</summary>
        private static HashSet<string> Globals(IEquationMgr em)
        {
            // Names are matched regardless of case, so "Width" in an expression picks up a global
            // variable stored as "width".
            var g = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < em.GetCount(); i++)
                if (em.get_GlobalVariable(i)) { string l = Lhs(em.get_Equation(i)); if (l != null) g.Add(l); }
            return g;
        }

        private static bool HasTrig(string expr) =>
            expr != null && Regex.IsMatch(expr, @"\b(sin|cos|tan|asin|acos|atan|arcsin|arccos|atn)\s*\(", RegexOptions.IgnoreCase);

        /// <summary>Trig on an expression that is about to go in this document: radians by
        /// default, which is almost never what the caller means. With no equations using
        /// angles yet, switch to degrees for the document. With other equations already
        /// relying on radians, switching would change them too, so say so.</summary>
        private static void DegreesForTrig(IEquationMgr em, string expr)
        {
            if (!HasTrig(expr)) return;
            // When the document is already in degrees, nothing else is checked and other equations
            // are left as they are.
            if (em.AngularEquationUnits == EquationDegrees)
                return;
            // Every existing equation is checked before the unit is switched. Switching first
            // would silently change the meaning of equations that rely on radians.
            for (int i = 0; i < em.GetCount(); i++)
                if (HasTrig(em.get_Equation(i)))
                    throw new UserError("This document's equations use radians for sin, cos and tan, and other equations already " +
                        "rely on it. Write the angle in radians (deg * pi / 180), or switch the equations to degrees in SOLIDWORKS.");
            // This is reached only when no existing equation uses trig, so changing the unit for
            // the whole document affects no other value.
            em.AngularEquationUnits = EquationDegrees;
        }

        /// <summary>Plain numbers in this document's equations take its length unit, which
        /// is said in what comes back after every equation change. Null when the document
        /// is in millimetres or the preference could not be read at all.</summary>
        private static string UnitsNote(IModelDoc2 m)
        {
            try
            {
                int u = m.Extension.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitsLinear, (int)swUserPreferenceOption_e.swDetailingNoOptionSpecified);
                return u == (int)swLengthUnit_e.swMM ? null :
                    "This document is not in millimetres: plain numbers in equations are read in its own length unit. Add mm to a number (10mm) to be sure.";
            }
            catch (Exception) { return null; }
        }

        /// <summary>An expression with the value names quoted and the functions renamed.</summary>
        private static string SwExpression(string expr, HashSet<string> globals)
        {
            if (expr == null) return null;
            var sb = new StringBuilder();
            int i = 0;
            while (i < expr.Length)
            {
                char c = expr[i];
                // A quoted run is copied as it stands, quotes included. With no closing quote, the
                // rest of the expression is taken as quoted.
                if (c == '"') { int j = expr.IndexOf('"', i + 1); if (j < 0) j = expr.Length - 1; sb.Append(expr, i, j - i + 1); i = j + 1; continue; }
                if (char.IsLetter(c) || c == '_')
                {
                    // An identifier takes letters, digits, _ and @. A '-' followed by a letter is
                    // kept only once an @ has been seen, so "D1@Boss-Extrude1" stays one token
                    // while "a-b" still splits into a, -, b.
                    int j = i; while (j < expr.Length && (char.IsLetterOrDigit(expr[j]) || expr[j] == '_' || expr[j] == '@' || (expr[j] == '-' && j + 1 < expr.Length && char.IsLetter(expr[j + 1]) && expr.Substring(i, j - i).Contains("@")))) j++;
                    string id = expr.Substring(i, j - i), low = id.ToLowerInvariant();
                    // A token is quoted when it names a global variable (matched regardless of
                    // case) or holds @, which makes it a dimension name. Anything else is treated
                    // as a function or a keyword.
                    if (globals.Contains(id) || id.Contains("@"))
                        sb.Append('"').Append(id).Append('"');
                    else if (SwNames.TryGetValue(low, out string sw))
                        sb.Append(sw);
                    else
                    {
                        // These are checked only after the SwNames lookup has failed, so an entry
                        // in SwNames for one of them would take precedence over this error.
                        if (low == "floor" || low == "ceil" || low == "atan2")
                            throw new UserError("SOLIDWORKS equations have no " + id + "(). Use int(), round() or atn() instead.");
                        sb.Append(id);
                    }
                    i = j;
                    continue;
                }
                sb.Append(c); i++;
            }
            return sb.ToString();
        }

        /// <summary>Add a global variable to the document, or change its value, or remove it.
        /// The name goes in the tool, so the agent decides what the model reads as.</summary>
        private Dictionary<string, object> SetParameter(Dictionary<string, object> a, Journal journal)
        {
            var m = Doc(a, false);
            string name = J.Str(a, "name", null);
            // The same rule is applied to every name, so a name taken here is always a single bare
            // identifier and can be quoted as the left-hand side without escaping.
            if (string.IsNullOrWhiteSpace(name) || !Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                throw new UserError("A variable name is a letter or _, then letters, digits or _.");
            IEquationMgr em = m.GetEquationMgr();
            // The equations are recorded in the journal before any change, so a failing batch can
            // put them back.
            journal?.Equations(m);
            int i = FindEquation(em, name, null);

            if (J.Bool(a, "remove", false))
            {
                // Removing a variable that does not exist is an error here, whereas SetEquation
                // ignores it.
                if (i < 0) throw new UserError("No global variable " + name + ".");
                em.Delete(i); m.ForceRebuild3(false);
                return J.O("doc", Ref(m), "removed", name, "equations", Equations(m));
            }
            string expr = J.Str(a, "expression", null);
            if (string.IsNullOrWhiteSpace(expr)) throw new UserError("Give an expression (a number or an equation of other variables).");
            // This runs before the equation is written, so the unit check sees the document's
            // equations as they were.
            DegreesForTrig(em, expr);
            string eq = "\"" + name + "\" = " + SwExpression(expr, Globals(em));
            string comment = J.Str(a, "comment", null);
            // Everything after the apostrophe is the equation's comment. Apostrophes are removed
            // from the comment text itself because the comment is introduced by one.
            if (!string.IsNullOrEmpty(comment)) eq += " '" + comment.Replace("'", "");

            int idx;
            if (i >= 0) { em.set_Equation(i, eq); idx = i; }
            else idx = AddEquation(em, eq);
            m.ForceRebuild3(false);

            // The entry is found again: SOLIDWORKS sorts, and what came out per index is
            // not what went in per index.
            int found = FindEquation(em, name, null);
            // A negative idx means AddEquation did not take the equation. A negative found means
            // SOLIDWORKS dropped it after the rebuild.
            if (idx < 0 || found < 0)
                throw new UserError("SOLIDWORKS did not take " + eq + ". Check the expression (SOLIDWORKS equation syntax).");
            // A nonzero status is reported to the caller, not thrown, so the equation stays in the
            // document even when it does not solve.
            string note = em.Status == 0 ? "ok" : "error " + em.Status.ToString();
            return J.O("doc", Ref(m), "variable", name, "equation", em.get_Equation(found),
                "value", R(em[found], 6), "status", note, "equations", Equations(m), "note", UnitsNote(m));
        }

        /// <summary>The name of a dimension as an equation uses it ("D1@Sketch1"). A
        /// target that holds "@" is such a name already. Otherwise it is a feature's name
        /// followed by ".field" (say "Boss-Extrude1.depth"), and the field picks one of
        /// that feature's own dimensions: depth/radius/offset/distance/thickness/spacing
        /// the first length, spacing2/distance2/dir2.depth the second, angle/draft/step
        /// the first angle, count and count2 the first and second count, and diameter a
        /// diameter in the feature's sketches.</summary>
        private string DimensionName(IModelDoc2 m, string target)
        {
            // A target holding @ is returned unchecked, so whether such a dimension exists is
            // settled later by SOLIDWORKS.
            if (target.Contains("@")) return target;
            int dot = target.EndsWith(".dir2.depth", StringComparison.OrdinalIgnoreCase) ? target.Length - ".dir2.depth".Length : target.LastIndexOf('.');
            // A dot at index 0, or no dot at all, leaves no feature name. The last dot is used,
            // except before "dir2.depth", which keeps its own dot in the field.
            if (dot <= 0) throw new UserError("target is a dimension (\"D1@Sketch1\") or <feature name>.<field> (\"Boss-Extrude1.depth\").");
            IFeature f = Feature(m, target.Substring(0, dot));
            if (f == null) throw new UserError("No feature " + target.Substring(0, dot) + ".");
            string field = target.Substring(dot + 1).ToLowerInvariant();
            // For a hole, depth and diameter are read from its "-2" feature; the bore and
            // sink fields are the depth and diameter of the hole itself.
            if (System.Text.RegularExpressions.Regex.IsMatch(f.Name, @"^Hole\d+$"))
            {
                // A hole only gets this redirect when its "-2" feature exists. The bore and sink
                // fields are renamed so that they fall through to the plain depth and diameter
                // cases on the hole feature itself.
                IFeature cut = Feature(m, f.Name + "-2");
                if (cut != null)
                {
                    if (field == "depth" || field == "diameter") f = cut;
                    else if (field == "bore_depth" || field == "sink_depth") field = "depth";
                    else if (field == "bore_diameter" || field == "sink_diameter") field = "diameter";
                }
            }
            var lengths = new List<IDimension>(); var angles = new List<IDimension>(); var counts = new List<IDimension>();
            IDisplayDimension dd = f.GetFirstDisplayDimension() as IDisplayDimension;
            // The guard stops the walk after 100 display dimensions, so a dimension chain that
            // never returns null cannot hang the command.
            for (int guard = 0; dd != null && guard++ < 100; dd = f.GetNextDisplayDimension(dd) as IDisplayDimension)
            {
                var d = dd.GetDimension2(0);
                if (d == null) continue;
                // These are SOLIDWORKS dimension type codes, not .NET types. Anything that is
                // neither angular nor a count is filed as a length.
                switch (d.GetType())
                {
                    case DimAngular: angles.Add(d); break;
                    case DimCount: counts.Add(d); break;
                    default: lengths.Add(d); break;
                }
            }
            IDimension pick = null;
            switch (field)
            {
                case "depth": case "radius": case "offset": case "distance":
                case "thickness": case "spacing":
                    // "First" means the first in display-dimension order, so which length a field
                    // picks depends on the order SOLIDWORKS lists them in.
                    pick = lengths.FirstOrDefault(); break;
                case "diameter":
                    // Only ProfileFeature sub-features (the feature's sketches) are searched, and
                    // the search stops at the first diameter dimension found.
                    for (var sub = f.GetFirstSubFeature() as IFeature; sub != null && pick == null; sub = sub.GetNextSubFeature() as IFeature)
                    {
                        if (sub.GetTypeName2() != "ProfileFeature") continue;
                        IDisplayDimension dd2 = sub.GetFirstDisplayDimension() as IDisplayDimension;
                        for (int guard = 0; dd2 != null && pick == null && guard++ < 200; dd2 = sub.GetNextDisplayDimension(dd2) as IDisplayDimension)
                            if (dd2.GetType() == DisplayDimDiameter) pick = dd2.GetDimension2(0);
                        // The returned name is built from f, so f must become the sketch for the
                        // name to resolve.
                        if (pick != null) f = sub; // the dimension lives on the sketch
                    }
                    break;
                case "angle": case "draft": case "step": pick = angles.FirstOrDefault(); break;
                case "spacing2": case "distance2": case "dir2.depth": pick = lengths.Skip(1).FirstOrDefault(); break;
                case "count": pick = counts.FirstOrDefault(); break;
                case "count2": pick = counts.Skip(1).FirstOrDefault(); break;
            }
            if (pick == null)
            {
                string all = string.Join(", ", lengths.Concat(angles).Concat(counts).Select(d =>
                    string.Format("{0} = {1:0.###}", d.FullName, d.GetType() == DimAngular ?
                        Units.Deg(d.SystemValue) : d.GetType() == DimCount ? d.SystemValue : d.SystemValue * 1000)));
                throw new UserError("No " + field + " dimension on " + f.Name + ". Its dimensions: " + all + ". Give one of them as target.");
            }
            // The result has the same "D1@Sketch1" form the equation manager uses.
            return pick.Name + "@" + f.Name;
        }

        /// <summary>Change an equation: set a dimension by name ("D1@Sketch1") or by
        /// feature and field, or remove its equation when no expression is given.</summary>
        private Dictionary<string, object> SetEquation(Dictionary<string, object> a, Journal journal)
        {
            var m = Doc(a, false);
            string target = J.Str(a, "target", null) ?? throw new UserError("target is missing.");
            // The target is resolved before the journal records the equations, so a bad target
            // throws without recording anything.
            string name = DimensionName(m, target);
            IEquationMgr em = m.GetEquationMgr();
            journal?.Equations(m);
            int i = FindEquation(em, name, m);
            string expr = J.Str(a, "expression", null);

            if (string.IsNullOrWhiteSpace(expr))
            {
                // Removing a dimension that has no equation is not an error. The document is
                // rebuilt either way.
                if (i >= 0) em.Delete(i);
                m.ForceRebuild3(false);
                return J.O("doc", Ref(m), "removed", name, "equations", Equations(m));
            }
            DegreesForTrig(em, expr);
            string eq = "\"" + name + "\" = " + SwExpression(expr, Globals(em));
            if (i >= 0) em.set_Equation(i, eq); else AddEquation(em, eq);
            m.ForceRebuild3(false);

            int found = FindEquation(em, name, m);
            if (found < 0) throw new UserError("SOLIDWORKS did not take " + eq + ".");
            string note = em.Status == 0 ? "ok" : "error " + em.Status.ToString();
            return J.O("doc", Ref(m), "equation", em.get_Equation(found), "value", R(em[found], 6),
                "status", note, "equations", Equations(m), "note", UnitsNote(m));
        }

        private Dictionary<string, object> Batch(Dictionary<string, object> a)
        {
            List<object> steps = J.Arr(a, "steps") ?? throw new UserError("steps is missing.");
            bool stopOnWarnings = J.Bool(a, "stop_on_warnings", false);
            var journal = new Journal();
            var completed = new List<object>();
            for (int n = 0; n < steps.Count; n++)
            {
                var step = J.Obj(steps[n]);
                if (step == null) throw new UserError("Each step must be an object.");
                string op = J.Str(step, "op", null);
                var args = J.Obj(step, "args") ?? new Dictionary<string, object>();
                // A step that names no doc gets the batch's doc. A doc given in the step's own
                // args wins.
                if (!args.ContainsKey("doc") && a.ContainsKey("doc")) args["doc"] = a["doc"];

                Dictionary<string, object> r = null;
                string error = null;
                try
                {
                    using (new Quiet(app))
                    {
                        switch (op)
                        {
                            case "add_features": r = AddFeatures(args, journal); break;
                            case "insert_component": r = InsertComponent(args, journal); break;
                            case "add_mate": r = AddMate(args, journal); break;
                            case "set_parameter": r = SetParameter(args, journal); break;
                            case "set_equation": r = SetEquation(args, journal); break;
                            default: throw new UserError(op + " cannot be part of a batch.");
                        }
                    }
                    // A warning is the model finding something wrong, such as a volume that
                    // did not come out as predicted. What the batch stops on is a fact about
                    // the result.
                    if (stopOnWarnings && HasWarning(r)) error = "warnings (stop_on_warnings): " + Json.Write(Warnings(r));
                }
                catch (UserError ue) { error = ue.Message; r = ue.Detail ?? r; }
                catch (Exception ex) { error = BridgeClient.Describe(ex); Log.Write("batch step " + n + ": " + ex); }

                if (error != null)
                {
                    // Rollback returns the items it could not undo, so an empty list means
                    // everything the batch made was removed.
                    List<string> notRemoved = journal.Rollback();
                    // "completed" is n because steps 0 to n-1 succeeded and step n is the one that
                    // failed.
                    var report = J.O("ok", false, "completed", n, "failed",
                        J.O("index", n, "op", op, "error", error, "report", r),
                        "rolled_back", notRemoved.Count == 0, "results", completed);
                    if (notRemoved.Count > 0) report["not_removed"] = notRemoved;
                    else report["note"] = "Everything the batch made was removed again. Fix that step and send the whole batch again.";
                    throw new UserError("Step " + n + " (" + op + ") failed: " + error, report);
                }
                // A step that only produced warnings, with stop_on_warnings off, still counts as
                // completed.
                completed.Add(J.O("index", n, "op", op, "result", r));
            }
            return J.O("ok", true, "completed", steps.Count, "results", completed);
        }

        // ---------- warnings ----------

        /// <summary>True when anything in a result is marked as a warning. Which feature
        /// was made is not the question: the batch stops on the model's own findings.</summary>
        private static bool HasWarning(object o) => Warnings(o).Count > 0;

        private static List<object> Warnings(object o)
        {
            var found = new List<object>();
            void walk(object x)
            {
                if (x is Dictionary<string, object> d)
                {
                    // The search is recursive, so warnings nested at any depth are found. A row
                    // with no name is reported by its id.
                    if (J.Str(d, "state", null) == "warning")
                        found.Add(J.O("name", J.Str(d, "name", null) ?? J.Str(d, "id", null), "reason", J.Str(d, "reason", null), "notes", d.TryGetValue("notes", out var n) ? n : null));
                    foreach (var v in d.Values) walk(v);
                }
                else if (x is List<object> l)
                    foreach (var v in l) walk(v);
            }
            walk(o);
            return found;
        }

        // ---------- add_features ----------

        private Dictionary<string, object> AddFeatures(Dictionary<string, object> a, Journal journal)
        {
            IModelDoc2 host = PartDoc(a, out IModelDoc2 owner);
            var c = new Ctx { Doc = host, Journal = journal };
            List<object> features = J.Arr(a, "features") ?? throw new UserError("features is missing.");
            var made = new List<object>();
            string summary = J.Str(a, "summary", null);
            string refused = null;

            // The whole call is one undo step, so one Ctrl+Z takes back all of it.
            host.Extension.StartRecordingUndoObject();
            try
            {
                foreach (object f0 in features)
                {
                    var f = J.Obj(f0) ?? throw new UserError("Each feature must be an object.");
                    var row = J.O("id", J.Str(f, "id", null), "type", J.Str(f, "type", null));
                    made.Add(row);
                    try { BuildFeature(c, f, row); }
                    catch (UserError ue) { row["state"] = "error"; row["reason"] = ue.Message; }
                    catch (Exception ex) { row["state"] = "error"; row["reason"] = BridgeClient.Describe(ex); Log.Write("feature " + J.Str(f, "id", null) + ": " + ex); }
                    finally { ExitSketchIfOpen(host); host.ClearSelection2(true); }

                    // The first feature that fails ends the loop. Later features are not tried,
                    // and the ones before it stay in the model.
                    if (J.Str(row, "state", null) == "error")
                    {
                        refused = J.Str(row, "id", null) + " (" + J.Str(row, "type", null) + "): " + J.Str(row, "reason", null);
                        break;
                    }
                }
                // This still runs after a break, so equations of the features that were made are
                // applied even when a later one failed.
                ApplyEquations(c, made);
            }
            finally
            {
                host.Extension.FinishRecordingUndoObject2("OpenSketch: " + (string.IsNullOrEmpty(summary) ? features.Count + " features" : summary), false);
            }

            host.EditRebuild3();
            // When the part was opened from an assembly, the assembly is activated and rebuilt so
            // that it shows the change.
            if (owner != null) { Activate(owner); owner.EditRebuild3(); }

            var r = J.O("doc", Ref(host), "title", host.GetTitle(), "features", made,
                "body", Body(host),
                "made", made.Count(row => J.Str((Dictionary<string, object>)row, "state", null) != "error" && !((Dictionary<string, object>)row).ContainsKey("equation")),
                "of", features.Count);
            if (owner != null) r["note"] = "Edited in its own window; the assembly " + owner.GetTitle() + " was rebuilt. Save the part with sw_save.";
            if (refused != null)
            {
                r["stopped_at"] = refused;
                // The result is thrown with the error so the caller sees which features were made.
                // They are not undone.
                throw new UserError("Stopped at " + refused + ". The features before it were made and kept.", r);
            }
            return r;
        }

        private static void ExitSketchIfOpen(IModelDoc2 m)
        {
            try { if (m.SketchManager.ActiveSketch != null) m.SketchManager.InsertSketch(true); }
            catch (Exception) { }
        }

        /// <summary>One feature. Throws with the OpenSketch message when it cannot be made.</summary>
        private void BuildFeature(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row)
        {
            string type = J.Str(f, "type", null), id = J.Str(f, "id", null);
            if (J.Bool(f, "suppressed", false)) row["note"] = "suppressed features are made, then suppressed";
            // The volume is taken before building so that the change can be compared with the
            // prediction.
            double v0 = Volume(c.Doc, out _);

            switch (type)
            {
                case "extrude": Extrude(c, f, row); break;
                case "revolve": Revolve(c, f, row); break;
                case "loft": Loft(c, f, row); break;
                case "sweep": Sweep(c, f, row); break;
                case "hole": Hole(c, f, row); break;
                case "fillet": Fillet(c, f, row); break;
                case "chamfer": Chamfer(c, f, row); break;
                case "shell": Shell(c, f, row); break;
                case "draft": Draft(c, f, row); break;
                case "linear_pattern": LinearPattern(c, f, row); break;
                case "circular_pattern": CircularPattern(c, f, row); break;
                case "mirror": Mirror(c, f, row); break;
                case "sketch":
                {
                    SketchMade made = DrawSketch(c, f, row);
                    if (id != null) c.Sketches[id] = made;
                    // A sketch returns here, so it is not renamed or suppressed, gets no equations
                    // and has no volume check.
                    Done(c, id, made.Name);
                    return;
                }
                case "plane": Plane(c, f, row); break;
                case "standard": case "import":
                    throw new UserError(type + " features come from files here: use sw_import or sw_standard_part.");
                default:
                    throw new UserError(type + " is not a feature type the add-in can make.");
            }

            string madeName = J.Str(row, "name", null);
            if (madeName != null)
            {
                IFeature feat = Feature(c.Doc, madeName);
                string wanted = J.Str(f, "name", null);
                // Holes keep the name the wizard gave them.
                if (feat != null && !string.IsNullOrEmpty(wanted) && wanted != madeName && type != "hole")
                    try { feat.Name = wanted; row["name"] = feat.Name; } catch (Exception) { }
                if (feat != null && J.Bool(f, "suppressed", false))
                {
                    c.Doc.ClearSelection2(true);
                    feat.Select2(false, (int)swSelectOption_e.swSelectOptionDefault);
                    c.Doc.EditSuppress2();
                }
                // Equations are added with the feature's final name.
                foreach (var kv in J.Obj(f, "eq") ?? new Dictionary<string, object>())
                    c.Equations.Add((J.Str(row, "name", null) + "." + kv.Key, kv.Value as string));
                Done(c, id, J.Str(row, "name", null));
            }

            // A plane adds no volume, so it gets no volume check.
            if (type != "plane")
            {
                double v1 = Volume(c.Doc, out int nbodies), dv = v1 - v0;
                row["volume_change_mm3"] = R(dv, 3);
                row["solids"] = nbodies;
                var box = Box(Bodies(c.Doc));
                if (box != null) row["bbox"] = box;

                Dictionary<string, object> want = J.Obj(f, "expect");
                if (want != null && J.Has(want, "dv"))
                {
                    double expect = J.Num(want, "dv", 0);
                    row["predicted_volume_change_mm3"] = R(expect, 3);
                    if (!SameVolume(dv, expect, v1, type))
                    {
                        // An error already recorded on the row is not downgraded to a warning.
                        row["state"] = J.Str(row, "state", null) == "error" ? "error" : "warning";
                        Note(row, string.Format("volume change {0:0.###} mm3, OpenSketch predicted {1:0.###} mm3: check it", dv, expect));
                    }
                }
            }
            if (!row.ContainsKey("state")) row["state"] = "ok";
        }

        private void Done(Ctx c, string id, string name)
        {
            if (id != null && name != null) c.Names[id] = name;
            if (name != null) c.Journal?.Feature(c.Doc, name);
        }

        private static void Note(Dictionary<string, object> row, string s)
        {
            List<string> notes;
            // When "notes" holds something other than a List<string>, it is replaced by a new
            // list.
            if (!row.TryGetValue("notes", out object stored) || (notes = stored as List<string>) == null)
                row["notes"] = notes = new List<string>();
            notes.Add(s);
        }

        private static bool SameVolume(double got, double want, double total, string type)
        {
            // A volume matches within FindTolMm plus a small share of the total volume.
            // Fillets, chamfers, drafts, shells, lofts and sweeps get 2% of the prediction
            // on top.
            double tol = FindTolMm + 0.00002 * Math.Abs(total);
            if (type == "fillet" || type == "chamfer" || type == "draft" || type == "shell" || type == "loft" || type == "sweep") tol += 0.02 * Math.Abs(want);
            return Math.Abs(got - want) <= tol;
        }

        private IFeature Named(Ctx c, string idOrName, string what)
        {
            if (string.IsNullOrEmpty(idOrName)) throw new UserError(what + " is missing.");
            // An id made in this call wins over a tree feature of the same name. Anything else is
            // looked up as a tree name.
            string name = c.Names.TryGetValue(idOrName, out string n) ? n : idOrName;
            // A feature of the document itself is found in the tree too.
            return Feature(c.Doc, name) ?? throw new UserError("No " + what + " '" + idOrName + "' (made in this call or in the SOLIDWORKS tree).");
        }
    }
}
