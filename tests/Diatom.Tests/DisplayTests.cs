/*
 * Checks the preview components by solving each one through Host and reading back the draw calls
 * that the recording DisplayPipeline collected. For Forces it checks line colours and thicknesses,
 * for Forces3D and Displacements3D the tube meshes and their vertex colours, for Displacements the
 * gradient stops, and for LegendOverlay the rectangles, tick lines and labels. Inputs are passed
 * by position in each component's input order, and a null input leaves a parameter on its default.
 * Warnings and errors are read from the runtime messages, and PaletteUtils.ColorFromPalette is
 * called directly.
 */
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace Diatom.Tests
{
    public class DisplayTests
    {
        private static readonly Point3d[] Nodes = { new Point3d(0, 0, 0), new Point3d(1, 0, 0), new Point3d(2, 0, 0) };
        private static readonly string[] Members = { "0 1", "1 2" };
        /// <summary>
        /// Their lengths are 0, 5 (a 3-4-5 triangle) and 10, so the three nodes span the colour
        /// range evenly.
        /// </summary>
        private static readonly Vector3d[] Displacements = { Vector3d.Zero, new Vector3d(3, 4, 0), new Vector3d(0, 0, 10) };
        // NeonGreenRed at t = 0, 0.5 and 1, for magnitudes 0, 5 and 10.
        private static readonly Color Green = Color.FromArgb(0, 255, 80), Yellow = Color.FromArgb(255, 240, 0), Red = Color.FromArgb(255, 0, 0);

        /// <summary>
        /// Each call draws again into a fresh pipeline, so the list reflects the component's state
        /// after its latest solve.
        /// </summary>
        private static IEnumerable<DrawCall> Calls(GH_Component c, string name) => c.Draw().Where(d => d.Name == name);

        /// <summary>
        /// The ARGB round trip makes colours compare by value alone, since a named System.Drawing
        /// colour is not Equal to the same FromArgb value. Distinct keeps first-seen order, so an
        /// expected array also fixes which colour comes first in the vertex list.
        /// </summary>
        private static Color[] VertexColours(DrawCall call) => ((Mesh)call.Args[0]).VertexColors.Select(k => Color.FromArgb(k.ToArgb())).Distinct().ToArray();

        [Fact]
        public void ForcesDrawsOneLineAMemberColouredByItsForce()
        {
            // Forces -5 and 5 are the ends of the range, so they take t = 0 and t = 1 of
            // Grayscale, (20, 20, 20) and (240, 240, 240), as the palette test below also shows.
            // Thickness 2.6 rounds to 3 for both lines.
            var c = Host.Solve(new Forces(), Nodes, Members, new[] { -5.0, 5.0 }, 2.6, "Grayscale");
            var lines = Calls(c, "DrawLine").ToList();
            Assert.Equal(new Line(Nodes[0], Nodes[1]), lines[0].Args[0]);
            Assert.Equal(new object[] { Color.FromArgb(20, 20, 20), Color.FromArgb(240, 240, 240) }, lines.Select(d => d.Args[1]));
            Assert.Equal(new object[] { 3, 3 }, lines.Select(d => d.Args[2]));
        }

        [Fact]
        public void EqualForcesTakeTheLowColourAndThicknessIsRoundedAndClamped()
        {
            // Four collinear nodes carry three members with equal forces and one thickness per
            // member. With no palette input, the zero-width range gives the colour (0, 0, 128),
            // the same colour that ends the jet legend bar.
            var c = Host.Solve(new Forces(), Nodes.Concat(new[] { new Point3d(3, 0, 0) }).ToList(), new[] { "0 1", "1 2", "2 3" },
                new[] { 5.0, 5.0, 5.0 }, new[] { 2.5, 25, -3 });
            var lines = Calls(c, "DrawLine").ToList();
            Assert.All(lines, d => Assert.Equal(Color.FromArgb(0, 0, 128), d.Args[1]));
            // 2.5 gives 2, so halves round to even; 25 is clamped to 20 and -3 to 0.
            Assert.Equal(new object[] { 2, 20, 0 }, lines.Select(d => d.Args[2]));
        }

        [Fact]
        public void Forces3DDrawsOneColouredTubeAMember()
        {
            var c = Host.Solve(new Forces3D(), Nodes, Members, new[] { 0.0, 10.0 }, 0.1, "Coolwarm");
            var meshes = Calls(c, "DrawMeshFalseColors").ToList();
            // 16 vertices is two rings of 8 sides, since the theory below shows that each tube has
            // twice its side count in vertices.
            Assert.Equal(16, ((Mesh)meshes[0].Args[0]).Vertices.Count);
            // Each tube takes one colour: force 0 takes the low end of Coolwarm and force 10 the
            // high end.
            Assert.Equal(new[] { Color.FromArgb(59, 76, 192) }, VertexColours(meshes[0]));
            Assert.Equal(new[] { Color.FromArgb(180, 4, 38) }, VertexColours(meshes[1]));
            Assert.Equal(2, Calls(c, "DrawMeshWires").Count());
            // Nodes span x from 0 to 2, and the tube radius of 0.1 widens the box by 0.1 on each
            // side; only Max is compared.
            Assert.Equal(new BoundingBox(0, -0.1, -0.1, 2, 0.1, 0.1).Max, c.ClippingBox.Max);
        }

        [Theory]
        [InlineData(typeof(Forces3D), 3, 12)]
        [InlineData(typeof(Forces3D), 100, 48)]
        [InlineData(typeof(Displacements3D), 3, 12)]
        [InlineData(typeof(Displacements3D), 100, 48)]
        public void TubeSidesAreClampedTo6To24(Type type, int sides, int vertices)
        {
            // A side count of 3 is raised to 6 and 100 is cut to 24, giving 12 and 48 vertices at
            // two rings per tube.
            var c = Host.Solve((GH_Component)Activator.CreateInstance(type), Nodes, Members, null, 0.1, null, sides);
            Assert.All(Calls(c, "DrawMeshFalseColors"), d => Assert.Equal(vertices, ((Mesh)d.Args[0]).Vertices.Count));
        }

        [Theory]
        [InlineData(typeof(Forces3D))]
        [InlineData(typeof(Displacements3D))]
        public void ZeroLengthMemberOrZeroRadiusDrawsNoTube(Type type)
        {
            // The first member joins node 0 to itself and the second has radius 0, so only the "1
            // 2" tube is drawn; its box therefore starts at x = 1.
            var c = Host.Solve((GH_Component)Activator.CreateInstance(type), Nodes, new[] { "0 0", "0 1", "1 2" }, null, new[] { 1.0, 0.0, 1.0 });
            Assert.Equal(1.0, ((Mesh)Calls(c, "DrawMeshFalseColors").Single().Args[0]).GetBoundingBox(true).Min.X, 6);
        }

        [Fact]
        public void DisplacementsDrawsGradientsByNodalDisplacement()
        {
            // Thickness 2.0 becomes the float stroke width. Node magnitudes 0, 5 and 10 map to t =
            // 0, 0.5 and 1, giving each member one stop at each end, at positions 0 and 1.
            var c = Host.Solve(new Displacements(), Nodes, Members, Displacements, 2.0);
            var lines = Calls(c, "DrawGradientLines").ToList();
            Assert.Equal(2, lines.Count);
            Assert.Equal(2f, lines[0].Args[1]);
            var stops = lines.Select(d => ((ColorStop[])d.Args[2]).Select(s => (s.Color.ToArgb(), s.Position))).ToList();
            Assert.Equal(new[] { (Green.ToArgb(), 0.0), (Yellow.ToArgb(), 1.0) }, stops[0]);
            Assert.Equal(new[] { (Yellow.ToArgb(), 0.0), (Red.ToArgb(), 1.0) }, stops[1]);
        }

        [Fact]
        public void Displacements3DColoursTubeEndsByTheirNodes()
        {
            // Each tube's vertices take the colour of the node at their end, start node first.
            var c = Host.Solve(new Displacements3D(), Nodes, Members, Displacements, 0.1);
            var meshes = Calls(c, "DrawMeshFalseColors").ToList();
            Assert.Equal(new[] { Green, Yellow }, VertexColours(meshes[0]));
            Assert.Equal(new[] { Yellow, Red }, VertexColours(meshes[1]));
        }

        [Theory]
        [InlineData(typeof(Displacements))]
        [InlineData(typeof(Displacements3D))]
        public void DisplacementsOfTheWrongLengthWarnAndRepeatTheLast(Type type)
        {
            // The last displacement (3, 4, 0) is reused for node 2, so the magnitudes are 0, 5 and
            // 5. The range 0 to 5 then maps every node to t = 0 or t = 1, which is why only Green
            // and Red appear.
            var c = Host.Solve((GH_Component)Activator.CreateInstance(type), Nodes, Members, Displacements.Take(2).ToList(), 0.1);
            Assert.StartsWith("Displacements length (2) does not match Nodes length (3).", c.Warnings().Single());
            var colours = c.Draw().SelectMany(d => d.Args.OfType<ColorStop[]>().SelectMany(s => s.Select(k => k.Color))
                .Concat(d.Name == "DrawMeshFalseColors" ? VertexColours(d) : new Color[0])).Select(k => k.ToArgb()).Distinct();
            Assert.Equal(new[] { Green.ToArgb(), Red.ToArgb() }, colours);
        }

        [Fact]
        public void ThicknessOfTheWrongLengthWarnsAndRepeatsTheLast()
        {
            // The third member reuses -2, and a negative width is drawn as 0.
            var c = Host.Solve(new Displacements(), Nodes, new[] { "0 1", "1 2", "0 2" }, Displacements, new[] { 1.0, -2.0 });
            Assert.StartsWith("Thickness length (2) does not match MemberNodes length (3).", c.Warnings().Single());
            Assert.Equal(new object[] { 1f, 0f, 0f }, Calls(c, "DrawGradientLines").Select(d => d.Args[1]));
        }

        [Theory]
        [InlineData(typeof(Forces), "0 x", "MemberNodes[0]=\"0 x\" is invalid.")]
        [InlineData(typeof(Forces), "0 3", "MemberNodes[0] references out-of-range node index.")]
        [InlineData(typeof(Forces3D), "0 x", "MemberNodes[0]=\"0 x\" is invalid.")]
        [InlineData(typeof(Forces3D), "0 3", "MemberNodes[0] references out-of-range node index.")]
        [InlineData(typeof(Displacements), "0 x", "MemberNodes[0]=\"0 x\" is invalid.")]
        [InlineData(typeof(Displacements), "0 3", "MemberNodes[0] references out-of-range node index.")]
        [InlineData(typeof(Displacements3D), "0 x", "MemberNodes[0]=\"0 x\" is invalid.")]
        [InlineData(typeof(Displacements3D), "0 3", "MemberNodes[0] references out-of-range node index.")]
        public void BadMemberGivesErrorAndClearsThePreview(Type type, string member, string error)
        {
            // The first solve leaves a drawable preview. The second solve, on the same component,
            // must replace it with nothing rather than keep the last good drawing. "0 3" is out of
            // range because only nodes 0 to 2 exist.
            var c = Host.Solve((GH_Component)Activator.CreateInstance(type), Nodes, Members);
            Assert.NotEmpty(c.Draw());
            Host.Solve(c, Nodes, new[] { member, "1 2" });
            Assert.StartsWith(error, c.Errors().Single());
            Assert.Empty(c.Draw());
        }
    }

    public class LegendOverlayTests
    {
        /// <summary>
        /// The labels come back in draw order: tick labels from the top down, then the title.
        /// </summary>
        private static List<string> Labels(GH_Component c) => c.Draw().Where(d => d.Name == "Draw2dText").Select(d => (string)d.Args[0]).ToList();

        [Fact]
        public void LegendDrawsBarTicksAndTitle()
        {
            // The inputs 1 and 3 give one decimal place and three ticks, as the labels show. The
            // position input stays at its default.
            var c = Host.Solve(new LegendOverlay(), 0.0, 10.0, "jet", "F", 1, 3);
            var calls = c.Draw();
            var rectangles = calls.Where(d => d.Name == "Draw2dRectangle").ToList();
            // There are 96 fill strips plus one outline. The first strip has jet's high-end colour
            // and the last has its low end, so the bar runs from Max at the top down to Min.
            Assert.Equal(97, rectangles.Count);
            Assert.Equal(Color.FromArgb(128, 0, 0), rectangles[0].Args[1]);
            Assert.Equal(Color.FromArgb(0, 0, 128), rectangles[95].Args[1]);
            // Position (1, 0) puts the bar at the bottom right of the 800 x 600 view.
            Assert.Equal(new Rectangle(770, 352, 22, 220), rectangles[96].Args[0]);
            // There is one tick line for each value label.
            Assert.Equal(3, calls.Count(d => d.Name == "Draw2dLine"));
            Assert.Equal(new[] { "10.0", "5.0", "0.0", "F" }, Labels(c));
        }

        [Fact]
        public void InputsAreClamped()
        {
            // Decimals 12 is cut to 8 and ticks 1 is raised to 2. An empty title draws no title
            // label.
            var c = Host.Solve(new LegendOverlay(), 0.0, 1.0, null, "", 12, 1);
            Assert.Equal(new[] { "1.00000000", "0.00000000" }, Labels(c));
        }

        [Fact]
        public void EqualMinAndMaxGiveRemarkAndWidenedRange()
        {
            var c = Host.Solve(new LegendOverlay(), 3.0, 3.0, null, "", 2, 2);
            Assert.Equal("Min and Max are equal; legend range will be artificial.", c.RuntimeMessages(GH_RuntimeMessageLevel.Remark).Single());
            // Max is widened to Min + 1, and the labels use two decimals over two ticks.
            Assert.Equal(new[] { "4.00", "3.00" }, Labels(c));
        }
    }

    public class PaletteUtilsTests
    {
        /// <summary>
        /// Names match regardless of case. An unknown, blank or null name gives the same colour as
        /// jet at 0.5. A t outside 0 to 1 is clamped, so 1.7 gives the top colour and -1 the
        /// bottom.
        /// </summary>
        [Theory]
        [InlineData("jet", 0.5, 128, 255, 128)]
        [InlineData("VIRIDIS", 0.0, 68, 1, 84)]
        [InlineData("viridis", 0.125, 64, 42, 112)]
        [InlineData("blue-red", 0.0, 33, 102, 172)]
        [InlineData("Green-Red", 1.0, 220, 20, 20)]
        [InlineData("nope", 0.5, 128, 255, 128)]
        [InlineData(" ", 0.5, 128, 255, 128)]
        [InlineData(null, 0.5, 128, 255, 128)]
        [InlineData("Grayscale", 1.7, 240, 240, 240)]
        [InlineData("Grayscale", -1.0, 20, 20, 20)]
        public void PaletteMapsTToAColour(string name, double t, int r, int g, int b)
        {
            Assert.Equal(Color.FromArgb(r, g, b), PaletteUtils.ColorFromPalette(name, t));
        }
    }
}
