using System;
using System.Collections.Generic;
using OpenSketch.Sw.Core;
using SolidWorks.Interop.sldworks;

namespace OpenSketch.Sw
{
    // Everything that can happen in SolidWorks.  Called through on the SolidWorks thread.
    public sealed partial class Commands
    {
        // The open sketch's points by plan id: every drawing of one id, asked again at each use.
        private Dictionary<string, List<Func<ISketchPoint>>> pts;

        private void Pt(string id, Func<object> get)
        {
            if (!pts.TryGetValue(id, out var l)) pts[id] = l = new List<Func<ISketchPoint>>();
            l.Add(() => (ISketchPoint)get());
        }

        private ISketchPoint PointAt(string id, int i) =>
            pts.TryGetValue(id, out var l) && i < l.Count ? l[i]() : null;

        // InsertMoldFolder3 takes the neutral plane by name, so it must be a plane feature.
        private string NeutralOf(Ctx c, Dictionary<string, object> spec) =>
            ResolvePlane(c, spec).Entity is IFeature f ? f.Name : throw new UserError("neutral_plane must be a plane, not a face.");
    }
}
