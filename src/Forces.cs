/*
 * Draws each member as a colored line between two nodes in the Rhino viewport, with a set
 * thickness, and has no outputs. SolveInstance parses each "a b" index pair and checks it against
 * the node list. It then maps forces to palette colors and thickness values to whole pixels,
 * storing the results in three parallel arrays with a shared count and bounding box.
 * DrawViewportWires and ClippingBox only read that cache, so nothing appears until a solve has
 * filled it. Any rejected input sets the count to zero, which hides the previous preview.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace Diatom
{
    public class Forces : GH_Component
    {
        /// <summary>
        /// Number of valid entries in the parallel arrays. Drawing reads only this many, so setting
        /// it to zero hides the lines without freeing the arrays.
        /// </summary>
        private int _count;
        /// <summary>
        /// Entry m of _lines, _colors and _thickness all belong to MemberNodes[m].
        /// </summary>
        private Line[] _lines = Array.Empty<Line>();
        private Color[] _colors = Array.Empty<Color>();
        private int[] _thickness = Array.Empty<int>();
        private BoundingBox _bbox = BoundingBox.Empty;

        /// <summary>
        /// Arguments are name, nickname, description, category and subcategory, in that order.
        /// </summary>
        public Forces()
          : base("Force display",
                 "FDisp",
                 "Visualization of the forces in members (line preview) using Nodes + MemberNodes",
                 "Diatom", "Display")
        {
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("DC20859B-CB8D-4D83-9C46-61C920C26B8C");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Nodes", "N", "Node positions (Point3d list, must be ordered consistently with MemberNodes indexing)", GH_ParamAccess.list);
            pManager.AddTextParameter("Member Nodes", "MN", "Indices of the start- and endpoints of members as 'a b' strings. Indices refer to combined [FN + S]", GH_ParamAccess.list);
            pManager.AddNumberParameter("Forces", "F", "Force value per member (used for color mapping)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Thickness", "T", "Thickness of display. Provide 1 value for global thickness or a list for per-member thickness.", GH_ParamAccess.list);
            // Thickness, Palette and Forces are optional, so only Nodes and Member Nodes must have
            // data.
            pManager[3].Optional = true;
            pManager.AddTextParameter("Palette", "P", "Palette name. Default: Jet. Options: Jet, Viridis, Turbo, Plasma, Inferno, BlueRed, Coolwarm, GreenRed, NeonGreenRed, BlueWhite, Grayscale", GH_ParamAccess.item);
            pManager[4].Optional = true;
            pManager[2].Optional = true;
        }

        /// <summary>
        /// No outputs are registered, so the viewport preview is the only result.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //Gather Nodes
            var nodes = new List<Point3d>();
            var memberNodes = new List<string>();
            var forces = new List<double>();
            var displayThickness = new List<double>();

            // Missing or empty nodes clear the cache and force a redraw, so stale lines vanish.
            if (!DA.GetDataList<Point3d>(0, nodes) || nodes.Count == 0) {
                ClearCache();
                ExpirePreview(true);
                return;
            } 
            if (!DA.GetDataList<string>(1, memberNodes) || memberNodes.Count == 0){
                ClearCache();
                ExpirePreview(true);
                return;
            }

            DA.GetDataList<double>(2, forces);
            // useDisplayThickness is false when the optional Thickness input has no data.
            bool useDisplayThickness = DA.GetDataList<double>(3, displayThickness);
            string paletteName = "jet";
            DA.GetData<string>(4, ref paletteName);
            // A blank palette name falls back to "jet".
            if (string.IsNullOrWhiteSpace(paletteName)) paletteName = "jet";

            int memberCount = memberNodes.Count;
            if (nodes.Count == 0 || memberCount <= 0) { 
                ClearCache(); 
                return; 
            }

            // Ensure buffers
            EnsureCapacity(memberCount);

            // Parse MemberNodes into index pairs
            var pairs = new (int a, int b)[memberCount];
            // All pairs are checked before any line is written. The first bad entry aborts the
            // whole solve with an error, and nothing is drawn.
            for (int m = 0; m < memberCount; m++)
            {
                if (!TryParseMember(memberNodes[m], out int a, out int b))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"MemberNodes[{m}]=\"{memberNodes[m]}\" is invalid. Expected two integers like \"0 1\".");
                    ClearCache();
                    return;
                }
                // Indices must lie in [0, nodes.Count). With 3 nodes, "2 3" is rejected.
                if (a < 0 || b < 0 || a >= nodes.Count || b >= nodes.Count)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"MemberNodes[{m}] references out-of-range node index. Nodes count = {nodes.Count}, got ({a},{b}).");
                    ClearCache();
                    return;
                }
                pairs[m] = (a, b);
            }

            //Normalization of force value
            int forceCount = forces != null ? forces.Count : 0;
            // When there are fewer forces than members, the extra members reuse the last force.
            // With forces [5, 10] and 4 members, members 2 and 3 both use 10.
            int lastForceIndex = forceCount > 0 ? forceCount - 1 : -1;

            // With no forces, the range stays [0, 1] and every value is 0. So t = 0 and all
            // members get the palette's first color.
            double normMin = 0.0;
            double normMax = 1.0;
            if (forceCount > 0)
            {
                // Use min/max of provided Forces
                normMin = double.PositiveInfinity;
                normMax = double.NegativeInfinity;
                for (int i = 0; i < forceCount; i++)
                {
                    double v = forces[i];
                    if (v < normMin) normMin = v;
                    if (v > normMax) normMax = v;
                }
                // Comparisons with NaN are false, so NaN values never update min or max. If every
                // value is NaN, or any value is infinite, the range falls back to [0, 1].
                if (double.IsNaN(normMin) || double.IsInfinity(normMin) || double.IsNaN(normMax) || double.IsInfinity(normMax))
                {
                    normMin = 0;
                    normMax = 1;
                }
                // Equal forces would make the divisor zero, so the range is widened by 1. With all
                // forces 4 the range is [4, 5], and every member gets t = 0.
                if (Math.Abs(normMax - normMin) < 1e-12)
                    normMax = normMin + 1.0;
            }

            int thicknessCount = useDisplayThickness && displayThickness != null ? displayThickness.Count : 0;
            // Exactly one value applies to every member. Two or more values are used per member.
            bool globalThickness = thicknessCount == 1;
            float globalThicknessValue = 1f;
            if (globalThickness)
            {
                globalThicknessValue = (float)displayThickness[0];
                if (globalThicknessValue < 0f) 
                    globalThicknessValue = 0f;
            }

            var bb = BoundingBox.Empty;
            for (int m = 0; m < memberCount; m++)
            {
                var (a, b) = pairs[m];
                Point3d pA = nodes[a];
                Point3d pB = nodes[b];

                var ln = new Line(pA, pB);

                _lines[m] = ln;

                // BoundingBox.Empty is not valid, so the first member seeds the box from its own
                // endpoints, and later members grow it.
                if (!bb.IsValid)
                    bb = new BoundingBox(pA, pB);
                else
                {
                    bb.Union(pA);
                    bb.Union(pB);
                }

                // Normalize the force value and fetch the color from the palette
                double v = (forceCount > 0) ? forces[Math.Min(m, lastForceIndex)] : 0.0;
                // With range [-10, 30] and v = 10, t = 20 / 40 = 0.5. Clamp01 then keeps t inside
                // [0, 1].
                double t = (v - normMin) / (normMax - normMin);
                t = PaletteUtils.Clamp01(t);
                _colors[m] = PaletteUtils.ColorFromPalette(paletteName, t);

                // Display thickness
                float raw;
                if (!useDisplayThickness || thicknessCount == 0)
                {
                    raw = 1.0f; // default
                }
                else if (globalThickness)
                {
                    raw = globalThicknessValue;
                }
                else
                {
                    // A per-member list shorter than the member count repeats its last value.
                    // Negative values become 0.
                    double ts = displayThickness[Math.Min(m, thicknessCount - 1)];
                    if (ts < 0)           
                        ts = 0;
                    raw = (float)ts;
                }
                // Math.Round rounds halves to even, so 2.5 gives 2 and 2.6 gives 3. The result is
                // then limited to 0..20 pixels, so 35 draws as 20.
                int thicknessPx = (int)Math.Round(raw);
                if (thicknessPx < 0)       
                    thicknessPx = 0;
                if (thicknessPx > 20)      
                    thicknessPx = 20;
                _thickness[m] = thicknessPx;
            }

            // The count is set only after every array slot has been filled, so drawing never reads
            // an unfilled entry.
            _count = memberCount;
            _bbox = bb.IsValid ? bb : BoundingBox.Empty;
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                // Returning Empty when nothing is cached keeps an invalid box out of the
                // viewport's clipping bounds.
                if (!_bbox.IsValid)
                    return BoundingBox.Empty;
                return _bbox;
            }
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Check if both inputs exist and contain data; otherwise return early
            if (Params.Input.Count < 2)
            {
                return;
            }
            var nodesParam = Params.Input[0];
            var memberNodesParam = Params.Input[1];

            // Live input data is checked at draw time. If either input is now empty, the cache is
            // reset and nothing is drawn, even before the next solve.
            if (nodesParam.VolatileDataCount == 0 || memberNodesParam.VolatileDataCount == 0)
            {
                _count = 0;
                _bbox = BoundingBox.Empty;
                return;
            }

            if (_count <= 0) return;

            for (int i = 0; i < _count; i++)
            {
                // Width is the clamped pixel value from _thickness[i].
                args.Display.DrawLine(_lines[i], _colors[i], _thickness[i]);
            }
        }

        /// <summary>
        /// The arrays are kept for reuse. Only the count and box are reset, and a count of zero is
        /// enough to stop drawing.
        /// </summary>
        private void ClearCache()
        {
            _count = 0;
            _bbox = BoundingBox.Empty;
        }

        /// <summary>
        /// Arrays are reallocated only when the member count changes. A new size discards all
        /// earlier contents of the three arrays together.
        /// </summary>
        private void EnsureCapacity(int n)
        {
            if (_lines.Length != n)
            {
                _lines = new Line[n];
                _colors = new Color[n];
                _thickness = new int[n];
            }
        }

        /// <summary>
        /// i and j are -1 whenever parsing fails. "3,5" and "3-5" give (3,5), "-1 2" is rejected by
        /// the sign check, and "1 2 3" fails the token count.
        /// </summary>
        private static bool TryParseMember(string s, out int i, out int j)
        {
            i = j = -1;
            if (string.IsNullOrWhiteSpace(s))
                return false;

            // A minus that does not follow a digit is a sign, so a negative index is rejected.
            for (int k = 0; k + 1 < s.Length; k++)
                if (s[k] == '-' && char.IsDigit(s[k + 1]) && (k == 0 || !char.IsDigit(s[k - 1]))) return false;

            // '-' between two indices counts as a separator, so "3-5" parses as (3,5).
            var seps = new[] { ' ', '\t', ',', ';', ':', '-', '/', '\\', '|' };
            var parts = s.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            // Exactly two tokens are required after separators are removed.
            if (parts.Length != 2)
                return false;

            // Invariant culture makes parsing independent of the user's locale. Values beyond int
            // range make TryParse fail, so the member is rejected.
            return int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out i)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out j);
        }

        /// <summary>
        /// Icon shown on the Grasshopper toolbar, loaded from the project resources.
        /// </summary>
        protected override Bitmap Icon => Properties.Resources.forces;
    }
}
