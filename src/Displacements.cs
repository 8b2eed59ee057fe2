/*
 * Draws each structural member as a straight line whose colour runs from its start node's colour
 * to its end node's colour. A node's colour comes from the length of its displacement vector,
 * mapped onto a named palette. SolveInstance reads nodes, 'a b' index strings, displacements,
 * thicknesses and a palette name, checks every index, and fills parallel cache arrays of lines,
 * two-stop gradients and widths. DrawViewportWires replays that cache each frame, and ClippingBox
 * reports the box gathered from the member endpoints. ClearCache and EnsureCapacity keep the
 * arrays allocated, so a solve with an unchanged member count reallocates nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace Diatom
{
    public class Displacements : GH_Component
    {
        /// <summary>
        /// Number of cache entries DrawViewportWires walks. Setting it to 0 hides the preview but
        /// keeps the arrays, so it can be smaller than the array lengths.
        /// </summary>
        private int _count;
        /// <summary>
        /// _lines, _stops and _thicknessPerLine are parallel: entry k of each describes member k,
        /// and EnsureCapacity always resizes them together.
        /// </summary>
        private Line[] _lines = Array.Empty<Line>();
        /// <summary>
        /// Each inner array holds exactly two stops: position 0 for the start node colour and
        /// position 1 for the end node colour.
        /// </summary>
        private Rhino.Display.ColorStop[][] _stops = Array.Empty<Rhino.Display.ColorStop[]>();
        private float[] _thicknessPerLine = Array.Empty<float>();
        private BoundingBox _bbox = BoundingBox.Empty;
        /// <summary>
        /// The same one-element array is reused for every member in every frame, so drawing
        /// allocates nothing per line.
        /// </summary>
        private readonly Line[] _singleLine = new Line[1]; // pre-alloc for DrawGradientLines

        public Displacements()
          : base("Displacement display", "Disp",
                "Visualization of member gradients based on nodal displacement magnitudes",
                "Diatom", "Display") { }

        public override Guid ComponentGuid => new Guid("6F44BF4C-520A-4BD0-93E3-BF4914066E5E");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Order:
            // 0 Nodes, 1 Member Nodes, 2 Displacements, 3 Thickness (optional), 4 Palette (optional)
            pManager.AddPointParameter("Nodes", "N", "Node positions (Point3d list, must be ordered consistently with MemberNodes indexing)", GH_ParamAccess.list);
            pManager.AddTextParameter("Member Nodes", "MN", "Indices of the start- and endpoints of members as 'a b' strings. Indices refer to combined [FN + S]", GH_ParamAccess.list);

            pManager.AddVectorParameter("Displacements", "D", "Nodal displacement vectors (Vector3d list, same length as Nodes). Color uses magnitude.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Thickness", "T", "Thickness per member: empty->1.0, length 1->replicate, length=members->use per member", GH_ParamAccess.list);

            pManager.AddTextParameter("Palette", "P", "Palette name. Default: NeonGreenRed. Options: Jet, Viridis, Turbo, Plasma, Inferno, BlueRed, Coolwarm, GreenRed, NeonGreenRed, BlueWhite, Grayscale", GH_ParamAccess.item);

            // Only Nodes and Member Nodes are required; the other three may be left unconnected,
            // and SolveInstance supplies their defaults.
            pManager[4].Optional = true;
            pManager[3].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // No outputs needed; display-only
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Inputs (order matches registration)
            var nodesIn = new List<Point3d>();
            var membersTxt = new List<string>();
            var dispIn = new List<Vector3d>();
            var thickIn = new List<double>();

            // Required
            if (!DA.GetDataList(0, nodesIn) || nodesIn.Count == 0)
            { ClearCache(); ExpirePreview(true); return; }
            // The cache is left as it is here. DrawViewportWires sees the empty member input on
            // its next pass and resets _count and _bbox itself.
            if (!DA.GetDataList(1, membersTxt) || membersTxt.Count == 0)
            { RhinoDoc.ActiveDoc?.Views.Redraw(); Instances.ActiveCanvas?.Invalidate(); return; }

            // Optional
            DA.GetDataList(2, dispIn);
            DA.GetDataList(3, thickIn);

            // NeonGreenRed is kept when the Palette input is empty, and a blank or whitespace name
            // also falls back to it.
            string palette = "NeonGreenRed";
            DA.GetData(4, ref palette);
            if (string.IsNullOrWhiteSpace(palette)) palette = "NeonGreenRed";

            // Basic sizes
            int memberCount = membersTxt.Count;

            // Validate members & parse indexs
            if (nodesIn.Count == 0 || memberCount == 0)
            {
                ClearCache();
                return;
            }
            // Parse member pairs into (i,j) ints (0-based)
            var memberPairs = new (int i, int j)[memberCount];
            // Any malformed or out-of-range pair aborts the whole solve with an error and an empty
            // cache; valid members are not drawn on their own. With five nodes, "2 5" fails
            // because index 5 is not below 5.
            for (int k = 0; k < memberCount; k++)
            {
                if (!TryParseMember(membersTxt[k], out int mi, out int mj))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"MemberNodes[{k}]=\"{membersTxt[k]}\" is invalid. Expected two integers like \"0 1\".");
                    ClearCache(); return;
                }
                if (mi < 0 || mj < 0 || mi >= nodesIn.Count || mj >= nodesIn.Count)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"MemberNodes[{k}] references out-of-range node index. Nodes count = {nodesIn.Count}, got ({mi},{mj}).");
                    ClearCache(); return;
                }
                memberPairs[k] = (mi, mj);
            }

            // ------ Displacement magnitudes per node (node-wise scal) ------
            var mag = new double[nodesIn.Count];
            // With no displacements every magnitude stays 0, so the range below becomes 1 and
            // every node gets the palette colour at t = 0.
            if (dispIn != null && dispIn.Count > 0)
            {
                if (dispIn.Count != nodesIn.Count)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Displacements length ({dispIn.Count}) does not match Nodes length ({nodesIn.Count}). " +
                        "Will use last value for missing entries and ignore extras.");
                }

                // A short list is padded with its last entry. For four nodes and two vectors,
                // nodes 2 and 3 both use dispIn[1]; extra vectors are never read.
                int last = Math.Max(0, dispIn.Count - 1);
                for (int n = 0; n < nodesIn.Count; n++)
                {
                    var v = dispIn[Math.Min(n, last)];
                    mag[n] = v.Length;
                }
            }

            // Range & normalize
            double minV = double.PositiveInfinity, maxV = double.NegativeInfinity;
            // Magnitudes are mapped linearly between their own minimum and maximum, so the colour
            // scale is relative to this data set. Magnitudes 2, 5 and 8 give t = 0, 0.5 and 1.
            for (int k = 0; k < mag.Length; k++)
            {
                var v = mag[k];
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
            }
            double range = maxV - minV;
            // When every node moves the same amount, the range becomes 1 and every t is 0.
            if (Math.Abs(range) < 1e-12) range = 1.0; // avoid div by zero

            var baseColors = new Color[nodesIn.Count];
            for (int k = 0; k < nodesIn.Count; k++)
            {
                double t = (mag[k] - minV) / range;
                t = PaletteUtils.Clamp01(t);
                baseColors[k] = PaletteUtils.ColorFromPalette(palette, t);
            }

            // ---------- thickness ----------
            var thick = new float[memberCount];
            // Thickness follows a broadcast rule. No input gives 1 for every member, one value is
            // shared by all, a full list maps one to one, and any other length is padded with its
            // last value. Each branch that reads input turns negative values into 0.
            if (thickIn == null || thickIn.Count == 0)
            {
                for (int k = 0; k < memberCount; k++) thick[k] = 1.0f;
            }
            else if (thickIn.Count == 1)
            {
                float common = (float)Math.Max(0.0, thickIn[0]);
                for (int k = 0; k < memberCount; k++) thick[k] = common;
            }
            else if (thickIn.Count == memberCount)
            {
                for (int k = 0; k < memberCount; k++) thick[k] = (float)Math.Max(0.0, thickIn[k]);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Thickness length ({thickIn.Count}) does not match MemberNodes length ({memberCount}). " +
                    "Will use last thickness value for remaining members.");
                // Example: three members with thicknesses {2, 0.5} give 2, 0.5, 0.5.
                int last = thickIn.Count - 1;
                for (int k = 0; k < memberCount; k++) thick[k] = (float)Math.Max(0.0, thickIn[Math.Min(k, last)]);
            }

            // FAST CACHE
            EnsureCapacity(memberCount);

            var bb = BoundingBox.Empty;
            for (int k = 0; k < memberCount; k++)
            {
                var (i, j) = memberPairs[k];
                Point3d a = nodesIn[i], b = nodesIn[j];
                var ln = new Line(a, b);
                _lines[k] = ln;

                // The box starts from the first member's two endpoints and grows with every later
                // endpoint, so it holds line endpoints only.
                if (!bb.IsValid) bb = new BoundingBox(a, b);
                else { bb.Union(a); bb.Union(b); }

                var ca = baseColors[i]; // color by start node
                var cb = baseColors[j]; // color by end node
                // The stop array is reused in place; only its two entries are replaced.
                var stop = _stops[k];
                stop[0] = new Rhino.Display.ColorStop(ca, 0);
                stop[1] = new Rhino.Display.ColorStop(cb, 1);

                _thicknessPerLine[k] = thick[k];
            }
            // _count is set once all memberCount entries hold fresh data.
            _count = memberCount;
            _bbox = bb.IsValid ? bb : BoundingBox.Empty;

            // No component output needed here
        }

        /// <summary>
        /// Returns the box from the last solve, or an empty box after ClearCache or after the draw
        /// method has found an input emptied.
        /// </summary>
        public override BoundingBox ClippingBox => _bbox.IsValid ? _bbox : BoundingBox.Empty;

        // FAST per-frame drawing: soft gradient wires
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // The guard and the two lookups below read the live input parameters, not the cache.
            if (Params.Input.Count < 2) return;
            var nodesParam = Params.Input[0];
            var memberParam = Params.Input[1];

            // If nodes or members have been removed since the last solve, the cache is dropped
            // here so stale lines are not drawn.
            if (nodesParam.VolatileDataCount == 0 ||
                memberParam.VolatileDataCount == 0)
            {
                _count = 0;
                _bbox = BoundingBox.Empty;
                return;
            }

            if (_count <= 0) return;

            // Soft gradient per member with its own thickness width, non-screen space
            for (int k = 0; k < _count; k++)
            {
                // Each member gets its own call because width and stops differ per member. The
                // gradient runs from the line's start to its end.
                _singleLine[0] = _lines[k];
                args.Display.DrawGradientLines(
                    _singleLine,
                    _thicknessPerLine[k],
                    _stops[k],
                    _singleLine[0].From,
                    _singleLine[0].To,
                    true, // occlude: respects depth test
                    1f
                );
            }
        }

        /// <summary>
        /// Hides the preview by zeroing the count and the box. The arrays keep their size, so the
        /// next solve with the same member count reallocates nothing.
        /// </summary>
        private void ClearCache()
        {
            _count = 0;
            _bbox = BoundingBox.Empty;
            // keep capacity, no realloc
        }

        private void EnsureCapacity(int n)
        {
            // Arrays are replaced when the length differs in either direction, so their length
            // always equals the last memberCount. Each new _stops array gets a fresh two-slot
            // inner array per member.
            if (_lines.Length != n)
            {
                _lines = new Line[n];
                _stops = new Rhino.Display.ColorStop[n][];
                _thicknessPerLine = new float[n];
                for (int k = 0; k < n; k++)
                    _stops[k] = new Rhino.Display.ColorStop[2];
            }
        }

        /// <summary>
        /// The split accepts several separators, so "3 7", "3,7" and "3-7" all give (3, 7). Because
        /// '-' is a separator, a minus that does not follow a digit is taken as a sign and "-1 2" is
        /// rejected.
        /// </summary>
        private static bool TryParseMember(string s, out int i, out int j)
        {
            i = j = -1;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // The sign check runs before splitting. "3-7" passes because the minus follows a
            // digit, while "-1 2" and "3 -7" fail. A minus that is not followed by a digit is left
            // to the split.
            for (int k = 0; k + 1 < s.Length; k++)
                if (s[k] == '-' && char.IsDigit(s[k + 1]) && (k == 0 || !char.IsDigit(s[k - 1]))) return false;
            char[] seps = new[] { ' ', '\t', ',', ';', ':', '-', '/', '\\', '|' };
            var parts = s.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            // Exactly two pieces are required, so "1", "1 2 3" and ", ," are all rejected. A part
            // too large for an int makes TryParse fail.
            if (parts.Length != 2) return false;
            return int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out i)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out j);
        }

        #region Icon
        // Custom icon
        protected override System.Drawing.Bitmap Icon => Properties.Resources.displacement;

        #endregion
    }
}
