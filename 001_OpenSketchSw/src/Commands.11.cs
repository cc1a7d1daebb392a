namespace OpenSketch.Sw
{
    // Everything that can happen in SolidWorks.  Called through on the SolidWorks thread.   2026-08
    public sealed partial class Commands
    {
    }
}
