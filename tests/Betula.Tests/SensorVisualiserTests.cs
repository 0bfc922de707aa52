using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Xunit;
using static Betula.Tests.Host;

namespace Betula.Tests
{
    public class SensorVisualiserTests
    {
        private static GH_PreviewArgs Draw(SensorVisualiser visualiser)
        {
            var args = new GH_PreviewArgs();
            // This mirrors the host, which draws only a component that can preview and is not
            // hidden.
            if (visualiser.IsPreviewCapable && !visualiser.Hidden) visualiser.DrawViewportWires(args);
            return args;
        }

        [Fact]
        public void Draws_sampled_sensors_from_the_low_to_the_high_colour_leaving_nulls_out()
        {
            string path = RasterSamplerTests.Asc("NCOLS 4\nNROWS 1\nXLLCORNER 0\nYLLCORNER 0\nCELLSIZE 1\nNODATA_VALUE -9999\n10 -9999 20 30\n");
            var sensors = new[] { P(0.5, 0.5), P(1.5, 0.5), P(2.5, 0.5), P(3.5, 0.5, 2) };
            var values = Solve<RasterSampler>(("Sensors", sensors), ("RasterData", path)).Output("Values").Items;
            var visualiser = Solve<SensorVisualiser>(("Sensors", sensors), ("Values", values));

            var drawn = Draw(visualiser).Display.DrawnPoints;
            // The null from the NODATA cell is left out, so only three points are drawn.
            Assert.Equal(new[] { sensors[0], sensors[2], sensors[3] }, drawn.Select(d => d.Point));
            // Values 10 to 30 run from blue to red: 20 lies halfway, 127.5 is cut to 127, and
            // alpha is not compared.
            Assert.Equal(new[] { Color.FromArgb(0, 0, 255), Color.FromArgb(127, 0, 127), Color.FromArgb(255, 0, 0) },
                drawn.Select(d => Color.FromArgb(d.Colour.R, d.Colour.G, d.Colour.B)));
            Assert.All(drawn, d => Assert.Equal(6f, d.Size));
            // The box around the drawn points (x 0.5–3.5, y 0.5, z 0–2) is grown by 0.5 on every
            // side.
            Assert.Equal(P(0, 0, -0.5), visualiser.ClippingBox.Min);
            Assert.Equal(P(4, 1, 2.5), visualiser.ClippingBox.Max);
        }

        [Fact]
        public void Lists_of_different_lengths_draw_nothing_and_a_size_of_zero_falls_back_to_6()
        {
            var visualiser = Solve<SensorVisualiser>(("Sensors", new[] { P(0, 0), P(1, 0) }), ("Values", new object[] { 1.0, 2.0 }), ("PointSize", 0.0));
            Assert.Equal(new[] { 6f, 6f }, Draw(visualiser).Display.DrawnPoints.Select(d => d.Size));

            // Two sensors with one value now differ in length, so the new solve draws nothing and
            // the clipping box is invalid.
            visualiser.Input("Values").Items.RemoveAt(1);
            visualiser.Solve();
            Assert.Empty(Draw(visualiser).Display.DrawnPoints);
            Assert.False(visualiser.ClippingBox.IsValid);
        }
    }
}
