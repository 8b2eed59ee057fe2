/*
 * Solves the linear elastic response of a pin-jointed truss lying on a given plane, as a
 * Grasshopper component. SolveInstance projects nodes and loads into the plane's 2D coordinates
 * and parses member strings into end indices and end types. The parsed topology is cached while
 * the counts and a connectivity hash stay the same. It then assembles each free node's 2x2
 * stiffness block for a preconditioner and runs a matrix-free preconditioned conjugate gradient:
 * PCG_Solve calls ApplyK for stiffness products and ApplyPreconditioner for the block inverses
 * that BuildBlockInverse must prepare first. The displacements give strain energy, axial forces
 * and force densities, and are lifted back to 3D.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Diatom
{
    /// <summary>
    /// Instance fields persist between solves of the same component, so arrays allocated on a
    /// rebuild are reused until a count or the hash changes.
    /// </summary>
    public class FEM2 : GH_Component
    {
        // A topology cache prevents remapping connectivity and sparsity every step.
        private int _topoHash = 0;

        // Unmapped local connectivity
        private int[] _a, _b;
        /// <summary>
        /// SolveInstance sets each code by testing whether an end index is below the free-node
        /// count; ApplyK, assembly and force recovery all branch on it.
        /// </summary>
        private byte[] _etype; // 0=two-node, 1=node a only, 2=node b only, 3=all supports

        // Per-member geometry: direction plus aggregated 2x2 block contributions.
        private double[] _nx, _ny; // 2D direction cosines

        // 2D inverse lengths
        private double[] _invL; // 1/L
        private double[] _L;   // L

        // 2D projected node coordinates
        private double[] _u2d, _v2d;

        // 2D solver buffers
        private double[] _rhs;      // size 2*cut
        /// <summary>
        /// Cleared only on a rebuild or a failed solve, so otherwise the next PCG run starts from
        /// the previous displacements.
        /// </summary>
        private double[] _u;        // size 2*cut
        private double[] _diag;     // size 2*cut
        /// <summary>
        /// Scalar Jacobi fallback, 1/diagonal per dof, used for nodes whose 2x2 block could not be
        /// inverted.
        /// </summary>
        private double[] _Minv;     // size 2*cut
        /// <summary>
        /// PCG scratch: residual, search direction, preconditioned residual and stiffness times
        /// direction; overwritten on each call.
        /// </summary>
        private double[] _r, _p, _zv, _Ap;

        /// <summary>
        /// For each free node, the sum of c * n * n^T over its members, which is that node's
        /// diagonal block of the global stiffness.
        /// </summary>
        private double[] _Mblock;   // size 4*cut, row-major [a00,a01,a10,a11]
        private double[] _MinvBlock; // size 4*cut
        /// <summary>
        /// True where _MinvBlock holds a valid inverse for that node.
        /// </summary>
        private bool[] _blockOK;    // size cut

        /// <summary>
        /// Cache keys compared with the current member, free-node and total-node counts; the -1
        /// start values force a rebuild on the first solve.
        /// </summary>
        private int _cachedM = -1;
        private int _cachedCut = -1;
        private int _cachedNTotal = -1;

        /// <summary>
        /// Arguments are name, nickname, description, then the Grasshopper category and subcategory
        /// tabs.
        /// </summary>
        public FEM2()
            : base("FEM2", "FEM2", "Solve elastic solution for 2D trusses on an arbitrary plane", "Diatom", "FEM") { }

        /// <summary>
        /// This GUID must stay fixed so saved definitions keep resolving to this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B1B87FB9-ED05-5FB8-9CE3-07FACFC97AFD");
        /// <summary>
        /// SolveInstance reads these by index 0 to 6, so their order must not change.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPlaneParameter("Plane", "P", "Plane of the 2D structure", GH_ParamAccess.item, Plane.WorldXY);
            // The first Nodes.Count - Supports.Count nodes are treated as free and the rest as
            // supports, so supports must come last here. Only the count of the Supports list is
            // used.
            pManager.AddPointParameter("Nodes", "N", "All nodes of the structure (must be ordered consistently with MemberNodes indexing)", GH_ParamAccess.list);
            pManager.AddPointParameter("Supports", "S", "Constrained nodes (must be ordered consistently with MemberNodes indexing)", GH_ParamAccess.list);
            pManager.AddGenericParameter("Member Nodes", "MN", "Indices of the start- and endpoints of members as 'a b' strings. Indices refer to combined [FN + S]", GH_ParamAccess.list);
            // Loads are matched to free nodes by index; missing entries mean zero load, and extra
            // ones are ignored.
            pManager.AddVectorParameter("Loads", "L", "Load vectors (3D; out-of-plane components are dropped)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Young modulus", "E", "Young modulus per member (scalar or list length m)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Area", "A", "Cross-sectional area per member (scalar or list length m)", GH_ParamAccess.list);
        }

        /// <summary>
        /// SolveInstance writes outputs by index 0 to 3 in this order.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Strain energy", "U", "Strain energy of the structure", GH_ParamAccess.item);
            pManager.AddVectorParameter("Elastic displacements", "dL", "Displacements (lifted back to 3D via the given plane)", GH_ParamAccess.list);
            pManager.AddNumberParameter("Elastic forces", "sL", "Axial forces per member", GH_ParamAccess.list);
            pManager.AddNumberParameter("Elastic force densities", "qL", "Force densities of the elastic solution per member (s/L)", GH_ParamAccess.list);
        }

        // -------------------------------------------------------------------
        // Input helpers
        // -------------------------------------------------------------------

        private static double[] ExpandToMembers(List<double> v, int m)
        {
            // Turns an input list into one value per member. An empty or null list gives null. One
            // value is broadcast, e.g. [210000] with m = 3 gives three copies. A list of exactly m
            // values is copied, and any other length gives null, which makes SolveInstance stop.
            if (v == null || v.Count == 0)
            {
                return null;
            }

            if (v.Count == 1)
            {
                double value = v[0];

                double[] result = new double[m];

                for (int i = 0; i < m; i++)
                {
                    result[i] = value;
                }

                return result;
            }

            if (v.Count != m)
            {
                return null;
            }

            double[] copy = new double[m];

            for (int i = 0; i < m; i++)
            {
                copy[i] = v[i];
            }

            return copy;
        }

        // -------------------------------------------------------------------
        // PCG solver
        // -------------------------------------------------------------------

        private bool PCG_Solve(
            double[] b,
            double[] x,
            double[] E,
            double[] A,
            double tol,
            int maxIter)
        {
            // Preconditioned conjugate gradient that refines x in place toward K x = b. It returns
            // true once the residual, relative to ||b||, drops below tol, and false on breakdown
            // or after maxIter steps. Either way, x keeps its progress.
            int n = b.Length;

            // The start residual uses whatever x already holds, which lets the cascade in
            // SolveInstance and repeated solves continue earlier work.
            ApplyK(x, _Ap, E, A);

            for (int i = 0; i < n; i++)
            {
                _r[i] = b[i] - _Ap[i];
            }

            ApplyPreconditioner(_r, _zv, _cachedCut);

            Array.Copy(_zv, _p, n);

            double rzOld = Dot(_r, _zv, n);

            // A zero r·z means the starting x already satisfies the system, or the residual
            // vanished under the preconditioner.
            if (Math.Abs(rzOld) < 1e-30)
            {
                return true;
            }

            double normB = Norm2(b, n);

            // With zero loads the test falls back to the absolute residual norm instead of
            // dividing by zero.
            if (normB < 1e-30)
            {
                normB = 1.0;
            }

            for (int iter = 0; iter < maxIter; iter++)
            {
                ApplyK(_p, _Ap, E, A);

                double pAp = Dot(_p, _Ap, n);

                // A vanishing p·Kp means the direction lies in a null space of K, as with a
                // mechanism, so the step size would be undefined.
                if (Math.Abs(pAp) < 1e-30)
                {
                    return false;
                }

                double alpha = rzOld / pAp;

                for (int i = 0; i < n; i++)
                {
                    x[i] += alpha * _p[i];
                    _r[i] -= alpha * _Ap[i];
                }

                // Convergence is judged on the unpreconditioned residual norm, e.g. ||r|| = 1e-5
                // with ||b|| = 1 passes tol 1e-4.
                if ((Norm2(_r, n) / normB) < tol)
                {
                    return true;
                }

                ApplyPreconditioner(_r, _zv, _cachedCut);

                double rzNew = Dot(_r, _zv, n);
                // Standard PCG update: the new direction is kept K-conjugate using the ratio of
                // successive r·z values.
                double beta = rzNew / rzOld;

                rzOld = rzNew;

                for (int i = 0; i < n; i++)
                {
                    _p[i] = _zv[i] + beta * _p[i];
                }
            }

            return false;
        }

        /// <summary>
        /// Computes Kv = K * v without storing K. Each member adds c * n * n^T * (dA - dB) to end a
        /// and subtracts it from end b. A support end contributes zero displacement and receives
        /// nothing. Example: a horizontal member with c = 50, uA = 0.01 and uB = 0 gives vRel =
        /// 0.01 and ku = 0.5, added at a's x row and subtracted at b's.
        /// </summary>
        private void ApplyK(
            double[] v,
            double[] Kv,
            double[] E,
            double[] A)
        {
            int cut = _cachedCut;
            int m = _cachedM;
            int nTotal = 2 * cut;

            // Only the first 2*cut entries are cleared and written; callers pass buffers of
            // exactly that size.
            Array.Clear(Kv, 0, nTotal);

            for (int e = 0; e < m; e++)
            {
                byte et = _etype[e];

                // A member joining two supports has no free dof, so it adds nothing to K.
                if (et == 3)
                {
                    continue;
                }

                // Axial stiffness EA/L, e.g. E = 200, A = 1 and L = 4 gives c = 50.
                double c = E[e] * A[e] * _invL[e];
                double nx = _nx[e];
                double ny = _ny[e];

                double uA = 0.0;
                double vA = 0.0;
                double uB = 0.0;
                double vB = 0.0;

                bool hasA = (et == 0 || et == 1);
                bool hasB = (et == 0 || et == 2);

                int ia = _a[e];
                int ib = _b[e];

                if (hasA)
                {
                    uA = v[ia];
                    vA = v[ia + cut];
                }

                if (hasB)
                {
                    uB = v[ib];
                    vB = v[ib + cut];
                }

                double duRel = uA - uB;
                double dvRel = vA - vB;

                // Projects the relative end displacement onto the member axis, giving the axial
                // shortening of a toward b.
                double vRel = nx * duRel + ny * dvRel;

                double ku = c * nx * vRel;
                double kv = c * ny * vRel;

                if (hasA)
                {
                    Kv[ia] += ku;
                    Kv[ia + cut] += kv;
                }

                if (hasB)
                {
                    Kv[ib] -= ku;
                    Kv[ib + cut] -= kv;
                }
            }
        }

        private static double Dot(double[] a, double[] b, int n)
        {
            double s = 0.0;

            for (int i = 0; i < n; i++)
            {
                s += a[i] * b[i];
            }

            return s;
        }

        private static double Norm2(double[] a, int n)
        {
            double s = 0.0;

            for (int i = 0; i < n; i++)
            {
                s += a[i] * a[i];
            }

            return Math.Sqrt(s);
        }

        /// <summary>
        /// Inverts each free node's 2x2 block from _Mblock into _MinvBlock. If a block is singular,
        /// the inversion is retried with a small ridge added to the diagonal. Blocks that still
        /// fail are flagged so ApplyPreconditioner falls back to scalar Jacobi for that node. It
        /// must run after assembly has filled _Mblock.
        /// </summary>
        private void BuildBlockInverse(int cut)
        {
            for (int i = 0; i < cut; i++)
            {
                _blockOK[i] = false;
            }

            for (int i = 0; i < cut; i++)
            {
                int o = 4 * i;
                double a00 = _Mblock[o + 0];
                double a01 = _Mblock[o + 1];
                double a11 = _Mblock[o + 3];

                double maxDiag = Math.Max(a00, a11);
                // The ridge scales with the block, e.g. diagonals 4 and 0 give 4e-12; a block with
                // no positive diagonal uses 1e-12.
                double ridge = 1e-12 * (maxDiag > 0.0 ? maxDiag : 1.0);

                if (!InvertSym2x2To(_Mblock, o, _MinvBlock, o))
                {
                    double b00 = a00 + ridge;
                    double b11 = a11 + ridge;

                    _MinvBlock[o + 0] = b00;
                    _MinvBlock[o + 1] = a01;
                    _MinvBlock[o + 2] = a01;
                    _MinvBlock[o + 3] = b11;

                    // Inverting in place works because InvertSym2x2To reads all three source
                    // values into locals before writing.
                    if (!InvertSym2x2To(_MinvBlock, o, _MinvBlock, o))
                    {
                        _blockOK[i] = false;
                        continue;
                    }
                }

                _blockOK[i] = true;
            }
        }

        /// <summary>
        /// Inverts the symmetric block [[a00, a01], [a01, a11]] using the closed form (1/det) *
        /// [[a11, -a01], [-a01, a00]]. Only entries 0, 1 and 3 are read, so entry 2 is assumed
        /// equal to entry 1. It returns false and leaves dst untouched when the determinant is
        /// non-finite or below 1e-30 in size.
        /// </summary>
        private static bool InvertSym2x2To(double[] src, int srcOff, double[] dst, int dstOff)
        {
            double a00 = src[srcOff + 0];
            double a01 = src[srcOff + 1];
            double a11 = src[srcOff + 3];

            double det = a00 * a11 - a01 * a01;

            if (double.IsNaN(det) || double.IsInfinity(det))
            {
                return false;
            }

            if (Math.Abs(det) < 1e-30)
            {
                return false;
            }

            double invDet = 1.0 / det;

            // Example: [[2, 1], [1, 2]] has det 3 and inverse [[2/3, -1/3], [-1/3, 2/3]].
            dst[dstOff + 0] = a11 * invDet;
            dst[dstOff + 1] = -a01 * invDet;
            dst[dstOff + 2] = -a01 * invDet;
            dst[dstOff + 3] = a00 * invDet;

            return true;
        }

        /// <summary>
        /// Applies z = M^-1 r node by node, pairing dof i with dof i + cut so each node's x and y
        /// are coupled through its inverted block.
        /// </summary>
        private void ApplyPreconditioner(double[] r, double[] z, int cut)
        {
            for (int i = 0; i < cut; i++)
            {
                int kx = i;
                int ky = i + cut;

                double rx = r[kx];
                double ry = r[ky];

                if (_blockOK[i])
                {
                    int o = 4 * i;
                    z[kx] = _MinvBlock[o + 0] * rx + _MinvBlock[o + 1] * ry;
                    z[ky] = _MinvBlock[o + 2] * rx + _MinvBlock[o + 3] * ry;
                    continue;
                }

                // The fallback divides each dof by its own diagonal, dropping the x-y coupling.
                z[kx] = _Minv[kx]*rx;
                z[ky] = _Minv[ky]*ry;
            }
        }

        // -------------------------------------------------------------------
        // SolveInstance
        // -------------------------------------------------------------------

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // ---------------------------------------------------------------
            // Input
            // ---------------------------------------------------------------
            Plane plane = Plane.WorldXY;
            var Nodes = new List<Point3d>();
            var Supports = new List<Point3d>();
            var MemberIndex = new List<string>();
            var Loads = new List<Vector3d>();
            var E_list = new List<double>();
            var A_list = new List<double>();

            // A missing or invalid input ends the solve with no outputs set.
            if (!DA.GetData(0, ref plane)) return;
            if (!DA.GetDataList(1, Nodes)) return;
            if (!DA.GetDataList(2, Supports)) return;
            if (!DA.GetDataList(3, MemberIndex)) return;
            if (!DA.GetDataList(4, Loads)) return;
            if (!DA.GetDataList(5, E_list)) return;
            if (!DA.GetDataList(6, A_list)) return;

            int nAll  = Nodes.Count;
            // Free nodes are the leading entries of Nodes; e.g. 10 nodes with 2 supports give
            // nFree = 8.
            int nFree = nAll - Supports.Count;
            if (nAll <= 0 || nFree <= 0 || Supports.Count < 0)
            {
                return;
            }

            int m = MemberIndex.Count;

            if (m == 0)
            {
                return;
            }

            double[] E = ExpandToMembers(E_list, m);
            double[] A = ExpandToMembers(A_list, m);

            if (E == null || A == null)
            {
                return;
            }

            // ---------------------------------------------------------------
            // Local 2D plane basis (mirrors Grasshopper Plane behavior)
            // ---------------------------------------------------------------

            Vector3d e1 = plane.XAxis; e1.Unitize();   // local X
            // The axes are unitized so dot products with them yield lengths in model units.
            Vector3d e2 = plane.YAxis; e2.Unitize();   // local Y
            Vector3d e3 = plane.ZAxis; e3.Unitize();   // local Z (plane normal)
            Point3d origin = plane.Origin;

            // Project nodes into the plane's local 2D coordinates.
            if (_u2d == null || _u2d.Length != nAll)
            {
                // Projection arrays are reallocated only when the node count changes.
                _u2d = new double[nAll];
                _v2d = new double[nAll];
            }

            // The plane tolerance scales with the model size, e.g. a bounding-box diagonal of 10
            // gives 0.001.
            BoundingBox bbox = new BoundingBox(Nodes);
            double diag = bbox.Diagonal.Length;
            double tolPlane = Math.Max(1e-9, 0.0001 * diag);

            double maxOff = 0.0;

            for (int i = 0; i < nAll; i++)
            {
                Point3d node = Nodes[i];

                double dx = node.X - origin.X;
                double dy = node.Y - origin.Y;
                double dz = node.Z - origin.Z;

                // Coordinates relative to the plane origin: u and v are in-plane, and w is the
                // distance off the plane.
                double u = dx * e1.X + dy * e1.Y + dz * e1.Z;
                double v = dx * e2.X + dy * e2.Y + dz * e2.Z;
                double w = dx * e3.X + dy * e3.Y + dz * e3.Z;

                _u2d[i] = u;
                _v2d[i] = v;

                double absW = Math.Abs(w);

                if(absW > maxOff)
                {
                    maxOff = absW;
                }
            }

            if (maxOff > tolPlane)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    $"Structure is out of plane by {maxOff:0.######} units " +
                    $"(tolerance {tolPlane:0.######}). Nodes were projected onto the given plane.");
            }

            // Out-of-plane load components are dropped; warn if the a signigicant part was present.
            int nLoadCheck = Math.Min(Loads.Count, nFree);
            // Only loads that reach the RHS, at most one per free node, are checked.
            double maxLoadLen = 0.0;

            for (int i = 0; i < nLoadCheck; i++)
            {
                double len = Loads[i].Length;

                if (len > maxLoadLen)
                {
                    maxLoadLen = len;
                }
            }

            // This tolerance is relative to the largest load, so the warning reflects proportion
            // rather than absolute size.
            double tolLoad = Math.Max(1e-12, 0.0001 * maxLoadLen);

            double maxLoadW = 0.0;

            for (int i = 0; i < nLoadCheck; i++)
            {
                Vector3d load = Loads[i];

                double absW = Math.Abs(load.X * e3.X + load.Y * e3.Y + load.Z * e3.Z);

                if (absW > maxLoadW)
                {
                    maxLoadW = absW;
                }
            }

            if (maxLoadW > tolLoad)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    $"Loads have an out-of-plane component up to {maxLoadW:0.######} units " +
                    $"(tolerance {tolLoad:0.######}). Only in-plane components are used.");
            }

            // ---------------------------------------------------------------
            // Topology cache: remap once; geometry refresh each step
            // Cache validity: hash of all connectivity strings + sampled 3D points.
            // ---------------------------------------------------------------

            int newHash = 17;
            // Counts are mixed into the hash with the usual multiply-by-31 scheme, so a change in
            // any of them changes the key.
            newHash = newHash * 31 + nAll;
            newHash = newHash * 31 + nFree;
            newHash = newHash * 31 + m;

            // Every member string is hashed. Only every sN-th node is, as node positions are
            // refreshed on every solve anyway.
            for (int i = 0; i < m; i++)
            {
                newHash = newHash * 31 + (MemberIndex[i]?.GetHashCode() ?? 0);
            }

            // Node sampling stride, e.g. 100 nodes gives sN = 6, hashing indices 0, 6, ..., 96.
            int sN = Math.Max(1, nAll / 16);

            for (int i = 0; i < nAll; i += sN)
            {
                Point3d p = Nodes[i];
                newHash = newHash * 31 + p.X.GetHashCode();
                newHash = newHash * 31 + p.Y.GetHashCode();
                newHash = newHash * 31 + p.Z.GetHashCode();
            }

            // Any differing key triggers a full re-parse and reallocates all solver buffers.
            bool rebuild =
                _cachedM != m ||
                _cachedCut != nFree ||
                _cachedNTotal != nAll ||
                _topoHash != newHash;

            int nTotal = 2 * nFree;

            if (rebuild)
            {
                // A rebuild replaces every topology array, so stale data from a larger model
                // cannot survive.
                _a = new int[m];
                _b = new int[m];
                _etype = new byte[m];

                _nx = new double[m];
                _ny = new double[m];

                _invL = new double[m];
                _L = new double[m];

                for (int e = 0; e < m; e++)
                {
                    // Each string is split on single spaces; e.g. "7 9" gives a = 7 and b = 9.
                    string[] idx = MemberIndex[e].Split(' ');
                    int aIdx = int.Parse(idx[0]);
                    int bIdx = int.Parse(idx[1]);

                    _a[e] = aIdx;
                    _b[e] = bIdx;

                    // With nFree = 8, "7 9" has a free and b a support, giving type 1.
                    bool aFree = aIdx < nFree;
                    bool bFree = bIdx < nFree;

                    if (aFree && bFree)
                    {
                        _etype[e] = 0;
                    }
                    else if (aFree && !bFree)
                    {
                        _etype[e] = 1;
                    }
                    else if (!aFree && bFree)
                    {
                        _etype[e] = 2;
                    }
                    else
                    {
                        _etype[e] = 3;
                    }
                }

                // Cached only once every string has parsed, so a parse error is raised again on
                // the next solve.
                _cachedM = m;
                _cachedCut = nFree;
                _cachedNTotal = nAll;
                _topoHash = newHash;

                // New arrays start zeroed, so after a rebuild PCG starts from zero displacement.
                _rhs = new double[nTotal];
                _u = new double[nTotal];
                _diag = new double[nTotal];
                _Minv = new double[nTotal];

                _r = new double[nTotal];
                _p = new double[nTotal];
                _zv = new double[nTotal];
                _Ap = new double[nTotal];

                _Mblock = new double[4 * nFree];
                _MinvBlock = new double[4 * nFree];
                _blockOK = new bool[nFree];
            }

            // ---------------------------------------------------------------
            // Per-member 2D direction cosines using projected u2d/v2d
            // ---------------------------------------------------------------

            for (int e = 0; e < m; e++)
            {
                // Geometry is recomputed on every solve, even without a rebuild, since node
                // positions may move. Indices at or above nFree read support coordinates from the
                // same projected arrays.
                int i = _a[e];
                int j = _b[e];

                double ux = _u2d[i];
                double uy = _v2d[i];
                double vx = _u2d[j];
                double vy = _v2d[j];

                double dx = vx - ux;
                double dy = vy - uy;

                double L = Math.Sqrt(dx * dx + dy * dy);

                // A zero-length or non-finite member stops the solve, leaving the outputs unset.
                if (L <= 1e-12 || double.IsNaN(L) || double.IsInfinity(L))
                {
                    return;
                }

                _L[e] = L;

                double invL = 1.0 / L;

                _invL[e] = invL;
                // Unit direction from a to b; e.g. dx = 3 and dy = 4 give L = 5 and n = (0.6,
                // 0.8).
                _nx[e] = dx * invL;
                _ny[e] = dy * invL;
            }

            // ---------------------------------------------------------------
            // RHS
            // ---------------------------------------------------------------

            Array.Clear(_rhs, 0, nTotal);

            for (int i = 0; i < nFree; i++)
            {
                // Nodes beyond the load list keep zero load.
                if (i >= Loads.Count)
                {
                    continue;
                }

                Vector3d load = Loads[i];

                // Only the components along e1 and e2 are kept; the part along the normal is
                // discarded.
                double px = load.X * e1.X + load.Y * e1.Y + load.Z * e1.Z;
                double py = load.X * e2.X + load.Y * e2.Y + load.Z * e2.Z;

                _rhs[i] = px;
                _rhs[i + nFree] = py;
            }

            // ---------------------------------------------------------------
            // Assembly: aggregated diagonal + block preconditioner
            // ---------------------------------------------------------------

            Array.Clear(_diag, 0, nTotal);
            Array.Clear(_Mblock, 0, 4 * nFree);

            for (int e = 0; e < m; e++)
            {
                // This must match the c that ApplyK computes, so the preconditioner approximates
                // the same matrix.
                double c = E[e] * A[e] * _invL[e];

                // A non-finite EA/L stops the solve before any output is written.
                if (double.IsNaN(c) || double.IsInfinity(c))
                {
                    return;
                }

                double nx = _nx[e];
                double ny = _ny[e];

                double cuu = c * nx * nx;
                double cuv = c * nx * ny;
                double cvv = c * ny * ny;

                byte et = _etype[e];

                // Both ends are free, so the same c * n * n^T adds to both node blocks, since
                // diagonal blocks share its sign.
                if (et == 0)
                {
                    int ia = _a[e];
                    int ib = _b[e];

                    _diag[ia] += cuu;
                    _diag[ia + nFree] += cvv;

                    _diag[ib] += cuu;
                    _diag[ib + nFree] += cvv;

                    int oa = 4 * ia;
                    int ob = 4 * ib;

                    _Mblock[oa + 0] += cuu; _Mblock[oa + 1] += cuv; _Mblock[oa + 2] += cuv; _Mblock[oa + 3] += cvv;
                    _Mblock[ob + 0] += cuu; _Mblock[ob + 1] += cuv; _Mblock[ob + 2] += cuv; _Mblock[ob + 3] += cvv;
                }
                else if (et == 1)
                {
                    // Only the free end a gets a block; the support end b has no dofs.
                    int ia = _a[e];

                    _diag[ia] += cuu;     _diag[ia + nFree] += cvv;
                    int oa = 4 * ia;
                    _Mblock[oa + 0] += cuu; _Mblock[oa + 1] += cuv; _Mblock[oa + 2] += cuv; _Mblock[oa + 3] += cvv;
                }
                else if (et == 2)
                {
                    int ib = _b[e];

                    _diag[ib] += cuu;     _diag[ib + nFree] += cvv;
                    int ob = 4 * ib;
                    _Mblock[ob + 0] += cuu; _Mblock[ob + 1] += cuv; _Mblock[ob + 2] += cuv; _Mblock[ob + 3] += cvv;
                }
            }

            // Each dof needs a positive stiffness diagonal. For example, a free node held only by
            // horizontal members has zero y-stiffness, and the solve is skipped.
            bool diagOK = true;

            for (int i = 0; i < nTotal; i++)
            {
                double d = _diag[i];

                if (d <= 1e-14 || double.IsNaN(d) || double.IsInfinity(d))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"ZERO RESULT: Diagonal breakdown at dof {i}. " +
                        $"diag={d}, cut={nFree}, m={m}. " +
                        $"Possible mechanism, disconnected node, or invalid EA/L.");

                    // Zero displacements still flow into the outputs below, giving zero energy and
                    // forces.
                    Array.Clear(_u, 0, nTotal);
                    diagOK = false;
                    break;
                }

                _Minv[i] = 1.0 / d;
            }

            if (diagOK)
            {
                // The block inverses are built only after every diagonal passed, since the
                // fallback relies on _Minv being filled.
                BuildBlockInverse(nFree);

                // -----------------------------------------------------------
                // Robust solve
                // -----------------------------------------------------------
                bool ok =
                    PCG_Solve(_rhs, _u, E, A, 1e-4, 150) ||
                    PCG_Solve(_rhs, _u, E, A, 1e-5, 600) ||
                    PCG_Solve(_rhs, _u, E, A, 1e-6, 4000);

                // The three attempts short-circuit, and each tighter one continues from the
                // displacements the previous one left in _u. The result fails only when the last,
                // with tol 1e-6 and 4000 iterations, also fails.
                if (!ok)
                {
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Warning,
                        "ZERO RESULT: PCG did not converge. Matrix likely ill-conditioned or indefinite (bad EA/L, weak constraints, or extreme genome).");

                    Array.Clear(_u, 0, nTotal);
                }
            }

            // ---------------------------------------------------------------
            // Strain energy
            // ---------------------------------------------------------------
            double Uout = 0.5 * Dot(_u, _rhs, nTotal);

            // ---------------------------------------------------------------
            // Per-member results
            // ---------------------------------------------------------------
            var SL = new List<double>(m);
            var qL = new List<double>(m);

            // Axial force per member is recovered from the end displacements. Support ends
            // contribute zero displacement, so a type-3 member always reports zero.
            for (int e = 0; e < m; e++)
            {
                double c = E[e] * A[e] * _invL[e];

                double nx = _nx[e];
                double ny = _ny[e];

                byte et = _etype[e];

                double uA = 0.0;
                double vA = 0.0;
                double uB = 0.0;
                double vB = 0.0;

                // Type 0 or 1 means end a is free and has displacement dofs.
                if (et == 0 || et == 1)
                {
                    int ia = _a[e];

                    uA = _u[ia];
                    vA = _u[ia + nFree];
                }

                if (et == 0 || et == 2)
                {
                    int ib = _b[e];

                    uB = _u[ib];
                    vB = _u[ib + nFree];
                }

                // The sign is opposite to ApplyK, so elongation from a toward b gives positive,
                // tensile force.
                double duRel = uB - uA;
                double dvRel = vB - vA;

                double vRel = nx * duRel + ny * dvRel;

                // Example: c = 50, n = (1, 0), uA = 0 and uB = 0.01 give s = 0.5; with L = 2, q =
                // 0.25.
                double s = c * vRel;

                SL.Add(s);
                qL.Add(s * _invL[e]);
            }

            // ---------------------------------------------------------------
            // Lift 2D displacements back into the full 3D output.
            // ---------------------------------------------------------------
            var Dout = new List<Vector3d>(nAll);

            // Free-node displacements come first, mapped back into 3D as u * e1 + v * e2.
            for (int i = 0; i < nFree; i++)
            {
                double px = _u[i];
                double py = _u[i + nFree];

                Dout.Add(px * e1 + py * e2);
            }

            // Supports append zeros, so the list has one vector per entry of Nodes in the same
            // order.
            for (int i = 0; i < Supports.Count; i++)
            {
                Dout.Add(Vector3d.Zero);
            }

            // Outputs are written by index in the order registered above.
            DA.SetData(0, Uout);
            DA.SetDataList(1, Dout);
            DA.SetDataList(2, SL);
            DA.SetDataList(3, qL);
        }

        /// <summary>
        /// The component icon comes from the project resources.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.femicon;
    }
}
