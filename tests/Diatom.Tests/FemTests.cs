/*
 * Checks the FEM3, FEM2 and FDM components against hand-solved trusses and bad input. The cases
 * are a node held by two or three bars, the same node in a tilted plane and lifted off it, a
 * mechanism, input that yields no output at all, and a component solved again after one member is
 * rewired. The asserts read outputs by position: 0 is the energy, 1 the node displacements, 2 the
 * member forces, 3 each force divided by its member's length.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Diatom.Tests
{
    public class FemTests
    {
        // Two bars at 45 degrees from supports (0,0) and (2,0) to the free node (1,1); EA = 1000,
        // so K = EA/L I and a load (0,-10) moves the node by -10 sqrt(2)/1000 with -10/sqrt(2) in
        // each bar. FEM3 adds a third bar down to (1,1,-1), pulled by a load of 5 upwards.
        private static readonly Point3d[] TwoBar = { new Point3d(1, 1, 0), new Point3d(0, 0, 0), new Point3d(2, 0, 0) };
        /// <summary>
        /// V is the free node's move along y, -10 sqrt(2)/1000, and S the force in each diagonal
        /// bar, -10/sqrt(2), both to 14 significant digits.
        /// </summary>
        private const double V = -0.014142135623731, S = -7.0710678118655;

        /// <summary>
        /// Node 0 is the only free node and takes the load (0,-10,5); every other node is a
        /// support. e goes on as given, so a single number or an array reaches the E input.
        /// </summary>
        private static FEM3 Fem3(Point3d[] nodes, string[] members, object e)
        {
            return Host.Solve(new FEM3(), nodes, nodes.Skip(1).ToList(), members, new[] { new Vector3d(0, -10, 5) }, e, 1.0);
        }

        /// <summary>
        /// The members are fixed to the two diagonals, node 1 to 0 and 0 to 2, with the one load on
        /// free node 0.
        /// </summary>
        private static FEM2 Fem2(Plane plane, Point3d[] nodes, object e, Vector3d load)
        {
            return Host.Solve(new FEM2(), plane, nodes, nodes.Skip(1).ToList(), new[] { "1 0", "0 2" }, new[] { load }, e, 1.0);
        }

        /// <summary>
        /// The first two members are diagonals of length sqrt(2) and any later one has length 1, so
        /// output 3 must equal output 2 divided by that length, e.g. S/sqrt(2) and then 5/1.
        /// </summary>
        private static void AssertTwoBar(GH_Component fem, double energy, params double[] forces)
        {
            Assert.Equal(energy, fem.Out<double>(0).Single(), 9);
            Assert.Equal(forces.Length, fem.Out<double>(2).Count);
            for (int i = 0; i < forces.Length; i++)
            {
                Assert.Equal(forces[i], fem.Out<double>(2)[i], 9);
                Assert.Equal(forces[i] / (i < 2 ? Math.Sqrt(2) : 1), fem.Out<double>(3)[i], 9);
            }
        }

        [Fact]
        public void Fem3SolvesATrussAgainstItsHandSolution()
        {
            // The third bar, from node 0 to (1,1,-1), has length 1 and EA 1000, so the upward load
            // of 5 lifts the node by 5/1000 = 0.005 and puts a tension of 5 in that bar.
            var fem = Fem3(TwoBar.Concat(new[] { new Point3d(1, 1, -1) }).ToArray(), new[] { "1 0", "0 2", "0 3" }, 1000.0);
            var d = fem.Out<Vector3d>(1);
            Assert.Equal(4, d.Count);
            Assert.Equal(0.0, (d[0] - new Vector3d(0, V, 0.005)).Length, 12);
            Assert.Equal(new[] { Vector3d.Zero, Vector3d.Zero, Vector3d.Zero }, d.Skip(1));
            // The energy is half the load times the displacement: 0.5 (-10 V + 5 x 0.005).
            AssertTwoBar(fem, 0.5 * (-10 * V + 5 * 0.005), S, S, 5);
        }

        [Fact]
        public void Fem2SolvesInATiltedPlaneAndLiftsDisplacementsBack()
        {
            // The plane passes through (1,2,3) and is tilted by 0.5 rad about world X, so the
            // expected results are the flat ones carried along plane.YAxis.
            var plane = new Plane(new Point3d(1, 2, 3), Vector3d.XAxis, new Vector3d(0, Math.Cos(0.5), Math.Sin(0.5)));
            var nodes = TwoBar.Select(p => plane.PointAt(p.X, p.Y)).ToArray();
            var fem = Fem2(plane, nodes, 1000.0, -10 * plane.YAxis);
            Assert.Empty(fem.Warnings());
            Assert.Equal(0.0, (fem.Out<Vector3d>(1)[0] - V * plane.YAxis).Length, 12);
            Assert.Equal(new[] { Vector3d.Zero, Vector3d.Zero }, fem.Out<Vector3d>(1).Skip(1));
            // Only the load along the plane's Y does work, so the energy is 0.5 x (-10) x V = -5
            // V.
            AssertTwoBar(fem, -5 * V, S, S);

            // Off the plane, the node and the load are projected onto it, with a warning each.
            nodes[0] += 0.5 * plane.ZAxis;
            fem = Fem2(plane, nodes, 1000.0, -10 * plane.YAxis + 3 * plane.ZAxis);
            // The warnings come in this order, structure first and loads second. The interpolated
            // 0.5 uses the current culture, as the component's own text does.
            Assert.StartsWith($"Structure is out of plane by {0.5} units", fem.Warnings()[0]);
            Assert.StartsWith("Loads have an out-of-plane component up to 3 units", fem.Warnings()[1]);
            AssertTwoBar(fem, -5 * V, S, S);
        }

        [Fact]
        public void MechanismGivesZeroResult()
        {
            // Both bars lie in z = 0, so the free node has no stiffness along z.
            var fem = Fem3(TwoBar, new[] { "1 0", "0 2" }, 1000.0);
            // The dofs count x, y, z of free node 0, so dof 2 is its z, where neither bar gives
            // any stiffness.
            Assert.StartsWith("ZERO RESULT: Diagonal breakdown at dof 2.", fem.Warnings().Single());
            Assert.Equal(0.0, fem.Out<double>(0).Single());
            Assert.All(fem.Out<Vector3d>(1), v => Assert.Equal(Vector3d.Zero, v));
            Assert.Equal(new[] { 0.0, 0.0 }, fem.Out<double>(2));
        }

        [Theory]
        [InlineData(false, true)]    // FEM3, member of zero length
        [InlineData(false, false)]   // FEM3, E of the wrong length
        [InlineData(true, true)]     // FEM2, member of zero length
        [InlineData(true, false)]    // FEM2, E of the wrong length
        public void ZeroLengthMemberOrWrongLengthOfEGivesNoOutput(bool fem2, bool zeroLength)
        {
            // With zero length, nodes 0 and 1 both sit at (0,0,0), so member "1 0" has length
            // zero. Otherwise E gets three values for two members.
            var nodes = zeroLength ? new[] { TwoBar[1], TwoBar[1], TwoBar[2] } : TwoBar;
            object e = zeroLength ? (object)1000.0 : new[] { 1000.0, 1000.0, 1000.0 };
            GH_Component fem = fem2 ? (GH_Component)Fem2(Plane.WorldXY, nodes, e, new Vector3d(0, -10, 0)) : Fem3(nodes, new[] { "1 0", "0 2" }, e);
            Assert.All(fem.Params.Output, p => Assert.Equal(0, p.VolatileDataCount));
        }

        /// <summary>
        /// Free node k at (3k, 1, 0) with bars to its own supports at (3k -+ 1, 0, 0), and in 3D a
        /// third one to (3k, 1, -1). Member 1 is rewired to node 1's first support, at (2, 0, 0).
        /// </summary>
        private static (List<Point3d> free, List<Point3d> supports, List<string> members, List<string> edited) Chain(int perNode, int count)
        {
            // Free nodes take indices 0 to count-1 and supports follow them. With perNode 2 and
            // count 20, node 5's members are "5 30" and "5 31".
            var free = new List<Point3d>();
            var supports = new List<Point3d>();
            var members = new List<string>();
            for (int k = 0; k < count; k++)
            {
                free.Add(new Point3d(3 * k, 1, 0));
                supports.Add(new Point3d(3 * k - 1, 0, 0));
                supports.Add(new Point3d(3 * k + 1, 0, 0));
                if (perNode == 3) supports.Add(new Point3d(3 * k, 1, -1));
                for (int j = 0; j < perNode; j++) members.Add($"{k} {count + perNode * k + j}");
            }
            var edited = members.ToList();
            edited[1] = $"0 {count + perNode}";
            return (free, supports, members, edited);
        }

        [Theory]
        [InlineData("FDM")]
        [InlineData("FEM2")]
        [InlineData("FEM3")]
        public void ResolveAfterEditingAnUnsampledMemberMatchesAFreshComponent(string solver)
        {
            // FEM2 gets 20 nodes with 2 bars each, 40 members. FDM and FEM3 get 13 nodes with 3
            // bars each, 39 members.
            var (free, supports, members, edited) = Chain(solver == "FEM2" ? 2 : 3, solver == "FEM2" ? 20 : 13);
            var nodes = free.Concat(supports).ToList();
            var loads = free.Select(p => new Vector3d(1, -10, 0)).ToList();
            // FEM2 gets null for its plane, which leaves that input empty. FDM takes its nodes as
            // separate free and support lists instead of one node list.
            Func<List<string>, GH_Component, GH_Component> solve = (mn, c) =>
                solver == "FDM" ? Host.Solve(c, 1.0, mn, free, supports, loads)
                : solver == "FEM2" ? Host.Solve(c, null, nodes, supports, mn, loads, 1000.0, 1.0)
                : Host.Solve(c, nodes, supports, mn, loads, 1000.0, 1.0);
            Func<GH_Component> create = () => solver == "FDM" ? new FDM() : solver == "FEM2" ? (GH_Component)new FEM2() : new FEM3();

            // The same instance is solved twice, first with the original members and then with the
            // edited ones, and its outputs are compared with a fresh instance given only the
            // edited members.
            var reused = solve(members, create());
            var before = reused.Out<object>(1);
            solve(edited, reused);
            var fresh = solve(edited, create());
            // This check makes sure the edit changes the displacements, so that the equality below
            // actually shows the reused component picked up the edit.
            Assert.NotEqual(before, fresh.Out<object>(1));
            for (int i = 0; i < fresh.Params.Output.Count; i++)
                Assert.Equal(fresh.Out<object>(i), reused.Out<object>(i));
        }
    }
}
