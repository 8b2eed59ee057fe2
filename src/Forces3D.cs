/*
 * Builds a coloured tube mesh between two points for each member and draws the tubes in the Rhino
 * viewport as a preview; the component has no outputs. SolveInstance parses the member index pairs
 * and resolves one radius and one force value per member. It maps each force onto the palette
 * range, then caches the resulting meshes and their combined bounding box in fields. The draw
 * overrides only read that cache: they draw the first _count meshes shaded by vertex colour, then
 * as faint wires. They also zero the count when either required input holds no data. ClippingBox
 * reports the cached box so the tubes are not clipped.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace Diatom
{
    public class Forces3D : GH_Component
    {
        /// <summary>
        /// Number of entries in _meshes that the draw methods read. It is set only after a solve
        /// gets through parsing, and is reset to zero by ClearCache or by the draw methods when
        /// inputs are empty.
        /// </summary>
        private int _count;
        /// <summary>
        /// One mesh per member, in member order. An entry is null for a zero-length or zero-radius
        /// member, or when BuildTubeMesh returns null. The array is reused across solves while the
        /// member count stays the same.
        /// </summary>
        private Mesh[] _meshes = Array.Empty<Mesh>();
        /// <summary>
        /// Union of the boxes of all valid tubes built in the last solve, or Empty when none was
        /// built.
        /// </summary>
        private BoundingBox _bbox = BoundingBox.Empty;

        public Forces3D() : base(
            "Force display 3D",
            "F3D",
            "Fast 3D tube preview (mesh) with colors based on per-member force values",
            "Diatom",
            "Display")
        { }

        public override Guid ComponentGuid => new Guid("979BCD34-3D95-4CCA-ADF9-E2035A4DFCAA");


        /// <summary>
        /// Nodes and Member Nodes are required; Forces, Radius, Palette and Sides are optional and
        /// fall back to defaults in SolveInstance.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter(
                "Nodes", "N",
                "Node positions (Point3d list, must be ordered consistently with MemberNodes indexing)",
                GH_ParamAccess.list);

            pManager.AddTextParameter(
                "Member Nodes", "MN",
                "Indices of the start- and endpoints of members as 'a b' strings. Indices refer to combined [FN + S]",
                GH_ParamAccess.list);

            pManager.AddNumberParameter(
                "Forces", "F",
                "Force value per member (used for color mapping)",
                GH_ParamAccess.list);

            pManager.AddNumberParameter(
                "Radius", "R",
                "Tube radius per member: empty->1.0, length 1->replicate, length=members->use per member",
                GH_ParamAccess.list);

            pManager.AddTextParameter(
                "Palette", "P",
                "Palette name. Default: Jet. Options: Jet, Viridis, Turbo, Plasma, Inferno, BlueRed, Coolwarm, GreenRed, NeonGreenRed, BlueWhite, Grayscale",
                GH_ParamAccess.item);

            pManager.AddIntegerParameter(
                "Sides", "S",
                "Number of sides for tube mesh (6..24). Lower = faster. Default 8.",
                GH_ParamAccess.item);

            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // No outputs needed (preview-only component).
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var nodes = new List<Point3d>();
            var memberNodes = new List<string>();
            var forces = new List<double>();
            var radii = new List<double>();

            // Missing nodes or members clear the cache and request a redraw, so the previous tubes
            // disappear at once instead of lingering.
            if (!DA.GetDataList(0, nodes) || nodes.Count == 0) { ClearCache(); ExpirePreview(redraw: true); return; }
            if (!DA.GetDataList(1, memberNodes) || memberNodes.Count == 0) { ClearCache(); ExpirePreview(redraw: true); return; }

            // Both lists may be empty. Empty forces colour every tube at t = 0, and empty radii
            // fall back to 1.0 through BuildPerMember.
            DA.GetDataList(2, forces);
            DA.GetDataList(3, radii);

            string paletteRaw = "jet";
            DA.GetData(4, ref paletteRaw);
            if (string.IsNullOrWhiteSpace(paletteRaw))
                paletteRaw = "jet";

            int sides = 8;
            DA.GetData(5, ref sides);
            // Example: an input of 3 becomes 6 and 40 becomes 24, which caps each tube at 48
            // vertices.
            sides = Math.Max(6, Math.Min(24, sides)); // safety clamp

            int memberCount = memberNodes.Count;
            if (nodes.Count == 0 || memberCount == 0)
            {
                ClearCache();
                return;
            }

            // Parse member node indices once
            var members = new (int i, int j)[memberCount];
            // Any bad entry aborts the whole solve and clears the cache, so no partial set of
            // tubes is drawn. Checking the range here is what lets the mesh loop index nodes
            // without further checks.
            for (int k = 0; k < memberCount; k++)
            {
                if (!TryParseMember(memberNodes[k], out int i, out int j))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"MemberNodes[{k}]=\"{memberNodes[k]}\" is invalid. Expected two integers like \"0 1\".");
                    ClearCache();
                    return;
                }
                if (i < 0 || j < 0 || i >= nodes.Count || j >= nodes.Count)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"MemberNodes[{k}] references out-of-range node index. Nodes count = {nodes.Count}, got ({i},{j}).");
                    ClearCache();
                    return;
                }
                members[k] = (i, j);
            }

            // Per-member values (1:1 semantics with fallback)
            double[] r = BuildPerMember(radii, memberCount, defaultValue: 1.0);

            // Color mapping always 0..1 based on Forces
            int forceCount = forces?.Count ?? 0;
            // A Forces list shorter than the member count reuses its last value for the remaining
            // members, the same fallback BuildPerMember applies to radii; -1 marks an empty list.
            int lastForceIndex = (forceCount > 0) ? forceCount - 1 : -1;

            // The minimum and maximum over all forces define the colour range. An infinite value,
            // or an all-NaN list that leaves the bounds at their infinite start values, resets the
            // range to 0..1.
            double minF = 0.0, maxF = 1.0;
            if (forceCount > 0)
            {
                minF = double.PositiveInfinity;
                maxF = double.NegativeInfinity;
                for (int k = 0; k < forceCount; k++)
                {
                    double v = forces[k];
                    if (v < minF) minF = v;
                    if (v > maxF) maxF = v;
                }
                if (double.IsNaN(minF) || double.IsInfinity(minF) || double.IsNaN(maxF) || double.IsInfinity(maxF))
                {
                    minF = 0.0; maxF = 1.0;
                }
                // A flat range would divide by zero below. Widening it by 1 maps every equal force
                // to t = 0.
                if (Math.Abs(maxF - minF) < 1e-12)
                {
                    maxF = minF + 1.0;
                }
            }

            // Reallocate cache arrays only when count changes
            EnsureCapacity(memberCount);

            // Starts Empty; the first valid tube box replaces it instead of being unioned into an
            // invalid box.
            BoundingBox bboxUnion = BoundingBox.Empty;

            for (int idx = 0; idx < memberCount; idx++)
            {
                var (i, j) = members[idx];

                Point3d a = nodes[i];
                Point3d b = nodes[j];

                // Negative radii become 0 and are skipped together with near-zero-length members,
                // leaving a null slot.
                double radius = Math.Max(0.0, r[idx]);

                Vector3d axis = b - a;
                double len = axis.Length;
                if (len < 1e-9 || radius <= 0.0)
                {
                    _meshes[idx] = null;
                    continue;
                }

                // BuildTubeMesh builds its perpendicular basis from a unit axis.
                axis /= len;

                // Example: forces [10, 20, 40] give minF 10 and maxF 40, so member 1 maps to (20 −
                // 10) / 30 ≈ 0.33. A fourth member reuses the force 40 and gets t = 1.
                double tRaw = (lastForceIndex >= 0) ? (forces[Math.Min(idx, lastForceIndex)] - minF) / (maxF - minF) : 0.0;
                double t = PaletteUtils.Clamp01(tRaw);
                Color col = PaletteUtils.ColorFromPalette(paletteRaw, t);

                // Build tube mesh: per-ring vertex colors, no extra materials
                Mesh mesh = BuildTubeMesh(
                    start: a,
                    end: b,
                    axisUnit: axis,
                    radius: radius,
                    sides: sides,
                    cA: col,
                    cB: col,
                    capEnds: false); // capless is faster

                // Stored even when null, so slot idx always belongs to member idx.
                _meshes[idx] = mesh;

                // Only valid meshes contribute to the clipping box.
                if (mesh != null && mesh.IsValid)
                {
                    BoundingBox bb = mesh.GetBoundingBox(accurate: true);
                    if (!bboxUnion.IsValid) bboxUnion = bb;
                    else bboxUnion.Union(bb);
                }
            }

            // _meshes was sized to exactly memberCount by EnsureCapacity, so the draw loops stay
            // in bounds.
            _count = memberCount;
            _bbox = bboxUnion.IsValid ? bboxUnion : BoundingBox.Empty;
        }

        /// <summary>
        /// Returns Empty until a solve has built at least one valid tube.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                if (!_bbox.IsValid) return BoundingBox.Empty;
                return _bbox;
            }
        }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            // If either required input has gone empty, the cache is cleared here as well as in
            // SolveInstance, so stale tubes are not drawn.
            if (Params.Input.Count < 2) return;
            var nodes = Params.Input[0];
            var memberNodes = Params.Input[1];

            if (nodes.VolatileDataCount == 0 || memberNodes.VolatileDataCount == 0)
            {
                _count = 0;
                _bbox = BoundingBox.Empty;
                return;
            }

            if (_count <= 0) return;

            for (int i = 0; i < _count; i++)
            {
                // DrawMeshFalseColors shades by the per-vertex colours set in BuildTubeMesh, not
                // by a material.
                Mesh m = _meshes[i];
                if (m != null)
                    args.Display.DrawMeshFalseColors(m); // uses mesh VertexColors
            }
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Faint outlines to help visibility
            if (Params.Input.Count < 2) return;
            var nodes = Params.Input[0];
            var memberNodes = Params.Input[1];
            if (nodes.VolatileDataCount == 0 || memberNodes.VolatileDataCount == 0)
            {
                _count = 0;
                _bbox = BoundingBox.Empty;
                return;
            }
            if (_count <= 0) return;

            // Black at alpha 60 of 255, so the wires only slightly darken the tube edges.
            Color dark = Color.FromArgb(60, 0, 0, 0);
            for (int i = 0; i < _count; i++)
            {
                Mesh m = _meshes[i];
                if (m != null)
                    args.Display.DrawMeshWires(m, dark);
            }
        }


        /// <summary>
        /// Leaves _meshes allocated; zeroing _count alone hides the tubes, and the next solve
        /// rewrites every slot it uses.
        /// </summary>
        private void ClearCache()
        {
            _count = 0;
            _bbox = BoundingBox.Empty;
        }

        /// <summary>
        /// Keeps the old array when the length matches, since the member loop rewrites every slot,
        /// null or not.
        /// </summary>
        private void EnsureCapacity(int n)
        {
            if (_meshes.Length != n)
                _meshes = new Mesh[n];
        }

        /// <summary>
        /// Returns true only for exactly two integers, parsed with invariant culture; i and j stay
        /// -1 on any early failure. Examples: "-3 5" fails the sign check, "12;4" gives (12, 4),
        /// and "1 2 3" fails the part count.
        /// </summary>
        private static bool TryParseMember(string s, out int i, out int j)
        {
            i = j = -1;
            if (string.IsNullOrWhiteSpace(s)) return false;

            // A minus that does not follow a digit is a sign, so a negative index is rejected.
            for (int k = 0; k + 1 < s.Length; k++)
                if (s[k] == '-' && char.IsDigit(s[k + 1]) && (k == 0 || !char.IsDigit(s[k - 1]))) return false;

            // Any of these characters separates the two indices, so "3-7" and "3,7" parse like "3
            // 7".
            char[] sep = new char[] { ' ', '\t', ',', ';', ':', '-', '/', '\\', '|' };
            var parts = s.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            // A single number or three or more numbers reject the entry.
            if (parts.Length != 2) return false;

            return int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out i)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out j);
        }

        /// <summary>
        /// Per-member semantics: empty->defaultValue, 1->replicate, count==n->use, else last value reuse.
        /// </summary>
        private static double[] BuildPerMember(List<double> input, int n, double defaultValue)
        {
            // Example of the mismatched case: input [2, 3] with n = 4 yields [2, 3, 3, 3], and
            // input [5, 6, 7] with n = 2 yields [5, 6], keeping only the first n values.
            var arr = new double[n];

            if (input == null || input.Count == 0)
            {
                for (int i = 0; i < n; i++) arr[i] = defaultValue;
                return arr;
            }
            if (input.Count == 1)
            {
                double v = input[0];
                for (int i = 0; i < n; i++) arr[i] = v;
                return arr;
            }
            if (input.Count == n)
            {
                for (int i = 0; i < n; i++) arr[i] = input[i];
                return arr;
            }

            // Mismatch > 1: reuse last
            int last = input.Count - 1;
            for (int i = 0; i < n; i++)
                arr[i] = input[Math.Min(i, last)];

            return arr;
        }

        /// <summary>
        /// Returns a cylinder whose ring vertices alternate between the start and end circles, or
        /// null when no perpendicular basis can be formed. Start-ring vertices get cA and end-ring
        /// vertices get cB.
        /// </summary>
        private static Mesh BuildTubeMesh(Point3d start, Point3d end, Vector3d axisUnit, double radius, int sides, Color cA, Color cB, bool capEnds)
        {
            // Find a stable perpendicular basis
            Vector3d helper = (Math.Abs(axisUnit.Z) < 0.9) ? Vector3d.ZAxis : Vector3d.XAxis;
            // An axis within about 26° of Z switches the helper to X, so the cross product does
            // not shrink toward zero; Y is tried if unitizing still fails.
            Vector3d e1 = Vector3d.CrossProduct(axisUnit, helper);
            if (!e1.Unitize())
            {
                helper = Vector3d.YAxis;
                e1 = Vector3d.CrossProduct(axisUnit, helper);
                if (!e1.Unitize()) return null;
            }

            // e2 is perpendicular to both the axis and e1, completing the plane in which each ring
            // is laid out.
            Vector3d e2 = Vector3d.CrossProduct(axisUnit, e1);
            if (!e2.Unitize()) return null;

            var mesh = new Mesh();
            // The vertex capacity includes the two cap centres; the face capacity covers only the
            // side quads.
            mesh.Vertices.Capacity = sides * 2 + (capEnds ? 2 : 0);
            mesh.Faces.Capacity = sides;

            // Ring vertices + per-vertex colors
            for (int i = 0; i < sides; i++)
            {
                // Example: sides = 8 places a vertex every 45°, giving 16 vertices and 8 quads.
                double ang = 2.0 * Math.PI * i / sides;
                double ca = Math.Cos(ang);
                double sa = Math.Sin(ang);

                Vector3d ring = (ca * e1 + sa * e2) * radius;

                mesh.Vertices.Add(start + ring); // 2*i
                mesh.Vertices.Add(end + ring);   // 2*i+1

                mesh.VertexColors.Add(cA);
                mesh.VertexColors.Add(cB);
            }

            for (int i = 0; i < sides; i++)
            {
                int i0 = 2 * i;
                int e0 = i0 + 1;
                // The modulo wraps the last side back to ring position 0, closing the tube.
                int i1 = (i + 1) % sides;
                int j0 = 2 * i1;
                int j1 = j0 + 1;

                // Each quad runs start i, start i+1, end i+1, end i, forming one band of the side
                // wall.
                mesh.Faces.AddFace(i0, j0, j1, e0);
            }

            if (capEnds)
            {
                // Cap centres are appended after the ring vertices, so ring indices 2*i and 2*i+1
                // keep their meaning.
                int cs = mesh.Vertices.Add(start);
                int ce = mesh.Vertices.Add(end);
                mesh.VertexColors.Add(cA);
                mesh.VertexColors.Add(cB);

                for (int i = 0; i < sides; i++)
                {
                    int i1 = (i + 1) % sides;

                    int s0 = 2 * i;
                    int s1 = 2 * i1;

                    int e0 = (2 * i) + 1;
                    int ee1 = (2 * i1) + 1;

                    // start cap
                    mesh.Faces.AddFace(cs, s1, s0);
                    // end cap
                    mesh.Faces.AddFace(ce, e0, ee1);
                }
            }

            // Normals are computed after all faces exist, so shading reflects the final topology.
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }
        protected override System.Drawing.Bitmap Icon => Diatom.Properties.Resources.forces;

    }
}
