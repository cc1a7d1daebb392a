/*
 * Routes each command name to a document-level operation on the running SOLIDWORKS application,
 * and holds the helpers those operations share for finding documents, components and features. Run
 * first refuses listed write commands while a part or assembly sketch is open, then dispatches
 * inside a Quiet scope that is disposed on every return or throw. Most commands find their target
 * through Doc, which tries several name matches and finally opens the file from disk; PartDoc and
 * Component narrow that to a single part. Reading walks the feature tree through Tree, turns each
 * feature into a row, and gathers sketch states, problems, equations and dimensions into one
 * result map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenSketch.Sw.Core;
using IModelDoc2 = SolidWorks.Interop.sldworks.IModelDoc2;
using swconst = SolidWorks.Interop.swconst;

namespace OpenSketch.Sw {
    // The operations Claude asks SOLIDWORKS to do. The host translates the
    // model's vocabulary (JSON, millimetres, degrees) into API calls here,
    // applies them, works out what in the model did not fit, and reports back.
    public sealed partial class Commands {
        /// <summary>
        /// Only geometry, export, import and screenshot receive io; add_features, insert_component,
        /// add_mate, set_parameter and set_equation are called with null as their second argument.
        /// </summary>
        public Dictionary<string, object> Run(string op, Dictionary<string, object> a, ICommandIO io) {
            // The open-sketch check runs before the Quiet scope is entered, so a refused command
            // throws without creating that scope; ops not in Writes skip the check entirely.
            if (Writes.Contains(op)) NotWhileTheUserEdits();
            // The using block disposes Quiet on every way out of the switch, including the
            // UserError thrown for an unknown op.
            using (new Quiet(app)) {
                switch (op) {
                    case "ping":
                        return J.O("pong", true);
                    case "status":
                        return Status();
                    case "create_document":
                        return CreateDocument(a);
                    case "open_document":
                        return OpenDocument(a);
                    case "save":
                        return Save(a);
                    case "undo":
                        return Undo(a);
                    case "read":
                        return Read(a);
                    case "geometry":
                        return Geometry(a, io);
                    case "export":
                        return Export(a, io);
                    case "import":
                        return Import(a, io);
                    case "screenshot":
                        return Screenshot(a, io);
                    case "add_features":
                        return AddFeatures(a, null);
                    case "batch":
                        return Batch(a);
                    case "insert_component":
                        return InsertComponent(a, null);
                    case "add_mate":
                        return AddMate(a, null);
                    case "delete":
                        return Delete(a);
                    case "set_parameter":
                        return SetParameter(a, null);
                    case "set_equation":
                        return SetEquation(a, null);
                    case "create_drawing":
                        return CreateDrawing(a);
                    case "read_drawing":
                        return ReadDrawing(a);
                    case "edit_drawing":
                        return EditDrawing(a);
                    default:
                        // An older add-in beside a newer bridge. Say so plainly.
                        throw new UserError("This add-in does not know the command '" + op +
                                            "'. Update it: download it again from the OpenSketch home page.");
                }
            }
        }

        // Model edits are refused while the user is inside a sketch of a part
        // or assembly. A drawing's sheet is a sketch too, and editing it is
        // exactly what Claude is here to do. Anything still reading or
        // exporting from a model is unaffected.
        private void NotWhileTheUserEdits() {
            IModelDoc2 m;
            // If ActiveDoc itself throws, the check gives up and lets the command go ahead; no
            // active document, or an active drawing, also passes.
            try { m = app.ActiveDoc as IModelDoc2; } catch (Exception) { return; }
            if (m == null || Kind(m) == "drawing") return;
            SolidWorks.Interop.sldworks.ISketch open = null;
            // A failure while reading the sketch manager counts as no open sketch; only a non-null
            // ActiveSketch blocks the command.
            try { open = m.SketchManager?.ActiveSketch; } catch (Exception) { }
            if (open != null)
                throw new UserError("A sketch is open for editing in " + m.GetTitle() +
                    ". Close it in SOLIDWORKS (exit the sketch), then ask again.");
        }

        // --- sessions: which document a command speaks to ------------------
        private static string Kind(IModelDoc2 m) {
            // On an IModelDoc2 reference GetType is the SOLIDWORKS member returning the
            // document-type integer, not object.GetType; any code outside the three listed maps to
            // "other".
            switch ((swconst.swDocumentTypes_e)m.GetType()) {
                case swconst.swDocumentTypes_e.swDocPART: return "part";
                case swconst.swDocumentTypes_e.swDocASSEMBLY: return "assembly";
                case swconst.swDocumentTypes_e.swDocDRAWING: return "drawing";
                default: return "other";
            }
        }

        // The path is the reference. An unsaved document has only a title.
        private static string Ref(IModelDoc2 m) {
            // A saved part yields its full path, which Doc can match back later; a never-saved one
            // yields only its window title.
            string p = m.GetPathName();
            return string.IsNullOrEmpty(p) ? m.GetTitle() : p;
        }

        private List<IModelDoc2> OpenDocs() {
            var all = new List<IModelDoc2>();
            // When GetDocuments returns anything other than an object array, the list is empty;
            // entries that are not IModelDoc2 are skipped. Hidden background documents are
            // included, so callers filter on Visible.
            if (app.GetDocuments() is object[] a)
                foreach (var o in a) if (o is IModelDoc2 m) all.Add(m);
            return all;
        }

        private static string Stem(string s) {
            // Example: a full path ending in Bracket.SLDPRT gives "bracket", and "Bracket" also
            // gives "bracket". A name starting with its only dot, such as ".x", is kept whole
            // because dot must be above 0. Null becomes "".
            var n = Path.GetFileName(s ?? "");
            int dot = n.LastIndexOf('.');
            return (dot > 0 ? n.Substring(0, dot) : n).ToLowerInvariant();
        }

        // The document a command speaks to. doc may be what an earlier call
        // returned (its path), the open title, or 'active'.
        private IModelDoc2 Doc(Dictionary<string, object> a, bool activate = false) {
            string name = J.Str(a, "doc");
            IModelDoc2 m;
            // A blank doc argument and the literal "active" both mean the active document.
            if (string.IsNullOrWhiteSpace(name) || name == "active") {
                m = app.ActiveDoc as IModelDoc2;
                if (m == null)
                    throw new UserError("No document is open in SOLIDWORKS. Open one, or make one with " +
                                        "sw_create_document.");
            } else {
                // Matches are tried in order: SOLIDWORKS' own lookup by name, then an exact path
                // or title ignoring case, then the lower-cased stem. Example: "bracket" finds a
                // document titled "Bracket.SLDPRT" only at the stem step. When several documents
                // share a stem, the first in GetDocuments order wins.
                m = (app.GetOpenDocumentByName(name) as IModelDoc2)
                    ?? OpenDocs().FirstOrDefault(d => string.Equals(d.GetPathName(), name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(d.GetTitle(), name, StringComparison.OrdinalIgnoreCase))
                    ?? OpenDocs().FirstOrDefault(d => Stem(d.GetTitle()) == Stem(name));
                // Only a name that is an existing file reaches OpenFile, and OpenFile throws its
                // own error if loading fails, so the next check handles only the not-found case.
                if (m == null && File.Exists(name)) m = OpenFile(name);
                if (m == null)
                    throw new UserError("No open document '" + name + "'. Open: " +
                        string.Join(", ", OpenDocs().Where(d => d.Visible).Select(d => d.GetTitle())) + ".");
            }
            if (activate) Activate(m);
            return m;
        }

        // Bring the document to the front, and show it if it was loaded in the background.
        private void Activate(IModelDoc2 m) {
            // Nothing is done when the document is already active. Visible is set afterwards, so a
            // document loaded without a window gets one.
            if (ReferenceEquals(app.ActiveDoc, m)) return;
            int err = 0;
            app.ActivateDoc3(m.GetTitle(), false, 1, ref err);
            if (!m.Visible) m.Visible = true;
        }

        // Open a file SOLIDWORKS is not already holding open.
        private IModelDoc2 OpenFile(string path) {
            // The extension alone picks the type after lower-casing, so ".SLDASM" still opens as
            // an assembly. Every other extension, .sldprt included, is opened as a part.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            var type = (ext == ".sldasm" ? swconst.swDocumentTypes_e.swDocASSEMBLY
                : ext == ".slddrw" ? swconst.swDocumentTypes_e.swDocDRAWING
                : swconst.swDocumentTypes_e.swDocPART);
            int err = 0, warn = 0;
            // On failure the load error is reported by its swFileLoadError_e member name, or as
            // the bare number when the enum has no member for it.
            var m = app.OpenDoc6(path, (int)type, (int)swconst.swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref warn);
            if (m == null)
                throw new UserError("SOLIDWORKS could not open " + path + " (" +
                    (Enum.GetName(typeof(swconst.swFileLoadError_e), err) ?? err.ToString()) + ").");
            return m;
        }

        // The part a command edits: 'part', or one component of an assembly.
        private IModelDoc2 PartDoc(Dictionary<string, object> a, out IModelDoc2 owner) {
            // owner stays null for a plain part; it becomes the assembly only when a component was
            // named.
            owner = null;
            var doc = Doc(a);
            var comp = J.Str(a, "component");
            if (!string.IsNullOrEmpty(comp)) {
                if (Kind(doc) != "assembly")
                    throw new UserError("component is for assemblies; this document is a " + Kind(doc) + ".");
                // Component throws when nothing matches, so the path here belongs to a found
                // component.
                string path = Component(doc, comp).GetPathName();
                owner = doc;
                var m = (app.GetOpenDocumentByName(path) as IModelDoc2) ?? OpenFile(path);
                // A hidden background copy would be re-saved. Open a window.
                if (!m.Visible) m = OpenFile(path);
                // Only the component's part is activated; the assembly stays behind and reaches
                // callers through owner.
                Activate(m);
                return m;
            }
            // A drawing, or an assembly with no component given, is rejected here.
            if (Kind(doc) != "part")
                throw new UserError(doc.GetTitle() + " is a " + Kind(doc) +
                    ": give a part, or component=<name> for one part of an assembly.");
            Activate(doc);
            return doc;
        }

        private SolidWorks.Interop.sldworks.IComponent2 Component(IModelDoc2 asmDoc, string name) {
            // The cast assumes an assembly; both callers, PartDoc and Read, check Kind before
            // calling.
            var asm = (SolidWorks.Interop.sldworks.IAssemblyDoc)asmDoc;
            // The exact lookup comes first. The fallback compares case-insensitively on the full
            // Name2 or its last segment, so "fastener-1" finds "Assem1/Fastener-1".
            // GetComponents(false) asks for components at every level, not only the top level.
            var c = asm.GetComponentByName(name);
            if (c != null) return c;
            var all = (asm.GetComponents(false) as object[] ?? new object[0]);
            foreach (SolidWorks.Interop.sldworks.IComponent2 each in all)
                if (string.Equals(each.Name2, name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Leaf(each.Name2), name, StringComparison.OrdinalIgnoreCase)) return each;
            // The error lists at most the first 40 component names, to keep the message bounded.
            throw new UserError("No component '" + name + "' in " + asmDoc.GetTitle() +
                ". Components: " + string.Join(", ", all.Cast<SolidWorks.Interop.sldworks.IComponent2>()
                    .Select(x => x.Name2).Take(40)) + ".");
        }

        // 'Assem1/Fastener-1' -> 'Fastener-1'.
        private static string Leaf(string n) {
            // A name with no slash comes back whole; one ending in a slash comes back empty.
            int slash = n.LastIndexOf('/');
            return slash < 0 ? n : n.Substring(slash + 1);
        }

        // --- Orientation ----------------------------------------------------
        // Cheap, and the first thing Claude reads before it decides what to do.

        private Dictionary<string, object> Status() {
            var current = app.ActiveDoc as IModelDoc2;
            var list = new List<object>();
            int background = 0;
            foreach (var m in OpenDocs()) {
                // Hidden documents are counted rather than listed, and the count appears only when
                // it is above zero; otherwise the field is null.
                if (!m.Visible) { background++; continue; }   // component copies are SOLIDWORKS' business
                list.Add(J.O("doc", Ref(m), "title", m.GetTitle(), "kind", Kind(m),
                    "active", ReferenceEquals(m, current), "unsaved", m.GetSaveFlag(),
                    "saved_as", string.IsNullOrEmpty(m.GetPathName()) ? null : m.GetPathName()));
            }
            // Besides the document list, the result names the active document by Ref, and is null
            // when none is active.
            return J.O("sw_version", Host.SafeRevision(app),
                "addin_version", Host.Version,
                "docs", list,
                "active", current == null ? null : Ref(current),
                "loaded_in_background", background > 0 ? (object)background : null,
                "units", "mm and degrees (the add-in converts to SOLIDWORKS' metres and radians)");
        }

        // --- Documents ------------------------------------------------------
        private static string Folder(Dictionary<string, object> a, string sub = null) {
            // An explicit folder is used as given and ignores sub and subfolder. Otherwise the
            // base is Documents\OpenSketch, plus sub or else the subfolder argument.
            // CreateDirectory does nothing when the folder already exists.
            string f = J.Str(a, "folder");
            if (string.IsNullOrWhiteSpace(f)) {
                f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "OpenSketch");
                string s = sub ?? J.Str(a, "subfolder");
                if (!string.IsNullOrEmpty(s)) f = Path.Combine(f, s);
            }
            Directory.CreateDirectory(f);
            return f;
        }

        private static string SafeName(string s) {
            var bad = Path.GetInvalidFileNameChars();
            // Each character invalid in a file name becomes '_' before trimming, so "A/B" becomes
            // "A_B". An empty, null or whitespace-only name becomes "Part".
            var n = new string((s ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
            return string.IsNullOrEmpty(n) ? "Part" : n;
        }

        private static string FreePath(string folder, string stem, string ext) {
            string p = Path.Combine(folder, stem + ext);
            // If Bracket.SLDPRT exists, Bracket_2.SLDPRT is tried, then _3, and so on up to _999.
            // The loop then stops and returns the last candidate.
            for (int i = 2; File.Exists(p) && i < 1000; i++) p = Path.Combine(folder, stem + "_" + i + ext);
            return p;
        }

        private Dictionary<string, object> CreateDocument(Dictionary<string, object> a) {
            // Any kind other than exactly "assembly", including "drawing", makes a part.
            bool asm = J.Str(a, "kind", "part") == "assembly";
            var pref = asm ? swconst.swUserPreferenceStringValue_e.swDefaultTemplateAssembly
                           : swconst.swUserPreferenceStringValue_e.swDefaultTemplatePart;
            // The template comes from SOLIDWORKS' user preference and must exist on disk; a blank
            // or missing file stops creation before any document is made.
            string template = app.GetUserPreferenceStringValue((int)pref);
            if (string.IsNullOrEmpty(template) || !File.Exists(template))
                throw new UserError("SOLIDWORKS has no default " + (asm ? "assembly" : "part") +
                    " template (Tools > Options > System Options > Default Templates).");
            var m = app.NewDocument(template, 0, 0, 0) as IModelDoc2;
            if (m == null) throw new UserError("SOLIDWORKS did not make a new document from " + template + ".");
            string units = J.Str(a, "units", "mm");
            // Every units value except "inch" gives MMGS, and the returned units field follows the
            // same rule.
            m.Extension.SetUserPreferenceInteger((int)swconst.swUserPreferenceIntegerValue_e.swUnitSystem, 0,
                units == "inch" ? (int)swconst.swUnitSystem_e.swUnitSystem_IPS : (int)swconst.swUnitSystem_e.swUnitSystem_MMGS);
            // The new document is saved at once under a free name, so the path returned is
            // something Doc can resolve in later commands.
            var path = FreePath(Folder(a), SafeName(J.Str(a, "name")), asm ? ".SLDASM" : ".SLDPRT");
            int err = 0, warn = 0;
            if (!m.Extension.SaveAs(path, (int)swconst.swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)swconst.swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref err, ref warn))
                throw new UserError("SOLIDWORKS made the document but could not save it as " + path + " (error " + err + ").");
            Log.Write("new " + (asm ? "assembly " : "part ") + path);
            return J.O("doc", path, "title", m.GetTitle(),
                "kind", asm ? "assembly" : "part", "template", template,
                "units", units == "inch" ? "IPS" : "MMGS");
        }

        private Dictionary<string, object> OpenDocument(Dictionary<string, object> a) {
            string path = J.Str(a, "path");
            if (string.IsNullOrEmpty(path)) throw new UserError("Give the file's path.");
            // A visible document already open under that name is reused. A hidden one, or none at
            // all, needs the file on disk and goes through OpenFile to get a window.
            var m = (app.GetOpenDocumentByName(path) as IModelDoc2);
            if (m == null || !m.Visible) {
                if (!File.Exists(path)) throw new UserError("No such file: " + path);
                m = OpenFile(path);
            }
            Activate(m);
            return J.O("doc", Ref(m), "title", m.GetTitle(), "kind", Kind(m));
        }

        private Dictionary<string, object> Save(Dictionary<string, object> a) {
            var m = Doc(a);
            int err = 0, warn = 0;
            // With a path, SaveAs writes there, and Ref afterwards returns the new path. Without
            // one, the document must already have a path of its own.
            string path = J.Str(a, "path");
            bool ok;
            if (!string.IsNullOrEmpty(path)) {
                // Save As: the model becomes a copy, which is what 'copy this part' wants.
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                ok = m.Extension.SaveAs(path, (int)swconst.swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)swconst.swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref err, ref warn);
            } else {
                if (string.IsNullOrEmpty(m.GetPathName())) throw new UserError("This document was never saved: give path.");
                ok = m.Save3((int)swconst.swSaveAsOptions_e.swSaveAsOptions_Silent, ref err, ref warn);
            }
            // The failure is named by its swFileSaveError_e member when one exists, otherwise by
            // its number.
            if (!ok) throw new UserError("SOLIDWORKS could not save " + m.GetTitle() + " (" +
                (Enum.GetName(typeof(swconst.swFileSaveError_e), err) ?? err.ToString()) + ").");
            // Warnings appear only when the save reported a nonzero warning value.
            return J.O("doc", Ref(m), "saved", true, "warnings", warn != 0 ? (object)warn : null);
        }

        // Step back through SOLIDWORKS' own undo stack, so the user's Ctrl+Z
        // picks up afterwards.
        private Dictionary<string, object> Undo(Dictionary<string, object> a) {
            // The document is activated before undoing. Steps are clamped to 1..20, so 0 becomes 1
            // and 50 becomes 20.
            var m = Doc(a, true);
            int steps = Math.Max(1, Math.Min(20, J.Int(a, "steps", 1)));
            // The visible feature counts before and after let the caller see what changed;
            // "undone" echoes the requested steps and does not confirm them.
            var before = Tree(m).Count;
            m.EditUndo2(steps);
            m.ForceRebuild3(false);
            return J.O("doc", Ref(m), "undone", steps,
                "features_before", before, "features_now", Tree(m).Count);
        }

        // --- Reading the model ----------------------------------------------
        private static List<SolidWorks.Interop.sldworks.IFeature> Tree(IModelDoc2 m) {
            var list = new List<SolidWorks.Interop.sldworks.IFeature>();
            var f = m.FirstFeature() as SolidWorks.Interop.sldworks.IFeature;
            // The walk follows FirstFeature and GetNextFeature and stops after 100000 steps. Types
            // in Hidden are left out of the list but still count toward that limit.
            for (int n = 0; f != null && n++ < 100000; f = f.GetNextFeature() as SolidWorks.Interop.sldworks.IFeature)
                if (!Hidden.Contains(f.GetTypeName2())) list.Add(f);
            return list;
        }

        private static Dictionary<string, object> FeatureRow(SolidWorks.Interop.sldworks.IFeature f, bool deep) {
            bool warning = false;
            // A nonzero code marks the row as "warning" or "error" according to the out flag; a
            // zero code adds no state at all.
            int e = f.GetErrorCode2(out warning);
            var row = J.O("name", f.Name, "type", f.GetTypeName2());
            if (f.IsSuppressed()) row["suppressed"] = true;
            if (e != 0) {
                row["state"] = warning ? "warning" : "error";
                row["reason"] = ErrorText(e);
            }
            if (deep) {
                var subs = new List<object>();
                // With deep set, sub-feature names are collected under "uses", and the key is left
                // out when there are none.
                for (var s = f.GetFirstSubFeature() as SolidWorks.Interop.sldworks.IFeature; s != null;
                     s = s.GetNextSubFeature() as SolidWorks.Interop.sldworks.IFeature) subs.Add(s.Name);
                if (subs.Count > 0) row["uses"] = subs;   // e.g. each Boss-Extrude names its sketch
            }
            return row;
        }

        // The swFeatureError_e constant's name, made readable, with its number.
        public static string ErrorText(int code) {
            // Codes with no enum member come back as "error " plus the number. For a known member,
            // the "swFeatureError" prefix is removed and underscores become spaces, with the code
            // appended in brackets.
            string name = Enum.GetName(typeof(swconst.swFeatureError_e), code);
            if (name == null) return "error " + code;
            name = name.Replace("swFeatureError", "").Replace("_", " ");
            return name + " (" + code + ")";
        }

        private Dictionary<string, object> Read(Dictionary<string, object> a) {
            var m = Doc(a);
            var comp = J.Str(a, "component");
            if (!string.IsNullOrEmpty(comp)) {
                if (Kind(m) != "assembly") throw new UserError("component is for assemblies.");
                var c = Component(m, comp);
                // A null model is treated as a lightweight or suppressed component. The part's
                // result is then tagged with the component's full Name2.
                var part = c.GetModelDoc2() as IModelDoc2;
                if (part == null) throw new UserError(comp + " is lightweight or suppressed; resolve it in SOLIDWORKS first.");
                var one = ReadPart(part, J.Bool(a, "sketches"));
                one["component"] = c.Name2;
                return one;
            }
            // An assembly with no component goes to ReadAssembly; drawings and other kinds are
            // refused.
            if (Kind(m) == "assembly") return ReadAssembly(m);
            if (Kind(m) != "part") throw new UserError("Only parts and assemblies can be read.");
            return ReadPart(m, J.Bool(a, "sketches"));
        }

        private Dictionary<string, object> ReadPart(IModelDoc2 m, bool sketches) {
            var tree = new List<object>();
            var sk = new Dictionary<string, object>();
            var problems = new List<object>();
            foreach (var f in Tree(m)) {
                var row = FeatureRow(f, true);
                tree.Add(row);
                if (row.ContainsKey("reason"))
                    problems.Add(J.O("feature", f.Name, "state", row["state"], "reason", row["reason"]));
                // A sketch can appear both as a top-level feature and as a sub-feature of the
                // feature that uses it. AddSketches keys on the feature name, so each sketch is
                // recorded once.
                AddSketches(f, sk, sketches);
                // A feature's sketches are among its sub-features.
                for (var sub = f.GetFirstSubFeature() as SolidWorks.Interop.sldworks.IFeature; sub != null;
                     sub = sub.GetNextSubFeature() as SolidWorks.Interop.sldworks.IFeature) AddSketches(sub, sk, sketches);
            }
            var o = J.O("doc", Ref(m), "title", m.GetTitle(), "kind", "part",
                "features", tree, "sketches", sk, "body", Body(m),
                "update_stamp", m.GetUpdateStamp());
            // The problems, equations and dimensions keys are added only when non-empty, so a
            // missing key means there were none.
            if (problems.Count > 0) o["problems"] = problems;
            var eqs = Equations(m);
            if (eqs.Count > 0) o["equations"] = eqs;
            var dims = Dimensions(m);
            if (dims.Count > 0) o["dimensions"] = dims;
            return o;
        }

        private void AddSketches(SolidWorks.Interop.sldworks.IFeature f, Dictionary<string, object> into, bool full) {
            string type = f.GetTypeName2();
            // Only 2D and 3D sketch features, the ProfileFeature and 3DProfileFeature types, are
            // recorded; every other feature returns here.
            if (type != "ProfileFeature" && type != "3DProfileFeature") return;
            if (into.ContainsKey(f.Name)) return;
            var s = f.GetSpecificFeature2() as SolidWorks.Interop.sldworks.ISketch;
            if (s == null) return;
            var description = J.O("state", SketchState(s.GetConstrainedStatus()));
            // With full set, the sketch's content is added next to the same state value.
            if (full) description = J.O("state", description["state"], "content", ReadSketch(s));
            into[f.Name] = description;
        }

        public static string SketchState(int s) {
            // Any status value outside the five handled ones is reported as "unknown" with its raw
            // number.
            switch ((swconst.swConstrainedStatus_e)s) {
                case swconst.swConstrainedStatus_e.swFullyConstrained: return "fully defined";
                case swconst.swConstrainedStatus_e.swUnderConstrained: return "under defined";
                case swconst.swConstrainedStatus_e.swOverConstrained: return "over defined";
                case swconst.swConstrainedStatus_e.swNoSolution: return "no solution";
                case swconst.swConstrainedStatus_e.swInvalidSolution: return "invalid solution";
                default: return "unknown (" + s + ")";
            }
        }
    }
}
