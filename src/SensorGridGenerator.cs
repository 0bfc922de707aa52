/*
 * Fills a closed curve with a square lattice of points spaced by the given resolution. It steps X
 * and Y across the curve's bounding box from its minimum corner. Each candidate is tested against
 * the curve in the curve's plane, and those inside or on the boundary are kept. Every point lies
 * at the box's lowest Z.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Betula
{
    public class SensorGridGenerator : GH_Component
    {
        public SensorGridGenerator()
          : base("SensorGridGenerator", "SGG", "Generates a grid of sensor points within a closed curve based on a given resolution.", "Betula", "1_Data")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Resolution", "Resolution", "Grid resolution", GH_ParamAccess.item);
            pManager.AddCurveParameter("Boundary", "Boundary", "Closed boundary curve", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Sensors", "Sensors", "Generated sensor points", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double resolution = 0;
            Curve boundary = null;

            if (!DA.GetData("Resolution", ref resolution)) return;
            if (!DA.GetData("Boundary", ref boundary)) return;

            // An open or invalid curve has no inside, so containment could not be tested.
            if (boundary == null || !boundary.IsValid || !boundary.IsClosed)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Boundary curve must be closed.");
                return;
            }

            // A zero or negative step would never advance the loops below.
            if (resolution <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Resolution must be greater than 0.");
                return;
            }

            List<Point3d> ptsList = new List<Point3d>();
            // The active Rhino document supplies the tolerance, used both to extend the loop
            // bounds and in the containment test.
            double tol = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            Plane plane = Plane.WorldXY;
            // Containment is tested in the curve's own plane, as found by TryGetPlane.
            boundary.TryGetPlane(out plane);

            BoundingBox bbox = boundary.GetBoundingBox(true);

            // Adding tol lets the last step reach the box maximum despite floating-point drift.
            // With X from 0 to 10 and resolution 2.5, the columns are 0, 2.5, 5, 7.5 and 10.
            for (double x = bbox.Min.X; x <= bbox.Max.X + tol; x += resolution)
            {
                for (double y = bbox.Min.Y; y <= bbox.Max.Y + tol; y += resolution)
                {
                    Point3d testPt = new Point3d(x, y, bbox.Min.Z);

                    PointContainment cont = boundary.Contains(testPt, plane, tol);
                    // Coincident points lie on the curve within tolerance and are kept as well.
                    if (cont == PointContainment.Inside || cont == PointContainment.Coincident)
                    {
                        ptsList.Add(testPt);
                    }
                }
            }

            DA.SetDataList(0, ptsList);
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.SensorGridGenerator;

        public override Guid ComponentGuid => new Guid("557e15ff-ebd4-478e-9cb1-5a4735fb43e1");
    }
}
