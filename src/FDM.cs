/*
 * Force density form finding as a Grasshopper component. Member strings "a b" are parsed into
 * index pairs over one combined node list: free nodes first, then supports. Each member is
 * classified by which of its ends are free, and the solve builds a diagonal and a right-hand side
 * per axis. The free-node coordinates are then solved on each axis with a conjugate gradient
 * preconditioned by the inverse diagonal. Topology arrays and work buffers persist in fields and
 * are rebuilt only when the counts or the member-string hash change, while supports and loads are
 * re-read on every solve. PCG_Solve and ApplyA read _diag, _Minv, _etype and the free-index
 * arrays, so SolveInstance fills those before calling them.
 */
using Rhino.Geometry;
using Grasshopper.Kernel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rhino.Runtime;
using Math = System.Math;

namespace Diatom
{
    public class FDM : GH_Component
    {
        // --- cached topology ---
        private int _topoHash;
        /// <summary>
        /// Equals cut + Nf once the index range check passes; it sizes the output node list.
        /// </summary>
        private int _nTotal;          // total nodes (cut + Nf)
        private int[] _a, _b;         // node indices into combined array (0..cut + Nf)
        private byte[] _etype;        // 0 free-free, 1 free-omit, 2 omit-free, 3 omit-omit
        /// <summary>
        /// For each end of a member, exactly one of its free index and its fixed index is
        /// non-negative after classification.
        /// </summary>
        private int[] _iFree, _jFree; // kernel indices for free ends (or -1)
        private int[] _iFix, _jFix;   // omitted node index in Nf-space (0..Nf-1) or -1

        // --- reusable buffers ---
        private double[] _px0, _py0, _pz0;  // external/lateral load (component inputs)
        /// <summary>
        /// Support coordinates, length Nf, copied from the S input on every solve.
        /// </summary>
        private double[] _xf, _yf, _zf;
        /// <summary>
        /// Solved free-node coordinates, length cut. They are not cleared before PCG_Solve, so the
        /// previous result serves as the starting guess; a topology rebuild starts them at zero.
        /// </summary>
        private double[] _x, _y, _z;
        private double[] _rhsX, _rhsY, _rhsZ;
        /// <summary>
        /// Per free node, the sum of polarity-adjusted q over every member that touches it.
        /// </summary>
        private double[] _diag;
        /// <summary>
        /// Reciprocals of _diag, used as the Jacobi preconditioner inside PCG_Solve.
        /// </summary>
        private double[] _Minv;
        /// <summary>
        /// PCG work vectors: residual, search direction, preconditioned residual and A times the
        /// search direction, shared by all three axis solves.
        /// </summary>
        private double[] _r, _p, _zv, _Ap;

        // size cache
        private int _cachedM = -1, _cachedCut = -1, _cachedNf = -1;

        public FDM()
          : base("Force Density Method",
                 "FDM",
                 "Solving for free coordinates with the help of force densitites",
                 "Diatom", "FDM")
        {
        }

        public override Guid ComponentGuid => new Guid("2CA444C1-9E7F-43E8-83E9-E50DBA6EA701");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // One value is broadcast to every member; otherwise one value per member, in member
            // order.
            pManager.AddNumberParameter("q", "q", "Force densities (scalar or list length m)", GH_ParamAccess.list);
            // Each entry is read as a string, and only its first two single-space-separated
            // integers are used.
            pManager.AddGenericParameter("Member Nodes", "MN", "Indices of the start- and endpoints of members as 'a b' strings. Indices refer to combined [FN + S]", GH_ParamAccess.list);
            pManager.AddPointParameter("Free Nodes", "FN", "Free nodes of the structure (must be ordered consistently with MemberNodes indexing)", GH_ParamAccess.list);
            pManager.AddPointParameter("Supports", "S", "Constrained nodes of the structure (must be ordered consistently with MemberNodes indexing)", GH_ParamAccess.list);
            pManager.AddVectorParameter("Loads", "L", "Load vectors", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Nodes", "N", "New nodes", GH_ParamAccess.list);
            pManager.AddLineParameter("Structure", "S", "New structural members axis lines", GH_ParamAccess.list);
            pManager.AddNumberParameter("Forces", "F", "Member forces = length * q (uses original q sign).", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var q = new List<double>();
            var memberNodes = new List<string>();
            var freeNodes = new List<Point3d>();
            var supports = new List<Point3d>();
            var loads = new List<Vector3d>();

            // Every input is required, and a missing one ends the solve without setting outputs.
            if (!DA.GetDataList(0, q)) return;
            if (!DA.GetDataList(1, memberNodes)) return;
            if (!DA.GetDataList(2, freeNodes)) return;
            if (!DA.GetDataList(3, supports)) return;
            if (!DA.GetDataList(4, loads)) return;

            int m = memberNodes.Count;
            if (m == 0) return;

            // Scalar broadcast (to avoid forcing Simplify/List on q)
            if (q.Count == 1 && m > 1)
            {
                // Example: q = {2} with 3 members becomes {2, 2, 2}.
                double q0 = q[0];
                q.Clear();
                q.Capacity = m;
                for (int i = 0; i < m; i++) q.Add(q0);
            }
            // Any other count mismatch, such as 2 values for 3 members, ends the solve silently.
            if (q.Count != m) return;

            int cut = freeNodes.Count;
            int Nf = supports.Count;
            int nAll = cut + Nf;

            // With no free nodes there are no unknowns to solve for.
            if (cut == 0) return; // no kernel nodes at all (everything constrained)

            // --- topology hash (every element string) ---
            int h = 17;
            h = h * 31 + cut;
            h = h * 31 + Nf;
            h = h * 31 + m;
            // Every string enters the hash, so an edit to any member with unchanged counts rebuilds
            // the topology.
            for (int i = 0; i < m; i++)
                h = h * 31 + (memberNodes[i] != null ? memberNodes[i].GetHashCode() : 0);

            // A rebuild is triggered when any count differs from the cache or the combined hash
            // differs.
            bool topologyChanged = (_cachedM != m) || (_cachedCut != cut) || (_cachedNf != Nf) || (_topoHash != h);

            // --- (re)build topology mapping + buffers if needed ---
            if (topologyChanged)
            {
                _a = new int[m];
                _b = new int[m];
                _etype = new byte[m];
                _iFree = new int[m]; _jFree = new int[m];
                _iFix = new int[m]; _jFix = new int[m];

                // parse MemberNodes "a b"
                int maxIdx = -1;
                for (int e = 0; e < m; e++)
                {
                    // A null entry, a missing second token or a non-integer token throws here,
                    // before any cache field is updated.
                    var parts = memberNodes[e].Split(' ');
                    int a = int.Parse(parts[0]);
                    int b = int.Parse(parts[1]);
                    _a[e] = a; _b[e] = b;
                    // maxIdx ends as the highest index plus one, i.e. the node count the members
                    // imply.
                    if (a + 1 > maxIdx) maxIdx = a + 1;
                    if (b + 1 > maxIdx) maxIdx = b + 1;
                }

                // Cached only once every string has parsed, so a parse error is raised again on the
                // next solve instead of leaving half-filled arrays behind a valid-looking cache.
                _cachedM = m; _cachedCut = cut; _cachedNf = Nf; _topoHash = h;

                // Expect total nodes = cut + Nf
                if (maxIdx != nAll)
                {
                    // Only the largest index is checked. For example, with cut = 3 and Nf = 2 the
                    // highest index must be exactly 4. Resetting _cachedM forces a rebuild next
                    // time, so the unclassified arrays are never reused.
                    _cachedM = -1;
                    return;
                }

                _nTotal = maxIdx;

                // classify elements
                for (int e = 0; e < m; e++)
                {
                    int a = _a[e], b = _b[e];
                    // Indices below cut are free nodes; the rest are supports shifted by cut, so
                    // with cut = 3 index 4 is support 1.
                    bool aFree = a < cut;
                    bool bFree = b < cut;

                    if (aFree && bFree)
                    {
                        _etype[e] = 0; // free-free
                        _iFree[e] = a; _jFree[e] = b;
                        _iFix[e] = _jFix[e] = -1;
                    }
                    else if (aFree && !bFree)
                    {
                        _etype[e] = 1; // free - omit
                        _iFree[e] = a;
                        _jFree[e] = -1;
                        // Stored in support space so it indexes _xf, _yf and _zf directly.
                        _jFix[e] = b - cut;
                        _iFix[e] = -1;
                    }
                    else if (!aFree && bFree)
                    {
                        _etype[e] = 2; // omit - free
                        _jFree[e] = b;
                        _iFree[e] = -1;
                        _iFix[e] = a - cut;
                        _jFix[e] = -1;
                    }
                    else
                    {
                        // Both ends are supports, so this member contributes nothing to the system
                        // and only appears in the outputs.
                        _etype[e] = 3; // omit - omit
                        _iFree[e] = _jFree[e] = -1;
                        _iFix[e] = a - cut;
                        _jFix[e] = b - cut;
                    }
                }

                // buffers sized to kernel size (cut) and Nf
                _px0 = new double[cut]; _py0 = new double[cut]; _pz0 = new double[cut];
                // Support, solution, right-hand side and PCG buffers are all sized from this
                // solve's cut and Nf.
                _xf = new double[Nf]; _yf = new double[Nf]; _zf = new double[Nf];
                _x = new double[cut]; _y = new double[cut]; _z = new double[cut];
                _rhsX = new double[cut]; _rhsY = new double[cut]; _rhsZ = new double[cut];
                _diag = new double[cut];
                _Minv = new double[cut];
                _r = new double[cut]; _p = new double[cut]; _zv = new double[cut]; _Ap = new double[cut];
            }
            else
            {
                // buffers correspond to cached sizes; ensure Nf didn't accidentally change without hash
                if (supports.Count != Nf) return;
            }

            // --- fixed points (refresh every solve so inputs always update) ---
            for (int i = 0; i < Nf; i++)
            {
                // Supports are copied every solve, so moving a support updates results without a
                // topology rebuild.
                var P = supports[i];
                _xf[i] = P.X; _yf[i] = P.Y; _zf[i] = P.Z;
            }

            // --- init arrays (reset each solve) ---
            for (int i = 0; i < cut; i++)
            {
                // Loads pair with free nodes by index; extra loads are ignored and free nodes
                // beyond the load count get zero load.
                if (i < loads.Count)
                {
                    _px0[i] = loads[i].X;
                    _py0[i] = loads[i].Y;
                    _pz0[i] = loads[i].Z;
                }
                else
                {
                    _px0[i] = 0.0;
                    _py0[i] = 0.0;
                    _pz0[i] = 0.0;
                }
            }
            // The diagonal is rebuilt from scratch on each solve, since it accumulates with +=.
            Array.Clear(_diag, 0, cut);
            // BlockCopy counts bytes, hence sizeof(double) * cut; the right-hand side starts as
            // the external load.
            Buffer.BlockCopy(_px0, 0, _rhsX, 0, sizeof(double) * cut);
            Buffer.BlockCopy(_py0, 0, _rhsY, 0, sizeof(double) * cut);
            Buffer.BlockCopy(_pz0, 0, _rhsZ, 0, sizeof(double) * cut);

            // --- determine global sign polarity ---
            int polarity = 0;
            // Polarity is taken from the first nonzero q; if every q is zero it falls back to +1.
            for (int e = 0; e < m; e++)
            {
                double qe = q[e];
                if (qe != 0.0)
                {
                    polarity = (qe > 0.0) ? +1 : -1;
                    break;
                }
            }
            if (polarity == 0) polarity = +1;

            // mixed polarity => warning
            for (int e = 0; e < m; e++)
            {
                double qe = q[e];
                if (qe != 0.0)
                {
                    int p = (qe > 0.0) ? +1 : -1;
                    if (p != polarity)
                    {
                        // The warning is added once, at the first q whose sign differs from the
                        // polarity.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "q has mixed signs. This solver assumes all q share one sign (all + or all -). Mixed signs can give wrong results.");
                        break;
                    }
                }
            }

            // When all q are negative, both q and the loads are negated. This scales the whole
            // system by -1 and leaves the solution unchanged, but it keeps the diagonal positive,
            // which PCG needs.
            if (polarity == -1)
            {
                for (int i = 0; i < cut; i++)
                {
                    _rhsX[i] = -_rhsX[i];
                    _rhsY[i] = -_rhsY[i];
                    _rhsZ[i] = -_rhsZ[i];
                }
            }

            // --- build diagonal + rhs ---
            for (int e = 0; e < m; e++)
            {
                // With a single sign, qe equals |q[e]|, matching the absolute values used in
                // ApplyA.
                double qe = (polarity == -1) ? -q[e] : q[e];

                // NaN/Inf guard: invalidate entire solve if any q is invalid
                if (double.IsNaN(qe) || double.IsInfinity(qe))
                {
                    // Cleared coordinates put every free node at the origin; the goto still
                    // produces outputs.
                    Array.Clear(_x, 0, cut);
                    Array.Clear(_y, 0, cut);
                    Array.Clear(_z, 0, cut);
                    goto SKIP_SOLVE;
                }

                byte t = _etype[e];

                // A free-free member adds to both diagonals; its off-diagonal coupling is applied
                // later in ApplyA.
                if (t == 0)
                {
                    int i = _iFree[e];
                    int j = _jFree[e];
                    _diag[i] += qe;
                    _diag[j] += qe;
                    // free-free contributes nothing to rhs
                }
                else if (t == 1)
                {
                    // A member to a support adds to the free node's diagonal and moves q times the
                    // support position to the right-hand side. Type 2 is the mirror case.
                    int i = _iFree[e];
                    int fj = _jFix[e];
                    _diag[i] += qe;
                    _rhsX[i] += qe * _xf[fj];
                    _rhsY[i] += qe * _yf[fj];
                    _rhsZ[i] += qe * _zf[fj];
                }
                else if (t == 2)
                {
                    int j = _jFree[e];
                    int fi = _iFix[e];
                    _diag[j] += qe;
                    _rhsX[j] += qe * _xf[fi];
                    _rhsY[j] += qe * _yf[fi];
                    _rhsZ[j] += qe * _zf[fi];
                }
                // type 3: constrained-constrained contributes nothing anywhere
            }

            // --- diag safety: require SPD-ish system; else invalidate outputs ---
            for (int i = 0; i < cut; i++)
            {
                double di = _diag[i];
                // A free node with no members, or only zero q, has a diagonal at or below 1e-12,
                // and all free nodes are then sent to the origin.
                if (di <= 1e-12 || double.IsNaN(di) || double.IsInfinity(di))
                {
                    Array.Clear(_x, 0, cut);
                    Array.Clear(_y, 0, cut);
                    Array.Clear(_z, 0, cut);
                    goto SKIP_SOLVE;
                }
                _Minv[i] = 1.0 / di;
            }

            // --- PCG solve Lf X = rhs for each coordinate ---
            bool okX = PCG_Solve(_rhsX, _x, q, cut, m, tol: 1e-10, maxIter: 200);
            bool okY = PCG_Solve(_rhsY, _y, q, cut, m, tol: 1e-10, maxIter: 200);
            bool okZ = PCG_Solve(_rhsZ, _z, q, cut, m, tol: 1e-10, maxIter: 200);

            // A failure on any single axis zeroes all three coordinate arrays.
            if (!okX || !okY || !okZ)
            {
                Array.Clear(_x, 0, cut);
                Array.Clear(_y, 0, cut);
                Array.Clear(_z, 0, cut);
            }

        SKIP_SOLVE:

            // --- build total nodes: first kernel nodes then all supports ---
            var newNodes = new List<Point3d>(_nTotal);
            // Free nodes come first and supports second, matching the indexing used by member
            // strings.
            for (int i = 0; i < cut; i++)
                newNodes.Add(new Point3d(_x[i], _y[i], _z[i]));
            for (int i = 0; i < Nf; i++)
                newNodes.Add(new Point3d(_xf[i], _yf[i], _zf[i]));

            // --- lines + forces ---
            var lines = new List<Line>(m);
            var forces = new List<double>(m);

            for (int e = 0; e < m; e++)
            {
                int i = _a[e];
                int j = _b[e];

                // Indices are within range here because a failed range check returned before
                // reaching this point.
                Point3d A = newNodes[i];
                Point3d B = newNodes[j];

                lines.Add(new Line(A, B));
                // Uses the original q[e], not the polarity-adjusted value, so negative q gives
                // negative forces.
                forces.Add(A.DistanceTo(B) * q[e]);
            }

            DA.SetDataList(0, newNodes);
            DA.SetDataList(1, lines);
            DA.SetDataList(2, forces);
        }

        // PCG solver for: Lf * x = b, where Lf uses _diag and the off-diagonal terms from q
        // Lf v[i] = diag[i]*v[i] - sum_{free-free edges} q * v[other]
        private bool PCG_Solve(double[] b, double[] x, List<double> q, int cut, int m, double tol, int maxIter)
        {
            // r = b - A*x
            ApplyA(x, _Ap, q, cut, m);
            // The initial residual uses whatever x already holds as the starting guess.
            for (int i = 0; i < cut; i++)
                _r[i] = b[i] - _Ap[i];

            // z = Minv * r
            for (int i = 0; i < cut; i++)
                _zv[i] = _Minv[i] * _r[i];

            // The first search direction is the preconditioned residual.
            Array.Copy(_zv, _p, cut);

            double rz = Dot(_r, _zv, cut);
            // With a positive preconditioner, rz near zero means the starting guess already
            // satisfies the system.
            if (Math.Abs(rz) < 1e-30) return true; // already solved

            // A zero right-hand side falls back to 1, turning the relative test into an absolute
            // one.
            double bNorm = Norm2(b, cut);
            if (bNorm < 1e-30) bNorm = 1.0;

            for (int it = 0; it < maxIter; it++)
            {
                ApplyA(_p, _Ap, q, cut, m);
                double pAp = Dot(_p, _Ap, cut);
                // pAp near zero means the matrix is not positive definite along p, so the solve
                // reports failure.
                if (Math.Abs(pAp) < 1e-30) return false;

                // Step length along p that minimises the error in the matrix norm.
                double alpha = rz / pAp;

                for (int i = 0; i < cut; i++)
                {
                    x[i] += alpha * _p[i];
                    _r[i] -= alpha * _Ap[i];
                }

                // convergence check
                double rNorm = Norm2(_r, cut);
                // Relative residual test; for example, with bNorm = 100 and tol = 1e-10 the solve
                // stops once rNorm < 1e-8.
                if (rNorm / bNorm < tol) return true;

                // z = Minv * r
                for (int i = 0; i < cut; i++)
                    _zv[i] = _Minv[i] * _r[i];

                double rzNew = Dot(_r, _zv, cut);
                // Ratio of successive r·z values, used to keep the new direction conjugate to the
                // previous ones.
                double beta = rzNew / rz;
                rz = rzNew;

                for (int i = 0; i < cut; i++)
                    _p[i] = _zv[i] + beta * _p[i];
            }

            // The false result makes SolveInstance zero all coordinates.
            return false; // maxIter reached
        }

        /// <summary>
        /// Computes Av = Lf·v: the diagonal times v minus q times the neighbour's value for each
        /// free-free member.
        /// </summary>
        private void ApplyA(double[] v, double[] Av, List<double> q, int cut, int m)
        {
            // diag part
            for (int i = 0; i < cut; i++)
                Av[i] = _diag[i] * v[i];


            // subtract connectivity * q (free-free edges only)
            for (int e = 0; e < m; e++)
            {
                // Only free-free members couple two unknowns; all others are already folded into
                // _diag and the right-hand side.
                if (_etype[e] != 0) continue;

                // Use abs(q): diag[] was built with polarity-adjusted q, which equals abs(q) when all q share one sign
                double qAbs = Math.Abs(q[e]);
                // Each member subtracts symmetrically at both ends, so the operator stays
                // symmetric as CG requires.
                int i = _iFree[e]; int j = _jFree[e];
                Av[i] -= qAbs * v[j];
                Av[j] -= qAbs * v[i];
            }
        }

        private static double Dot(double[] a, double[] b, int n)
        {
            // Inner product over the first n entries only, since buffers are sized to cut.
            double s = 0.0;
            for (int i = 0; i < n; i++) s += a[i] * b[i];
            return s;
        }

        /// <summary>
        /// Euclidean norm over the first n entries.
        /// </summary>
        private static double Norm2(double[] a, int n)
        {
            double s = 0.0;
            for (int i = 0; i < n; i++) s += a[i] * a[i];
            return Math.Sqrt(s);
        }

        /// <summary>
        /// Component icon taken from the project's resources.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.fdmicon;
    }
}
