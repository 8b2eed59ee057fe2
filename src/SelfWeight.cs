/*
 * Grasshopper component that turns bar members into lumped self-weight loads on their end nodes.
 * SolveInstance reads free nodes, supports, member index strings, per-member area and density, and
 * a gravity vector. It treats free nodes followed by supports as one combined index range,
 * broadcasts scalar material inputs with ExpandToMembers, and parses and range-checks every member
 * before any load is computed. Each member's weight vector rho·A·L·g is split equally between its
 * two end nodes. Node loads, summed weight and per-member weights go to the three outputs, while a
 * parse or material error stops the solve with a message and sets no outputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Diatom
{
    public class SelfWeight : GH_Component
    {
        public SelfWeight() : base("Self Weight", "SW", "Get selfweight loadvectors", "Diatom", "FDM") { }

        public override Guid ComponentGuid => new Guid("21B3194B-F9AC-45BD-B72E-FDD00D7E10A8");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Free Nodes", "FN",
                "Free node positions (must be ordered consistently with MemberNodes indexing).",
                GH_ParamAccess.list);

            pManager.AddPointParameter("Supports", "S",
                "Support node positions (must be ordered consistently with MemberNodes indexing).",
                GH_ParamAccess.list);

            // Each item is read as a string holding two indices into the combined
            // free-node-then-support list.
            pManager.AddGenericParameter("Member Nodes", "MN",
                "Member connectivity as 'a b' strings or equivalent pairs. Indices must refer to the combined [FN + S] list.",
                GH_ParamAccess.list);

            pManager.AddNumberParameter("Area", "A",
                "Cross-sectional area per member (scalar or list of length m).",
                GH_ParamAccess.list);

            pManager.AddNumberParameter("Density", "rho",
                "Density per member (scalar or list of length m).",
                GH_ParamAccess.list);

            pManager.AddVectorParameter("Gravity", "g",
                "Gravity vector (direction and magnitude). Example: (0,0,-9.81).",
                GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddVectorParameter("Loads", "L",
                "Nodal load vectors (length = FN.Count + S.Count). Free-node loads first, then support-node loads. Support loads correspond to lumped self-weight at supports (useful for reactions/diagnostics).",
                GH_ParamAccess.list);

            pManager.AddNumberParameter("Total Weight", "W",
                "Sum of member self-weights projected onto gravity direction (scalar).",
                GH_ParamAccess.item);

            pManager.AddNumberParameter("Member Weights", "w",
                "Per-member self-weight magnitude (w_e = rho*A*L*|g|).",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var freeNodes = new List<Point3d>();
            var supports = new List<Point3d>();
            var memberNodes = new List<string>();
            var areas = new List<double>();
            var densities = new List<double>();
            var g = new Vector3d(0, 0, -9.81); // default, overridable by input

            // A missing list input ends the solve without a message and leaves the outputs unset.
            if (!DA.GetDataList(0, freeNodes)) return;
            if (!DA.GetDataList(1, supports)) return;
            if (!DA.GetDataList(2, memberNodes)) return;
            if (!DA.GetDataList(3, areas)) return;
            if (!DA.GetDataList(4, densities)) return;
            DA.GetData(5, ref g);

            // Combined indexing: 0..cut-1 address freeNodes and cut..cut+s-1 address supports;
            // with 3 free nodes and 2 supports, index 4 is supports[1].
            int cut = freeNodes.Count;
            int s = supports.Count;
            int nodeCount = cut + s;

            var nodeData = new SelfWeightMatData { cut = cut, freeNodes = freeNodes, supports = supports };

            int m = memberNodes.Count;
            // No members or no nodes also ends the solve without a message.
            if (m == 0 || nodeCount == 0) return;

            // --- Material expansion ---
            var A = ExpandToMembers(areas, m);
            var rho = ExpandToMembers(densities, m);
            if (A == null || rho == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Area and Density must be either scalar or length = number of members.");
                return;
            }

            // --- Parse connectivity ---
            int[] start = new int[m];
            int[] end = new int[m];
            for (int i = 0; i < m; i++)
            {
                string mem = memberNodes[i];
                if (string.IsNullOrWhiteSpace(mem))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Member {i} is empty.");
                    return;
                }

                // Separators are space, tab, comma and semicolon with empty pieces dropped, so "0
                // 4", "0,4" and "0; 4" all parse; tokens after the second are ignored.
                var parts = mem.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Member {i} must contain two indices: '{mem}'");
                    return;
                }

                if (!int.TryParse(parts[0], out int a) ||
                    !int.TryParse(parts[1], out int b))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Member {i} indices could not be parsed: '{mem}'");
                    return;
                }

                // Casting to uint turns a negative index into a huge value, so one comparison per
                // index rejects both negatives and values ≥ nodeCount, e.g. -1 becomes 4294967295.
                if ((uint)a >= (uint)nodeCount || (uint)b >= (uint)nodeCount)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Member {i} index out of range: ({a},{b}). Node count = {nodeCount} (FN={cut}, S={s}).");
                    return;
                }

                start[i] = a;
                end[i] = b;
            }
            // --- Accumulate nodal loads ---
            var loads = new Vector3d[nodeCount];
            // loads starts as zero vectors, one per combined node; perMemberW has one slot per
            // member.
            var perMemberW = new double[m];

            double gMag = g.Length;
            // For a gravity vector of essentially zero length, all-zero loads and weights are
            // output with the correct lengths and the member loop is skipped.
            if (gMag <= 1e-30)
            {
                // No gravity -> zero loads
                DA.SetDataList(0, loads);
                DA.SetData(1, 0.0);
                DA.SetDataList(2, perMemberW);
                return;
            }

            double totalWeight = 0.0;

            for (int i = 0; i < m; i++)
            {
                int ia = start[i];
                int ib = end[i];

                GetNodeCoords(ia, out double xi, out double yi, out double zi, ref nodeData);
                GetNodeCoords(ib, out double xj, out double yj, out double zj, ref nodeData);

                double dx = xj - xi;
                double dy = yj - yi;
                double dz = zj - zi;

                double Li = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // Zero-length members, including those whose two indices are equal, and non-finite
                // lengths add no load and get weight 0 without an error.
                if (Li <= 1e-30 || double.IsNaN(Li) || double.IsInfinity(Li))
                {
                    perMemberW[i] = 0.0;
                    continue;
                }

                // Example: rho = 7850, A = 0.01 and L = 2 give mass = 157.
                double mass = rho[i] * A[i] * Li;
                if (double.IsNaN(mass) || double.IsInfinity(mass))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Invalid mass at member {i}. Check rho/A.");
                    return;
                }

                // g-vector version: weight vector = mass * g
                double fxRaw = mass * g.X;
                double fyRaw = mass * g.Y;
                double fzRaw = mass * g.Z;

                // Lumped: half to each end node
                double fx = 0.5 * fxRaw;
                // With mass 157 and g = (0,0,-9.81), the raw force is (0,0,-1540.17), so each end
                // node receives (0,0,-770.085).
                double fy = 0.5 * fyRaw;
                double fz = 0.5 * fzRaw;

                // accumulate (vector math)
                loads[ia].X += fx; loads[ia].Y += fy; loads[ia].Z += fz;
                // Components are added through the array element, so the stored Vector3d structs
                // change in place; a member touching a support puts half its weight on that
                // support's entry.
                loads[ib].X += fx; loads[ib].Y += fy; loads[ib].Z += fz;

                // self-weight magnitude and accumulation
                double wMag = mass * gMag;
                perMemberW[i] = wMag;
                totalWeight += wMag;
            }

            // --- Set outputs ---
            DA.SetDataList(0, loads);
            DA.SetData(1, totalWeight);
            DA.SetDataList(2, perMemberW);
        }

        // -------- Helper: Expand per-member scalar or list --------
        private static double[] ExpandToMembers(List<double> v, int m)
        {
            // A single value is broadcast, e.g. m = 4 and [2.5] give four 2.5 values; a list of
            // length m is copied; an empty list or any other length, such as 2 values for 4
            // members, returns null and triggers the error in SolveInstance.
            if (v == null || v.Count == 0)
                return null;

            if (v.Count == 1)
            {
                double val = v[0];
                double[] result = new double[m];
                for (int i = 0; i < m; i++) result[i] = val;
                return result;
            }

            if (v.Count != m)
                return null;

            double[] copy = new double[m];
            for (int i = 0; i < m; i++) copy[i] = v[i];
            return copy;
        }
        protected override System.Drawing.Bitmap Icon => Diatom.Properties.Resources.sw;

        /// <summary>
        /// Bundles the two node lists with cut, the size of the free-node block, so GetNodeCoords
        /// can resolve a combined index.
        /// </summary>
        private struct SelfWeightMatData
        {
            public int cut;
            public List<Point3d> freeNodes;
            public List<Point3d> supports;
        }

        // ---- local helper: get coords from combined index ----
        private static void GetNodeCoords(int idx, out double x, out double y, out double z, ref SelfWeightMatData data)
        {
            // Indices below cut read freeNodes directly; the rest are shifted down by cut into
            // supports, relying on the range check already done in SolveInstance.
            if (idx < data.cut)
            {
                var p = data.freeNodes[idx];
                x = p.X; y = p.Y; z = p.Z;
            }
            else
            {
                var p = data.supports[idx - data.cut];
                x = p.X; y = p.Y; z = p.Z;
            }
        }
    }
}
