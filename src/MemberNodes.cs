/*
 * Turns lines into node index pairs by snapping each endpoint to a grid with cell size tol and
 * looking up that cell among the free nodes and supports. Free nodes are numbered first and
 * supports follow, so the indices address the two lists joined end to end. Each matched line
 * yields one "a b" string. Lines with an endpoint that matches no node are dropped, so the output
 * can be shorter than the line list and its positions need not match line positions.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Diatom
{
    public class MemberNodes : GH_Component
    {
        /// <summary>
        /// Integer grid cell used as a dictionary key; two points match only when all three rounded
        /// coordinates are equal.
        /// </summary>
        private struct GridKey : IEquatable<GridKey>
        {
            public readonly int X;
            public readonly int Y;
            public readonly int Z;

            public GridKey(int x, int y, int z) { X = x; Y = y; Z = z; }

            public bool Equals(GridKey other) => X == other.X && Y == other.Y && Z == other.Z;

            public override bool Equals(object obj) => obj is GridKey other && Equals(other);

            /// <summary>
            /// unchecked lets the hash arithmetic wrap on large cell values instead of throwing in
            /// a checked context.
            /// </summary>
            public override int GetHashCode() => unchecked(((17 * 23 + X) * 23 + Y) * 23 + Z);
        }

        public MemberNodes() : base("Member nodes", "MN", "Kezdő és végpont indexek meghatározása", "Diatom", "FDM"){}

        public override Guid ComponentGuid => new Guid("58DC9CCE-E358-43E1-AE94-0B7C8E07D815");
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddLineParameter("Lines","L","Axislines of the structure", GH_ParamAccess.list);
            pManager.AddPointParameter("Free Nodes", "FN", "Free nodes of the structure", GH_ParamAccess.list);
            pManager.AddPointParameter("Supports","S", "Constrained nodes of the structure", GH_ParamAccess.list);
            pManager.AddNumberParameter("tol", "t", "Tolerance for", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Member Nodes", "MN", "Indices of the start- and endpoints of members as 'a b' strings. Indices refer to combined [FN + S]", GH_ParamAccess.list);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Inputs kezelése
            List<Line> lines = new List<Line>();
            List<Point3d> freeNodes = new List<Point3d>();
            List<Point3d> supports = new List<Point3d>();
            double tol = 0.0;

            // Missing lists are treated as empty, giving an empty output rather than an error.
            if (!DA.GetDataList(0, lines)) lines = new List<Line>();
            if (!DA.GetDataList(1, freeNodes)) freeNodes = new List<Point3d>();
            if (!DA.GetDataList(2, supports)) supports = new List<Point3d>();
            // A missing or non-positive tolerance falls back to 1e-3, so invTol below is always
            // finite and positive.
            if (!DA.GetData(3, ref tol)) tol = 1e-3;
            if (tol <= 0.0) tol = 1e-3;

            // Grid méret: 1/tol
            double invTol = 1.0 / tol;

            // Koordináták kvantálása és node-indexek előkészítése
            int nFree = freeNodes.Count;
            int nSup = supports.Count;
            var nodeIndexMap = new Dictionary<GridKey, int>(nFree + nSup);

            // Free nodes: 0..nFree-1
            for (int i = 0; i < nFree; i++)
            {
                // When two nodes share a cell, the first one keeps it: an earlier free node wins
                // over a later one, and any free node wins over a support. The other index then
                // never appears in the output.
                var k = Quantize(freeNodes[i], invTol);
                if (!nodeIndexMap.ContainsKey(k))
                    nodeIndexMap.Add(k, i);
            }

            // Supports: nFree..nFree+nSup-1
            for (int j = 0; j < nSup; j++)
            {
                // Supports are offset by nFree to follow the combined [FN + S] order.
                var k = Quantize(supports[j], invTol);
                if (!nodeIndexMap.ContainsKey(k))
                    nodeIndexMap.Add(k, nFree + j);
            }

            // Members: mindkét végpontnak léteznie kell a mapben
            var memberNodes = new List<string>(lines.Count);

            for (int m = 0; m < lines.Count; m++)
            {
                Line ln = lines[m];

                // Example with tol 0.001: an endpoint at (1.2344, 0, 0) and a node at (1.2336, 0,
                // 0) both round to cell (1234, 0, 0) and match. Points a small distance apart can
                // still fall in different cells when a rounding half-step lies between them.
                var ka = Quantize(ln.From, invTol);
                var kb = Quantize(ln.To, invTol);

                if (nodeIndexMap.TryGetValue(ka, out int ia) &&
                    nodeIndexMap.TryGetValue(kb, out int ib))
                {
                    // Produces the "a b" format that Forces3D.TryParseMember accepts.
                    memberNodes.Add(ia.ToString() + " " + ib.ToString());
                }
                // Ha bármelyik nem talált node-ot, kihagyjuk a memberNodes-ból
            }

            // Az outputokat beállítása
            DA.SetDataList(0, memberNodes);
        }

        /// <summary>
        /// Pont kvantálása: (x, y, z) / tol → egész rácskoordinátákká kerekítve.
        /// </summary>
        private static GridKey Quantize(Point3d pt, double invTol)
        {
            // Math.Round by default rounds exact halves to the even integer, so 2.5 cells becomes
            // 2 and 3.5 becomes 4.
            return new GridKey(
                (int)Math.Round(pt.X * invTol),
                (int)Math.Round(pt.Y * invTol),
                (int)Math.Round(pt.Z * invTol)
            );
        }
        protected override System.Drawing.Bitmap Icon => Diatom.Properties.Resources.membernodesicon;

    }
}
