/*
 * Runs one named drawing action against the open drawing and returns a small result dictionary, or
 * throws UserError with a message the caller can show. Act clears the selection, then either
 * handles the action inline or hands it to a helper such as ActView, ActSection, ActDetail or
 * ActBom. Sheet millimetres are divided by 1000 before each SOLIDWORKS call and multiplied back
 * when read. Section and detail views need a fixed order: resolve the point with Locate, activate
 * the view, sketch a line or circle there, select only that entity, then create the view from the
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using OpenSketch.Sw.Core;
using static OpenSketch.Sw.Core.J;

namespace OpenSketch.Sw
{
    /// <summary>Manage the drawing sheets: views from a model, projections, sections and
    /// details, dimensions, centre marks, notes, properties. Coordinates are sheet
    /// millimetres from the lower-left corner; a point can instead be named through the
    /// model.</summary>
    public sealed partial class Commands
    {
        // -------- actions --------

        Dictionary<string, object> Act(IModelDoc2 m, IDrawingDoc drw, string what, Dictionary<string, object> act)
        {
            // Each action starts from an empty selection, because several handlers select a view
            // or sketch entity and then call an API that works on whatever is selected. A
            // selection left over from an earlier action would be picked up too.
            m.ClearSelection2(true);
            switch (what)
            {
                case "view": return ActView(drw, act);
                case "projected": return ActProjected(m, drw, act);
                case "section": return ActSection(m, drw, act);
                case "detail": return ActDetail(m, drw, act);
                case "move":
                {
                    var v = ViewNamed(drw, Str(act, "view"));
                    var to = Pt(act, "to");
                    var b = Box(v) ?? throw new UserError("That view has no outline to move by.");
                    // Moves the view's outline centre onto the target point. For example, box [10,
                    // 20, 110, 80] has centre (60, 50), so a target of [100, 100] moves it by (40,
                    // 50).
                    MoveBy(v, to[0] - (b[0] + b[2]) / 2, to[1] - (b[1] + b[3]) / 2);
                    return ViewInfo(v);
                }
                case "scale":
                {
                    var v = ViewNamed(drw, Str(act, "view"));
                    var s = Arr(act, "scale");
                    // Without a two-element scale the view follows the sheet scale. Otherwise the
                    // pair is used as the numerator and denominator of the view's own ratio, for
                    // example [1, 2].
                    if (s == null || s.Count != 2) v.UseSheetScale = 1;
                    else { v.UseSheetScale = 0; v.ScaleRatio = new[] { System.Convert.ToDouble(s[0], CultureInfo.InvariantCulture), System.Convert.ToDouble(s[1], CultureInfo.InvariantCulture) }; }
                    drw.EditRebuild();
                    return ViewInfo(v);
                }
                case "display":
                {
                    var v = ViewNamed(drw, Str(act, "view"));
                    var key = Str(act, "style", "hidden_removed");
                    // An unknown style name is rejected with the list of accepted keys.
                    if (!DisplayStyles.TryGetValue(key, out swDisplayMode_e mode))
                        throw new UserError("Styles: " + string.Join(", ", DisplayStyles.Keys) + ".");
                    // Only the shaded-with-edges mode passes true as the last argument.
                    v.SetDisplayMode3(false, (int)mode, false, mode == swDisplayMode_e.swSHADED_EDGES);
                    return ViewInfo(v);
                }
                case "delete":
                {
                    var v = ViewNamed(drw, Str(act, "view"));
                    // The name is kept before deleting so it can still be reported once the view
                    // is gone.
                    var name = v.Name;
                    if (!m.Extension.SelectByID2(name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                        throw new UserError($"Could not select {name}.");
                    if (!m.Extension.DeleteSelection2(2)) throw new UserError($"SOLIDWORKS did not delete {name}.");
                    return O("deleted", name);
                }
                case "rename":
                {
                    var v = ViewNamed(drw, Str(act, "view"));
                    if (!v.SetName2(Str(act, "name"))) throw new UserError("SOLIDWORKS did not take that name (it may be in use).");
                    return ViewInfo(v);
                }
                case "dimensions":
                {
                    var viewArg = Str(act, "view");
                    // A missing or empty view means every view, and that flag is passed on to the
                    // insertion call. A named view is selected first instead.
                    var all = string.IsNullOrEmpty(viewArg);
                    if (!all)
                    {
                        var v = ViewNamed(drw, viewArg);
                        if (!m.Extension.SelectByID2(v.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                            throw new UserError($"Could not select {viewArg}.");
                    }
                    // Dimensions marked for drawing, from the whole model.
                    var got = drw.InsertModelAnnotations3(
                        (int)swImportModelItemsSource_e.swImportModelItemsFromEntireModel,
                        (int)swInsertAnnotation_e.swInsertDimensionsMarkedForDrawing,
                        all, false, false, true) as object[];
                    // A null result counts as zero, which also brings in the explanatory note.
                    var n = got?.Length ?? 0;
                    // Dimensions are rearranged even when none were added.
                    ArrangeDimensions(m, drw);
                    return O("dimensions_added", n, "note", n == 0
                        ? "None came in: the model's dimensions are not marked for drawing, are already shown, or belong to faces this view does not show." : null);
                }
                case "arrange_dimensions":
                    ArrangeDimensions(m, drw);
                    return O();
                case "centre_marks":
                {
                    // Uses the named view if one is given, otherwise every view on the drawing.
                    var which = !string.IsNullOrEmpty(Str(act, "view")) ? new List<IView> { ViewNamed(drw, Str(act, "view")) } : Views(drw);
                    var done = 0;
                    foreach (IView v in which)
                        if (v.AutoInsertCenterMarks2(5, 0, true, true, true, 0, 0, true, true, 0)) done++;
                    return O("views", done);
                }
                case "note":
                {
                    var at = Pt(act, "at");
                    // Height is in sheet millimetres, 3.5 by default, and is scaled like the
                    // position: at [50, 30] the note goes to (0.05, 0.03) metres.
                    var height = J.Num(act, "height", 3.5);
                    var note = drw.CreateText2(Str(act, "text", ""), at[0] / 1000.0, at[1] / 1000.0, 0,
                        height / 1000.0, 0);
                    if (note == null) throw new UserError("SOLIDWORKS did not place the note.");
                    // Reports the requested position rather than reading it back from the note.
                    return O("at", L(at[0], at[1]));
                }
                case "properties":
                {
                    CustomPropertyManager mgr = m.Extension.get_CustomPropertyManager("");
                    var got = new List<object>();
                    // A missing set object adds nothing. Each value is written as
                    // invariant-culture text, with null becoming an empty string. Only keys the
                    // manager reports as added or changed are listed in the result.
                    foreach (var kv in Obj(act, "set") ?? new Dictionary<string, object>())
                        if (mgr.Add3(kv.Key, (int)swCustomInfoType_e.swCustomInfoText,
                                System.Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? "",
                                (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue) == (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged)
                            got.Add(kv.Key);
                    return O("set", got);
                }
                case "sheet":
                {
                    var sheet = drw.GetCurrentSheet() as ISheet
                        ?? throw new UserError("No sheet.");
                    var p = sheet.GetProperties2() as double[] ?? throw new UserError("Could not read the sheet.");
                    var scale = Arr(act, "scale");
                    // Entries 2 and 3 hold the current scale ratio and are replaced only by a
                    // two-element scale.
                    double num = p[2], den = p[3];
                    if (scale != null && scale.Count == 2)
                    {
                        num = System.Convert.ToDouble(scale[0], CultureInfo.InvariantCulture);
                        den = System.Convert.ToDouble(scale[1], CultureInfo.InvariantCulture);
                    }
                    var proj = Str(act, "projection");
                    // With no projection given, the current flag in entry 4 is kept. Any given
                    // value other than "first" means third angle.
                    var firstAngle = proj != null ? proj == "first" : p[4] != 0;
                    // The remaining entries are written back unchanged. Entry 7 is read only when
                    // the array is long enough, and is false otherwise.
                    sheet.SetProperties2((int)p[0], (int)p[1], num, den, firstAngle, p[5], p[6], p.Length > 7 && p[7] != 0);
                    drw.EditRebuild();
                    // Num formats the scale, so 1 and 2.5 give "1:2.5".
                    return O("scale", Num(num) + ":" + Num(den),
                        "projection", firstAngle ? "first angle" : "third angle");
                }
                case "bom":
                    return ActBom(m, drw, act);
                default:
                    throw new UserError("Unknown action. Actions: view, projected, section, detail, move, scale, display, delete, rename, dimensions, arrange_dimensions, centre_marks, note, properties, sheet, bom.");
            }
        }

        /// <summary>
        /// Takes the first two elements of the array and ignores any extras. Invariant culture
        /// makes "1.5" parse the same on any system locale.
        /// </summary>
        private static double[] Pt(Dictionary<string, object> act, string key)
        {
            var a = Arr(act, key);
            if (a == null || a.Count < 2) throw new UserError(key + " is [x, y] in sheet millimetres from the lower left corner.");
            return new[] { System.Convert.ToDouble(a[0], CultureInfo.InvariantCulture), System.Convert.ToDouble(a[1], CultureInfo.InvariantCulture) };
        }

        // A drawing shows one model; name it, or take the model of any view already there.
        private string ModelOf(IDrawingDoc drw, Dictionary<string, object> act)
        {
            // An explicit model argument wins over the views already on the sheet.
            var name = Str(act, "model");
            if (!string.IsNullOrEmpty(name)) return name;
            // Uses the first view whose referenced model name is not empty.
            return Views(drw).Select(v => v.GetReferencedModelName()).FirstOrDefault(s => !string.IsNullOrEmpty(s))
                ?? throw new UserError("The drawing shows no model yet: give model (the part or assembly path).");
        }

        private Dictionary<string, object> ActView(IDrawingDoc drw, Dictionary<string, object> act)
        {
            var orientation = Str(act, "orientation", "front");
            // The orientation is checked before ModelOf runs, so a bad orientation is reported
            // even on a drawing with no model.
            if (!ModelViews.TryGetValue(orientation, out var name))
                throw new UserError("Orientations: " + string.Join(", ", ModelViews.Keys) + ".");
            var at = Pt(act, "at");
            var view = drw.CreateDrawViewFromModelView3(ModelOf(drw, act), name, at[0] / 1000.0, at[1] / 1000.0, 0)
                ?? throw new UserError("SOLIDWORKS did not place the view.");
            return ViewInfo(view);
        }

        // project from a view already on the sheet, one fold to the side it points at.
        private Dictionary<string, object> ActProjected(IModelDoc2 m, IDrawingDoc drw, Dictionary<string, object> act)
        {
            var from = ViewNamed(drw, Str(act, "from"));
            var at = Pt(act, "at");
            // The unfolded view projects from the selected view, so the source view must be
            // selected before the call.
            if (!m.Extension.SelectByID2(from.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                throw new UserError($"Could not select {from.Name}.");
            var view = drw.CreateUnfoldedViewAt3(at[0] / 1000.0, at[1] / 1000.0, 0, false)
                ?? throw new UserError("SOLIDWORKS did not make the projected view.");
            return ViewInfo(view);
        }

        // a model point taken through the view's own transform to the sheet, in millimetres.
        private double[] SheetPoint(IView v, List<object> model)
        {
            var t = v.ModelToViewTransform;
            // Model coordinates arrive in millimetres and are turned into metres before the view
            // transform is applied.
            var pt = (math.CreatePoint(new[] {
                        System.Convert.ToDouble(model[0], CultureInfo.InvariantCulture) / 1000.0,
                        System.Convert.ToDouble(model[1], CultureInfo.InvariantCulture) / 1000.0,
                        System.Convert.ToDouble(model[2], CultureInfo.InvariantCulture) / 1000.0 }) as MathPoint)
                ?.MultiplyTransform(t) as MathPoint;
            // A null at any step, whether creating the point or transforming it, ends in the same
            // error. Only x and y are kept, converted back to millimetres.
            var d = pt?.ArrayData as double[] ?? throw new UserError("Could not place that model point on the sheet.");
            return new[] { d[0] * 1000, d[1] * 1000 };
        }

        // where a cut or a circle goes on the view's outline: a model point through its
        // transform, the sheet itself, or a fraction of it.
        private double[] Locate(IView v, Dictionary<string, object> act)
        {
            // The outline is required even when a model or sheet point is given.
            var box = Box(v) ?? throw new UserError("That view has no outline.");
            var model = Arr(act, "through");
            // Priority order: a three-element through point, then a sheet_point with at least two
            // values, then a fraction of the outline, and by default its centre.
            if (model != null && model.Count == 3) return SheetPoint(v, model);
            var at = Arr(act, "sheet_point");
            if (at != null && at.Count >= 2) return Pt(act, "sheet_point");
            var f = Arr(act, "fraction");
            double fx = 0.5, fy = 0.5;
            if (f != null && f.Count >= 2) { fx = System.Convert.ToDouble(f[0], CultureInfo.InvariantCulture); fy = System.Convert.ToDouble(f[1], CultureInfo.InvariantCulture); }
            // For example, box [10, 20, 110, 80] with fraction [0.25, 0.5] gives x = 10 + 100 ×
            // 0.25 = 35 and y = 20 + 60 × 0.5 = 50.
            return new[] { box[0] + (box[2] - box[0]) * fx, box[1] + (box[3] - box[1]) * fy };
        }

        private Dictionary<string, object> ActSection(IModelDoc2 m, IDrawingDoc drw, Dictionary<string, object> act)
        {
            var v = ViewNamed(drw, Str(act, "view"));
            // The outline also sets how far the cutting line reaches.
            var box = Box(v) ?? throw new UserError("That view has no outline.");
            var cut = Locate(v, act);
            // Any direction other than "vertical" gives a horizontal cut.
            var vertical = Str(act, "direction", "horizontal") == "vertical";
            // The cutting line is a centre line drawn through the chosen point, across the
            // outline, on the view it cuts.
            if (!drw.ActivateView(v.Name)) throw new UserError($"Could not activate {v.Name}.");
            // The line runs 6 mm past the outline on both sides. A horizontal cut at y 50 on box
            // [10, 20, 110, 80] goes from (4, 50) to (116, 50) mm.
            var line = vertical
                ? m.SketchManager.CreateLine(cut[0] / 1000, (box[1] - 6) / 1000, 0, cut[0] / 1000, (box[3] + 6) / 1000, 0)
                : m.SketchManager.CreateLine((box[0] - 6) / 1000, cut[1] / 1000, 0, (box[2] + 6) / 1000, cut[1] / 1000, 0);
            if (line == null) throw new UserError("Could not draw the cutting line.");
            // Clearing and then selecting only the line leaves it as the sole input to the section
            // command.
            m.ClearSelection2(true);
            line.Select4(false, null);
            var at = Pt(act, "place");
            // Flip passes 4 when set and 0 otherwise.
            var flip = Bool(act, "flip") ? 4 : 0;
            var section = drw.CreateSectionViewAt5(at[0] / 1000.0, at[1] / 1000.0, 0,
                Str(act, "label", "A"), flip, null, 0)
                ?? throw new UserError("SOLIDWORKS did not make the section view (is the cutting line across the part?).");
            return ViewInfo(section);
        }

        private Dictionary<string, object> ActDetail(IModelDoc2 m, IDrawingDoc drw, Dictionary<string, object> act)
        {
            var v = ViewNamed(drw, Str(act, "view"));
            var pt = Locate(v, act);
            // Radius is in sheet millimetres, 10 by default.
            var radius = J.Num(act, "radius", 10);
            if (!drw.ActivateView(v.Name)) throw new UserError($"Could not activate {v.Name}.");
            var circle = m.SketchManager.CreateCircleByRadius(pt[0] / 1000.0, pt[1] / 1000.0, 0, radius / 1000.0);
            if (circle == null) throw new UserError("Could not draw the detail circle.");
            m.ClearSelection2(true);
            circle.Select4(false, null);
            var at = Pt(act, "place");
            var scale = Arr(act, "scale");
            // The detail is enlarged 2:1 unless a two-element scale is given.
            double num = 2, den = 1;
            if (scale != null && scale.Count == 2) { num = System.Convert.ToDouble(scale[0], CultureInfo.InvariantCulture); den = System.Convert.ToDouble(scale[1], CultureInfo.InvariantCulture); }
            var detail = drw.CreateDetailViewAt4(at[0] / 1000.0, at[1] / 1000.0, 0,
                (int)swDetViewStyle_e.swDetViewSTANDARD, num, den, Str(act, "label", "B"),
                (int)swDetCircleShowType_e.swDetCircleCIRCLE, true, false, false, 0) as IView
                ?? throw new UserError("SOLIDWORKS did not make the detail view.");
            return ViewInfo(detail);
        }

        // A parts list on the sheet, balloons on the view if asked. It needs a
        // bill-of-materials table template, looked for in SOLIDWORKS's file locations.

        private Dictionary<string, object> ActBom(IModelDoc2 m, IDrawingDoc drw, Dictionary<string, object> act)
        {
            var v = ViewNamed(drw, Str(act, "view"));
            var at = Pt(act, "at");
            var type = Str(act, "type", "top");
            // "parts" and "indented" choose those list kinds, and any other value gives a
            // top-level list.
            var kind = type == "parts" ? swBomType_e.swBomType_PartsOnly
                : type == "indented" ? swBomType_e.swBomType_Indented : swBomType_e.swBomType_TopLevelOnly;
            // The template can be null. An empty path is then passed, and a failure message says
            // no template was found.
            var template = BomTemplate();
            if (v.InsertBomTable4(true, at[0] / 1000.0, at[1] / 1000.0, (int)swBOMConfigurationAnchorType_e.swBOMConfigurationAnchor_TopRight,
                    (int)kind, "", template ?? "", false, kind == swBomType_e.swBomType_Indented ? 1 : 0, false) == null)
                throw new UserError("SOLIDWORKS did not insert the parts list" + (template == null ? " (no BOM template found in its file locations)." : "."));
            var balloons = 0;
            // Balloons are on by default. If the view cannot be selected, the count stays 0 and no
            // error is raised.
            if (Bool(act, "balloons", true))
            {
                m.ClearSelection2(true);
                if (m.Extension.SelectByID2(v.Name, "DRAWINGVIEW", 0, 0, 0, false, 0, null, 0))
                {
                    var opt = drw.CreateAutoBalloonOptions();
                    opt.Layout = (int)swBalloonLayoutType_e.swDetailingBalloonLayout_Square;
                    opt.IgnoreMultiple = true;
                    // The count is the number of items returned, or 0 for null.
                    balloons = (drw.AutoBalloon5(opt) as object[])?.Length ?? 0;
                }
            }
            return O("parts_list", true, "template", template, "balloons", balloons);
        }

        // The user preference holding the BOM template file locations.
        private const int BomTemplateLocations = 22;

        private string BomTemplate()
        {
            // The preference string is split on semicolons with empty entries dropped, and a null
            // preference gives no paths.
            var paths = (app.GetUserPreferenceStringValue(BomTemplateLocations) ?? "")
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in paths)
            {
                try
                {
                    // Missing directories are skipped. Directories are searched in preference
                    // order and the first one holding any template wins.
                    if (!Directory.Exists(p)) continue;
                    var found = Directory.GetFiles(p, "*.sldbomtbt");
                    // bom-standard first, else any template found there.
                    var template = found.FirstOrDefault(f => Path.GetFileName(f).StartsWith("bom-standard", StringComparison.OrdinalIgnoreCase))
                        ?? found.FirstOrDefault();
                    if (template != null) return template;
                }
                catch (Exception) { /* an unreadable path is not a reason to fail */ }
            }
            // Null means no directory held a template.
            return null;
        }

        /// <summary>
        /// Shows up to three decimals and drops trailing zeros: 2.0 gives "2" and 1.23456 gives
        /// "1.235".
        /// </summary>
        static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
