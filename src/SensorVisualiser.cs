/*
 * Draws points in the Rhino viewport, colouring each by where its numeric value falls between the
 * smallest and largest values given. SolveInstance fills the point, colour and bounding-box
 * fields, which BeforeSolveInstance empties before each solution. ClippingBox and
 * DrawViewportWires then read those fields when the viewport redraws. Points whose value is null
 * or not numeric are left out of the display, and mismatched or empty inputs leave nothing to
 * draw.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Display;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Betula
{
    public class SensorVisualiser : GH_Component
    {
        // runtime buffers for display
        private List<Point3d> displayPoints = new List<Point3d>();
        /// <summary>
        /// Kept parallel to displayPoints: index i holds the colour for point i.
        /// </summary>
        private List<System.Drawing.Color> displayColors = new List<System.Drawing.Color>();
        /// <summary>
        /// Starts empty and grows as points are added.
        /// </summary>
        private BoundingBox boundingBox = BoundingBox.Empty;
        /// <summary>
        /// The last size read by SolveInstance, used for every point when drawing.
        /// </summary>
        private float currentPointSize = 6f;

        public SensorVisualiser()
          : base("SensorVisualiser", "SensVis", "Visualises points with mapped colors.", "Betula", "3_Display")
        {
        }

        public override bool IsPreviewCapable => true;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Sensors", "Sensors", "Sensor points", GH_ParamAccess.list);
            pManager.AddGenericParameter("Values", "Values", "Data values", GH_ParamAccess.list);
            // These defaults (size 6, blue, red) apply when the optional inputs are left
            // unconnected.
            pManager.AddNumberParameter("PointSize", "PointSize", "Size of the points", GH_ParamAccess.item, 6.0);
            pManager.AddColourParameter("LowColor", "LowColor", "Color for minimum value", GH_ParamAccess.item, System.Drawing.Color.Blue);
            pManager.AddColourParameter("HighColor", "HighColor", "Color for maximum value", GH_ParamAccess.item, System.Drawing.Color.Red);

            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // This component creates viewport geometry, but doesn't push standard parameters.
        }

        protected override void BeforeSolveInstance()
        {
            // SolveInstance only appends to the buffers, so clearing them here stops points from a
            // previous solution from being drawn again.
            base.BeforeSolveInstance();
            displayPoints.Clear();
            displayColors.Clear();
            boundingBox = BoundingBox.Empty;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Point3d> pts = new List<Point3d>();
            List<object> vals = new List<object>();
            double ptSize = 6.0;
            System.Drawing.Color lowColor = System.Drawing.Color.Blue;
            System.Drawing.Color highColor = System.Drawing.Color.Red;

            if (!DA.GetDataList("Sensors", pts)) return;
            if (!DA.GetDataList("Values", vals)) return;
            
            DA.GetData("PointSize", ref ptSize);
            DA.GetData("LowColor", ref lowColor);
            DA.GetData("HighColor", ref highColor);

            if (pts.Count == 0 || vals.Count == 0) return;
            // Points and values pair by index. Lists of different lengths are ignored without a
            // message, leaving the buffers empty.
            if (pts.Count != vals.Count) return; // Ensure parallel lists

            if (ptSize <= 0) ptSize = 6.0; // Guard against non-positive sizes
            currentPointSize = (float)ptSize;

            // Prepare min/max scaling
            double minVal = double.MaxValue;
            double maxVal = double.MinValue;
            bool hasValidNumbers = false;

            foreach (object o in vals)
            {
                // Accepts any value Grasshopper can convert to a number by primary or secondary
                // conversion. Other values are skipped in both this min/max scan and the colouring
                // pass.
                if (o != null && GH_Convert.ToDouble(o, out double d, GH_Conversion.Both))
                {
                    if (d < minVal) minVal = d;
                    if (d > maxVal) maxVal = d;
                    hasValidNumbers = true;
                }
            }

            if (!hasValidNumbers) return;

            double range = maxVal - minVal;
            // When every value is equal, the range becomes 1 and each t is 0, so all points take
            // the low colour.
            if (range <= 0) range = 1.0; // Prevent div by zero

            for (int i = 0; i < pts.Count; i++)
            {
                if (vals[i] != null && GH_Convert.ToDouble(vals[i], out double val, GH_Conversion.Both))
                {
                    // Values 10, 20 and 30 give t of 0, 0.5 and 1.
                    double t = (val - minVal) / range;
                    System.Drawing.Color c = InterpolateColor(lowColor, highColor, t);

                    displayPoints.Add(pts[i]);
                    displayColors.Add(System.Drawing.Color.FromArgb(255, c.R, c.G, c.B));

                    // An empty box is not valid, so the first point creates the box and later
                    // points widen it.
                    if (boundingBox.IsValid)
                        boundingBox.Union(pts[i]);
                    else
                        boundingBox = new BoundingBox(pts[i], pts[i]);
                }
            }
        }

        private System.Drawing.Color InterpolateColor(System.Drawing.Color c1, System.Drawing.Color c2, double t)
        {
            // t is clamped to the range 0 to 1, and channels are truncated toward zero. From blue
            // (0,0,255) to red (255,0,0), t = 0.5 gives (127,0,127).
            t = Math.Max(0, Math.Min(1, t));
            int r = (int)(c1.R + (c2.R - c1.R) * t);
            int g = (int)(c1.G + (c2.G - c1.G) * t);
            int b = (int)(c1.B + (c2.B - c1.B) * t);
            return System.Drawing.Color.FromArgb(255, r, g, b);
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                BoundingBox bbox = boundingBox;
                // Inflating by 0.5 keeps points on the box edges from being clipped, including a
                // single point whose box has zero size.
                if (bbox.IsValid) bbox.Inflate(0.5);
                return bbox;
            }
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // A hidden component draws nothing.
            if (Hidden) return;

            // Check inputs valid and not out of bounds
            if (displayPoints == null || displayColors == null) return;
            // Equal lengths are checked before both lists are indexed together.
            if (displayPoints.Count != displayColors.Count || displayPoints.Count == 0) return;

            for (int i = 0; i < displayPoints.Count; i++)
            {
                args.Display.DrawPoint(displayPoints[i], PointStyle.RoundSimple, currentPointSize, displayColors[i]);
            }
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.SensorVisualiser;

        public override Guid ComponentGuid => new Guid("c8d4e5a2-1b7c-4a3d-8e9f-2f1c4a5d6b7e");
    }
}
