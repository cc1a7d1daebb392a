/*
 * Builds a SOLIDWORKS drawing from a saved part or assembly, deletes named features, components
 * and mates, and matches and adds equations. CreateDrawing opens a drawing from the default
 * template and reads the sheet the template actually made. It picks a scale (given, or from
 * FitScale using the model box from Extents), places views, inserts dimensions that
 * ArrangeDimensions spreads out, then writes properties and notes and saves. Views are either
 * standard projections that ArrangeStandard packs around the front view or a grid. Layout works in
 * millimetres while the API takes metres, so values passed in are divided by 1000 and outlines
 * read back are multiplied by 1000.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using OpenSketch.Sw.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OpenSketch.Sw
{
    // Make a drawing of a model: the standard views (third angle by default)
    // and an isometric, or the views asked for, with the model's dimensions,
    // on a sheet made from the default drawing template.
    public sealed partial class Commands
    {
        // --- Make a drawing ---------------------------------------------------
        /// <summary>A new A3 drawing of the model (third angle unless asked
        /// otherwise), with the standard views and its dimensions on it.
        ///   {"sheet":"A3","projection":"third","scale":[1,2],
        ///    "views":["front","top","right","isometric"],
        ///    "dimensions":true,"centre_marks":true,
        ///    "name":"BRACKET_A3","folder":"...",
        ///    "notes":["MATERIAL: 304 SS"],
        ///    "properties":{"DRAWN":"XY","APPROVED":""}}</summary>
        private Dictionary<string, object> CreateDrawing(Dictionary<string, object> a)
        {
            // Read before the new document is made, set false for its creation and everything
            // after, and written back in the finally block whatever happens.
            const int warningsToggle = 86;
            IModelDoc2 model = Doc(a, false);
            string kind = Kind(model);
            // Only parts and assemblies pass; anything else stops here with a message naming what
            // it is.
            if (kind != "part" && kind != "assembly")
                throw new UserError(model.GetTitle() + " is a " + kind + ": a drawing is made of a part or an assembly.");
            string modelPath = model.GetPathName();
            // The views are made from the file on disk, so an unsaved or missing model file is
            // refused before any drawing exists.
            if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
                throw new UserError(model.GetTitle() + " has not been saved yet: save it (sw_save), then make the drawing.");

            string sheetName = J.Str(a, "sheet", "A3");
            SheetSize sheet;
            // Unknown sheet names fail early with the list of accepted names.
            if (!Sheets.TryGetValue(sheetName, out sheet)) throw new UserError("Sheets: A4, A3, A2, A1, A0.");
            // Any projection value except "first" gives third angle.
            bool thirdAngle = J.Str(a, "projection", "third") != "first";
            List<string> wanted = J.Strs(a, "views");
            // An absent or empty views list means the standard layout; otherwise every name must
            // be a ModelViews key, checked before anything is created.
            bool standard = wanted == null || wanted.Count == 0;
            if (!standard) foreach (string w in wanted) if (!ModelViews.ContainsKey(w))
                throw new UserError("Views: " + string.Join(", ", ModelViews.Keys) + ".");

            string template = app.GetUserPreferenceStringValue(
                (int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing);
            if (string.IsNullOrEmpty(template) || !File.Exists(template))
                throw new UserError("SOLIDWORKS has no default drawing template (Tools > Options > System Options > Default Templates).");

            List<object> notes = new List<object>();
            // Measured once here and used both for the fitted scale and for model_size_mm in the
            // result.
            double[] ext = Extents(model); // box of the part: mm
            // NewDocument sizes the sheet to the TEMPLATE, not to our request.
            bool confirmChanged = app.GetUserPreferenceToggle(warningsToggle);
            app.SetUserPreferenceToggle(warningsToggle, false);
            IModelDoc2 drw = null;
            // Stays false until the save succeeds; the finally block uses it to decide whether to
            // close a half-built drawing.
            bool made = false;
            try
            {
                // Paper size plus the requested width and height, in metres, hence the division by
                // 1000.
                drw = app.NewDocument(template, (int)sheet.Paper, sheet.W / 1000, sheet.H / 1000) as IModelDoc2;
                if (drw == null) throw new UserError("SOLIDWORKS did not make a new drawing from " + template + ".");
                IDrawingDoc dwg = (IDrawingDoc)drw;
                ISheet dsheet = dwg.GetCurrentSheet() as ISheet;

                // Read the template's sheet rather than assuming it: {format size,
                // size type, scale n/d, projection, width, height, locked}. When
                // the template's sheet differs from the request, work out from
                // what the sheet actually is — and say so.
                double[] props = dsheet != null ? dsheet.GetProperties2() as double[] : null;
                double sw = sheet.W, sh = sheet.H;
                // props[5] and props[6] are the sheet width and height in metres; only when both
                // are positive do they replace the requested size.
                if (props != null && props.Length >= 7 && props[5] > 0 && props[6] > 0)
                {
                    sw = props[5] * 1000; sh = props[6] * 1000;
                    // A 2 mm tolerance. An A3 request on a 420 x 297 sheet adds no note; on a 297
                    // x 210 sheet it does, and everything below is laid out on 297 x 210.
                    if (Math.Abs(sw - sheet.W) > 2 || Math.Abs(sh - sheet.H) > 2)
                        notes.Add("The drawing template's sheet is " + Num(sw) + " x " + Num(sh)
                            + " mm, not " + sheetName + "; the views are laid out on it. Choose another default drawing template for " + sheetName + ".");
                }

                // Scale: the request, or the smallest standard scale at which
                // the views fit.
                List<object> sc = J.Arr(a, "scale");
                double n, d;
                // An explicit scale must be a two-element [numerator, denominator] pair; any other
                // shape falls back to fitting.
                if (sc != null && sc.Count == 2)
                {
                    n = Convert.ToDouble(sc[0], CultureInfo.InvariantCulture);
                    d = Convert.ToDouble(sc[1], CultureInfo.InvariantCulture);
                }
                else
                {
                    // The model box is about ONE view's size; each view occupies
                    // that much along its own axis. FitScale accounts for both.
                    double[] fs = FitScale(ext, sw, sh, standard ? null : wanted);
                    n = fs[0]; d = fs[1];
                }
                // Writes back the template's format, size type, width, height and lock flag with
                // only the scale and projection changed; the fifth argument is true for first
                // angle.
                if (dsheet != null && props != null && props.Length >= 7)
                    dsheet.SetProperties2((int)props[0], (int)props[1], n, d, !thirdAngle, props[5], props[6], props.Length > 7 && props[7] != 0);
                else
                    notes.Add("Could not read the sheet's properties: the scale and projection are the template's.");

                // Centre marks. On by default; the document preferences take the
                // value for newly created features (holes, circular slots...).
                if (J.Bool(a, "centre_marks", true))
                    foreach (swUserPreferenceToggle_e pref in new[] { swUserPreferenceToggle_e.swDetailingAutoInsertCenterMarksForHoles,
                        swUserPreferenceToggle_e.swDetailingAutoInsertCenterMarksForSlots,
                        swUserPreferenceToggle_e.swDetailingAutoInsertCenterMarksForHolesAsm,
                        swUserPreferenceToggle_e.swDetailingAutoInsertCenterMarksForSlotsAsm,
                        swUserPreferenceToggle_e.swDetailingAutoInsertCenterLines })
                        try { drw.Extension.SetUserPreferenceToggle((int)pref, 0, true); } catch (Exception) { }

                if (standard)
                {
                    // Creates the projected standard views of the saved file in the projection
                    // chosen above.
                    bool viewOk = thirdAngle ? dwg.Create3rdAngleViews2(modelPath) : dwg.Create1stAngleViews2(modelPath);
                    if (!viewOk) throw new UserError("SOLIDWORKS could not place the standard views of " + model.GetTitle() + ".");
                    // The isometric comes from the model, not from repositioning the
                    // other three.
                    IView iso = dwg.CreateDrawViewFromModelView3(modelPath, "*Isometric",
                        sw * 0.83 / 1000, sh * 0.70 / 1000, 0);
                    // The isometric was placed at 83% across and 70% up the sheet. ArrangeStandard
                    // later centres it in IsoArea; a failed placement is only noted.
                    if (iso == null) notes.Add("The isometric view could not be placed.");
                    // Runs even when iso is null; ArrangeStandard then only packs and centres the
                    // projected views.
                    ArrangeStandard(dwg, iso, sw, sh, notes);
                }
                else
                {
                    // Grid of at most three columns. Example: four views on 420 x 297 give cols 3
                    // and rows 2. The fourth (i = 3) lands in column 0, row 1, at x = 20 + 380 x
                    // 0.5 / 3 = 83.3 mm and y = 297 - 20 - 217 x 1.5 / 2 = 114.25 mm.
                    int cols = Math.Min(3, wanted.Count), rows = (wanted.Count + cols - 1) / cols;
                    for (int i = 0; i < wanted.Count; i++)
                    {
                        double vx = 20 + (sw - 40) * (i % cols + 0.5) / cols, vy = sh - 20 - (sh - 80) * (i / cols + 0.5) / rows;
                        // A view that fails adds a note, and the rest are still placed.
                        if (dwg.CreateDrawViewFromModelView3(modelPath, ModelViews[wanted[i]], vx / 1000, vy / 1000, 0) == null)
                            notes.Add("The " + wanted[i] + " view could not be placed.");
                    }
                }

                // The model's dimensions that are marked for drawing, onto the sheet.
                int dimsInserted = 0;
                if (J.Bool(a, "dimensions", true))
                {
                    try
                    {
                        // Brings in, from the entire model, the dimensions marked for drawing; an
                        // exception becomes a note rather than failing the drawing.
                        object[] inserted = dwg.InsertModelAnnotations3(
                            (int)swImportModelItemsSource_e.swImportModelItemsFromEntireModel,
                            (int)swInsertAnnotation_e.swInsertDimensionsMarkedForDrawing,
                            true, false, false, true) as object[];
                        dimsInserted = inserted != null ? inserted.Length : 0;
                        // ArrangeDimensions runs only when at least one dimension came in.
                        if (dimsInserted == 0)
                            notes.Add("No model dimensions came in: none are marked for drawing, or the views do not show the faces they belong to.");
                        else ArrangeDimensions(drw, dwg);
                    }
                    catch (Exception e) { notes.Add("Inserting the model's dimensions failed: " + e.Message); }
                }

                // Title-block properties: DRAWN, APPROVED and the rest. The
                // template's title block reads these names.
                List<object> titleProps = new List<object>();
                Dictionary<string, object> propsWanted = J.Obj(a, "properties");
                if (propsWanted != null && propsWanted.Count > 0)
                {
                    // An empty configuration name addresses the document's own custom properties.
                    CustomPropertyManager cpm = drw.Extension.get_CustomPropertyManager("");
                    foreach (KeyValuePair<string, object> kv in propsWanted)
                    {
                        // Values are written as text; a null value becomes an empty string.
                        string v = Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? "";
                        int r = cpm.Add3(kv.Key, (int)swCustomInfoType_e.swCustomInfoText, v,
                            (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                        // Only AddedOrChanged counts as set; any other result is reported with its
                        // number and the loop goes on.
                        if (r == (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged) titleProps.Add(kv.Key);
                        else notes.Add(string.Format("Title block property {0} was not set (SOLIDWORKS returned {1}).", kv.Key, r));
                    }
                }

                // Notes: printed text near the bottom of the sheet, above the
                // title block.
                List<string> notesWanted = J.Strs(a, "notes");
                if (notesWanted.Count > 0)
                {
                    // Stacked downward from at most 60 mm.
                    double noteTop = Math.Min(60, Margin + 5.5 * notesWanted.Count);
                    // Example with three notes: the first sits at Margin + 16.5 mm and each next
                    // one 5.5 mm lower, so the last is at Margin + 5.5. With enough notes the 60
                    // mm cap applies instead.
                    foreach (string s in notesWanted)
                    {
                        // 17 mm from the left edge with 3.5 mm text height, both given in metres.
                        if (dwg.CreateText2(s, 0.017, noteTop / 1000, 0, 0.0035, 0) == null)
                            notes.Add("A general note could not be placed: " + s);
                        noteTop -= 5.5;
                    }
                }

                // Rebuilt before the view outlines are read below.
                dwg.EditRebuild();
                drw.ViewZoomtofit2();

                List<object> viewRows = new List<object>();
                List<string> off = new List<string>();
                IView sheetView = dwg.GetFirstView() as IView;
                // The first view returned is the sheet itself, so the walk starts at the one after
                // it; ArrangeStandard and ArrangeDimensions walk the views the same way.
                for (IView v = sheetView != null ? sheetView.GetNextView() as IView : null; v != null; v = v.GetNextView() as IView)
                {
                    double[] r = v.GetOutline() as double[];
                    string vname = v.Name;
                    Dictionary<string, object> o = J.O("name", vname, "orientation", v.GetOrientationName(), "scale_decimal", v.ScaleDecimal);
                    if (r != null && r.Length >= 4) { o["outline_mm"] = J.L(Math.Round(r[0] * 1000, 1), Math.Round(r[1] * 1000, 1), Math.Round(r[2] * 1000, 1), Math.Round(r[3] * 1000, 1));
                        // Outlines are [left, bottom, right, top] in metres. A view with any edge
                        // below zero or beyond the sheet width or height is listed as off the
                        // sheet.
                        if (r[0] < 0 || r[1] < 0 || r[2] * 1000 > sw || r[3] * 1000 > sh) off.Add(vname); }
                    viewRows.Add(o);
                }
                if (off.Count > 0) notes.Add("Off the sheet: " + string.Join(", ", off) + ". Use a larger sheet or a smaller scale.");

                // Save next to the model, or in "folder".
                string dir = string.IsNullOrWhiteSpace(J.Str(a, "folder")) ? Path.GetDirectoryName(modelPath) : Folder(a, null);
                string name = SafeName(J.Str(a, "name") ?? Path.GetFileNameWithoutExtension(modelPath));
                string dest;
                // With overwrite, a different open document at the target path is closed before
                // saving over it; without it, FreePath picks a name that is not yet taken.
                if (J.Bool(a, "overwrite", false))
                {
                    dest = Path.Combine(dir, name + ".SLDDRW");
                    IModelDoc2 held = app.GetOpenDocumentByName(dest) as IModelDoc2;
                    if (held != null && !object.ReferenceEquals(held, drw)) app.CloseDoc(held.GetTitle());
                }
                else dest = FreePath(dir, name, ".SLDDRW");
                int oe = 0, ow = 0;
                // Silent save in the current version. On failure this throws, and the finally
                // block then closes the unsaved drawing.
                if (!drw.Extension.SaveAs(dest, (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                        (int)swSaveAsOptions_e.swSaveAsOptions_Silent, null, ref oe, ref ow))
                    throw new UserError(string.Format("SOLIDWORKS made the drawing but could not save it as {0} (error {1}).", dest, oe));
                // The drawing was made from the file on disk, so unsaved edits in the open model
                // are not in it.
                if (model.GetSaveFlag())
                    notes.Add(model.GetTitle() + " has unsaved changes: save it (sw_save) so the drawing matches the file.");
                Log.Write("new drawing " + dest);
                // Set just before returning so the finally block keeps the drawing open.
                made = true;
                return J.O("doc", dest, "title", drw.GetTitle(), "kind", "drawing",
                    "model", modelPath, "template", template,
                    "sheet", J.O("size", sheetName, "width_mm", Math.Round(sw, 1), "height_mm", Math.Round(sh, 1),
                        "scale", Num(n) + ":" + Num(d), "projection", thirdAngle ? "third angle" : "first angle"),
                    "model_size_mm", J.L(Math.Round(ext[0], 1), Math.Round(ext[1], 1), Math.Round(ext[2], 1)), "views", viewRows,
                    "dimensions", dimsInserted, "properties", titleProps.Count > 0 ? titleProps : null,
                    "active", "The drawing is now the active document.",
                    "notes", notes.Count > 0 ? notes : null);
            }
            finally
            {
                // Restores the toggle whether the drawing was made or an error was thrown.
                app.SetUserPreferenceToggle(warningsToggle, confirmChanged);
                // A drawing created but not saved is closed; a failure in closing is ignored so
                // the original exception still surfaces.
                if (!made && drw != null) { try { app.CloseDoc(drw.GetTitle()); } catch (Exception) { } }
            }
        }

        /// <summary>
        /// Both areas are [left, bottom, right, top] in mm above TitleBand. The projected views get
        /// from the margin to 66% of the sheet width, and the isometric gets the rest of the width
        /// up to the margin.
        /// </summary>
        private static double[] GroupArea(double sw, double sh) { return new[] { Margin, TitleBand, sw * 0.66, sh - Margin }; }
        private static double[] IsoArea(double sw, double sh) { return new[] { sw * 0.66, TitleBand, sw - Margin, sh - Margin }; }

        /// <summary>
        /// Outline of a view converted to mm, or null when the view is null or has no four-value
        /// outline.
        /// </summary>
        private static double[] Box(IView v)
        {
            double[] r = (v != null ? v.GetOutline() : null) as double[];
            return r != null && r.Length >= 4 ? new[] { r[0] * 1000, r[1] * 1000, r[2] * 1000, r[3] * 1000 } : null;
        }
        private static void MoveBy(IView v, double dx, double dy)
        {
            // Moves under 0.01 mm in both directions are skipped; the position is in metres, so mm
            // offsets are divided by 1000.
            if (Math.Abs(dx) < 0.01 && Math.Abs(dy) < 0.01) return;
            double[] p = v.Position as double[];
            if (p != null && p.Length >= 2) v.Position = new[] { p[0] + dx / 1000, p[1] + dy / 1000 };
        }
        /// <summary>
        /// Moves the front view, then tops up each child by whatever part of the shift it did not
        /// take along with the front. Example: with dx 10 mm, a child whose box already moved 10 mm
        /// gets a remainder of 0 and is left alone. One that did not move gets the full 10.
        /// </summary>
        private static void MoveGroup(IView front, List<IView> children, double dx, double dy)
        {
            // Children's boxes are recorded before the front moves, to measure how far each
            // followed.
            List<double[]> before = children.Select(Box).ToList();
            MoveBy(front, dx, dy);
            for (int i = 0; i < children.Count; i++)
            {
                double[] after = Box(children[i]), was = before[i];
                if (was != null && after != null) MoveBy(children[i], dx - (after[0] - was[0]), dy - (after[1] - was[1]));
            }
        }
        private void ArrangeStandard(IDrawingDoc drw, IView iso, double sw, double sh, List<object> notes)
        {
            // The first view (the front) stays where it was put; every other
            // view is re-positioned in relation to it.
            List<IView> views = new List<IView>();
            IView sheetView = drw.GetFirstView() as IView;
            // The isometric is left out by reference and, when it exists, by name.
            for (IView v = sheetView != null ? sheetView.GetNextView() as IView : null; v != null; v = v.GetNextView() as IView)
                if (!object.ReferenceEquals(v, iso) && v.Name != (iso != null ? iso.Name : null)) views.Add(v);
            if (views.Count == 0) return;
            // The first view after the sheet is taken as the front, the anchor for the others.
            IView front = views[0];
            List<IView> groupRest = views.Skip(1).ToList();
            try
            {
                foreach (IView v in groupRest)
                {
                    double[] bf = Box(front), bv = Box(v);
                    if (bf == null || bv == null) continue;
                    // Centres decide the side. Example: a view further above the front than beside
                    // it moves only vertically, until its bottom edge sits Gap above the front's
                    // top (bf[3] + Gap - bv[1]). A view further to the side moves only
                    // horizontally, by the same rule with left and right edges.
                    double fx = (bf[0] + bf[2]) / 2, fy = (bf[1] + bf[3]) / 2, vx = (bv[0] + bv[2]) / 2, vy = (bv[1] + bv[3]) / 2;
                    // Flat siblings (top, bottom) pull in vertically; tall ones (right) horizontally.
                    if (Math.Abs(vy - fy) > Math.Abs(vx - fx)) MoveBy(v, 0, vy > fy ? (bf[3] + Gap - bv[1]) : (bf[1] - Gap - bv[3]));
                    else MoveBy(v, vx > fx ? (bf[2] + Gap - bv[0]) : (bf[0] - Gap - bv[2]), 0);
                }
                // Centre the group (and, second, the isometric) in their own areas.
                List<double[]> boxes = views.Select(Box).Where(x => x != null).ToList();
                if (boxes.Count > 0)
                {
                    // Bounding box of all projected views after packing.
                    double l = boxes.Min(x => x[0]), bottom = boxes.Min(x => x[1]), r = boxes.Max(x => x[2]), top = boxes.Max(x => x[3]);
                    double[] g = GroupArea(sw, sh);
                    // Shifts the whole group so its box centre meets the centre of GroupArea.
                    MoveGroup(front, groupRest, (g[0] + g[2]) / 2 - (l + r) / 2, (g[1] + g[3]) / 2 - (bottom + top) / 2);
                    // Uses the box measured before centring; the move changes its position but not
                    // its size.
                    if (r - l > g[2] - g[0] || top - bottom > g[3] - g[1])
                        notes.Add("The views need " + Num(r - l) + " x " + Num(top - bottom) + " mm at this scale; the drawing area is "
                            + Num(g[2] - g[0]) + " x " + Num(g[3] - g[1]) + " mm. Use a smaller scale or a larger sheet.");
                }
                double[] bi = Box(iso);
                if (bi != null) { double[] ia = IsoArea(sw, sh);
                    // The isometric's centre is moved to IsoArea's centre, independent of the
                    // group, and its size is checked against that area.
                    MoveBy(iso, (ia[0] + ia[2]) / 2 - (bi[0] + bi[2]) / 2, (ia[1] + ia[3]) / 2 - (bi[1] + bi[3]) / 2);
                    if (bi[2] - bi[0] > ia[2] - ia[0] || bi[3] - bi[1] > ia[3] - ia[1])
                        notes.Add("The isometric is larger than the space beside the views: leave it out (views without isometric) or use a larger sheet."); }
            }
            catch (Exception e) { notes.Add("Arranging the views failed part-way: " + e.Message); }
        }

        /// <summary>Dimensions land where they were put, one on top of another.
        /// Each view's own dimensions are selected and auto-arranged with
        /// SOLIDWORKS' Align Dimensions.</summary>
        private static void ArrangeDimensions(IModelDoc2 m, IDrawingDoc drw)
        {
            IView sheetView = drw.GetFirstView() as IView;
            for (IView v = sheetView != null ? sheetView.GetNextView() as IView : null; v != null; v = v.GetNextView() as IView)
            {
                try
                {
                    // Selection is cleared for each view so AlignDimensions acts only on that
                    // view's dimensions.
                    m.ClearSelection2(true);
                    int n = 0;
                    for (DisplayDimension dd = v.GetFirstDisplayDimension5(); dd != null; dd = dd.GetNext5())
                    {
                        IAnnotation ann = dd.GetAnnotation() as IAnnotation;
                        // Select3 with append true builds up one selection, and n counts how many
                        // joined it.
                        if (ann != null && ann.Select3(true, null)) n++;
                    }
                    // Auto-arrange runs on the view's selection; views with no selected dimension
                    // are skipped, and an exception skips only that view.
                    if (n > 0) m.Extension.AlignDimensions((int)swAlignDimensionType_e.swAlignDimensionType_AutoArrange, 0.006);
                }
                catch (Exception) { }
            }
            // Leaves nothing selected after the last view.
            m.ClearSelection2(true);
        }

        /// <summary>Bounding box of a part or an assembly, in mm, axis-aligned.</summary>
        private static double[] Extents(IModelDoc2 model)
        {
            double[] box = null;
            try
            {
                // A part uses GetPartBox and an assembly GetBox; an exception leaves box null.
                IPartDoc p = model as IPartDoc;
                if (p != null) box = p.GetPartBox(true) as double[];
                else { IAssemblyDoc asm = model as IAssemblyDoc; if (asm != null) box = asm.GetBox(0) as double[]; }
            }
            catch (Exception) { }
            // Without a usable six-value box, a 100 mm cube is assumed so scale fitting still has
            // numbers.
            if (box == null || box.Length < 6) return new[] { 100.0, 100, 100 };
            // The box is two corners in metres; each absolute difference times 1000 gives width,
            // height and depth in mm.
            return new[] { Math.Abs(box[3] - box[0]) * 1000, Math.Abs(box[4] - box[1]) * 1000, Math.Abs(box[5] - box[2]) * 1000 };
        }

        /// <summary>The first standard scale at which the views fit the
        /// sheet's drawing area.</summary>
        private static double[] FitScale(double[] ext, double sheetW, double sheetH, List<string> custom)
        {
            double vx, vy, ax, ay;
            // Standard layout: front width plus side depth across and front height plus top depth
            // up, against GroupArea less one Gap each way.
            if (custom == null)
            {
                double[] g = GroupArea(sheetW, sheetH);
                vx = ext[0] + ext[2]; vy = ext[1] + ext[2]; ax = g[2] - g[0] - Gap; ay = g[3] - g[1] - Gap;
            }
            else
            {
                // Custom grid: each view gets a square cell of the largest extent plus 25%.
                // Example: extents 100, 50, 30 and four views give w 125, cols 3 and rows 2, so
                // 375 x 250 mm at 1:1 against 380 x 217 on A3. That fails on height, while 1:2
                // (187.5 x 125) passes both checks.
                int cols = Math.Min(3, custom.Count), rows = (custom.Count + cols - 1) / cols;
                double w = Math.Max(ext[0], Math.Max(ext[1], ext[2])) * 1.25; // one view's name label too
                vx = w * cols; vy = w * rows; ax = sheetW - 40; ay = sheetH - 80;
            }
            // StandardScales is tried in order, and the first whose scaled size fits both ways is
            // returned.
            foreach (double[] s in StandardScales)
                if (vx * s[0] / s[1] <= ax && vy * s[0] / s[1] <= ay) return s;
            // When none fit, the last entry is used anyway; the off-sheet check in CreateDrawing
            // then reports the overflow.
            return StandardScales[StandardScales.Length - 1];
        }
        // --- Delete -----------------------------------------------------------
        /// <summary>Removes features, components and mates by the names
        /// sw_get_document gives. What other features depend on a deleted one
        /// SOLIDWORKS decides: they stay and show an error, exactly as when
        /// they are deleted by hand.
        ///   {"features":["Cut-2","Hole12"],"components":["Bracket-1"],"mates":["Coincident9"],
        ///    "dry_run":true}</summary>
        private Dictionary<string, object> Delete(Dictionary<string, object> a)
        {
            IModelDoc2 model = Doc(a, true);
            bool dry = J.Bool(a, "dry_run", false);
            List<string> feats = J.Strs(a, "features"), comps = J.Strs(a, "components"), mates = J.Strs(a, "mates");
            // At least one name across the three lists is required.
            if (feats.Count + comps.Count + mates.Count == 0)
                throw new UserError("Name features, components or mates to delete.");

            List<object> gone = new List<object>();
            List<string> missing = new List<string>();
            // Mates are looked up the same way as features. Each one found is recorded with its
            // type, first sub-feature (reported as absorbed) and the names of its child features.
            foreach (string n in feats.Concat(mates))
            {
                IFeature f = Feature(model, n);
                if (f == null) { missing.Add(n); continue; }
                List<string> deps = ((f.GetChildren() as object[]) ?? new object[0]).OfType<IFeature>().Select(x => x.Name).ToList();
                IFeature sub = f.GetFirstSubFeature() as IFeature;
                gone.Add(J.O("feature", f.Name, "type", f.GetTypeName2(),
                    "absorbed", sub != null ? sub.Name : null, "depend_on_it", deps.Count > 0 ? deps : null));
            }
            // Components are looked up only in an assembly; in any other document each component
            // name counts as missing.
            foreach (string n in comps) { if (Kind(model) != "assembly") { missing.Add(n); continue; } IComponent2 c = Component(model, n); gone.Add(J.O("component", c.Name2)); }
            // Every name is checked before anything is removed, so one unknown name means nothing
            // is deleted.
            if (missing.Count > 0) throw new UserError("Not found: " + string.Join(", ", missing) + ". Read the names with sw_get_document.");
            // A dry run returns the report without changing the document.
            if (dry) return J.O("doc", Ref(model), "dry_run", true, "would_delete", gone,
                "note", "Features that depend on a deleted one stay and show an error, as in SOLIDWORKS.");

            List<object> deleted = new List<object>(), notDeleted = new List<object>();
            // Each deletion is attempted on its own; failures are listed rather than thrown.
            foreach (string n in feats.Concat(mates))
                (DeleteFeature(model, n, true) ? deleted : notDeleted).Add(n);
            foreach (string n in comps)
            {
                // The component is selected alone, then the selection is deleted.
                model.ClearSelection2(true);
                bool ok = Component(model, n).Select4(false, null, false) && model.Extension.DeleteSelection2(0);
                (ok ? deleted : notDeleted).Add(n);
            }
            model.ClearSelection2(true);
            // Rebuilt so the feature rows show errors the deletions caused; only rows carrying a
            // reason are returned.
            model.EditRebuild3();
            List<object> problems = Tree(model).Select(f => FeatureRow(f, false)).Where(r => r.ContainsKey("reason")).Cast<object>().ToList();
            return J.O("doc", Ref(model), "deleted", deleted, "not_deleted", notDeleted.Count > 0 ? notDeleted : null,
                "problems_now", problems.Count > 0 ? problems : null);
        }
        // --- Equations: the quoted left-hand side, e.g. "D1@Sketch2@Part.SLDPRT".
        // The fully-qualified form covers dimensions a feature introduces
        // outside a sketch (an extrude's depth, a hole's size, a pattern count).
        private static string Lhs(string eq)
        {
            // Captures the quoted text before '='. Example: "D1@Sketch2" = 25 gives D1@Sketch2,
            // while a null or unquoted equation gives null.
            Match m = Regex.Match(eq ?? "", "^\\s*\"([^\"]+)\"\\s*=");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static int FindEquation(IEquationMgr em, string lhs, IModelDoc2 own = null)
        {
            // The owning document's title without extension, used to strip a matching suffix; if
            // it stays null, names compare unchanged.
            string me = null; try { if (own != null) me = System.IO.Path.GetFileNameWithoutExtension(own.GetTitle()); } catch (Exception) { }
            // Case-insensitive linear search that returns the first matching index, or -1.
            for (int i = 0; i < em.GetCount(); i++)
                if (string.Equals(NormDim(Lhs(em.get_Equation(i)), me), NormDim(lhs, me), StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>The document's OWN dimensions are reported as 'D1@Sketch1' (how
        /// SOLIDWORKS tools report them), while an equation stores the
        /// qualified 'D1@Sketch1@Part.SLDPRT' (the form another feature's
        /// dimension needs — a hole's diameter, an extrude's depth...). The
        /// bare name means the open document; the suffix never changes the
        /// dimension, so comparisons must not rely on it.</summary>
        private static string NormDim(string name, string me)
        {
            if (name == null || string.IsNullOrEmpty(me)) return name;
            string[] parts = name.Split('@');
            // Names with fewer than three parts are already bare.
            if (parts.Length < 3) return name;
            string doc = parts[parts.Length - 1];
            int dot = doc.LastIndexOf('.');
            if (!string.Equals(dot > 0 ? doc.Substring(0, dot) : doc, me, StringComparison.OrdinalIgnoreCase)) return name;
            return string.Join("@", parts.Take(parts.Length - 1));
        }

        public static int AddEquation(IEquationMgr em, string text)
        {
            // Appends (-1) for all configurations; a negative result retries with Add2, and a
            // negative return means both failed.
            int at = em.Add3(-1, text, true, (int)swInConfigurationOpts_e.swAllConfiguration, null);
            if (at < 0) at = em.Add2(-1, text, true);
            return at;
        }
    }
}
