using System;
using System.Collections.Generic;
using OpenSketch.Sw.Core;
using SolidWorks.Interop.sldworks;

namespace OpenSketch.Sw
{
    /// <summary>Executes one script command on the active SOLIDWORKS document and returns a result row.</summary>
    public sealed partial class Commands
    {
        /// <summary>The part's origin-profile feature, or null when the feature tree has none.</summary>
        private static IFeature OriginFeature(IModelDoc2 m)
        {
            var f = m.FirstFeature() as IFeature; int guard = 0;
            // The 100000-step cap ends the walk even if GetNextFeature never returns null.
            while (f != null && guard++ < 100000) { if (f.GetTypeName2() == "OriginProfileFeature") return f; f = f.GetNextFeature() as IFeature; }
            return null;
        }

        /// <summary>Find a feature by name. The part's or assembly's FeatureByName is asked first; otherwise the
        /// feature tree is walked, including each feature's sub-features, comparing names without regard to case.</summary>
        private static IFeature Feature(IModelDoc2 m, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var part = m as IPartDoc;
            var byName = part != null ? part.FeatureByName(name) : (m as IAssemblyDoc)?.FeatureByName(name);
            if (byName is IFeature f) return f;
            foreach (IFeature top in Tree(m))
            {
                if (string.Equals(top.Name, name, StringComparison.OrdinalIgnoreCase)) return top;
                // Only one level of sub-features is searched; deeper nesting is not reached.
                for (var sub = top.GetFirstSubFeature() as IFeature; sub != null; sub = sub.GetNextSubFeature() as IFeature)
                    if (string.Equals(sub.Name, name, StringComparison.OrdinalIgnoreCase)) return sub;
            }
            return null;
        }

        /// <summary>The frame of a plane feature or a planar face: where it is and which way it faces.</summary>
        private SketchFrame FrameOf(object planeOrFace)
        {
            if (planeOrFace is IFeature rf && rf.GetSpecificFeature2() is IRefPlane rp)
            {
                // Two routes, cross-checked:
                //   1. CornerPoints: the first corner and the normal of the first three corners.
                //   2. rp.Transform and its inverse, each checked against the corner answer.
                // When neither transform matches, the corners are used.
                Vec3? cornerOrigin = null, cornerNormal = null;
                if (rp.CornerPoints is double[] cp && cp.Length >= 9)
                {
                    var c0 = Vec3.From(cp, 0);
                    var n = (Vec3.From(cp, 3) - c0).Cross(Vec3.From(cp, 6) - c0);
                    // Collinear or repeated corners give a near-zero cross product; then no corner
                    // answer exists and the first non-null transform is taken unchecked.
                    if (n.Length > 1e-12) { cornerOrigin = c0; cornerNormal = n.Unit(); }
                }
                var tr = rp.Transform;
                if (tr != null)
                {
                    // Which of the transform and its inverse maps the plane into the model is decided by
                    // cross-checking against the corners rather than assumed.
                    IMathTransform[] cands = { tr, tr.Inverse() as IMathTransform };
                    for (int ci = 0; ci < cands.Length; ci++)
                    {
                        var t = cands[ci];
                        // The transform is only applied after the null check below, since Inverse
                        // may return a non-transform that the cast turns into null.
                        Vec3 apply(Vec3 x) => Vec3.From((double[])((IMathPoint)((IMathPoint)math.CreatePoint(x.Arr())).MultiplyTransform(t)).ArrayData, 0);
                        if (t != null)
                        {
                            var o = apply(Vec3.Zero); var xb = apply(Vec3.XAxis) - o; var zb = apply(Vec3.ZAxis) - o;
                            if (cornerNormal.HasValue)
                            {
                                // The candidate origin must lie on the corner plane within 1e-7
                                // before it is trusted.
                                if (Math.Abs((o - cornerOrigin.Value).Dot(cornerNormal.Value)) > 1e-7) continue;
                                // The z axis only has to be parallel to the corner normal within
                                // 0.9999, so an opposite-facing axis also passes and its sign is
                                // kept.
                                if (Math.Abs(zb.Unit().Dot(cornerNormal.Value)) < 0.9999) continue;
                            }
                            // Positions are scaled by 1000 and direction vectors are not, here and
                            // at the other frame constructors, so any new frame source must follow
                            // the same rule.
                            return new SketchFrame(o * 1000, xb, zb);   // a reference plane's z axis IS the normal
                        }
                    }
                }
                if (cornerNormal.HasValue)
                {
                    Log.Write($"plane {rf.Name}: Transform did not match its corner points; using the corners");
                    return new SketchFrame(cornerOrigin.Value * 1000, SketchFrame.Perp(cornerNormal.Value), cornerNormal.Value);
                }
            }
            if (planeOrFace is IFace2 face)
            {
                // Non-planar faces are rejected before any surface data is read.
                var norm = PlanarNormal(face) ?? throw new UserError("That face is not planar.");
                var s = face.GetSurface() as ISurface;
                // When the surface gives no plane parameters, the origin falls back to zero while
                // the normal is still used.
                return new SketchFrame(s?.PlaneParams is double[] pp && pp.Length >= 6 ? Vec3.From(pp, 3) * 1000 : Vec3.Zero, SketchFrame.Perp(norm), norm);
            }
            throw new UserError("Not a plane or a planar face.");
        }

        /// <summary>Open a sketch on the requested plane or face and draw the planned shape into it.
        /// If drawing fails, the sketch is closed and its feature deleted before the error is rethrown.</summary>
        private SketchMade DrawSketch(Ctx c, Dictionary<string, object> f, Dictionary<string, object> row)
        {
            var m = c.Doc; var plan = SketchPlan.From(f);
            // With no plane given, the sketch goes on the Front Plane.
            var target = ResolvePlane(c, J.Obj(f, "plane") ?? J.O("ref", "Front Plane"), J.Obj(J.Obj(f, "expect"), "plane"));
            var sm = m.SketchManager;
            // Clearing first makes the plane the only selection when InsertSketch reads it.
            m.ClearSelection2(true);
            if (!SelectEntity(m, target.Entity, false, 0)) throw new UserError("Could not select the sketch plane.");
            sm.InsertSketch(true);
            var sk = sm.ActiveSketch ?? throw new UserError("SOLIDWORKS did not open a sketch on that plane.");
            // The active sketch may not cast to a feature; then cleanup can only exit the sketch.
            var sketchFeature = sk as IFeature;
            try
            {
                return DrawInto(c, f, row, plan, target, sk);
            }
            catch (Exception)
            {
                // Drawing failed inside the sketch: close it and drop the sketch feature rather than leaving
                // an active sketch behind for the next command.
                ExitSketchIfOpen(m);
                // A failed delete is swallowed so the drawing error, not the cleanup error, is
                // what is rethrown.
                if (sketchFeature != null) { try { DeleteFeature(m, sketchFeature.Name, false); } catch (Exception) { } }
                throw;
            }
        }
    }
}
