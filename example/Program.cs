// Does Grasshopper's part for the plug-in: loads Diatom.gha, shows its components as the ribbon
// would, then solves one sample structure through all of them, wire by wire, and draws the
// previews through the recording display pipeline of the stand-in in stubs/.
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Example
{
    /// <summary>
    /// Holds one instance of each component in the plug-in and feeds them sample structures. Each
    /// component is found by its class name, and the outputs of earlier components are wired into
    /// later ones.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The key is the component's class name, not its display name, so ToDictionary throws if
        /// two public component classes share a simple name.
        /// </summary>
        private static Dictionary<string, GH_Component> _components;

        private static int Main(string[] args)
        {
            // The invariant culture makes every printed number use a dot as its decimal separator
            // on any machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // The default path is relative to the working directory, so with no argument the
            // program must be run from the folder that holds src/.
            string gha = args.Length > 0 ? args[0] : "src/bin/Debug/net48/Diatom.gha";
            // As Grasshopper does, the plug-in's own dependencies are looked up beside its file.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                // Only the simple name of the requested assembly is used, so any version of a
                // dependency found beside the .gha is accepted. Returning null lets the runtime
                // report the failure.
                string file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(gha)), new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            var plugin = Assembly.LoadFrom(gha);

            Console.WriteLine($"Loaded {gha}");
            // Only public, concrete GH_Component types are created, each through its parameterless
            // constructor. They are sorted by category, subcategory, exposure and name, as the
            // ribbon groups them.
            _components = plugin.GetTypes()
                .Where(t => t.IsPublic && !t.IsAbstract && typeof(GH_Component).IsAssignableFrom(t))
                .Select(t => (GH_Component)Activator.CreateInstance(t))
                .OrderBy(c => c.Category).ThenBy(c => c.SubCategory).ThenBy(c => c.Exposure).ThenBy(c => c.Name)
                .ToDictionary(c => c.GetType().Name);
            foreach (var c in _components.Values)
            {
                var icon = c.Icon_24x24;
                // The icon may be null, and then ?. leaves both sizes blank instead of throwing.
                Console.WriteLine($"  {c.Category} > {c.SubCategory} [{c.Exposure}]  {c.Name} ({c.NickName})  icon {icon?.Width}x{icon?.Height}");
            }

            // A 4x4 grid of nodes, 1 apart: the 4 inner ones are free, the 12 on the rim are supports.
            var free = new List<Point3d>();
            var supports = new List<Point3d>();
            // For i, j in 0..3, any node with i or j equal to 0 or 3 lies on the rim. That leaves
            // (1,1), (1,2), (2,1) and (2,2) free.
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    (i == 0 || i == 3 || j == 0 || j == 3 ? supports : free).Add(new Point3d(i, j, 0));
            var lines = new List<Line>();
            // Each row adds 3 bars along x and each column 3 along y, which gives 24 members.
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    if (i < 3) lines.Add(new Line(i, j, 0, i + 1, j, 0));
                    if (j < 3) lines.Add(new Line(i, j, 0, i, j + 1, 0));
                }

            // The arguments follow each component's input order. Wire(x, 0) hands on x's first
            // output, so these calls must run in this order.
            var mn = Solve("MemberNodes", lines, free, supports, 0.001);
            var sw = Solve("SelfWeight", free, supports, Wire(mn, 0), 0.01, 7850.0, new Vector3d(0, 0, -9.81));
            var fdm = Solve("FDM", 1000.0, Wire(mn, 0), free, supports, Wire(sw, 0));
            var fem3 = Solve("FEM3", Wire(fdm, 0), supports, Wire(mn, 0), Wire(sw, 0), 210e9, 0.01);

            // A Pratt truss of span 3 and height 1 in a plane tilted by 30 degrees about world X,
            // pinned at both ends of its bottom chord, loaded down the slope at its top nodes.
            var plane = new Plane(Point3d.Origin, Vector3d.XAxis, new Vector3d(0, Math.Cos(Math.PI / 6), Math.Sin(Math.PI / 6)));
            // The nodes in the plane are indices 0-1 for the bottom, 2-3 for the top and 4-5 for
            // the chord ends. Skip(4) makes only the ends supports, and the member strings pair
            // these indices.
            var truss = new[] { (1, 0), (2, 0), (1, 1), (2, 1), (0, 0), (3, 0) }.Select(p => plane.PointAt(p.Item1, p.Item2)).ToList();
            var trussMembers = new List<string> { "4 0", "0 1", "1 5", "2 3", "0 2", "1 3", "4 2", "3 5", "2 1" };
            // plane.YAxis is (0, cos 30, sin 30), so this load of 10 points down the slope. It is
            // given to nodes 2 and 3, the top nodes, while nodes 0 and 1 get zero.
            var down = -10.0 * plane.YAxis;
            var fem2 = Solve("FEM2", plane, truss, truss.Skip(4).ToList(), trussMembers, new[] { Vector3d.Zero, Vector3d.Zero, down, down }, 210e9, 0.001);

            Solve("Forces", Wire(fdm, 0), Wire(mn, 0), Wire(fem3, 2), 3.0, "Viridis");
            Solve("Forces3D", Wire(fdm, 0), Wire(mn, 0), Wire(fem3, 2), 0.05, "BlueRed", 12);
            Solve("Displacements", truss, trussMembers, Wire(fem2, 1), 2.0, null);
            Solve("Displacements3D", truss, trussMembers, Wire(fem2, 1), 0.03, "Turbo", 8);
            // Min and Max throw if FEM3 gave no forces.
            var forces = Wire(fem3, 2).Cast<double>().ToList();
            Solve("LegendOverlay", forces.Min(), forces.Max(), "Viridis", "Force [N]", 1, 5);

            // A component that was never solved has no messages, so only the components solved
            // above can fail the run, which then exits with 1.
            bool failed = _components.Values.Any(c => c.RuntimeMessages(GH_RuntimeMessageLevel.Error).Count > 0);
            Console.WriteLine(failed ? "An Error message was raised." : "Every component solved.");
            return failed ? 1 : 0;
        }

        /// <summary>The items on an output, as a wire hands them on to the next input.</summary>
        private static List<object> Wire(GH_Component from, int output) => from.Params.Output[output].VolatileData.ToList();

        /// <summary>Puts the items on the component's inputs (null leaves one empty), solves, prints and draws it.</summary>
        private static GH_Component Solve(string type, params object[] inputs)
        {
            var c = _components[type];
            for (int i = 0; i < inputs.Length; i++)
            {
                var data = c.Params.Input[i].VolatileData;
                // A string is an IEnumerable of chars, so it is kept whole. Any other collection
                // is spread into separate items, and null leaves the input empty.
                if (inputs[i] is System.Collections.IEnumerable list && !(inputs[i] is string)) data.AddRange(list.Cast<object>());
                else if (inputs[i] != null) data.Add(inputs[i]);
            }
            c.ComputeData();

            Console.WriteLine();
            Console.WriteLine($"{c.Name} ({c.NickName})");
            foreach (var p in c.Params.Output)
                Console.WriteLine($"  {p.Name}: {string.Join("; ", p.VolatileData.Select(Format))}");
            foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
                foreach (var m in c.RuntimeMessages(level))
                    Console.WriteLine($"  {level}: {m}");

            // Meshes are drawn before wires on a new 800x600 display for each component, so the
            // recorded calls belong to this component alone.
            var display = new DisplayPipeline(new Size(800, 600));
            c.DrawViewportMeshes(new GH_PreviewArgs(display));
            c.DrawViewportWires(new GH_PreviewArgs(display));
            if (display.Calls.Count > 0)
            {
                var counts = display.Calls.GroupBy(d => d.Name).Select(g => $"{g.Count()} {g.Key}");
                // Only the first four distinct colours are printed.
                var colours = display.Calls.SelectMany(ColoursOf).Distinct().Take(4).Select(k => $"({k.R},{k.G},{k.B})");
                Console.WriteLine($"  preview: {string.Join(", ", counts)}; colours {string.Join(" ", colours)}");
            }
            return c;
        }

        private static IEnumerable<Color> ColoursOf(DrawCall call)
        {
            foreach (var a in call.Args)
            {
                // A plain Color argument counts only when fully opaque. Every stop of a gradient
                // counts, and mesh vertex colours count only in DrawMeshFalseColors.
                if (a is Color colour && colour.A == 255) yield return colour;
                if (a is ColorStop[] stops) foreach (var s in stops) yield return s.Color;
                if (a is Mesh mesh && call.Name == "DrawMeshFalseColors") foreach (var v in mesh.VertexColors) yield return v;
            }
        }

        private static string Format(object o)
        {
            switch (o)
            {
                case double d: return d.ToString("G5");
                case Point3d p: return $"({p.X:0.###},{p.Y:0.###},{p.Z:0.###})";
                case Vector3d v: return $"<{v.X:G3},{v.Y:G3},{v.Z:G3}>";
                // The endpoints go through the Point3d case, e.g. (0,0,0)-(1,0,0).
                case Line l: return $"{Format(l.From)}-{Format(l.To)}";
                default: return o.ToString();
            }
        }
    }
}
