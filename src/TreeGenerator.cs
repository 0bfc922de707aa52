/*
 * Scatters random tree positions inside closed design-area curves, flattened onto the world XY
 * plane. A candidate is rejected if it lies within the buffer of its area's edge, inside or within
 * the buffer of an exclusion curve, or closer than the minimum distance to an existing or already
 * placed tree. Each accepted point gets a height varied around the base height and a species ID
 * taken by index, giving three parallel output lists. Nothing is generated until RunIt is true.
 * The seeded Random makes the output repeat for the same inputs.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Betula
{
    /// <summary>
    /// A Grasshopper component whose whole computation happens in SolveInstance; it keeps no state
    /// between solutions.
    /// </summary>
    public class TreeGenerator : GH_Component
    {
        public TreeGenerator()
            : base("TreeGenerator", "TreeGen",
                "Generates random tree locations within specified boundaries.",
                "Betula", "2_Calculation")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("RunIt", "RunIt", "Run the generation", GH_ParamAccess.item, false);
            pManager.AddCurveParameter("DesignArea", "DesignArea", "Boundary curves", GH_ParamAccess.list);
            pManager.AddCurveParameter("UnavailableSpaces", "UnavailableSpaces", "Exclusion curves", GH_ParamAccess.list);
            pManager.AddNumberParameter("MinDistance", "MinDistance", "Minimum distance between trees", GH_ParamAccess.item, 4.0);
            pManager.AddNumberParameter("Buffer", "Buffer", "Edge buffer distance", GH_ParamAccess.item, 2.0);
            pManager.AddIntegerParameter("TreeNumber", "TreeNumber", "Number of trees to plant", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("BaseHeight", "BaseHeight", "Base height of trees", GH_ParamAccess.item, 5.0);
            pManager.AddIntegerParameter("Seed", "Seed", "Random seed", GH_ParamAccess.item, 1);
            // Species IDs are handed out by planting order, not by location; see the assignment at
            // the end of the loop.
            pManager.AddIntegerParameter("SpeciesID", "SpeciesID", "List of species IDs", GH_ParamAccess.list);
            pManager.AddPointParameter("CurrentTrees", "CurrentTrees", "Existing tree locations", GH_ParamAccess.list);

            // Set optional
            for (int i = 1; i < pManager.ParamCount; i++)
            {
                // Every input after RunIt (index 0) becomes optional, so unconnected inputs fall
                // back to their registered defaults, which SolveInstance repeats in its local
                // initial values.
                pManager[i].Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The three outputs stay index-aligned: item i of each list describes the same tree.
            pManager.AddPointParameter("PlantedPoints", "PlantedPoints", "Generated tree locations", GH_ParamAccess.list);
            pManager.AddNumberParameter("PlantedHeights", "PlantedHeights", "Generated tree heights", GH_ParamAccess.list);
            pManager.AddIntegerParameter("PlantedSpecies", "PlantedSpecies", "Assigned species IDs", GH_ParamAccess.list);
        }

        /// <summary>
        /// Reads the inputs, flattens and filters the curves, then rejection-samples points until
        /// the target count or the attempt cap is reached, and writes the three lists.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool runIt = false;
            DA.GetData(0, ref runIt);

            List<Point3d> planted = new List<Point3d>();
            List<double> heights = new List<double>();
            List<int> species = new List<int>();

            // While RunIt is false, all three outputs are set to empty lists and no curve is read.
            if (!runIt)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Set RunIt to True.");
                DA.SetDataList(0, planted);
                DA.SetDataList(1, heights);
                DA.SetDataList(2, species);
                return;
            }

            List<Curve> boundaries = new List<Curve>();
            DA.GetDataList(1, boundaries);

            List<Curve> exclusions = new List<Curve>();
            DA.GetDataList(2, exclusions);

            double minDist = 4.0;
            DA.GetData(3, ref minDist);

            double buffer = 2.0;
            DA.GetData(4, ref buffer);

            int treeCount = 10;
            DA.GetData(5, ref treeCount);

            double baseHeight = 5.0;
            DA.GetData(6, ref baseHeight);

            int seed = 1;
            DA.GetData(7, ref seed);

            List<int> speciesList = new List<int>();
            // Falls back to a single species 0 when nothing usable arrives, so the species lookup
            // below never indexes an empty list.
            if (!DA.GetDataList(8, speciesList) || speciesList.Count == 0)
            {
                speciesList.Add(0);
            }

            List<Point3d> currentTrees = new List<Point3d>();
            DA.GetDataList(9, currentTrees);

            // Prepare geometry (Project to worldXY)
            List<Curve> projectedBoundaries = new List<Curve>();
            BoundingBox boundsBox = BoundingBox.Empty;
            foreach (var c in boundaries)
            {
                if (c == null) continue;
                // Projection moves the curve to z 0; open or failed results are dropped silently,
                // and the bounding box grows to cover every kept boundary.
                var projected = Curve.ProjectToPlane(c, Plane.WorldXY);
                if (projected != null && projected.IsClosed)
                {
                    projectedBoundaries.Add(projected);
                    boundsBox.Union(projected.GetBoundingBox(true));
                }
            }

            // Each exclusion keeps its bounding box so most candidates can be rejected or passed
            // without the costlier containment test.
            List<Tuple<Curve, BoundingBox>> exclusionData = new List<Tuple<Curve, BoundingBox>>();
            foreach (var c in exclusions)
            {
                if (c == null) continue;
                var projected = Curve.ProjectToPlane(c, Plane.WorldXY);
                if (projected != null && projected.IsClosed)
                {
                    BoundingBox excBox = projected.GetBoundingBox(true);
                    exclusionData.Add(new Tuple<Curve, BoundingBox>(projected, excBox));
                }
            }

            // Stops with an error before sampling when no closed boundary survived projection.
            if (projectedBoundaries.Count == 0 || !boundsBox.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Please provide valid closed curves for DesignArea.");
                return;
            }

            Random rnd = new Random(seed);
            int attempts = 0;
            // The attempt cap scales with the target: 10 trees allow 3000 tries. A target of zero
            // or less never enters the loop.
            int maxAttempts = treeCount * 300;

            while (planted.Count < treeCount && attempts < maxAttempts)
            {
                attempts++;

                // Samples uniformly over the combined bounding rectangle, so sparse or widely
                // spread boundaries waste more attempts.
                double x = boundsBox.Min.X + rnd.NextDouble() * (boundsBox.Max.X - boundsBox.Min.X);
                double y = boundsBox.Min.Y + rnd.NextDouble() * (boundsBox.Max.Y - boundsBox.Min.Y);
                Point3d pt = new Point3d(x, y, 0);

                bool insideAny = false;
                bool nearEdge = false;

                // Boundary Checks
                foreach (var boundary in projectedBoundaries)
                {
                    // The first boundary that contains the point decides the case, and the edge
                    // buffer is measured only against that boundary.
                    PointContainment pc = boundary.Contains(pt, Plane.WorldXY, 0.01);
                    if (pc == PointContainment.Inside || pc == PointContainment.Coincident)
                    {
                        insideAny = true;
                        // A coincident point has distance 0 and is rejected whenever buffer is
                        // positive. With buffer 2, a point 1.5 from the edge is discarded.
                        if (boundary.ClosestPoint(pt, out double t) && pt.DistanceTo(boundary.PointAt(t)) < buffer)
                        {
                            nearEdge = true;
                        }
                        break;
                    }
                }

                if (!insideAny || nearEdge) continue;

                // Exclusion Checks
                bool badExclusion = false;
                bool badEdge = false;

                foreach (var exc in exclusionData)
                {
                    Curve exCurve = exc.Item1;
                    BoundingBox pBox = exc.Item2;
                    
                    // Grows the exclusion box by buffer on every side; a point outside it can be
                    // neither inside the curve nor within buffer of it. A box spanning 0 to 10
                    // with buffer 2 becomes -2 to 12.
                    BoundingBox fastBox = new BoundingBox(
                        pBox.Min.X - buffer, pBox.Min.Y - buffer, 0,
                        pBox.Max.X + buffer, pBox.Max.Y + buffer, 0
                    );

                    if (!fastBox.Contains(pt)) continue;

                    PointContainment pc = exCurve.Contains(pt, Plane.WorldXY, 0.01);
                    if (pc == PointContainment.Inside || pc == PointContainment.Coincident)
                    {
                        badExclusion = true;
                        break;
                    }

                    // Outside the exclusion curve but closer than buffer to its edge also rejects
                    // the point.
                    if (exCurve.ClosestPoint(pt, out double t) && pt.DistanceTo(exCurve.PointAt(t)) < buffer)
                    {
                        badEdge = true;
                        break;
                    }
                }

                if (badExclusion || badEdge) continue;

                // Min Distance Checks
                bool distOK = true;
                // Existing trees are compared in plan, since new points lie at z 0 and an existing
                // tree may stand above or below the plane.
                foreach (var existing in currentTrees)
                {
                    if (pt.DistanceTo(new Point3d(existing.X, existing.Y, 0)) < minDist)
                    {
                        distOK = false;
                        break;
                    }
                }

                if (!distOK) continue;

                // Planted points all lie at z 0, so this 3D distance is already the plan distance.
                foreach (var plantedPt in planted)
                {
                    if (pt.DistanceTo(plantedPt) < minDist)
                    {
                        distOK = false;
                        break;
                    }
                }

                if (!distOK) continue;

                // Success
                int idx = planted.Count;
                planted.Add(pt);

                // Variance +/- 15%
                double varHeight = baseHeight * (0.85 + rnd.NextDouble() * 0.3);
                // With base height 5 the result falls in [4.25, 5.75). This call uses the same
                // Random as the positions, so adding or removing draws shifts every later
                // location.
                heights.Add(varHeight);

                // Species follow planting order and the last ID repeats once the list runs out:
                // with IDs [3, 7] and four trees the result is 3, 7, 7, 7.
                int sp = idx < speciesList.Count ? speciesList[idx] : speciesList[speciesList.Count - 1];
                species.Add(sp);
            }

            // These remarks report the target count, the planted count and the attempts used on
            // every run that reaches this point.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Target Trees: " + treeCount);
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Successfully Planted: " + planted.Count);
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Generation Attempts: " + attempts);

            // Warns only when the cap ran out before the target; reaching the target on the last
            // allowed attempt gives no warning.
            if (attempts >= maxAttempts && planted.Count < treeCount)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Stopped early. Max attempts reached. Space might be too constrained.");
            }

            DA.SetDataList(0, planted);
            DA.SetDataList(1, heights);
            DA.SetDataList(2, species);
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.TreeGenerator;

        /// <summary>
        /// Grasshopper uses this fixed identifier to match saved definitions to the component, so
        /// changing it breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b9e2f4a1-7d3c-4e8b-9a1f-5c6d2b3a4e5f");
    }
}
