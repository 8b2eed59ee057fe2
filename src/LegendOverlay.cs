/*
 * Draws a vertical colour bar with tick labels and an optional title in screen pixels over the
 * viewport, mapping a value range onto a named palette. SolveInstance reads and clamps the
 * settings into fields and marks them valid. DrawViewportWires reads only those fields on each
 * redraw. It sizes the bar to the viewport, places it from a normalized anchor, and puts labels on
 * the side facing the viewport centre.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Globalization;
using Point = System.Drawing.Point;

namespace Diatom
{
    public class LegendOverlay : GH_Component
    {
        /// <summary>
        /// Settings copied from the last solve that supplied both Min and Max; the draw method uses
        /// only these fields.
        /// </summary>
        private double _min = 0.0;
        private double _max = 1.0;
        private string _palette = "jet";
        private string _title = "";
        private int _decimals = 2;
        private int _ticks = 5;
        private Point3d _pos = new Point3d(1.0, 0.0, 0.0);
        private int _barH = 220;
        private int _barW = 22;
        private int _textSize = 12;
        /// <summary>
        /// Stays false until the first such solve, so nothing is drawn before then.
        /// </summary>
        private bool _valid = false;

        public LegendOverlay() : base(
            "Color Legend",
            "Legend",
            "Screen-space color legend for value-to-color mappings (e.g. forces, stresses).",
            "Diatom",
            "Display")
        { }

        public override Guid ComponentGuid => new Guid("B2D7F4A1-9C3E-4F8A-9E2D-1A6B5C8E3D47");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "Min", "Mn",
                "Minimum value",
                GH_ParamAccess.item, 0.0);

            pManager.AddNumberParameter(
                "Max", "Mx",
                "Maximum value",
                GH_ParamAccess.item, 1.0);

            pManager.AddTextParameter(
                "Palette", "P",
                "Palette name. Default: Jet. Options: Jet, Viridis, Turbo, Plasma, Inferno, BlueRed, Coolwarm, GreenRed, NeonGreenRed, BlueWhite, Grayscale",
                GH_ParamAccess.item, "jet");
            pManager[2].Optional = true;

            pManager.AddTextParameter(
                "Title", "T",
                "Optional title (e.g. \"Force [kN]\")",
                GH_ParamAccess.item, "Force");
            pManager[3].Optional = true;

            pManager.AddIntegerParameter(
                "Decimals", "D",
                "Decimal places for tick labels",
                GH_ParamAccess.item, 2);
            pManager[4].Optional = true;

            pManager.AddIntegerParameter(
                "Ticks", "Tk",
                "Number of tick labels (>= 2)",
                GH_ParamAccess.item, 5);
            pManager[5].Optional = true;

            pManager.AddPointParameter(
                "Position", "Pos",
                "Legend anchor in normalized viewport coords (0-1). Use an MD Slider. (0,0)=bottom-left, (1,1)=top-right.",
                GH_ParamAccess.item, new Point3d(1.0, 0.0, 0.0));
            pManager[6].Optional = true;

            pManager.AddIntegerParameter(
                "Height", "H",
                "Bar height in pixels",
                GH_ParamAccess.item, 220);
            pManager[7].Optional = true;

            pManager.AddIntegerParameter(
                "Width", "W",
                "Bar width in pixels",
                GH_ParamAccess.item, 22);
            pManager[8].Optional = true;

            pManager.AddIntegerParameter(
                "TextSize", "Ts",
                "Text size in pixels for labels and title",
                GH_ParamAccess.item, 12);
            pManager[9].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        { }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double min = 0.0;
            double max = 1.0;
            string palette = "jet";
            string title = "";
            int decimals = 2;
            int ticks = 5;
            Point3d pos = new Point3d(1.0, 0.0, 0.0);
            int h = 220;
            int w = 22;
            int fontSize = 12;

            // A missing Min or Max returns before any field is written, so the legend keeps the
            // settings of the previous solve.
            if (!DA.GetData(0, ref min)) return;
            if (!DA.GetData(1, ref max)) return;

            DA.GetData(2, ref palette);
            DA.GetData(3, ref title);
            DA.GetData(4, ref decimals);
            DA.GetData(5, ref ticks);
            DA.GetData(6, ref pos);
            DA.GetData(7, ref h);
            DA.GetData(8, ref w);
            DA.GetData(9, ref fontSize);

            // The clamps keep the layout in workable bounds; for example, at least 2 ticks keeps
            // the tick spacing below from dividing by zero.
            if (string.IsNullOrWhiteSpace(palette)) palette = "jet";
            if (decimals < 0) decimals = 0;
            if (decimals > 8) decimals = 8;
            if (ticks < 2) ticks = 2;
            if (ticks > 20) ticks = 20;
            // Only X and Y of the anchor are used when drawing; Z is ignored.
            pos.X = Math.Max(0.0, Math.Min(1.0, pos.X));
            pos.Y = Math.Max(0.0, Math.Min(1.0, pos.Y));
            if (h < 40) h = 40;
            if (h > 2000) h = 2000;
            if (w < 6) w = 6;
            if (w > 200) w = 200;
            if (fontSize < 6) fontSize = 6;
            if (fontSize > 96) fontSize = 96;

            // A flat range becomes min..min+1 so the tick labels still differ.
            if (Math.Abs(max - min) < 1e-12)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Min and Max are equal; legend range will be artificial.");
                max = min + 1.0;
            }

            _min = min;
            _max = max;
            _palette = palette;
            // A null title is stored as empty, which the draw method treats as no title.
            _title = title ?? "";
            _decimals = decimals;
            _ticks = ticks;
            _pos = pos;
            _barH = h;
            _barW = w;
            _textSize = fontSize;
            _valid = true;
        }

        /// <summary>
        /// The legend lives in screen space, so this reports a fixed small box around the origin
        /// instead of any model extents.
        /// </summary>
        public override BoundingBox ClippingBox => new BoundingBox(-1.0, -1.0, -1.0, 1.0, 1.0, 1.0);

        public override bool IsPreviewCapable => true;

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (!_valid) return;

            // Viewports under 100 pixels in either direction skip the legend.
            Size vs = args.Display.Viewport.Size;
            if (vs.Width < 100 || vs.Height < 100) return;

            int margin = 8;

            // Height reserved under the bar for the title line.
            int totalLabelH = _textSize + 8;
            // The bar shrinks to fit the viewport height but is not drawn at all if that leaves
            // under 40 pixels.
            int effH = Math.Min(_barH, vs.Height - 2 * margin - totalLabelH);
            if (effH < 40) return;

            // maxX and maxY are the pixel ranges over which the bar can move while the bar and
            // title stay inside the margins.
            int maxX = vs.Width - _barW - 2 * margin;
            int maxY = vs.Height - effH - totalLabelH - 2 * margin;

            // Screen Y grows downward, so Y is flipped to make (0,0) bottom-left. Example: an
            // 800×600 viewport with default sizes gives effH 220, maxX 762 and maxY 344, so the
            // default anchor (1,0) puts the bar at x 770, y 352.
            int barX = margin + (int)Math.Round(_pos.X * maxX);
            int barY = margin + (int)Math.Round((1.0 - _pos.Y) * maxY);

            // Labels go on the side toward the viewport centre, so a bar near an edge does not
            // push them off screen.
            bool atRight = barX + _barW / 2 > vs.Width / 2;

            // color gradient (draw in many small strips for a smooth look)
            int numSteps = 96;
            // Strip 0 is at the top with t = 1 and the last strip at the bottom with t = 0, so the
            // maximum value sits at the top.
            for (int i = 0; i < numSteps; i++)
            {
                double t = 1.0 - (double)i / (numSteps - 1);
                Color c = PaletteUtils.ColorFromPalette(_palette, t);

                // Flooring the top edge and ceiling the bottom edge makes neighbouring strips
                // overlap by up to a pixel rather than leave gaps.
                int y0 = barY + (int)Math.Floor(i * (double)effH / numSteps);
                int y1 = barY + (int)Math.Ceiling((i + 1) * (double)effH / numSteps);
                int stripH = Math.Max(1, y1 - y0);

                // The same colour serves as outline and fill with zero outline thickness, giving a
                // solid strip.
                args.Display.Draw2dRectangle(
                    new Rectangle(barX, y0, _barW, stripH),
                    c, 0, c);
            }

            // border
            args.Display.Draw2dRectangle(
                new Rectangle(barX, barY, _barW, effH),
                Color.Black, 1, Color.Transparent);

            // Rough per-character width used to estimate label and title widths, since the text is
            // not measured.
            int charW = (int)Math.Round(_textSize * 0.6);
            // Example: 2 decimals gives the format "0.00", and 0 decimals gives "0".
            string format = _decimals > 0
                ? "0." + new string('0', _decimals)
                : "0";

            for (int i = 0; i < _ticks; i++)
            {
                // Example: 5 ticks over 0..1 give labels 1.00, 0.75, 0.50, 0.25 and 0.00 from top
                // to bottom, matching the strip order.
                double frac = (double)i / (_ticks - 1);
                double tickVal = _max - frac * (_max - _min);

                int ticky = barY + (int)Math.Round(frac * effH);

                // On the right-hand layout each label is right-aligned against the tick by its
                // estimated width. Shifting up by half the text size centres it on the tick.
                if (atRight)
                {
                    args.Display.Draw2dLine(
                        new Point(barX - 4, ticky), new Point(barX, ticky),
                        Color.Black, 1.0f);

                    string label = tickVal.ToString(format, CultureInfo.InvariantCulture);
                    int labelW = 8 + label.Length * charW;
                    args.Display.Draw2dText(
                        label,
                        Color.Black,
                        new Point2d(barX - labelW, ticky - _textSize / 2),
                        false,
                        _textSize);
                }
                else
                {
                    // On the left-hand layout the tick and label sit just right of the bar.
                    args.Display.Draw2dLine(
                        new Point(barX + _barW, ticky), new Point(barX + _barW + 4, ticky),
                        Color.Black, 1.0f);

                    args.Display.Draw2dText(
                        tickVal.ToString(format, CultureInfo.InvariantCulture),
                        Color.Black,
                        new Point2d(barX + _barW + 8, ticky - _textSize / 2),
                        false,
                        _textSize);
                }
            }

            // The title sits under the bar. In the right-hand layout it is aligned to the bar's
            // right edge by its estimated width.
            if (!string.IsNullOrWhiteSpace(_title))
            {
                int titleX;
                if (atRight)
                {
                    int titleW = _title.Length * charW;
                    titleX = barX + _barW - titleW;
                }
                else
                {
                    titleX = barX;
                }
                args.Display.Draw2dText(
                    _title,
                    Color.Black,
                    new Point2d(titleX, barY + effH + 6),
                    false,
                    _textSize);
            }
        }

        protected override System.Drawing.Bitmap Icon => Diatom.Properties.Resources.overlay;
    }
}
