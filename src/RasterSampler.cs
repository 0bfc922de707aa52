/*
 * Samples a grid of numbers stored in an ASCII raster file at each input point and outputs one
 * value per point, in point order. SolveInstance reads the whole file and parses header keys from
 * its opening lines. It then loads the data rows into a jagged array, with the top file row as row
 * 0, and maps each point's X and Y to a cell. Points outside the grid, or landing on a cell equal
 * to the no-data value, yield null, so the output list stays aligned with the input list.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Betula
{
    public class RasterSampler : GH_Component
    {
        /// <summary>
        /// Registers under the Betula tab, in the 1_Data panel, with RSamp as its nickname.
        /// </summary>
        public RasterSampler()
          : base("RasterSampler", "RSamp", "Samples raster data from an ASC file at given sensor locations.", "Betula", "1_Data")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Sensors", "Sensors", "Points to sample data at", GH_ParamAccess.list);
            pManager.AddCurveParameter("Boundary", "Boundary", "Boundary curve (optional)", GH_ParamAccess.item);
            pManager.AddTextParameter("RasterData", "RasterData", "Path to the ASC raster file", GH_ParamAccess.item);
            // Only the boundary curve (input index 1) may be left unconnected; without points or a
            // path the solve stops at the GetData checks below.
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Values", "Values", "Sampled values", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            List<Point3d> pts = new List<Point3d>();
            Curve boundary = null;
            string ascPath = string.Empty;

            if (!DA.GetDataList("Sensors", pts)) return;
            DA.GetData("Boundary", ref boundary);
            if (!DA.GetData("RasterData", ref ascPath)) return;

            if (pts == null || pts.Count == 0) return;

            // A missing file reports an error and produces no output instead of throwing.
            if (!File.Exists(ascPath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "ASC file not found. Please check the path.");
                return;
            }

            string[] lines = File.ReadAllLines(ascPath);
            
            int ncols = 0, nrows = 0;
            // Defaults apply when a key is absent: -9999 for no-data and a zero origin. The NaN
            // centre values mark that no centre key was seen.
            double noData = -9999, xllcorner = 0, yllcorner = 0, dx = 0, dy = 0;
            double xllcenter = double.NaN, yllcenter = double.NaN;
            int dataStartLine = 0;

            // Parse header
            for (int i = 0; i < Math.Min(20, lines.Length); i++)
            {
                // Lowercasing makes key matching case-insensitive, so NCOLS and ncols both match;
                // blank lines are skipped without ending the header.
                string line = lines[i].Trim().ToLower();
                if (string.IsNullOrEmpty(line)) continue;

                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Each key's value is the second whitespace-separated token, and a non-numeric
                // token makes the Parse call throw. Decimals use the invariant culture, so a
                // period is the decimal separator whatever the system locale.
                if (line.StartsWith("ncols")) ncols = int.Parse(parts[1]);
                else if (line.StartsWith("nrows")) nrows = int.Parse(parts[1]);
                else if (line.StartsWith("nodata_value")) noData = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                else if (line.StartsWith("xllcorner")) xllcorner = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                else if (line.StartsWith("yllcorner")) yllcorner = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                else if (line.StartsWith("xllcenter")) xllcenter = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                else if (line.StartsWith("yllcenter")) yllcenter = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                else if (line.StartsWith("dx")) dx = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                else if (line.StartsWith("dy")) dy = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                else if (line.StartsWith("cellsize")) 
                {
                    // cellsize describes square cells, so it sets both the horizontal and the
                    // vertical spacing.
                    dx = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                    dy = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
                }

                // The first nonblank line that starts with none of the known keys is taken as the
                // first data row; only the first 20 lines are scanned.
                if (!line.StartsWith("ncols") && !line.StartsWith("nrows") && 
                    !line.StartsWith("xllcorner") && !line.StartsWith("yllcorner") && 
                    !line.StartsWith("xllcenter") && !line.StartsWith("yllcenter") &&
                    !line.StartsWith("dx") && !line.StartsWith("dy") && !line.StartsWith("cellsize") &&
                    !line.StartsWith("nodata_value"))
                {
                    dataStartLine = i;
                    break;
                }
            }

            // An origin given at the centre of the lower-left cell lies half a cell inside its corner.
            if (!double.IsNaN(xllcenter)) xllcorner = xllcenter - dx / 2;
            if (!double.IsNaN(yllcenter)) yllcorner = yllcenter - dy / 2;

            double[][] grid = new double[nrows][];
            for (int r = 0; r < nrows; r++)
            {
                // Each data row is expected on its own line, holding at least ncols values
                // separated by spaces or tabs.
                var parts = lines[dataStartLine + r].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                grid[r] = new double[ncols];
                for (int c = 0; c < ncols; c++)
                {
                    grid[r][c] = double.Parse(parts[c], System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            List<object> results = new List<object>();

            foreach (Point3d p in pts)
            {
                double dxCoord = p.X - xllcorner;
                double dyCoord = p.Y - yllcorner;

                // Columns count from the west edge: with xllcorner 0 and dx 10, X = 25 gives
                // floor(2.5) = 2.
                int colIndex = (int)Math.Floor(dxCoord / dx);
                // File rows run from north to south, so the row is flipped. With nrows 100,
                // yllcorner 0 and dy 10, Y = 5 maps to row 99 (the last data line) and Y = 995 to
                // row 0.
                int rowIndex = nrows - 1 - (int)Math.Floor(dyCoord / dy);

                if (colIndex < 0 || colIndex >= ncols || rowIndex < 0 || rowIndex >= nrows)
                {
                    // Null keeps the output list index-aligned with the sensors.
                    results.Add(null);
                }
                else
                {
                    double val = grid[rowIndex][colIndex];
                    // A cell within 0.001 of the no-data value counts as missing.
                    if (Math.Abs(val - noData) < 0.001)
                    {
                        results.Add(null);
                    }
                    else
                    {
                        results.Add(val);
                    }
                }
            }

            // Results hold boxed doubles and nulls, which is why the output is a generic
            // parameter.
            DA.SetDataList(0, results);
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.RasterSampler;

        /// <summary>
        /// This fixed GUID identifies the component in saved Grasshopper definitions, so it must
        /// not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d3f8e5c1-9a7b-4d2e-8c3f-1b5e4a7d6c8f");
    }
}
