using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Xunit;
using static Betula.Tests.Host;

namespace Betula.Tests
{
    public class MachineLearningModelTests
    {
        /// <summary>A tree with every value given and inside the model's domain.</summary>
        internal static UrbanDataBox Tree(int species = 2, double height = 10, double noise = 50, double carbon = 150) => new UrbanDataBox
        {
            SpeciesCode = species, HeightM = height, NoiseDb = noise, Density25 = 20, MonocultureRate = 0.4, SVF = 0.8,
            Radiation = 900, LST = 27, Illumination = 90, ParkContext = 0, SoilInfill = 0, SoilBedrock = 0, SoilMoraine = 1,
            InitialCarbonKg = carbon,
        };

        [Fact]
        public void Predicts_growth_carbon_deviation_offset_and_reliability_for_packaged_trees()
        {
            var boxes = Solve<DataPackager>(("SpeciesCode", new[] { 2.0, 8.0 }), ("HeightM", new[] { 12.0, 9.0 }),
                ("NoiseDb", 60.0), ("InitialCarbonKg", 150.0)).Output("Parameters").Items;
            var ml = Solve<MachineLearningModel>(("Run", true), ("ModelPath", Model), ("Parameters", boxes));

            var growth = ml.Out<double>("ReferenceGrowthPercent");
            var carbon = ml.Out<double>("ReferenceCarbonGainKgYr");
            var deviation = ml.Out<double>("LocalDeviationPP");
            var offset = ml.Out<double>("EstimatedOffsetPercent");
            Assert.Equal(2, growth.Count);
            Assert.NotEqual(growth[0], growth[1]);
            for (int i = 0; i < 2; i++)
            {
                // The carbon gain is the initial carbon times growth %: 150 kg at 4 % gives 6
                // kg/yr.
                Assert.Equal(150 * growth[i] / 100, carbon[i], 4);
                Assert.NotEqual(0, deviation[i]);
                // The offset is the deviation as a percentage of the reference growth.
                Assert.Equal(100 * deviation[i] / growth[i], offset[i], 6);
            }
            Assert.Equal(new[] { 0, 0 }, ml.Out<int>("ReliabilityCode"));
        }

        [Fact]
        public void Codes_full_data_1_fallback_0_and_out_of_domain_2()
        {
            var fallback = Tree();
            fallback.UsedFallback = true;
            var ml = Solve<MachineLearningModel>(("Run", true), ("ModelPath", Model),
                ("Parameters", new object[] { Tree(), fallback, Tree(species: 0), Tree(noise: 80), Tree(height: 2) }));
            // A flagged fallback and species 0 each give 0, while noise 80 and height 2 lie
            // outside the domain and give 2.
            Assert.Equal(new[] { 1, 0, 0, 2, 2 }, ml.Out<int>("ReliabilityCode"));
        }

        [Fact]
        public void Estimates_initial_carbon_from_height_when_it_is_zero()
        {
            var ml = Solve<MachineLearningModel>(("Run", true), ("ModelPath", Model), ("Parameters", Tree(species: 2, height: 10, carbon: 0)));
            // For height 10: exp(−1.819 + 2.663·ln 10) ≈ 74.7, times 1.0087 ≈ 75.4 kg.
            double estimate = 1.0086655964 * Math.Exp(-1.8189463326 + 2.6634965827 * Math.Log(10));
            double growth = ml.Out<double>("ReferenceGrowthPercent").Single();
            Assert.Equal(estimate * growth / 100, ml.Out<double>("ReferenceCarbonGainKgYr").Single(), 3);
            // An estimated initial carbon counts as a fallback, hence code 0.
            Assert.Equal(0, ml.Out<int>("ReliabilityCode").Single());
        }

        [Fact]
        public void Species_0_averages_the_eleven_species_by_their_counts()
        {
            // These counts sum to 18922, the divisor below. growth[i + 1] is species i + 1,
            // because the boxes run from species 0 to 11.
            double[] counts = { 1479, 5861, 2198, 382, 1146, 658, 344, 374, 562, 4600, 1318 };
            var boxes = Enumerable.Range(0, 12).Select(s => (object)Tree(species: s)).ToList();
            var growth = Solve<MachineLearningModel>(("Run", true), ("ModelPath", Model), ("Parameters", boxes)).Out<double>("ReferenceGrowthPercent");
            double average = Enumerable.Range(0, 11).Sum(i => counts[i] / 18922.0 * growth[i + 1]);
            Assert.Equal(average, growth[0], 4);
        }

        [Fact]
        public void A_missing_model_gives_its_error()
        {
            var ml = Solve<MachineLearningModel>(("Run", true), ("ModelPath", "/nowhere/model.onnx"), ("Parameters", Tree()));
            Assert.True(ml.Says(GH_RuntimeMessageLevel.Error, "ONNX model not found at: /nowhere/model.onnx"));
            Assert.Empty(ml.Output("ReferenceGrowthPercent").Items);
        }
    }

    public class ShapTests
    {
        /// <summary>
        /// The parse uses the invariant culture so that "." reads as the decimal point whatever the
        /// machine's locale.
        /// </summary>
        private static double Number(string text, string label) =>
            double.Parse(Regex.Match(text, label + @"\s*:\s*(-?[\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        [Fact]
        public void Explains_the_growth_of_the_sensor_nearest_the_point()
        {
            var boxes = Solve<DataPackager>(("SpeciesCode", 2.0), ("HeightM", new[] { 8.0, 11.0, 14.0 }), ("NoiseDb", new[] { 45.0, 55.0, 65.0 }))
                .Output("Parameters").Items;
            var shap = Solve<SHAP>(("Run", true), ("ModelPath", Model), ("Parameters", boxes),
                ("Sensors", new[] { P(0, 0), P(10, 0), P(20, 0) }), ("Point", P(19, 2)));

            // The sensor nearest (19, 2) is index 2 at (20, 0), at a distance of √5 ≈ 2.24 m. Its
            // box is the third, which has height 14.
            Assert.StartsWith("OK. Nearest point: 2. Distance: 2.24m", (string)shap.Output("Status").Items.Single());
            string summary = (string)shap.Output("Summary").Items.Single();
            Assert.Contains("Height: 14.00 m", summary);
            Assert.Equal(11, shap.Output("Contributions").Items.Count);
            Assert.NotEmpty(shap.Out<GeometryBase>("Chart").OfType<Mesh>());
            Assert.Equal(shap.Output("Text").Items.Count, shap.Output("TextPlanes").Items.Count);
        }

        [Fact]
        public void Contributions_add_up_to_local_minus_reference_growth()
        {
            var tree = MachineLearningModelTests.Tree(species: 0);
            var shap = Solve<SHAP>(("Run", true), ("ModelPath", Model), ("Parameters", tree), ("Sensors", P(0, 0)), ("Point", P(1, 1)));
            string summary = (string)shap.Output("Summary").Items.Single();
            var contributions = shap.Out<string>("Contributions")
                .Select(line => double.Parse(Regex.Match(line, @"= ([+-][\d.]+) pp$").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();

            // The contributions must sum to local minus reference growth within 3 decimals, so
            // none can be dropped or rounded away.
            Assert.Equal(Number(summary, "Local growth") - Number(summary, "Reference growth"), contributions.Sum(), 3);
            Assert.Contains(contributions, c => c < 0);
            Assert.Contains(contributions, c => c > 0);
        }

        [Fact]
        public void Run_false_switches_off_and_a_count_mismatch_warns()
        {
            var off = Solve<SHAP>(("Run", false), ("ModelPath", Model), ("Parameters", MachineLearningModelTests.Tree()),
                ("Sensors", P(0, 0)), ("Point", P(0, 0)));
            // With Run false the component still reports a status but draws nothing.
            Assert.Equal("Off. Set Run=True to explain.", off.Output("Status").Items.Single());
            Assert.Empty(off.Output("Chart").Items);

            var mismatch = Solve<SHAP>(("Run", true), ("ModelPath", Model), ("Parameters", MachineLearningModelTests.Tree()),
                ("Sensors", new[] { P(0, 0), P(1, 0) }), ("Point", P(0, 0)));
            // One box for two sensors warns and gives no summary, rather than pairing items by
            // index.
            Assert.True(mismatch.Says(GH_RuntimeMessageLevel.Warning, "Parameters and Sensors count mismatch or empty."));
            Assert.Empty(mismatch.Output("Summary").Items);
        }
    }
}
