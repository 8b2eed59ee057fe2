// Stand-in for Rhino's display pipeline and Grasshopper's preview arguments (the renderer is not
// rebuilt here): each draw call is recorded with its arguments so that a host can read back what
// was drawn; nothing is rendered.
using Rhino.Geometry;
using System.Collections.Generic;
using System.Drawing;
using Point = System.Drawing.Point;

namespace Rhino.Display
{
    public class DrawCall
    {
        public DrawCall(string name, params object[] args) { Name = name; Args = args; }

        public string Name { get; }
        public object[] Args { get; }
    }

    public class RhinoViewport
    {
        public Size Size { get; set; }
    }

    public class DisplayPipeline
    {
        public DisplayPipeline(Size viewportSize) { Viewport.Size = viewportSize; }

        public RhinoViewport Viewport { get; } = new RhinoViewport();
        public List<DrawCall> Calls { get; } = new List<DrawCall>();

        public void DrawLine(Line line, Color color, int thickness) => Calls.Add(new DrawCall("DrawLine", line, color, thickness));

        public void DrawGradientLines(IEnumerable<Line> lines, float strokeWidth, ColorStop[] stops, Point3d gradientStart, Point3d gradientEnd, bool linearGradient, float widthScale)
        {
            // The lines and stops are copied when the call is recorded, so a caller that later
            // changes its list or array does not change what a test reads back; Rhino draws them
            // at once and keeps nothing.
            Calls.Add(new DrawCall("DrawGradientLines", new List<Line>(lines), strokeWidth, (ColorStop[])stops.Clone(), gradientStart, gradientEnd, linearGradient, widthScale));
        }

        public void DrawMeshFalseColors(Mesh mesh) => Calls.Add(new DrawCall("DrawMeshFalseColors", mesh));

        public void DrawMeshWires(Mesh mesh, Color color) => Calls.Add(new DrawCall("DrawMeshWires", mesh, color));

        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) => Calls.Add(new DrawCall("Draw2dRectangle", rectangle, strokeColor, thickness, fillColor));

        public void Draw2dLine(Point from, Point to, Color color, float thickness) => Calls.Add(new DrawCall("Draw2dLine", from, to, color, thickness));

        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) => Calls.Add(new DrawCall("Draw2dText", text, color, screenCoordinate, middleJustified, height));
    }
}

namespace Grasshopper.Kernel
{
    public interface IGH_PreviewArgs
    {
        Rhino.Display.DisplayPipeline Display { get; }
    }

    public class GH_PreviewArgs : IGH_PreviewArgs
    {
        public GH_PreviewArgs(Rhino.Display.DisplayPipeline display) { Display = display; }

        public Rhino.Display.DisplayPipeline Display { get; }
    }
}
