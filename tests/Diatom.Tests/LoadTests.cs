using Rhino.Geometry;
using System.Collections.Generic;
using Xunit;

namespace Diatom.Tests
{
    public class LoadTests
    {
        [Fact]
        public void MemberNodesIndexesLineEndsInFreeThenSupportOrder()
        {
            var mn = Host.Solve(new MemberNodes(),
                new[] { new Line(0, 0, 0, 1, 0, 0), new Line(1, 0, 0, 2, 0, 0) },
                new[] { new Point3d(1, 0, 0) },
                new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0) },
                0.01);
            Assert.Equal(new List<string> { "1 0", "0 2" }, mn.Out<string>(0));
        }
    }
}
