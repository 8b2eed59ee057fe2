/*
 * Checks the form-finding chain: MemberNodes turns lines into "i j" pairs of node indices,
 * SelfWeight lumps member weights onto nodes, and FDM solves the free node positions from force
 * densities and loads. Each test solves one component through Host and reads its outputs by index.
 * Node indices count the free nodes first and then the supports, and every member string in these
 * tests follows that order.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Diatom.Tests
{
    public class MemberNodesTests
    {
        [Fact]
        public void MemberNodesIndexesLineEndsInFreeThenSupportOrder()
        {
            var mn = Host.Solve(new MemberNodes(),
                new[] { new Line(0, 0, 0, 1, 0, 0), new Line(1, 0, 0, 2, 0, 0) },
                new[] { new Point3d(1, 0, 0) },
                new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0) },
                0.01);
            // The free node (1, 0, 0) is index 0, and the supports (0, 0, 0) and (2, 0, 0) are
            // indices 1 and 2. So the first line gives "1 0" and the second gives "0 2", each in
            // its own end order.
            Assert.Equal(new List<string> { "1 0", "0 2" }, mn.Out<string>(0));
        }

        [Theory]
        [InlineData(0.01, 0.003, "0 1")]   // an end 0.003 off still lands in its node's cell
        [InlineData(0.001, 0.003, null)]   // a finer tolerance leaves that end unmatched: line dropped
        [InlineData(0.0, 0.0003, "0 1")]   // tolerance 0 falls back to 0.001
        public void EndsMatchWithinToleranceAndUnmatchedLinesAreDropped(double tol, double offset, string expected)
        {
            // The second line ends at (9, 9, 9), which is near no node, so it is always dropped
            // and at most the first line survives.
            var mn = Host.Solve(new MemberNodes(),
                new[] { new Line(0, 0, 0, 5 + offset, 0, 0), new Line(0, 0, 0, 9, 9, 9) },
                new[] { new Point3d(0, 0, 0) },
                new[] { new Point3d(5, 0, 0) },
                tol);
            Assert.Equal(expected == null ? new List<string>() : new List<string> { expected }, mn.Out<string>(0));
        }
    }

    public class SelfWeightTests
    {
        private static readonly Point3d[] Free = { new Point3d(0, 0, 0) };
        private static readonly Point3d[] Supports = { new Point3d(2, 0, 0) };

        [Fact]
        public void SelfWeightLumpsHalfOfEachMemberOntoEachEnd()
        {
            // rho*A*L = 7850 * 0.01 * 2 = 157 kg; with the default g = 9.81 it weighs 1540.17.
            var sw = Host.Solve(new SelfWeight(), Free, Supports, new[] { "0 1" }, 0.01, 7850.0);
            // Each end of the member gets half of 1540.17 downward. Rounding to 6 places removes
            // floating-point noise before the exact comparison.
            Assert.Equal(new[] { new Vector3d(0, 0, -770.085), new Vector3d(0, 0, -770.085) },
                sw.Out<Vector3d>(0).Select(v => new Vector3d(Math.Round(v.X, 6), Math.Round(v.Y, 6), Math.Round(v.Z, 6))));
            // Outputs 1 and 2 each hold one value here, the whole weight of the only member.
            Assert.Equal(1540.17, sw.Out<double>(1).Single(), 9);
            Assert.Equal(1540.17, sw.Out<double>(2).Single(), 9);
        }

        [Theory]
        [InlineData(" ", 1, "Member 0 is empty.")]
        [InlineData("0", 1, "Member 0 must contain two indices")]
        [InlineData("0 x", 1, "Member 0 indices could not be parsed")]
        [InlineData("0 2", 1, "Member 0 index out of range: (0,2)")]
        [InlineData("0 1", 2, "Area and Density must be either scalar or length = number of members.")]
        public void BadMembersOrMaterialsGiveErrorAndNoLoads(string member, int areaCount, string error)
        {
            // Two areas for one member is neither a single value nor one value per member. Each
            // case must give an error and leave the load output empty.
            var sw = Host.Solve(new SelfWeight(), Free, Supports, new[] { member }, Enumerable.Repeat(0.01, areaCount).ToList(), 7850.0);
            Assert.StartsWith(error, sw.Errors().Single());
            Assert.Empty(sw.Out<Vector3d>(0));
        }

        [Fact]
        public void ZeroGravityGivesZeroLoads()
        {
            // The zero vector is passed as gravity, so every lumped load and weight is zero.
            var sw = Host.Solve(new SelfWeight(), Free, Supports, new[] { "0 1" }, 0.01, 7850.0, Vector3d.Zero);
            Assert.Equal(new[] { Vector3d.Zero, Vector3d.Zero }, sw.Out<Vector3d>(0));
            Assert.Equal(0.0, sw.Out<double>(1).Single());
            Assert.Equal(new[] { 0.0 }, sw.Out<double>(2));
        }
    }

    public class FdmTests
    {
        private static readonly Point3d[] Supports = { new Point3d(-1, 0, 0), new Point3d(1, 0, 0) };

        /// <summary>
        /// The inputs are, in order: q, members, free-node start points, supports and loads. Every
        /// free node starts at (5, 5, 5) and one load of (0, 0, -2) is given.
        /// </summary>
        private static FDM Solve(object q, string[] members, int freeCount = 1, Point3d[] supports = null)
        {
            return Host.Solve(new FDM(), q, members, Enumerable.Repeat(new Point3d(5, 5, 5), freeCount).ToList(),
                supports ?? Supports, new[] { new Vector3d(0, 0, -2) });
        }

        [Theory]
        [InlineData(1.0)]
        [InlineData(-1.0)]  // all-negative q: the same equations, so the node stands above as an arch
        public void OneFreeNodeHangsBetweenTwoSupports(double q)
        {
            // 2 q x = q (x_left + x_right) + p puts the node at (0, 0, -1 / q).
            var fdm = Solve(q, new[] { "0 1", "0 2" });
            var nodes = fdm.Out<Point3d>(0);
            // With supports at x = -1 and x = 1, x solves to 0. z solves from 2q z = -2, giving -1
            // for q = 1 and +1 for q = -1.
            Assert.Equal(0.0, nodes[0].DistanceTo(new Point3d(0, 0, -1 / q)), 9);
            Assert.Equal(Supports, nodes.Skip(1));
            // Output 0 lists the free nodes and then the supports, and output 1 draws each member
            // between those positions.
            Assert.Equal(new Line(nodes[0], Supports[0]), fdm.Out<Line>(1)[0]);
            // Both members are sqrt(1 + 1) = sqrt 2 long for q = ±1, so q times length gives ±sqrt
            // 2.
            Assert.All(fdm.Out<double>(2), f => Assert.Equal(q * Math.Sqrt(2), f, 9));
            Assert.Empty(fdm.Warnings());
        }

        [Fact]
        public void MixedSignsWarn()
        {
            var fdm = Solve(new[] { 1.0, -1.0 }, new[] { "0 1", "0 2" });
            Assert.StartsWith("q has mixed signs.", fdm.Warnings().Single());
        }

        [Theory]
        [InlineData(double.NaN, 1)]   // an invalid q
        [InlineData(1.0, 2)]          // free node 1 has no members
        public void UnsolvableSystemPutsFreeNodesAtOrigin(double q, int freeCount)
        {
            // With one free node, NaN makes the system unsolvable. With two free nodes, the
            // members "0 2" and "0 3" leave free node 1 unconnected.
            var fdm = Solve(q, new[] { "0 " + freeCount, "0 " + (freeCount + 1) }, freeCount);
            Assert.All(fdm.Out<Point3d>(0).Take(freeCount), p => Assert.Equal(Point3d.Origin, p));
        }

        [Fact]
        public void HighestIndexOtherThanNodeCountGivesNoOutput()
        {
            // Four nodes are given (indices 0 to 3) but the highest member index is 2. The solve
            // must then put nothing on the node output.
            var fdm = Solve(1.0, new[] { "0 1", "0 2" }, 1, Supports.Concat(new[] { new Point3d(0, 9, 0) }).ToArray());
            Assert.Equal(0, fdm.Params.Output[0].VolatileDataCount);
        }
    }
}
