/*
 * Holds the lookup tables and small helper types that the Commands partial class uses when it
 * drives SolidWorks. String keys from commands map to SolidWorks display modes, paper sizes with
 * their millimetre dimensions, named model views and equation function names. Quiet changes four
 * user preference toggles as soon as it is built and writes the saved values back on Dispose, so
 * it is meant to wrap a command in a using block. Ctx and SketchMade gather the open document and
 * what has been built in it: sketches with their frames and segments, planes, axes and equations.
 * Mapper converts frame points in millimetres to sketch space in metres and back through
 * SolidWorks math transforms.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Core = OpenSketch.Sw.Core;
using static System.FormattableString;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace OpenSketch.Sw {
    public sealed partial class Commands
    {
        private sealed class MateRef { public object Entity; public string What; public IComponent2 Comp; }
        // Operations that change the model or document state.  A dry run may not perform them.
        private static readonly HashSet<string> Writes = new HashSet<string> {
            "add_features", "batch", "insert_component", "add_mate",
            "delete", "set_parameter", "set_equation", "undo",
            "create_drawing", "edit_drawing",
        };

        /// <summary>
        /// Feature type names, matched case-sensitively because the set uses the default string
        /// comparer.
        /// </summary>
        private static readonly HashSet<string> Hidden = new HashSet<string> {
            "OriginProfileFeature", "MaterialFolder", "SensorFolder", "DocsFolder",
            "DetailCabinet", "HistoryFolder", "SelectionSetFolder", "EqnFolder",
            "InkMarkupFolder", "FavoriteFolder", "CommentsFolder", "SurfaceBodyFolder",
            "SolidBodyFolder", "EnvFolder", "MateReferenceGroupFeature", "LiveSectionFolder",
            "MarkupCommentFolder", "BlockFolder", "ProfileFeature_Ghost",
        };

        /// <summary>Restores the options it changed, whichever way the command ends.</summary>
        private sealed class Quiet : IDisposable
        {
            private readonly ISldWorks app;
            /// <summary>
            /// Records the value each toggle had before Set changed it; a toggle whose read throws
            /// is never added, so Dispose leaves it alone.
            /// </summary>
            private readonly Dictionary<swUserPreferenceToggle_e, bool> was = new Dictionary<swUserPreferenceToggle_e, bool>();
            public Quiet(ISldWorks app)
            {
                this.app = app;
                // Turns off the rebuild error display and the value prompt on new dimensions, and
                // makes overdefining dimensions driven without asking.
                Set(swUserPreferenceToggle_e.swShowErrorsEveryRebuild, false);
                Set(swUserPreferenceToggle_e.swInputDimValOnCreate, false);
                Set(swUserPreferenceToggle_e.swSketchOverdefiningDimsPromptToSetState, false);
                Set(swUserPreferenceToggle_e.swSketchOverdefiningDimsSetDrivenByDefault, true);
            }
            private void Set(swUserPreferenceToggle_e p, bool v)
            {
                // The read happens before the write, so if only the write throws, the saved value
                // is still restored later, which just rewrites the original.
                try { was[p] = app.GetUserPreferenceToggle((int)p); app.SetUserPreferenceToggle((int)p, v); }
                catch (Exception) { }
            }
            public void Dispose()
            {
                // Each restore is tried on its own, so one failing toggle does not stop the rest;
                // a second Dispose writes the same values again.
                foreach (KeyValuePair<swUserPreferenceToggle_e, bool> p in was)
                    try { app.SetUserPreferenceToggle((int)p.Key, p.Value); }
                    catch (Exception) { }
            }
        }
        /// <summary>
        /// Keys are lowercase and compared case-sensitively; "hidden_visible" shows hidden lines
        /// greyed, while "hidden_removed" drops them.
        /// </summary>
        private static readonly Dictionary<string, swDisplayMode_e> DisplayStyles =
            new Dictionary<string, swDisplayMode_e>
            {
                ["wireframe"] = swDisplayMode_e.swWIREFRAME,
                ["hidden_visible"] = swDisplayMode_e.swHIDDEN_GREYED,
                ["hidden_removed"] = swDisplayMode_e.swHIDDEN,
                ["shaded"] = swDisplayMode_e.swSHADED,
                ["shaded_edges"] = swDisplayMode_e.swSHADED_EDGES,
            };

        /// <summary>Millimetres, landscape.</summary>
        private sealed class SheetSize {
            /// <summary>
            /// W is always the longer side, so A4 is 297 by 210.
            /// </summary>
            public swDwgPaperSizes_e Paper; public double W; public double H;
        }

        /// <summary>
        /// Case-insensitive lookup, so "a3" finds the A3 entry.
        /// </summary>
        private static readonly Dictionary<string, SheetSize> Sheets =
            new Dictionary<string, SheetSize>(StringComparer.OrdinalIgnoreCase)
            {
                ["A4"] = new SheetSize { Paper = swDwgPaperSizes_e.swDwgPaperA4size, W = 297, H = 210 },
                ["A3"] = new SheetSize { Paper = swDwgPaperSizes_e.swDwgPaperA3size, W = 420, H = 297 },
                ["A2"] = new SheetSize { Paper = swDwgPaperSizes_e.swDwgPaperA2size, W = 594, H = 420 },
                ["A1"] = new SheetSize { Paper = swDwgPaperSizes_e.swDwgPaperA1size, W = 841, H = 594 },
                ["A0"] = new SheetSize { Paper = swDwgPaperSizes_e.swDwgPaperA0size, W = 1189, H = 841 },
            };

        // Named views a model answers to in a drawing view: *Front, *Isometric etc.
        private static readonly Dictionary<string, string> ModelViews =
            new Dictionary<string, string>
            {
                ["front"] = "*Front",
                ["top"] = "*Top",
                ["right"] = "*Right",
                ["left"] = "*Left",
                ["bottom"] = "*Bottom",
                ["back"] = "*Back",
                ["isometric"] = "*Isometric",
            };

        /// <summary>
        /// Each pair a, b reads as the ratio a:b, ordered from 10:1 down to 1:200; for example {
        /// 1.0, 2.0 } is 1:2, half size.
        /// </summary>
        private static readonly double[][] StandardScales = {
            new[] { 10.0, 1.0 }, new[] { 5.0, 1.0 }, new[] { 2.0, 1.0 }, new[] { 1.0, 1.0 },
            new[] { 1.0, 2.0 }, new[] { 1.0, 5.0 }, new[] { 1.0, 10.0 }, new[] { 1.0, 20.0 },
            new[] { 1.0, 50.0 }, new[] { 1.0, 100.0 }, new[] { 1.0, 200.0 },
        };

        /// <summary>
        /// Case-insensitive, so "SIN" and "Sin" both match; unit names such as "mm" and "deg" sit
        /// here beside the functions.
        /// </summary>
        private static readonly HashSet<string> Functions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "sin", "cos", "tan", "arcsin", "arccos", "atn", "abs", "sqr", "int", "round",
            "sgn", "log", "exp", "pi", "min", "max", "if", "and", "or", "not",
            "mm", "cm", "m", "in", "ft", "deg", "rad", "iif",
        };

        /// <summary>
        /// Maps common spellings to the names in Functions, for example "sqrt" to "sqr"; keys are
        /// case-sensitive, so "SQRT" is not found.
        /// </summary>
        private static readonly Dictionary<string, string> SwNames = new Dictionary<string, string>
        {
            ["sqrt"] = "sqr",
            ["asin"] = "arcsin",
            ["acos"] = "arccos",
            ["atan"] = "atn",
        };

        private sealed class Ctx
        {
            public IModelDoc2 Doc;
            public readonly Dictionary<string, string> Names = new Dictionary<string, string>();
            public readonly Dictionary<string, SketchMade> Sketches = new Dictionary<string, SketchMade>();
            /// <summary>
            /// Each plane keeps its SolidWorks feature together with its 2D frame.
            /// </summary>
            public readonly Dictionary<string, (IFeature feature, Core.SketchFrame os)> Planes =
                new Dictionary<string, (IFeature, Core.SketchFrame)>();
            /// <summary>
            /// A list, not a dictionary, so the order of entries is kept and one parameter can
            /// appear more than once.
            /// </summary>
            public readonly List<(string param, string text)> Equations = new List<(string, string)>();
            public readonly Dictionary<string, IFeature> Axes = new Dictionary<string, IFeature>();
            public readonly Dictionary<string, List<string>> Multi = new Dictionary<string, List<string>>();
            public Journal Journal;
            /// <summary>
            /// Starts at zero for each new Ctx.
            /// </summary>
            public int Holes;
        }

        private sealed class SketchMade
        {
            public string Name;
            public IFeature Feature;
            public Core.SketchPlan Plan;
            public Core.SketchFrame Os;
            public Core.Vec3 SwNormal;          // the sketch's own normal
            public object PlaneEntity;
            public Dictionary<string, object> PlaneSpec;          // what lay down the host plane
            /// <summary>
            /// Takes two frame coordinates and returns a model point.
            /// </summary>
            public Func<double, double, Core.Vec3> ToModel;
            /// <summary>
            /// Segments of this sketch, keyed by their string id.
            /// </summary>
            public readonly Dictionary<string, ISketchSegment> Segs = new Dictionary<string, ISketchSegment>();
        }

        private sealed class PlaneTarget
        {
            /// <summary>
            /// Which kind is held decides how the plane is selected.
            /// </summary>
            public object Entity;              // IFace2, or the IFeature of a plane
            public Core.SketchFrame Os;
            public string Note;
        }

        /// <summary>Map between a sketch's 2D frame and SolidWorks.</summary>
        private sealed class Mapper
        {
            public IMathTransform ModelToSketch, SketchToModel;
            public IMathUtility Math;
            public Core.SketchFrame Os;
            public bool Flip;

            /// <summary>Sketch-space point of a frame point, metres.</summary>
            public double[] Sk(double u, double v)
            {
                // Os.ToModel gives millimetres, and the point is scaled to metres before the
                // transform; a frame point at (100, 0, 0) mm becomes (0.1, 0, 0) m.
                Core.Vec3 m = Os.ToModel(u, v) * 0.001;
                IMathPoint p = (IMathPoint)Math.CreatePoint(m.Arr());
                // The transformed point's array holds the sketch-space coordinates in metres.
                return (double[])((IMathPoint)p.MultiplyTransform(ModelToSketch)).ArrayData;
            }

            /// <summary>Model point, mm, of a sketch-space point given in metres.</summary>
            public Core.Vec3 Model(double sx, double sy)
            {
                // The z value is zero because points given in sketch space lie in the sketch
                // plane.
                IMathPoint p = (IMathPoint)Math.CreatePoint(new[] { sx, sy, 0.0 });
                double[] m = (double[])((IMathPoint)p.MultiplyTransform(SketchToModel)).ArrayData;
                // The transformed point is scaled back to millimetres, so 0.025 m becomes 25 mm.
                return Core.Vec3.From(m, 0) * 1000.0;
            }
        }
    }
}
