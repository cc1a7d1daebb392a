/*
 * Builds SOLIDWORKS features and moves model data in and out through the API. Sweep and Loft
 * resolve named sketches, select them with the marks the feature calls read, insert a boss or cut,
 * and clear the selection again. Export, Geometry and Screenshot all produce bytes through
 * SaveCopy, which briefly makes the requested document active, writes it to a uniquely named temp
 * file, restores the user's active document, reads the bytes back and deletes the file. Import
 * writes downloaded bytes to the project folder, opens them and saves a native copy. The rest are
 * lookup helpers: FindFace and FindEdge pick the entity nearest a point within a tolerance scaled
 * by model size, SelectEntity selects with a mark, and StdPlane walks the feature tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using OpenSketch.Sw.Core;

namespace OpenSketch.Sw {
    public sealed partial class Commands {
        // Profile sweep along a path sketch; the profile loft
        void Sweep(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row) {
            var m = c.Doc;
            var profile = SketchFor(c, J.Str(f, "sketch"));
            var path = SketchFor(c, J.Str(f, "path"));
            // Any "op" other than "cut", including a missing one, builds a protrusion.
            var cut = J.Str(f, "op", "boss") == "cut";
            // The selection is cleared first so that only the profile and path carry marks when
            // the sweep is inserted.
            m.ClearSelection2(true);
            // The profile starts a new selection with mark 1 and the path is appended with mark 4;
            // the sweep calls tell the profile from the path by these marks.
            if (!SelectEntity(m, profile.Feature, false, 1) || !SelectEntity(m, path.Feature, true, 4))
                throw new UserError("Could not select " + profile.Name + " (profile) and " + path.Name + " (path).");
            IFeature feat;
            // Only the protrusion branch reads "merge" (default true); the cut branch ignores it.
            if (cut) feat = m.FeatureManager.InsertCutSwept5(false, true, 0, false, false, 0, 0, false, 0, 0, 0, 0,
                true, true, 0, true, true, true, false, false, 0, 0);
            else feat = m.FeatureManager.InsertProtrusionSwept4(false, true, 0, false, false,
                0, 0, false, 0, 0, 0, 0, J.Bool(f, "merge", true), true, true, 0, true, false, 0, 0);
            // The selection is cleared before the null check, so a failed sweep leaves nothing
            // selected either.
            m.ClearSelection2(true);
            if (feat == null) throw new UserError("SOLIDWORKS did not make the sweep of " + profile.Name
                + " along " + path.Name + ".");
            row["name"] = feat.Name; WarnIfAny(feat, row);
        }

        void Loft(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row) {
            var m = c.Doc;
            var names = J.Strs(f, "profiles");
            // The count is checked before any name is looked up.
            if (names.Count < 2) throw new UserError("profiles needs at least two sketches, in order.");
            // Every name is resolved before the selection is touched.
            var profiles = names.Select(i => SketchFor(c, i)).ToList();
            var cut = J.Str(f, "op", "boss") == "cut";
            m.ClearSelection2(true);
            // First profile clears and starts a new selection; later ones append
            bool first = true;
            foreach (var p in profiles) {
                // All profiles carry mark 1, and the order in which they are selected follows the
                // order of the names in "profiles".
                if (!SelectEntity(m, p.Feature, !first, 1)) throw new UserError("Could not select the profile " + p.Name + ".");
                first = false;
            }
            IFeature feat;
            // As in Sweep, "merge" only reaches the protrusion call.
            if (cut) feat = m.FeatureManager.InsertCutBlend(false, true, false, 1, 0, 0, false, 0, 0, 0, true, true);
            else feat = m.FeatureManager.InsertProtrusionBlend2(false, true, false, 1, 0, 0, 1, 1, true, true, false,
                0, 0, 0, J.Bool(f, "merge", true), true, true, 0);
            m.ClearSelection2(true);
            if (feat == null) throw new UserError("SOLIDWORKS did not make the loft (check that the profiles are single closed " +
                                                 "contours in order).");
            row["name"] = feat.Name;
            // "ruled" is never passed to the loft calls; when it is true, the only effect is a
            // note on the row.
            if (J.Bool(f, "ruled", false))
                Note(row, "ruled sections are not set through the API here; edit the loft in SOLIDWORKS if they matter");
            WarnIfAny(feat, row);
        }

        // Create equations, tolerating ones SOLIDWORKS computes or won't take
        void ApplyEquations(Ctx c, List<object> rows) {
            // Nothing in the context means no calls and no rows.
            if (c.Equations.Count == 0) return;
            foreach (var e in c.Equations) {
                var name = e.Item1; var expr = e.Item2;
                // Each equation goes through SetEquation with the document ref, target and
                // expression. A UserError becomes a warning row and the loop moves to the next
                // equation; any other exception propagates.
                try { SetEquation(J.O(new object[] { "doc", Ref(c.Doc), "target", name, "expression", expr }), c.Journal); }
                catch (UserError ex) {
                    rows.Add(J.O(new object[] { "equation", name + " = " + expr, "state", "warning",
                        "reason", ex.Message }));
                }
            }
        }

        // SOLIDWORKS exports and its file dialogs write only to paths on its
        // own computer, which here is a Windows virtual machine.
        static string Temp(string name) {
            // All temp exports share one subfolder of the temp directory; CreateDirectory does
            // nothing if it already exists.
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "OpenSketch-SW");
            System.IO.Directory.CreateDirectory(dir);
            // The first 8 hex digits of a new GUID prefix the name, so two exports of the same
            // title get different files, e.g. "3f2a9c1b_Bracket.step".
            return System.IO.Path.Combine(dir, Guid.NewGuid().ToString("N").Substring(0, 8) + "_" + name);
        }

        // SOLIDWORKS exports only the active document, and the user usually
        // has another one there. Whatever is active is left active afterwards.
        byte[] SaveCopy(IModelDoc2 m, string ext) {
            // The temp name comes from the sanitized stem of the title plus the requested
            // extension.
            var path = Temp(SafeName(Stem(m.GetTitle())) + ext);
            int err = 0, warn = 0;
            // Captured before any switch so it can be made active again afterwards.
            var active = app.ActiveDoc as IModelDoc2;
            // SaveAs writes the active document's data; without this a hidden
            // export silently copies the user's active document instead
            bool opened = false;
            if (!ReferenceEquals(active, m)) {
                // A hidden document that has a file on disk is opened first and closed again after
                // the save; a document with no path is only activated.
                if (!m.Visible && !string.IsNullOrEmpty(m.GetPathName())) { OpenFile(m.GetPathName()); opened = true; }
                Activate(m);
            }
            m.ClearSelection2(true);
            // 3 = silent copy; no dialog must appear on the VM's desktop
            bool ok;
            // The finally block runs even if SaveAs throws, so a document opened here is closed
            // and the earlier active document comes back in every case.
            try { ok = m.Extension.SaveAs(path, 0, 3, null, ref err, ref warn); }
            finally {
                if (opened) app.CloseDoc(m.GetTitle());
                // Nothing is reactivated when there was no active document or when m already was
                // the active one.
                if (active != null && !ReferenceEquals(active, m)) Activate(active);
            }
            try {
                // Both the return value and the file's existence are checked. The error shows its
                // swFileSaveError_e name, or the raw number when no single member has that value.
                if (!ok || !System.IO.File.Exists(path))
                    throw new UserError("SOLIDWORKS could not save " + m.GetTitle() + " as " + ext + " (" + (Enum.GetName(typeof(swFileSaveError_e), err) ?? err.ToString()) + ").");
                return System.IO.File.ReadAllBytes(path);
            } finally { try { if (System.IO.File.Exists(path)) System.IO.File.Delete(path); } catch (Exception) { } }
        }

        // geometry: bodies as STEP, keyed by part signature
        //
        // An assembly sends its distinct parts once, plus each placement as a
        // 4x4 taken from SOLIDWORKS itself, so viewer SSO matches the screen
        // to the exact value. `component` peels one instance; a single part
        // sends one body.
        Dictionary<string, object> Geometry(Dictionary<string, object> a, ICommandIO io) {
            var m = Doc(a, false);
            // "have" maps part keys to the update stamps whose STEP the caller already holds.
            var have = J.Obj(a, "have") ?? new Dictionary<string, object>();
            var parts = new Dictionary<string, object>();
            // Counts uploaded files only, so their names run p1.step, p2.step and so on in upload
            // order.
            int seq = 0;
            // Fills one entry of "parts" per key; the closure shares parts, have, seq and io with
            // the code below.
            void part(IModelDoc2 model, string k) {
                // Each key is handled once, so an assembly with many instances of one part uploads
                // that part only once.
                if (parts.ContainsKey(k)) return;
                int stamp = model.GetUpdateStamp();
                var row = J.O(new object[] { "stamp", (double)stamp, "title", Stem(model.GetTitle()) });
                // A part with no bodies is recorded as empty with no file, before the cache is
                // consulted.
                if (Bodies(model).Count == 0) { row["empty"] = true; parts[k] = row; return; }
                // When the caller's stamp equals the current one, the row gets no "file" and
                // nothing is uploaded. For example, have {k: 42} with stamp 42 skips the part,
                // while stamp 43 uploads it as the next pN.step.
                if (have.TryGetValue(k, out var prior) && prior is double pd && (int)pd == stamp) { parts[k] = row; return; }
                var file = "p" + (++seq) + ".step";
                io.Upload(file, SaveCopy(model, ".step"));
                row["file"] = file; parts[k] = row;
            }
            var component = J.Str(a, "component");
            // A part document, or any request naming a component, returns a single-part result.
            if (Kind(m) == "part" || !string.IsNullOrEmpty(component)) {
                IModelDoc2 target = m;
                if (!string.IsNullOrEmpty(component)) {
                    if (Kind(m) != "assembly") throw new UserError("component is for assemblies.");
                    // GetModelDoc2 gives null for a component without a loaded model, and that
                    // case is rejected.
                    target = Component(m, component).GetModelDoc2() as IModelDoc2
                        ?? throw new UserError(component +
                            " is lightweight or suppressed; resolve it first.");
                }
                // Here an empty body is an error, unlike the assembly loop, which only flags it.
                if (Bodies(target).Count == 0) throw new UserError(target.GetTitle() + " has no solid body yet.");
                var key = Ref(target); part(target, key);
                return J.O(new object[] { "kind", "part", "title", Stem(target.GetTitle()),
                    "key", key, "parts", parts });
            }
            if (Kind(m) != "assembly") throw new UserError("Geometry is for parts and assemblies.");
            var asm = (IAssemblyDoc)m;
            var instances = new List<object>();
            var resolved = new List<object>();
            // Passing false to GetComponents lists components at every level; sub-assemblies are
            // then skipped by the part check below.
            foreach (IComponent2 co in asm.GetComponents(false) as object[] ?? new object[0]) {
                if (co.IsSuppressed()) continue;
                IModelDoc2 model = co.GetModelDoc2() as IModelDoc2;
                // A component with no model is set to fully resolved and fetched again. Its name
                // is recorded in "resolved" even if the second fetch also gives null.
                if (model == null) {
                    co.SetSuppression2((int)swComponentSuppressionState_e.swComponentFullyResolved);
                    model = co.GetModelDoc2() as IModelDoc2;
                    resolved.Add(co.Name2);
                }
                if (model == null || Kind(model) != "part") continue;
                var k = Ref(model); part(model, k);
                // Empty parts keep their entry in "parts" but produce no instance.
                if (((Dictionary<string, object>)parts[k]).ContainsKey("empty")) continue;
                // "hidden" is true for a hidden component and null otherwise.
                instances.Add(J.O(new object[] { "name", co.Name2, "key", k,
                    "matrix", PoseOf(co).ToList12(), "hidden", co.IsHidden(false) ? true : (object)null }));
            }
            var result = new Dictionary<string, object> { { "kind", "assembly" }, { "title", Stem(m.GetTitle()) },
                { "components", instances }, { "parts", parts } };
            if (resolved.Count > 0) result["resolved"] = resolved;
            return result;
        }

        // export: the active part or assembly as a standard exchange file
        Dictionary<string, object> Export(Dictionary<string, object> a, ICommandIO io) {
            IModelDoc2 m = Doc(a, false);
            var component = J.Str(a, "component");
            // A component replaces the document, so the kind checks below apply to the component's
            // model.
            if (!string.IsNullOrEmpty(component)) m = Component(m, component).GetModelDoc2() as IModelDoc2
                 ?? throw new UserError(component + " is lightweight; resolve it first.");
            // The format defaults to "step" and is matched case-insensitively.
            var format = J.Str(a, "format", "step").ToLowerInvariant();
            string ext;
            switch (format) {
                case "step": ext = ".step"; break;
                case "stl": ext = ".stl"; break;
                case "x_t": ext = ".x_t"; break;
                case "igs": ext = ".igs"; break;
                case "pdf": ext = ".pdf"; break;
                case "dwg": case "dxf":
                    if (Kind(m) != "drawing") throw new UserError("DWG and DXF are made from a drawing: make one with sw_create_drawing, then export that.");
                    ext = "." + format; break;
                case "sldprt": case "sldasm": case "slddrw":
                    // Any native format request becomes the document's own native type; for
                    // example, "sldprt" on an assembly yields ".sldasm" and format "sldasm".
                    ext = Kind(m) == "assembly" ? ".sldasm" : Kind(m) == "drawing" ? ".slddrw" : ".sldprt"; format = ext.Substring(1); break;
                default: throw new UserError("Formats: step, stl, x_t, igs, sldprt, sldasm, slddrw, pdf, dwg, dxf.");
            }
            // Besides the drawing-only formats above, a drawing can only be saved in its native
            // type.
            if (Kind(m) == "drawing" && ext != ".pdf" && ext != ".dwg" && ext != ".dxf" && ext != ".slddrw")
                throw new UserError("A drawing exports as pdf, dwg, dxf or slddrw. For STEP or STL, export the part or assembly it shows.");
            byte[] bytes;
            // A native file saves in one step if it is the saved file with no
            // edits since; otherwise SaveAs writes exactly the model on screen
            if (ext == ".sldprt" || ext == ".sldasm" || ext == ".slddrw") {
                var saved = m.GetPathName();
                // The file on disk is sent unchanged only when it has a path, exists, and
                // GetSaveFlag reports no unsaved changes.
                bytes = !string.IsNullOrEmpty(saved) && System.IO.File.Exists(saved) && !m.GetSaveFlag()
                    ? System.IO.File.ReadAllBytes(saved) : SaveCopy(m, ext);
            } else bytes = SaveCopy(m, ext);
            // The uploaded name is the bare sanitized stem, without the random prefix the temp
            // file had.
            var file = SafeName(Stem(m.GetTitle())) + ext;
            io.Upload(file, bytes);
            // "note" is set only for assembly files.
            return J.O(new object[] { "file", file, "title", Stem(m.GetTitle()), "format", format,
                "bytes", bytes.Length,
                "note", ext == ".sldasm"
                    ? "An assembly file holds only references: send its parts too (export them one by one), or use Pack and Go in SOLIDWORKS."
                    : null });
        }

        // import: a STEP/STL companion file becomes a live part or assembly
        //
        // Downloaded into the project folder, then opened through the API,
        // so it stays a SOLIDWORKS part with a model tree (not a dead copy
        // of bytes).
        Dictionary<string, object> Import(Dictionary<string, object> a, ICommandIO io) {
            // GetFileName drops any directory part of the given name before it is sanitized; the
            // default is "model.step".
            var file = SafeName(System.IO.Path.GetFileName(J.Str(a, "filename", "model.step")));
            var bytes = io.Download("file");
            // SOLIDWORKS opens only a path it can read from disk; that disk
            // is this machine
            var folder = Folder(a, null);
            var path = System.IO.Path.Combine(folder, file);
            // An existing file is not overwritten; FreePath supplies another name in the same
            // folder.
            if (System.IO.File.Exists(path)) path = FreePath(folder, System.IO.Path.GetFileNameWithoutExtension(file), System.IO.Path.GetExtension(file));
            System.IO.File.WriteAllBytes(path, bytes);
            int errs = 0;
            IModelDoc2 m = null;
            // The import dialog's defaults (solid and surface bodies) via
            // LoadFile4 with ImportData; plain LoadFile when that fails
            try {
                dynamic data = app.GetImportFileData(path);
                // The "r" argument and the import data are passed only on this first attempt; any
                // failure here is logged and falls through to the plain call.
                m = app.LoadFile4(path, "r", data, ref errs) as IModelDoc2;
            } catch (Exception ex) { Log.Write("import with options failed: " + ex.Message); }
            // The fallback reuses errs, so a reported error code comes from the last attempt.
            if (m == null) m = app.LoadFile4(path, "", null, ref errs) as IModelDoc2;
            if (m == null) throw new UserError(String.Format("SOLIDWORKS could not import {0} (error {1}).", file, errs));
            var name = SafeName(J.Str(a, "name", null) ?? System.IO.Path.GetFileNameWithoutExtension(file));
            // The native copy goes next to the source, with an extension chosen by the kind of the
            // opened document.
            var target = FreePath(folder, name, Kind(m) == "assembly" ? ".SLDASM" : ".SLDPRT");
            int err = 0, warn = 0;
            // A failed save does not throw; it is reported through "saved" and "note".
            var saved = m.Extension.SaveAs(target, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref err, ref warn);
            Activate(m); m.ShowNamedView2("", (int)swStandardViews_e.swIsometricView); m.ViewZoomtofit2();
            // "doc" is the saved path when the save worked, otherwise the in-session reference
            // from Ref.
            return J.O(new object[] { "doc", saved ? target : Ref(m), "title", m.GetTitle(),
                "kind", Kind(m), "source", path, "saved", saved,
                "note", saved ? null : String.Format("Imported but not saved as {0} (error {1}); call sw_save with a path.", target, err),
                "body", Kind(m) == "part" ? Body(m) : null });
        }

        // screenshot: render the active window to a PNG and upload it
        Dictionary<string, object> Screenshot(Dictionary<string, object> a, ICommandIO io) {
            var m = Doc(a, true);
            var named = new Dictionary<string, swStandardViews_e> {
                { "isometric", swStandardViews_e.swIsometricView }, { "top", swStandardViews_e.swTopView },
                { "front", swStandardViews_e.swFrontView }, { "right", swStandardViews_e.swRightView }
            };
            swStandardViews_e sv;
            var view = J.Str(a, "view", null);
            // Drawings ignore "view" and only zoom to fit.
            if (Kind(m) == "drawing") view = null;
            // A name outside the four keys changes nothing, yet it is still echoed back as "view".
            if (view != null && named.TryGetValue(view, out sv)) { m.ShowNamedView2("", (int)sv); m.ViewZoomtofit2(); }
            if (Kind(m) == "drawing") m.ViewZoomtofit2();
            m.GraphicsRedraw2();
            // The PNG goes through SaveCopy like any export, so the document is activated for the
            // capture and the earlier active one restored.
            io.Upload("view.png", SaveCopy(m, ".png"));
            return J.O(new object[] { "file", "view.png", "title", Stem(m.GetTitle()), "view", view });
        }

        // Actions reused by other command files
        public static bool DeleteFeature(IModelDoc2 m, string name, bool absorbed) {
            try {
                // A feature that is not found counts as already deleted.
                var fo = Feature(m, name); if (fo == null) return true;
                m.ClearSelection2(true); if (!fo.Select2(false, 0)) return false;
                // Deleting with children also removes every feature that
                // builds on the named one, wherever that feature sits in
                // the tree; plain deletion is the fallback
                int option = absorbed ? (int)swDeleteSelectionOptions_e.swDelete_Children : 0;
                // If DeleteSelection2 fails, the feature is selected again and EditDelete is
                // tried.
                if (!m.Extension.DeleteSelection2(option)) { m.ClearSelection2(true); fo.Select2(false, 0); m.EditDelete(); }
                m.ClearSelection2(true);
                // Success is judged by whether the name still resolves, not by what either delete
                // call returned; any exception gives false.
                return Feature(m, name) == null;
            } catch (Exception) { return false; }
        }

        // Topology: the model's size, for scaling tolerances
        static double Size(List<IBody2> bodies) {
            var b = Box(bodies);
            // Without a box, the size falls back to 100.
            if (b == null) return 100;
            var s = (List<object>)b["size"];
            // The length of the box diagonal, floored at 1; sizes 30, 40 and 0 give 50.
            return Math.Max(1, Math.Sqrt(s.Cast<double>().Sum(v => v * v)));
        }

        // Distance from a point to a face/edge/vertex, and the nearest point, mm
        static double Dist(object entity, Vec3 pMm, out Vec3 at) {
            // "at" defaults to the query point so it is always assigned.
            at = pMm; double[] q = null;
            // The API takes coordinates in meters, so the millimetre point is scaled by 0.001.
            var pM = pMm * 0.001;
            switch (entity) {
                case IFace2 face: q = face.GetClosestPointOn(pM.X, pM.Y, pM.Z) as double[]; break;
                case IEdge edge: q = edge.GetClosestPointOn(pM.X, pM.Y, pM.Z) as double[]; break;
                case IVertex vertex: q = vertex.GetPoint() as double[]; break;
            }
            // An unsupported entity type, or no point returned, gives MaxValue so it is never
            // picked as nearest.
            if (q == null || q.Length < 3) return double.MaxValue;
            // Scaled back to millimetres before measuring.
            at = Vec3.From(q, 0) * 1000; return (at - pMm).Length;
        }

        // A planar face's outward normal; null on any other surface
        static Vec3? PlanarNormal(IFace2 f) {
            var s = f.GetSurface() as ISurface; if (s == null || !s.IsPlane()) return null;
            var n = f.Normal as double[]; if (n == null || n.Length != 3) return null;
            // A length of 0.5 or less is treated as no usable normal; otherwise the normal is
            // returned as a unit vector.
            var v = Vec3.From(n, 0); return v.Length > 0.5 ? v.Unit() : (Vec3?)null;
        }

        IFace2 FindFace(List<IBody2> bodies, Dictionary<string, object> r, List<string> notes, Pose? place = null) {
            // "point" takes precedence over "center".
            var point = J.V3(r, "point") ?? J.V3(r, "center") ?? throw new UserError("A face reference needs center (or point): " + Json.Write(r));
            var normal = J.V3(r, "normal");
            // The placement maps the reference into model space; the normal is only rotated.
            if (place != null) { point = ((Pose)place).Apply(point); if (normal != null) normal = ((Pose)place).Rotate((Vec3)normal); }
            IFace2 best = null; double bestDist = double.MaxValue; Vec3 where;
            foreach (var b in bodies) foreach (IFace2 x in b.GetFaces() as object[] ?? new object[0]) {
                // With a normal given, only planar faces within about 2.6 degrees of it (dot of at
                // least 0.999) qualify, and opposite-facing ones are rejected.
                if (normal != null) { var n = PlanarNormal(x); if (n == null || ((Vec3)n).Dot(((Vec3)normal).Unit()) < 0.999) continue; }
                var d = Dist(x, point, out where);
                if (d < bestDist) { bestDist = d; best = x; }
            }
            // The accepted distance is the larger of FindTolMm and 2% of the model diagonal; a 50
            // mm diagonal allows 1 mm.
            double tol = Math.Max(FindTolMm, 0.02 * Size(bodies));
            if (best == null || bestDist > tol) throw new UserError(string.Format(
                "No face at {0}{1} (nearest {2}). Read the faces with sw_body_topology and pass a ref from it.",
                point, normal != null ? " facing " + normal : "", best == null ? "none" : bestDist.ToString("0.###") + " mm away"));
            // A match beyond FindTolMm but inside the scaled tolerance is used, with a note added
            // when notes is given.
            if (bestDist > FindTolMm) notes?.Add(string.Format("face at {0}: the nearest matching face is {1:0.###} mm away; used it", point, bestDist));
            return best;
        }

        // The face of any body in the model that lies in the given plane, so
        // a sketch point given coplanar with a body, without a ref, joins
        // that face like one drawn there; null when no face is near enough
        static IFace2 CoplanarFace(IModelDoc2 m, SketchFrame os) {
            IFace2 best = null; double bestDist = double.MaxValue;
            foreach (var b in Bodies(m)) foreach (IFace2 f in b.GetFaces() as object[] ?? new object[0]) {
                var n = PlanarNormal(f);
                // The face must face the same way as the frame normal, within about 0.8 degrees.
                if (n == null || ((Vec3)n).Dot(os.N) < 0.9999) continue;
                var d = Dist(f, os.O, out var cp);
                // The closest point must sit within 1e-4 along the normal from the frame origin,
                // and the face must be nearer than the best so far.
                if (Math.Abs((cp - os.O).Dot(os.N)) > 1e-4 || d >= bestDist) continue;
                bestDist = d; best = f;
            }
            return best;
        }

        // An edge of the body nearest a point, in the optional placement's space
        IEdge FindEdge(List<IBody2> bodies, Dictionary<string, object> r, List<string> notes = null, Pose? place = null) {
            // "mid" takes precedence over "point".
            var point = J.V3(r, "mid") ?? J.V3(r, "point") ?? throw new UserError("An edge reference needs mid: " + Json.Write(r));
            if (place != null) point = ((Pose)place).Apply(point);
            IEdge best = null; double bestDist = double.MaxValue; Vec3 where;
            foreach (var b in bodies) foreach (IEdge x in b.GetEdges() as object[] ?? new object[0]) {
                var d = Dist(x, point, out where);
                if (d < bestDist) { bestDist = d; best = x; }
            }
            // Same tolerance rule as FindFace.
            double tol = Math.Max(FindTolMm, 0.02 * Size(bodies));
            if (best == null || bestDist > tol) throw new UserError(string.Format(
                "No edge at {0} (nearest {1}). Read the edges with sw_body_topology and pass a ref from it.",
                point, best == null ? "none" : bestDist.ToString("0.###") + " mm away"));
            if (bestDist > FindTolMm) notes?.Add(string.Format("edge at {0}: the nearest edge is {1:0.###} mm away; used it", point, bestDist));
            return best;
        }

        // A sketch entity, chosen point, feature or component becomes a current selection.
        bool SelectEntity(IModelDoc2 m, object entity, bool append, int mark) {
            var sm = m.SelectionManager as ISelectionMgr; var data = (SelectData)sm.CreateSelectData();
            // The mark lets feature calls tell apart the roles of the selected items.
            if (data != null) data.Mark = mark;
            switch (entity) {
                case ISketchSegment seg: return seg.Select4(append, data);
                case ISketchPoint point: return point.Select4(append, data);
                case IEntity e: return e.Select4(append, data);
                // Features take the mark directly rather than through the select data.
                case IFeature f: return f.Select2(append, mark);
                case IComponent2 c: return c.Select4(append, data, false);
                // Any other object type is not selected and reports false.
                default: return false;
            }
        }

        /// <summary>
        /// A mark of -1 counts selections of every mark.
        /// </summary>
        int SelectedCount(IModelDoc2 m) { return (m.SelectionManager as ISelectionMgr).GetSelectedObjectCount2(-1); }

        // The n-th reference plane of the feature tree, counting from 1
        static IFeature StdPlane(IModelDoc2 m, int which) {
            int seen = 0, guard = 0;
            // The guard stops the walk after 100000 features.
            for (var fe = m.FirstFeature() as IFeature; fe != null && guard++ < 100000; fe = fe.GetNextFeature() as IFeature)
                if (fe.GetTypeName2() == "RefPlane" && ++seen == which) return fe;
            return null;
        }
    }
}
