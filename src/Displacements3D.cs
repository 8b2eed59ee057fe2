/*
 * Builds a coloured tube mesh for each structural member and draws it in the viewport, colouring
 * each tube from the displacement magnitudes at its two nodes on a named palette. SolveInstance
 * reads nodes, 'a b' index strings, displacements, radii, a palette name and a side count, and
 * checks every index. It then maps magnitudes to node colours and fills the _meshes cache through
 * BuildPerMember and BuildTubeMesh. DrawViewportMeshes shades the cached meshes with their vertex
 * colours, DrawViewportWires overlays faint edges, and ClippingBox returns the box gathered from
 * the meshes. Both draw methods reset the cache when the node or member input has been emptied
 * since the last solve.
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
    public class Displacements3D : GH_Component
    {
        /// <summary>
        /// Number of slots in _meshes that the draw methods walk; slots within this count may be
        /// null for skipped members.
        /// </summary>
        private int _count;
        /// <summary>
        /// One mesh per member, indexed like the member list. A null entry marks a member that has
        /// no tube.
        /// </summary>
        private Mesh[] _meshes = Array.Empty<Mesh>();
        private BoundingBox _bbox = BoundingBox.Empty;

        public Displacements3D()
          : base("Displacement display 3D", "Disp3D",
                 "Fast 3D tube preview (mesh) with vertex colors based on nodal displacement magnitude",
                 "Diatom", "Display") { }

        public override Guid ComponentGuid => new Guid("BCB1A63C-6175-446B-AE25-C34A47A93E76");

        // Inputs:
        // 0 Nodes
        // 1 Member Nodes
        // 2 Displacements (optional)
        // 3 Radius (diameter-ish control) (optional)
        // 4 Palette (optional)
        // 5 Sides (optional)
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Nodes", "N", "Node positions (Point3d list, must be ordered consistently with MemberNodes indexing)", GH_ParamAccess.list);
            pManager.AddTextParameter("Member Nodes", "MN", "Indices of the start- and endpoints of members as 'a b' strings. Indices refer to combined [FN + S]", GH_ParamAccess.list);

            pManager.AddVectorParameter("Displacements", "D", "Nodal displacement vectors (Vector3d list, same length as Nodes). Color uses magnitude.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Radius", "R", "Tube radius per member: empty->1.0, length 1->replicate, length=members->use per member", GH_ParamAccess.list);

            pManager.AddTextParameter("Palette", "P", "Palette name. Default: NeonGreenRed. Options: Jet, Viridis, Turbo, Plasma, Inferno, BlueRed, Coolwarm, GreenRed, NeonGreenRed, BlueWhite, Grayscale", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Sides", "S", "Number of sides for tube mesh (6..24). Lower = faster. Default 8.", GH_ParamAccess.item);

            // Only nodes and members are required; SolveInstance supplies defaults for the four
            // others.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) { }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Inputs
            var nodesIn = new List<Point3d>();
            var membersTxt = new List<string>();
            var dispIn = new List<Vector3d>();
            var radIn = new List<double>();

            // Missing nodes or members empty the cache and expire the preview.
            if (!DA.GetDataList(0, nodesIn) || nodesIn.Count == 0)
            { ClearCache(); ExpirePreview(true); return; }
            if (!DA.GetDataList(1, membersTxt) || membersTxt.Count == 0)
            { ClearCache(); ExpirePreview(true); return; }

            DA.GetDataList(2, dispIn);
            DA.GetDataList(3, radIn);

            string palette = "NeonGreenRed";
            DA.GetData(4, ref palette);
            if (string.IsNullOrWhiteSpace(palette)) palette = "NeonGreenRed";

            // The side count is clamped to 6..24, so 3 becomes 6 and 40 becomes 24.
            int sides = 8;
            DA.GetData(5, ref sides);
            sides = Math.Max(6, Math.Min(24, sides));

            // Basic sizes
            int memberCount = membersTxt.Count;

            if (nodesIn.Count == 0 || memberCount == 0)
            {
                ClearCache();
                return;
            }

            // Parse member pairs
            var memberPairs = new (int i, int j)[memberCount];
            // Any bad or out-of-range pair stops the whole solve with an error and an empty cache.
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

            // Displacement magnitude per node
            var mag = new double[nodesIn.Count];
            if (dispIn != null && dispIn.Count > 0)
            {
                if (dispIn.Count != nodesIn.Count)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Displacements length ({dispIn.Count}) does not match Nodes length ({nodesIn.Count}). " +
                        "Will use last value for missing entries and ignore extras.");
                }

                // A short displacement list repeats its last vector for the remaining nodes; with
                // no list, all magnitudes stay 0.
                int last = Math.Max(0, dispIn.Count - 1);
                for (int n = 0; n < nodesIn.Count; n++)
                {
                    var v = dispIn[Math.Min(n, last)];
                    mag[n] = v.Length;
                }
            }

            // Range & normalize
            double minV = double.PositiveInfinity, maxV = double.NegativeInfinity;
            for (int k = 0; k < mag.Length; k++)
            {
                var v = mag[k];
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
            }
            // If every magnitude is NaN, neither comparison above fires and the bounds stay
            // infinite. An infinite vector length also lands here. In either case the scale falls
            // back to 0..1.
            if (double.IsNaN(minV) || double.IsInfinity(minV) || double.IsNaN(maxV) || double.IsInfinity(maxV))
            {
                minV = 0.0; maxV = 1.0;
            }

            // Magnitudes 1, 3 and 5 give minV 1, range 4 and t = 0, 0.5 and 1. Equal magnitudes
            // give range 1 and t = 0 everywhere.
            double range = maxV - minV;
            if (Math.Abs(range) < 1e-12) range = 1.0;

            var baseColors = new Color[nodesIn.Count];
            for (int k = 0; k < nodesIn.Count; k++)
            {
                double t = (mag[k] - minV) / range;
                t = PaletteUtils.Clamp01(t);
                baseColors[k] = PaletteUtils.ColorFromPalette(palette, t);
            }

            // Radius per member (recycle rule same as Displacements)
            var radius = BuildPerMember(radIn, memberCount, 1.0, "Radius");

            // Cache build
            EnsureCapacity(memberCount);

            // The box grows from each built mesh's accurate bounding box, so it includes the tube
            // radius; skipped members add nothing.
            var bb = BoundingBox.Empty;
            for (int k = 0; k < memberCount; k++)
            {
                var (i, j) = memberPairs[k];
                Point3d a = nodesIn[i];
                Point3d b = nodesIn[j];

                // Negative radii are clamped here because BuildPerMember copies input values
                // unchanged.
                double r = Math.Max(0.0, radius[k]);
                Vector3d axis = b - a;
                double len = axis.Length;
                // A member with coincident endpoints or zero radius keeps a null slot. It still
                // counts in _count, and the draw loops skip it.
                if (len < 1e-9 || r <= 0.0)
                {
                    _meshes[k] = null;
                    continue;
                }
                // BuildTubeMesh needs the unit axis to build its cross-section basis.
                axis /= len;

                Color cA = baseColors[i];
                Color cB = baseColors[j];

                // Caps are never requested here, so every tube is open at both ends.
                var m = BuildTubeMesh(a, b, axis, r, sides, cA, cB, capEnds: false); // cap false by default speed
                _meshes[k] = m;

                // BuildTubeMesh returns null when it cannot form a basis. Such a slot stays null,
                // is left out of the box and is skipped when drawing.
                if (m != null && m.IsValid)
                {
                    var mb = m.GetBoundingBox(true);
                    if (!bb.IsValid) bb = mb;
                    else bb.Union(mb);
                }
            }

            // _count is set once every slot has been rewritten or set to null.
            _count = memberCount;
            _bbox = bb.IsValid ? bb : BoundingBox.Empty;

            // No component output needed here
        }

        public override BoundingBox ClippingBox => _bbox.IsValid ? _bbox : BoundingBox.Empty;

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (Params.Input.Count < 2) return;
            var nodesParam = Params.Input[0];
            var memberParam = Params.Input[1];

            // If nodes or members were removed since the last solve, the cache is cleared so old
            // tubes disappear.
            if (nodesParam.VolatileDataCount == 0 ||
                memberParam.VolatileDataCount == 0)
            {
                _count = 0;
                _bbox = BoundingBox.Empty;
                return;
            }

            if (_count <= 0) return;

            for (int k = 0; k < _count; k++)
            {
                var m = _meshes[k];
                if (m == null) continue;
                // False-colour drawing uses the per-vertex colours set in BuildTubeMesh, so each
                // tube shades from cA at its start ring to cB at its end ring.
                args.Display.DrawMeshFalseColors(m);
            }
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Params.Input.Count < 2) return;
            var nodesParam = Params.Input[0];
            var memberParam = Params.Input[1];

            // This pass repeats the stale-input check, so it also stops when an input is emptied.
            if (nodesParam.VolatileDataCount == 0 ||
                memberParam.VolatileDataCount == 0)
            {
                _count = 0;
                _bbox = BoundingBox.Empty;
                return;
            }

            if (_count <= 0) return;

            // Keep it soft: edges tiny.
            for (int k = 0; k < _count; k++)
            {
                var m = _meshes[k];
                if (m == null) continue;
                // Edges use black at alpha 60, so they outline facets without hiding the colours.
                args.Display.DrawMeshWires(m, System.Drawing.Color.FromArgb(60, 0, 0, 0));
            }
        }

        /// <summary>
        /// Hides the preview by zeroing the count and the box. The mesh array keeps its size and
        /// its old meshes until the next solve overwrites them.
        /// </summary>
        private void ClearCache()
        {
            _count = 0;
            _bbox = BoundingBox.Empty;
        }

        private void EnsureCapacity(int n)
        {
            // A new array is made only when the member count changes; otherwise the next solve
            // overwrites each slot or sets it to null.
            if (_meshes.Length != n)
                _meshes = new Mesh[n];
        }

        private static bool TryParseMember(string s, out int i, out int j)
        {
            i = j = -1;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // A minus that does not follow a digit is a sign, so a negative index is rejected.
            for (int k = 0; k + 1 < s.Length; k++)
                if (s[k] == '-' && char.IsDigit(s[k + 1]) && (k == 0 || !char.IsDigit(s[k - 1]))) return false;
            // The separators match those in Displacements, so "3,7", "3-7" and "3 7" all give (3,
            // 7).
            char[] seps = new[] { ' ', '\t', ',', ';', ':', '-', '/', '\\', '|' };
            var parts = s.Split(seps, StringSplitOptions.RemoveEmptyEntries);
            // Exactly two parts are needed, and each must parse as an invariant-culture int.
            if (parts.Length != 2) return false;
            return int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out i)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out j);
        }

        // Same "broadcast/recycle" rule as Displacements
        private static double[] BuildPerMember(List<double> input, int n, double defaultValue, string nameForWarnings)
        {
            // Broadcast rule: empty input gives defaultValue everywhere, one value is shared by
            // all, and a full list maps one to one. Any other length is padded with its last
            // value. Values are copied without clamping.
            var arr = new double[n];
            if (input == null || input.Count == 0)
            {
                for (int k = 0; k < n; k++) arr[k] = defaultValue;
                return arr;
            }
            if (input.Count == 1)
            {
                double common = input[0];
                for (int k = 0; k < n; k++) arr[k] = common;
                return arr;
            }
            if (input.Count == n)
            {
                for (int k = 0; k < n; k++) arr[k] = input[k];
                return arr;
            }

            // Example: n = 5 with {0.5, 1, 2} gives 0.5, 1, 2, 2, 2. A list longer than n is cut
            // off after n values.
            int last = input.Count - 1;
            for (int k = 0; k < n; k++) arr[k] = input[Math.Min(k, last)];
            return arr;
        }

        /// <summary>
        /// Builds a faceted tube mesh with 2 rings (A ring + B ring), no caps by default.
        /// Vertex colors blend along axis between cA (at A ring) and cB (at B ring).
        /// </summary>
        private static Mesh BuildTubeMesh(
            Point3d a, Point3d b, Vector3d axisUnit,
            double radius, int sides,
            Color cA, Color cB,
            bool capEnds)
        {
            // Build orthonormal basis (e1, e2) for circle plane, perpendicular to axis
            Vector3d up = Math.Abs(axisUnit.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.XAxis;
            // The helper vector is Z unless the axis is nearly parallel to Z (|Z| at least 0.9).
            // In that case X is used, so the cross product stays well away from zero.
            Vector3d e1 = Vector3d.CrossProduct(axisUnit, up);
            // If the product still cannot be unitized, Y is tried. Null is returned when that also
            // fails, and the caller treats null as no tube.
            if (!e1.Unitize())
            {
                up = Vector3d.YAxis;
                e1 = Vector3d.CrossProduct(axisUnit, up);
                if (!e1.Unitize()) return null;
            }
            // e1 and e2 are both perpendicular to the axis and to each other, so together they
            // span the circle plane.
            Vector3d e2 = Vector3d.CrossProduct(axisUnit, e1);
            if (!e2.Unitize()) return null;

            var mesh = new Mesh();
            // Two ring vertices per side, plus two centre vertices when caps are built.
            mesh.Vertices.Capacity = (sides * 2) + (capEnds ? 2 : 0);
            // Only the side quads are reserved here; cap triangles grow the list beyond this.
            mesh.Faces.Capacity = sides; // side quads count (each quad+cap faces adds more), fine

            // Create A-ring and B-ring vertices
            for (int i = 0; i < sides; i++)
            {
                // Vertices are interleaved: side i puts its A-ring point at index 2i and its
                // B-ring point at 2i+1, both at the same angle. The two rings are therefore
                // identical circles offset along the axis. With 8 sides, i = 2 sits at a quarter
                // turn.
                double ang = 2.0 * Math.PI * i / sides;
                double ca = Math.Cos(ang);
                double sa = Math.Sin(ang);

                Vector3d radial = (ca * e1 + sa * e2) * radius;
                Point3d vA = a + radial;
                Point3d vB = b + radial;

                mesh.Vertices.Add(vA);
                mesh.Vertices.Add(vB);

                // Vertex colors: ring A gets cA, ring B gets cB
                mesh.VertexColors.Add(cA);
                mesh.VertexColors.Add(cB);
            }

            // Side quads: (A_i, A_{i+1}, B_{i+1}, B_i) -> 4 indices
            for (int i = 0; i < sides; i++)
            {
                int i0 = 2 * i;
                int i1 = 2 * i + 1;
                // The modulo closes the ring: with 8 sides, i = 7 joins vertices 14 and 15 back to
                // 0 and 1.
                int n0 = 2 * ((i + 1) % sides);
                int n1 = n0 + 1;

                // Face as quad (Mesh supports quad in Faces.AddFace(a,b,c,d))
                mesh.Faces.AddFace(i0, n0, n1, i1);
            }

            // Optional cap (kept off by default for speed)
            if (capEnds)
            {
                // The centres land at indices 2*sides and 2*sides+1, after all ring vertices. They
                // take the end colours, so each cap matches its ring.
                int cA0 = mesh.Vertices.Add(a);
                int cB0 = mesh.Vertices.Add(b);
                mesh.VertexColors.Add(cA);
                mesh.VertexColors.Add(cB);

                for (int i = 0; i < sides; i++)
                {
                    // Each step adds one triangle to each cap fan. A1/A0 and B0/B1 are listed in
                    // opposite order, so the two caps are wound in opposite directions.
                    int i1 = (i + 1) % sides;
                    int A0 = 2 * i;
                    int A1 = 2 * i1;
                    int B0 = 2 * i + 1;
                    int B1 = 2 * i1 + 1;

                    // faces (fan)
                    mesh.Faces.AddFace(cA0, A1, A0);
                    mesh.Faces.AddFace(cB0, B0, B1);
                }
            }

            // Normals are computed after every face has been added, so shading follows the final
            // faces.
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        #region Icon
        protected override System.Drawing.Bitmap Icon => Properties.Resources.displacement;
        #endregion
    }
}
