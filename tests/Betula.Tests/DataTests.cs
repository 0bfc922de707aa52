using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;
using static Betula.Tests.Host;

namespace Betula.Tests
{
    public class SensorGridGeneratorTests
    {
        [Fact]
        public void Fills_an_L_shaped_boundary_with_every_grid_point_inside_or_on_it()
        {
            var boundary = new Polyline(new[] { P(0, 0), P(40, 0), P(40, 15), P(15, 15), P(15, 30), P(0, 30), P(0, 0) }).ToNurbsCurve();
            var sensors = Solve<SensorGridGenerator>(("Resolution", 5.0), ("Boundary", boundary)).Out<Point3d>("Sensors");

            // An x index of 0–8 and a y index of 0–6 give 5 m steps over 0–40 by 0–30. The L keeps
            // every column up to y = 15 (index ≤ 3) and only x ≤ 15 above that, so 9·4 + 4·3 = 48
            // points, boundary points included.
            var expected = from x in Enumerable.Range(0, 9) from y in Enumerable.Range(0, 7)
                           where y <= 3 || x <= 3 select P(5 * x, 5 * y);
            // The sensors must come out column by column: sorted by X, then by Y.
            Assert.Equal(expected.OrderBy(p => p.X).ThenBy(p => p.Y), sensors);
        }

        [Fact]
        public void An_open_boundary_or_a_resolution_of_zero_stops_with_its_error()
        {
            var open = Solve<SensorGridGenerator>(("Resolution", 1.0), ("Boundary", new LineCurve(P(0, 0), P(10, 0))));
            Assert.True(open.Says(GH_RuntimeMessageLevel.Error, "Boundary curve must be closed."));
            var zero = Solve<SensorGridGenerator>(("Resolution", 0.0), ("Boundary", Square(0, 10)));
            Assert.True(zero.Says(GH_RuntimeMessageLevel.Error, "Resolution must be greater than 0."));
            // After either error nothing is output, not even a partial grid.
            Assert.Empty(open.Output("Sensors").Items.Concat(zero.Output("Sensors").Items));
        }
    }

    public class RasterSamplerTests
    {
        internal static string Asc(string text)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".asc");
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void Samples_an_asc_raster_with_null_for_nodata_and_outside_points()
        {
            // The origin may be given as the lower-left corner or as the centre of the lower-left cell.
            foreach (string origin in new[] { "XLLCORNER 100\nYLLCORNER 200", "XLLCENTER 105\nYLLCENTER 205" })
            {
                // There are 3 by 2 cells of 10 m from (100, 200), and the first data row is the
                // north one (y 210–220). (105, 215) is the north-west cell, 1.5; (125, 205) is the
                // south-east cell, 6; (125, 215) holds NODATA; (135, 205) lies past x = 130.
                string path = Asc($"NCOLS 3\nNROWS 2\n{origin}\nCELLSIZE 10\nNODATA_VALUE -9999\n1.5 2.5 -9999\n4 5 6\n");
                var values = Solve<RasterSampler>(("Sensors", new[] { P(105, 215), P(125, 205), P(125, 215), P(135, 205) }), ("RasterData", path))
                    .Out<object>("Values");
                Assert.Equal(new object[] { 1.5, 6.0, null, null }, values);
            }
        }

        [Fact]
        public void Reads_dx_and_dy_in_lower_case_and_counts_rows_from_the_north()
        {
            string path = Asc("ncols 2\nnrows 3\nxllcorner 0\nyllcorner 0\ndx 2\ndy 5\n1 2\n3 4\n5 6\n");
            // The cells are 2 wide and 5 tall, so the grid covers x 0–4 and y 0–15. (1, 14) falls
            // in the top row, giving 1; (3, 1) in the bottom row, giving 6; (3, 7) in the middle
            // row, giving 4.
            var values = Solve<RasterSampler>(("Sensors", new[] { P(1, 14), P(3, 1), P(3, 7), P(-0.5, 1), P(1, 15) }), ("RasterData", path))
                .Out<object>("Values");
            // Just west of the corner and on the north edge there is no cell.
            Assert.Equal(new object[] { 1.0, 6.0, 4.0, null, null }, values);
        }

        [Fact]
        public void A_missing_file_gives_its_error()
        {
            var sampler = Solve<RasterSampler>(("Sensors", P(0, 0)), ("RasterData", "/nowhere/site.asc"));
            Assert.True(sampler.Says(GH_RuntimeMessageLevel.Error, "ASC file not found"));
            Assert.Empty(sampler.Output("Values").Items);
        }
    }

    public class DataPackagerTests
    {
        [Fact]
        public void Packages_lists_of_unequal_length_into_boxes_with_defaults()
        {
            var boxes = Solve<DataPackager>(("SpeciesCode", new[] { 2.0, 8.0, 1.0 }), ("HeightM", new[] { 12.0, 9.5 }),
                ("NoiseDb", 55.0), ("InitialCarbonKg", new[] { 150.0, 0.0, 80.0 })).Out<UrbanDataBox>("Parameters");

            // A shorter list repeats its last item, so the third tree gets height 9.5, and the
            // single noise value goes to every tree.
            Assert.Equal(new[] { 2, 8, 1 }, boxes.Select(b => b.SpeciesCode));
            Assert.Equal(new[] { 12.0, 9.5, 9.5 }, boxes.Select(b => b.HeightM));
            Assert.All(boxes, b => Assert.Equal(55.0, b.NoiseDb));
            // Inputs that are not given take defaults (SVF 0.963, ParkContext 1.0), and that marks
            // each box as a fallback.
            Assert.All(boxes, b => Assert.Equal(0.963, b.SVF));
            Assert.All(boxes, b => Assert.Equal(1.0, b.ParkContext));
            Assert.All(boxes, b => Assert.True(b.UsedFallback));
        }

        [Fact]
        public void Flags_fallback_for_a_default_nan_or_zero_carbon_and_not_for_full_data()
        {
            var full = new List<(string, object)>
            {
                ("SpeciesCode", 2.7), ("HeightM", 10.0), ("NoiseDb", 50.0), ("Density25", 13.0), ("MonocultureRate", 0.6),
                ("SVF", 0.9), ("Radiation", 900.0), ("LST", 25.0), ("Illumination", 70.0), ("ParkContext", 0.0),
                ("SoilInfill", 0.0), ("SoilBedrock", 1.0), ("SoilMoraine", 0.0), ("InitialCarbonKg", 120.0),
            };
            var box = Solve<DataPackager>(full.ToArray()).Out<UrbanDataBox>("Parameters").Single();
            Assert.False(box.UsedFallback);
            // The species code 2.7 becomes 2: it is cut, not rounded.
            Assert.Equal(2, box.SpeciesCode);

            var nan = Solve<DataPackager>(full.Select(i => i.Item1 == "LST" ? ("LST", (object)double.NaN) : i).ToArray())
                .Out<UrbanDataBox>("Parameters").Single();
            Assert.True(nan.UsedFallback);
            // A NaN is replaced by the default, just as a missing input is.
            Assert.Equal(25.617, nan.LST);

            var missing = Solve<DataPackager>(full.Where(i => i.Item1 != "Radiation").ToArray()).Out<UrbanDataBox>("Parameters").Single();
            Assert.True(missing.UsedFallback);
            Assert.Equal(982.487, missing.Radiation);

            var noCarbon = Solve<DataPackager>(full.Select(i => i.Item1 == "InitialCarbonKg" ? ("InitialCarbonKg", (object)0.0) : i).ToArray())
                .Out<UrbanDataBox>("Parameters").Single();
            // An initial carbon of zero counts as missing data too.
            Assert.True(noCarbon.UsedFallback);
        }
    }
}
