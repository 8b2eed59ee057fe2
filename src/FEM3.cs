/*
 * Solves a linear-elastic pin-jointed truss inside a Grasshopper component, giving static
 * displacements, member axial forces, force densities and strain energy. SolveInstance reads
 * nodes, member index strings, loads and per-member E and A. It rebuilds cached connectivity
 * arrays only when a topology hash changes, then recomputes member geometry and assembles the load
 * vector and a node-block preconditioner. PCG_Solve then applies the stiffness matrix without
 * assembling it, through ApplyK, and preconditions through ApplyPreconditioner. The first cut
 * nodes are free and the rest are fixed supports; every per-dof vector stores all x components,
 * then all y, then all z, so node i's dofs sit at i, i+cut and i+2*cut. The solver helpers read
 * private arrays and cached sizes that SolveInstance fills first, so they only work after it has
 * set them up in that order.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Diatom
{
    public class FEM3 : GH_Component
    {
        /// <summary>
        /// Hash of counts, member strings and sampled node positions from the last rebuild; a
        /// mismatch forces every cached array to be reallocated.
        /// </summary>
        private int _topoHash = 0;

        /// <summary>
        /// Start and end node indices per member, parsed from the 'a b' strings; both index into
        /// the Nodes list, where an index below cut means a free node.
        /// </summary>
        int[] _a = Array.Empty<int>();
        int[] _b = Array.Empty<int>();
        /// <summary>
        /// Per-member code: 0 both ends free, 1 only a free, 2 only b free, 3 both supports; type 3
        /// adds nothing to the stiffness or the preconditioner.
        /// </summary>
        byte[] _etype = Array.Empty<byte>();

        /// <summary>
        /// Unit direction from node a to node b per member, recomputed on every solve from the
        /// current node positions.
        /// </summary>
        double[] _nx = Array.Empty<double>();
        double[] _ny = Array.Empty<double>();
        double[] _nz = Array.Empty<double>();
        /// <summary>
        /// Reciprocal and plain member lengths; E times A times _invL gives the axial stiffness c
        /// used in assembly, in ApplyK and in the outputs.
        /// </summary>
        double[] _invL = Array.Empty<double>();
        double[] _L = Array.Empty<double>();

        /// <summary>
        /// Load vector and displacement solution, each 3*cut long; _u keeps its values between
        /// solves while the topology hash matches, so it becomes the starting guess of the next PCG
        /// run.
        /// </summary>
        double[] _rhs = Array.Empty<double>();
        double[] _u = Array.Empty<double>();

        /// <summary>
        /// Stiffness diagonal and its reciprocals; _Minv is the scalar Jacobi fallback for nodes
        /// whose 3x3 block could not be inverted.
        /// </summary>
        double[] _diag = Array.Empty<double>();
        double[] _Minv = Array.Empty<double>();

        /// <summary>
        /// PCG work vectors: residual, search direction, preconditioned residual and K times the
        /// search direction.
        /// </summary>
        double[] _r = Array.Empty<double>();
        double[] _p = Array.Empty<double>();
        double[] _zv = Array.Empty<double>();
        double[] _Ap = Array.Empty<double>();

        double[] _Mblock = Array.Empty<double>();     // length 9 * cut (3x3 per node block, row-major)
        double[] _MinvBlock = Array.Empty<double>();  // same layout
        /// <summary>
        /// True where _MinvBlock holds a usable inverse for that node; ApplyPreconditioner reads it
        /// to choose block or scalar preconditioning.
        /// </summary>
        bool[] _blockOK = Array.Empty<bool>();

        /// <summary>
        /// Broadcasts a one-value list to all m members or copies a list of exactly m values; any
        /// other length, or a null or empty list, yields null and SolveInstance stops without
        /// output. E.g. [200] with m=3 gives [200,200,200], while a 2-value list with m=3 gives
        /// null.
        /// </summary>
        private static double[] ExpandToMembers(List<double> v, int m)
        {
            if (v == null || v.Count == 0) return null;

            if (v.Count == 1)
            {
                double s = v[0];
                var result = new double[m];
                for (int i = 0; i < m; i++) result[i] = s;
                return result;
            }

            if (v.Count != m) return null;

            var copy = new double[m];
            for (int i = 0; i < m; i++) copy[i] = v[i];
            return copy;
        }

        /// <summary>
        /// Preconditioned conjugate gradient on K x = b, starting from whatever x already holds and
        /// updating it in place. It converges when ||r||/||b|| &lt; tol, and returns false when
        /// p·Kp drops below 1e-30 or maxIter runs out, leaving x at its last iterate so the caller
        /// can retry from there. Sizes come from _cachedCut, so b and x must be 3*cut long.
        /// </summary>
        bool PCG_Solve(double[] b, double[] x, double[] E, double[] A, double tol, int maxIter)
        {
            int n = b.Length;
            int cut = _cachedCut;

            // The starting residual uses K x rather than b alone because x may already carry a
            // previous solution.
            ApplyK(x, _Ap, E, A);

            for (int i = 0; i < n; i++)
                _r[i] = b[i] - _Ap[i];

            ApplyPreconditioner(_r, _zv, cut);
            Array.Copy(_zv, _p, n);

            double rz_old = Dot(_r, _zv, n);
            // A near-zero r·z means the starting guess already satisfies the system, or b is zero,
            // so no iteration is needed.
            if (Math.Abs(rz_old) < 1e-30) return true;

            double bNorm = Norm2(b, n);
            // For a zero load vector the relative test turns into an absolute test on the residual
            // norm.
            if (bNorm < 1e-30) bNorm = 1.0;

            for (int iter = 0; iter < maxIter; iter++)
            {
                ApplyK(_p, _Ap, E, A);

                double denom = Dot(_p, _Ap, n);
                if (Math.Abs(denom) < 1e-30) return false;

                double alpha = rz_old / denom;

                for (int i = 0; i < n; i++)
                {
                    x[i] += alpha * _p[i];
                    _r[i] -= alpha * _Ap[i];
                }

                double rNorm = Norm2(_r, n);
                // Tested before the next preconditioner application, so a converged step skips
                // that work.
                if (rNorm / bNorm < tol) return true;

                ApplyPreconditioner(_r, _zv, cut);
                double rz_new = Dot(_r, _zv, n);

                // Standard PCG update: beta is the ratio of successive r·z products, and rz_old
                // must be replaced before the next iteration reads it.
                double beta = rz_new / rz_old;
                rz_old = rz_new;

                for (int i = 0; i < n; i++)
                    _p[i] = _zv[i] + beta * _p[i];
            }

            return false;
        }

        /// <summary>
        /// Computes Kv = K v without a matrix by summing each member's term c e (e·(v_a - v_b)),
        /// with support endpoints held at zero displacement. Trace: a member from free node a at
        /// the origin to a support at (2,0,0), with E=100 and A=1, gives c=50 and e=(1,0,0); with
        /// v_a=(0.2,0,0), proj=0.2 and Kv_a gains (10,0,0). Kv is overwritten over 3*_cachedCut
        /// entries.
        /// </summary>
        void ApplyK(double[] v, double[] Kv, double[] E, double[] A)
        {
            int n = _cachedCut;
            int m = _cachedM;

            int total = 3 * n;
            Array.Clear(Kv, 0, total);

            for (int e = 0; e < m; e++)
            {
                byte t = _etype[e];
                // Both ends fixed: no free dof to couple.
                if (t == 3) continue;

                double c = E[e] * A[e] * _invL[e];

                double ex = _nx[e], ey = _ny[e], ez = _nz[e];

                double ux = 0, uy = 0, uz = 0;
                double vx = 0, vy = 0, vz = 0;

                // Only free endpoints are read or written; a support index is at least cut and
                // would land outside the free-dof layout.
                bool hasA = (t == 0 || t == 1);
                bool hasB = (t == 0 || t == 2);

                int ia = _a[e];
                int ib = _b[e];

                if (hasA)
                {
                    ux = v[ia];
                    uy = v[ia + n];
                    uz = v[ia + 2 * n];
                }
                if (hasB)
                {
                    vx = v[ib];
                    vy = v[ib + n];
                    vz = v[ib + 2 * n];
                }

                double dux = ux - vx;
                double duy = uy - vy;
                double duz = uz - vz;

                double proj = ex * dux + ey * duy + ez * duz;

                double fx = c * ex * proj;
                double fy = c * ey * proj;
                double fz = c * ez * proj;

                if (hasA)
                {
                    Kv[ia] += fx;
                    Kv[ia + n] += fy;
                    Kv[ia + 2 * n] += fz;
                }
                if (hasB)
                {
                    // The equal and opposite term on b keeps K symmetric.
                    Kv[ib] -= fx;
                    Kv[ib + n] -= fy;
                    Kv[ib + 2 * n] -= fz;
                }
            }
        }

        /// <summary>
        /// Sums only the first n entries, so the arrays may be longer than n.
        /// </summary>
        private static double Dot(double[] a, double[] b, int n)
        {
            double s = 0.0;
            for (int i = 0; i < n; i++) s += a[i] * b[i];
            return s;
        }

        private static double Norm2(double[] a, int n)
        {
            double s = 0.0;
            for (int i = 0; i < n; i++) s += a[i] * a[i];
            return Math.Sqrt(s);
        }

        /// <summary>
        /// Inverts each free node's 3x3 stiffness block from _Mblock into _MinvBlock. A singular
        /// block is retried with eps, 1e-12 times its largest diagonal, added to the diagonal; if
        /// that also fails, _blockOK stays false and the node falls back to scalar Jacobi. A node
        /// with members along (1,1,0)/√2 and (0,0,1) has positive diagonals but a block whose first
        /// two rows match, so it takes the regularized path.
        /// </summary>
        void BuildBlockInverse(int cut)
        {
            // Flags are reset first so no node keeps a true left over from an earlier solve.
            for (int i = 0; i < cut; i++) _blockOK[i] = false;
            for (int k = 0; k < cut; k++)
            {
                int s = 9 * k;

                double m00 = _Mblock[s + 0];
                double m01 = _Mblock[s + 1];
                double m02 = _Mblock[s + 2];
                double m11 = _Mblock[s + 4];
                double m12 = _Mblock[s + 5];
                double m22 = _Mblock[s + 8];

                double maxDiag = Math.Max(m00, Math.Max(m11, m22));
                // eps scales with the block so the shift stays relative; a non-positive maximum
                // falls back to an absolute 1e-12.
                double eps = 1e-12 * (maxDiag > 0 ? maxDiag : 1.0);

                if (InvertSym3x3To(_Mblock, s, _MinvBlock, s))
                {
                    _blockOK[k] = true;
                    continue;
                }
                else
                {
                    // regularize diagonal of this 3x3 block
                    double r00 = m00 + eps;
                    double r11 = m11 + eps;
                    double r22 = m22 + eps;

                    _MinvBlock[s + 0] = r00; _MinvBlock[s + 1] = m01; _MinvBlock[s + 2] = m02;
                    _MinvBlock[s + 3] = m01; _MinvBlock[s + 4] = r11; _MinvBlock[s + 5] = m12;
                    _MinvBlock[s + 6] = m02; _MinvBlock[s + 7] = m12; _MinvBlock[s + 8] = r22;

                    // Inverting in place works because InvertSym3x3To reads all six inputs before
                    // writing any output.
                    if (InvertSym3x3To(_MinvBlock, s, _MinvBlock, s))
                    {
                        _blockOK[k] = true;
                        continue;
                    }
                }

                _blockOK[k] = false;
            }
        }

        /// <summary>
        /// Inverts a symmetric 3x3 block as its cofactors divided by the determinant. It reads only
        /// the upper triangle (offsets 0, 1, 2, 4, 5, 8) and writes all 9 entries of the result. It
        /// returns false and leaves dst untouched when the determinant is NaN, infinite or below
        /// 1e-30 in magnitude.
        /// </summary>
        private static bool InvertSym3x3To(double[] src, int srcOff, double[] dst, int dstOff)
        {
            double a = src[srcOff + 0];
            double b = src[srcOff + 1];
            double c = src[srcOff + 2];
            double d = src[srcOff + 4];
            double e = src[srcOff + 5];
            double f = src[srcOff + 8];

            // Cofactors (symmetric)
            double C00 = d * f - e * e;
            double C01 = c * e - b * f;
            double C02 = b * e - c * d;

            double C11 = a * f - c * c;
            double C12 = b * c - a * e;

            double C22 = a * d - b * b;

            // Determinant by expansion along the first row; the same cofactors then form the
            // adjugate, which is symmetric here, so the lower triangle repeats C01, C02 and C12.
            double det = a * C00 + b * C01 + c * C02;
            if (double.IsNaN(det) || double.IsInfinity(det)) return false;
            if (Math.Abs(det) < 1e-30) return false;

            double invDet = 1.0 / det;

            dst[dstOff + 0] = C00 * invDet; dst[dstOff + 1] = C01 * invDet; dst[dstOff + 2] = C02 * invDet;
            dst[dstOff + 3] = C01 * invDet; dst[dstOff + 4] = C11 * invDet; dst[dstOff + 5] = C12 * invDet;
            dst[dstOff + 6] = C02 * invDet; dst[dstOff + 7] = C12 * invDet; dst[dstOff + 8] = C22 * invDet;
            return true;
        }

        /// <summary>
        /// Computes z = M⁻¹ r node by node, gathering each node's x, y and z entries from the three
        /// strided blocks; nodes flagged OK use the 3x3 inverse, the rest divide each component by
        /// its own diagonal.
        /// </summary>
        void ApplyPreconditioner(double[] r, double[] z, int cut)
        {
            for (int node = 0; node < cut; node++)
            {
                int ix = node;
                int iy = node + cut;
                int iz = node + 2 * cut;

                double rx = r[ix];
                double ry = r[iy];
                double rz = r[iz];

                if (_blockOK[node])
                {
                    int s = 9 * node;

                    double zx = _MinvBlock[s + 0] * rx + _MinvBlock[s + 1] * ry + _MinvBlock[s + 2] * rz;
                    double zy = _MinvBlock[s + 3] * rx + _MinvBlock[s + 4] * ry + _MinvBlock[s + 5] * rz;
                    double zz = _MinvBlock[s + 6] * rx + _MinvBlock[s + 7] * ry + _MinvBlock[s + 8] * rz;

                    z[ix] = zx;
                    z[iy] = zy;
                    z[iz] = zz;
                }
                else
                {
                    z[ix] = _Minv[ix] * rx;
                    z[iy] = _Minv[iy] * ry;
                    z[iz] = _Minv[iz] * rz;
                }
            }
        }

        /// <summary>
        /// Sizes at the last rebuild, starting at -1 so the first solve always rebuilds; PCG_Solve
        /// and ApplyK take their dimensions from these.
        /// </summary>
        private int _cachedM = -1;
        private int _cachedCut = -1;
        private int _cachedNTotal = -1;

        public FEM3()
            : base("FEM3", "FEM3", "Solve for elastic solution", "Diatom", "FEM") { }

        public override Guid ComponentGuid =>
            new Guid("A0A76EA8-DC94-4EA7-8BD2-F629BEB869EC"); // don't change

        /// <summary>
        /// Only the count of Supports is used: the last that many entries of Nodes are taken as
        /// fixed, so support points must also sit at the end of Nodes.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Nodes", "N",
                "All nodes of the structure (must be ordered consistently with MemberNodes indexing)",
                GH_ParamAccess.list);

            pManager.AddPointParameter("Supports", "S",
                "Constrained nodes (must be ordered consistently with MemberNodes indexing)",
                GH_ParamAccess.list);

            pManager.AddGenericParameter("Member Nodes", "MN",
                "Indices of the start- and endpoints of members as 'a b' strings. Indices refer to combined [FN + S]",
                GH_ParamAccess.list);

            pManager.AddVectorParameter("Loads", "L",
                "Load vectors", GH_ParamAccess.list);

            pManager.AddNumberParameter("Young modulus", "E",
                "Young modulus per member (scalar or list length m)",
                GH_ParamAccess.list);

            pManager.AddNumberParameter("Area", "A",
                "Cross-sectional area per member (scalar or list length m)",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// SolveInstance fills these by index 0 to 3, in this order.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Strain energy", "U",
                "Strain energy of the structure",
                GH_ParamAccess.item);

            pManager.AddVectorParameter("Elastic displacements", "dL",
                "Displacements with respect to the elastic solution",
                GH_ParamAccess.list);

            pManager.AddNumberParameter("Elastic forces", "sL",
                "Forces with respect to the elastic solution",
                GH_ParamAccess.list);

            pManager.AddNumberParameter("Elastic force densities", "qL",
                "Force densities with respect to the elastic solution",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Runs one full solve. A failed input read, a list-length mismatch, a zero-length member
        /// or a non-finite stiffness returns early with no outputs set. A diagonal breakdown or a
        /// PCG failure instead adds a warning and still emits zero displacements and forces.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var nodes = new List<Point3d>();
            var supports = new List<Point3d>();
            var E0list = new List<double>();
            var memberIndicesList = new List<string>();
            var loads = new List<Vector3d>();
            var A0list = new List<double>();

            if (!DA.GetDataList(0, nodes)) return;
            if (!DA.GetDataList(1, supports)) return;
            if (!DA.GetDataList(2, memberIndicesList)) return;
            if (!DA.GetDataList(3, loads)) return;
            if (!DA.GetDataList(4, E0list)) return;
            if (!DA.GetDataList(5, A0list)) return;

            int nTotal = nodes.Count;
            int nSupp = supports.Count;
            // Free nodes are the first cut entries of Nodes; cut <= 0, where every node is a
            // support, leaves nothing to solve.
            int cut = nTotal - nSupp;

            if (nTotal <= 0 || cut <= 0 || nSupp < 0) return;

            int m = memberIndicesList.Count;
            if (m == 0) return;

            double[] E = ExpandToMembers(E0list, m);
            double[] A = ExpandToMembers(A0list, m);
            if (E == null || A == null) return;

            // ---- topology hash over nTotal, cut, m and the members ----
            int h = 17;
            unchecked
            {
                h = h * 31 + nTotal;
                h = h * 31 + cut;
                h = h * 31 + m;

                // Every member string and every stepN-th node feed the hash; node positions are
                // refreshed on every solve anyway.
                for (int i = 0; i < m; i++)
                    h = h * 31 + (memberIndicesList[i]?.GetHashCode() ?? 0);

                // Samples about 16 nodes: nTotal=100 gives stepN=6 and nodes 0, 6, ..., 96, so
                // moving an unsampled node keeps the cache and the warm-start displacement.
                int stepN = Math.Max(1, nTotal / 16);
                for (int i = 0; i < nTotal; i += stepN)
                {
                    var p = nodes[i];
                    h = h * 31 + p.X.GetHashCode();
                    h = h * 31 + p.Y.GetHashCode();
                    h = h * 31 + p.Z.GetHashCode();
                }
            }

            // Any change in counts or hash reallocates every array, which also zeroes _u and drops
            // the previous solution as a starting guess.
            if (_cachedM != m || _cachedCut != cut || _cachedNTotal != nTotal || _topoHash != h)
            {
                _a = new int[m];
                _b = new int[m];
                _etype = new byte[m];

                _nx = new double[m];
                _ny = new double[m];
                _nz = new double[m];
                _invL = new double[m];
                _L = new double[m];

                for (int i = 0; i < m; i++)
                {
                    // Only the first two space-separated tokens are read; a missing token or a
                    // non-integer throws here.
                    var parts = memberIndicesList[i].Split(' ');
                    int ia = int.Parse(parts[0]);
                    int ib = int.Parse(parts[1]);
                    _a[i] = ia;
                    _b[i] = ib;

                    // Whether an end is free depends only on index < cut, matching the free-first
                    // order of Nodes.
                    bool aFree = ia < cut;
                    bool bFree = ib < cut;

                    if (aFree && bFree) _etype[i] = 0;      // free-free
                    else if (aFree && !bFree) _etype[i] = 1; // free-support
                    else if (!aFree && bFree) _etype[i] = 2; // support-free
                    else _etype[i] = 3;                      // support-support (skip)
                }

                // Cached only once every string has parsed, so a parse error is raised again on
                // the next solve.
                _cachedM = m;
                _cachedCut = cut;
                _cachedNTotal = nTotal;
                _topoHash = h;

                int total = 3 * cut;
                _rhs = new double[total];
                _u = new double[total];
                _diag = new double[total];
                _Minv = new double[total];

                _r = new double[total];
                _p = new double[total];
                _zv = new double[total];
                _Ap = new double[total];

                _Mblock = new double[9 * cut];
                _MinvBlock = new double[9 * cut];
                _blockOK = new bool[cut];
            }


            // geometry + invL (do every solve)
            for (int i = 0; i < m; i++)
            {
                int ia = _a[i], ib = _b[i];
                Point3d A3 = nodes[ia];
                Point3d B3 = nodes[ib];

                double dx = B3.X - A3.X;
                double dy = B3.Y - A3.Y;
                double dz = B3.Z - A3.Z;

                double Lm = Math.Sqrt(dx * dx + dy * dy + dz * dz);

                // A zero-length or non-finite member would give an infinite direction and
                // stiffness, so the solve stops here.
                if (Lm <= 1e-12 || double.IsNaN(Lm) || double.IsInfinity(Lm))
                {
                    // ein einziger degenerierter Member => ungültiges Ensemble
                    return;
                }

                _L[i] = Lm;
                double invLm = 1.0 / Lm;

                _invL[i] = invLm;
                _nx[i] = dx * invLm;
                _ny[i] = dy * invLm;
                _nz[i] = dz * invLm;
            }

            // rhs
            int total2 = 3 * cut;
            Array.Clear(_rhs, 0, total2);

            for (int i = 0; i < cut; i++)
            {
                // Loads map to free nodes by index; missing entries act as zero loads and entries
                // past cut are ignored, so supports never receive loads.
                if (i >= loads.Count) continue;
                var f = loads[i];
                _rhs[i] = f.X;
                _rhs[i + cut] = f.Y;
                _rhs[i + 2 * cut] = f.Z;
            }

            // diag + block accumulation
            Array.Clear(_diag, 0, total2);
            Array.Clear(_Mblock, 0, 9 * cut);

            for (int e = 0; e < m; e++)
            {
                // Assembles the diagonal of K and each free node's 3x3 block c e eᵀ; coupling
                // between two different nodes is left out because the preconditioner only needs
                // node blocks.
                double c = E[e] * A[e] * _invL[e];
                if (double.IsNaN(c) || double.IsInfinity(c))
                {
                    // ein einzelner ungültiger Member => ungültiges Ensemble
                    return;
                }

                double ex = _nx[e], ey = _ny[e], ez = _nz[e];

                double dxx = c * ex * ex;
                double dyy = c * ey * ey;
                double dzz = c * ez * ez;

                double off_xx = dxx, off_xy = c * ex * ey, off_xz = c * ex * ez;
                double off_yx = off_xy, off_yy = dyy, off_yz = c * ey * ez;
                double off_zx = off_xz, off_zy = off_yz, off_zz = dzz;

                byte t = _etype[e];

                if (t == 0)
                {
                    int ia = _a[e];
                    int ib = _b[e];

                    // diag
                    int aX = ia, aY = ia + cut, aZ = ia + 2 * cut;
                    int bX = ib, bY = ib + cut, bZ = ib + 2 * cut;

                    _diag[aX] += dxx; _diag[aY] += dyy; _diag[aZ] += dzz;
                    _diag[bX] += dxx; _diag[bY] += dyy; _diag[bZ] += dzz;

                    // block: M[ia] += off, M[ib] += off
                    int sa = 9 * ia;
                    _Mblock[sa + 0] += off_xx; _Mblock[sa + 1] += off_xy; _Mblock[sa + 2] += off_xz;
                    _Mblock[sa + 3] += off_yx; _Mblock[sa + 4] += off_yy; _Mblock[sa + 5] += off_yz;
                    _Mblock[sa + 6] += off_zx; _Mblock[sa + 7] += off_zy; _Mblock[sa + 8] += off_zz;

                    int sb = 9 * ib;
                    _Mblock[sb + 0] += off_xx; _Mblock[sb + 1] += off_xy; _Mblock[sb + 2] += off_xz;
                    _Mblock[sb + 3] += off_yx; _Mblock[sb + 4] += off_yy; _Mblock[sb + 5] += off_yz;
                    _Mblock[sb + 6] += off_zx; _Mblock[sb + 7] += off_zy; _Mblock[sb + 8] += off_zz;
                }
                else if (t == 1)
                {
                    int ia = _a[e];
                    int aX = ia, aY = ia + cut, aZ = ia + 2 * cut;

                    _diag[aX] += dxx; _diag[aY] += dyy; _diag[aZ] += dzz;

                    int sa = 9 * ia;
                    _Mblock[sa + 0] += off_xx; _Mblock[sa + 1] += off_xy; _Mblock[sa + 2] += off_xz;
                    _Mblock[sa + 3] += off_yx; _Mblock[sa + 4] += off_yy; _Mblock[sa + 5] += off_yz;
                    _Mblock[sa + 6] += off_zx; _Mblock[sa + 7] += off_zy; _Mblock[sa + 8] += off_zz;
                }
                else if (t == 2)
                {
                    int ib = _b[e];
                    int bX = ib, bY = ib + cut, bZ = ib + 2 * cut;

                    _diag[bX] += dxx; _diag[bY] += dyy; _diag[bZ] += dzz;

                    int sb = 9 * ib;
                    _Mblock[sb + 0] += off_xx; _Mblock[sb + 1] += off_xy; _Mblock[sb + 2] += off_xz;
                    _Mblock[sb + 3] += off_yx; _Mblock[sb + 4] += off_yy; _Mblock[sb + 5] += off_yz;
                    _Mblock[sb + 6] += off_zx; _Mblock[sb + 7] += off_zy; _Mblock[sb + 8] += off_zz;
                }
            }

            bool breakdown = false;
            for (int i = 0; i < total2; i++)
            {
                double d = _diag[i];
                // Every free dof needs positive stiffness; e.g. a free node whose members all lie
                // in the xy plane has a zero z diagonal. A breakdown zeroes _u and skips the
                // solver, but still falls through to output.
                if (d <= 1e-14 || double.IsNaN(d) || double.IsInfinity(d))
                {
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Warning,
                        $"ZERO RESULT: Diagonal breakdown at dof {i}. diag={d}, cut={cut}, m={m}. Possible mechanism, disconnected node, or invalid EA/L."
                    );
                    Array.Clear(_u, 0, total2);
                    breakdown = true;
                    break;
                }

                _Minv[i] = 1.0 / d;
            }

            if (!breakdown)
            {
                BuildBlockInverse(cut);

                // Short-circuit chain of up to three attempts with tighter tolerances and larger
                // budgets (150, 600, 4000 iterations); each later attempt continues from the x
                // left by the one before.
                if (!(PCG_Solve(_rhs, _u, E, A, 1e-4, 150) || PCG_Solve(_rhs, _u, E, A, 1e-5, 600) || PCG_Solve(_rhs, _u, E, A, 1e-6, 4000)))
                {
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Warning,
                        "ZERO RESULT: PCG did not converge. Matrix likely ill-conditioned or indefinite (bad EA/L, weak constraints, or extreme genome)."
                    );
                    Array.Clear(_u, 0, total2);
                }
            }

            // -------- Output: strain energy, displacements, sL, qL --------
            double U = 0.5 * Dot(_u, _rhs, total2);

            // per-member axial response
            var sL = new List<double>(m);
            var qL = new List<double>(m);

            // Axial force s = c e·(u_b - u_a), positive when the member lengthens. Trace: a at the
            // origin, b a support at (2,0,0), c=50 and u_a=(0.2,0,0) give s = 50·(-0.2) = -10, a
            // compression, and q = s/L = -5.
            for (int e = 0; e < m; e++)
            {
                double c = E[e] * A[e] * _invL[e];
                double ex = _nx[e], ey = _ny[e], ez = _nz[e];

                byte etype = _etype[e];

                double ux = 0, uy = 0, uz = 0;
                double vx = 0, vy = 0, vz = 0;

                if (etype == 0 || etype == 1)
                {
                    int ia = _a[e];
                    ux = _u[ia];
                    uy = _u[ia + cut];
                    uz = _u[ia + 2 * cut];
                }
                if (etype == 0 || etype == 2)
                {
                    int ib = _b[e];
                    vx = _u[ib];
                    vy = _u[ib + cut];
                    vz = _u[ib + 2 * cut];
                }

                double dux = vx - ux, duy = vy - uy, duz = vz - uz;
                double s = c * (ex * dux + ey * duy + ez * duz);

                sL.Add(s);
                qL.Add(s * _invL[e]);
            }

            // displacements output: free nodes + supports as zero vectors
            var dOut = new List<Vector3d>(nTotal);
            for (int i = 0; i < cut; i++)
                dOut.Add(new Vector3d(_u[i], _u[i + cut], _u[i + 2 * cut]));
            // Supports get zero vectors appended after the free nodes, so the list lines up with
            // Nodes.
            for (int i = 0; i < nSupp; i++)
                dOut.Add(Vector3d.Zero);

            // U is half of u·f, so it is zero after a breakdown or a failed solve, since u was
            // cleared.
            DA.SetData(0, U);
            DA.SetDataList(1, dOut);
            DA.SetDataList(2, sL);
            DA.SetDataList(3, qL);
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.femicon;
    }
}
