// Stand-in for the open Grasshopper canvas and Rhino document (the CAD host is not rebuilt here):
// neither is open, so both are null.
namespace Grasshopper
{
    public static class Instances
    {
        public static GH_Canvas ActiveCanvas => null;
    }

    public class GH_Canvas
    {
        public void Invalidate() { }
    }
}

namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc => null;

        public ViewTable Views { get; } = new ViewTable();
    }

    public class ViewTable
    {
        public void Redraw() { }
    }
}
