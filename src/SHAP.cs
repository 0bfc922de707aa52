/*
 * Explains the growth prediction at the sensor nearest a query point. It runs an ONNX model on
 * every mix of that sensor's eleven environmental values and a fixed reference environment, then
 * splits the gap between the all-reference and all-local predictions into exact Shapley
 * contributions. SolveInstance builds the input tensors and averages over species when the species
 * code is 0. It then calls ExactShapley, which uses NChooseK, and lays the result out as a
 * waterfall of meshes, lines, text and planes. The loaded InferenceSession is kept between solves
 * and reused until the model path changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Rhino.Geometry;

namespace Betula
{
    public class SHAP : GH_Component
    {
        /// <summary>
        /// Cached model session, null until the first successful load and replaced only when a
        /// different path is given.
        /// </summary>
        private InferenceSession? _session;
        /// <summary>
        /// Path of the model held in _session, compared with the input path to decide whether to
        /// reload.
        /// </summary>
        private string _loadedModelPath = string.Empty;

        public SHAP() : base("SHAP", "SHAP", "Evaluates ONNX model and computes exact SHAP waterfall for the nearest sensor.", "Betula", "3_Display") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBooleanParameter("Run", "Run", "True = explain, False = clear", GH_ParamAccess.item, false);
            pManager.AddTextParameter("ModelPath", "Path", "Path to ONNX model", GH_ParamAccess.item);
            // Matched to Sensors by index, so both lists must have the same length and order.
            pManager.AddGenericParameter("Parameters", "Params", "List of UrbanDataBox", GH_ParamAccess.list);
            pManager.AddPointParameter("Sensors", "Sensors", "List of sensor locations", GH_ParamAccess.list);
            pManager.AddPointParameter("Point", "Point", "Query location", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Summary", "Summary", "Text summary", GH_ParamAccess.item);
            pManager.AddGeometryParameter("Chart", "Chart", "Waterfall geometries", GH_ParamAccess.list);
            pManager.AddTextParameter("Text", "Text", "Labels for Text Tag 3D", GH_ParamAccess.list);
            pManager.AddPlaneParameter("TextPlanes", "Planes", "Locations for text", GH_ParamAccess.list);
            pManager.AddNumberParameter("TextSize", "Size", "Size of text", GH_ParamAccess.item);
            pManager.AddTextParameter("Contributions", "Contrib", "Contributions per feature", GH_ParamAccess.list);
            pManager.AddTextParameter("Status", "Status", "Execution status", GH_ParamAccess.item);
        }

        /// <summary>
        /// Column layout of the 23-wide features tensor: column 0 is log height, columns 1 to 11
        /// are the species one-hot, and 12 to 22 are the environment features in the same order as
        /// LABELS, REFERENCE_ENV and the env array.
        /// </summary>
        private static readonly string[] FEATURE_ORDER = new string[] { 
            "Log_Height", "Species_Acer", "Species_Alnus", "Species_Betula", "Species_General_Broadleaf", "Species_General_Conifer", "Species_Pinus", "Species_Prunus", "Species_Quercus", "Species_Sorbus", "Species_Tilia", "Species_Ulmus", 
            "avg_noise_day", "Density25", "Mono_Rate", "avg_svf", "avg_radiation", "avg_LST", "lightemiss", "type_Puisto", "soil_infill", "soil_bedrock", "soil_moraine" 
        };

        /// <summary>
        /// Indexed like env and phi, so entry j names environment feature j.
        /// </summary>
        private static readonly string[] LABELS = new string[] {
            "Daytime noise", "Tree density (25 m)", "Monoculture rate", "Sky-view factor", "Solar radiation", "Land-surface temperature", "Night illumination", "Park context", "Infill", "Bedrock", "Moraine"
        };

        /// <summary>
        /// Values an environment feature takes when it is absent from a coalition, so the
        /// all-absent row yields the reference growth.
        /// </summary>
        private static readonly double[] REFERENCE_ENV = new double[] {
            52.5, 13.0, 0.6370441317558289, 0.9641839861869812, 985.2409973144531, 25.593456268310547, 70.0, 1.0, 1.0, 1.0, 0.0
        };

        /// <summary>
        /// Code 0 is not listed here, which makes it take the pooled carbon estimator and the
        /// species-averaging path.
        /// </summary>
        private static readonly Dictionary<int, string> SPECIES_MAP = new() { {1, "General_Conifer"}, {2, "General_Broadleaf"}, {3, "Acer"}, {4, "Alnus"}, {5, "Betula"}, {6, "Pinus"}, {7, "Prunus"}, {8, "Quercus"}, {9, "Sorbus"}, {10, "Tilia"}, {11, "Ulmus"} };
        /// <summary>
        /// Mixing weights for code 0, each divided by their sum of 18922; Tilia, for example, gets
        /// 4600/18922, about 0.243.
        /// </summary>
        private static readonly Dictionary<int, int> SPECIES_COUNTS = new() { {1, 1479}, {2, 5861}, {3, 2198}, {4, 382}, {5, 1146}, {6, 658}, {7, 344}, {8, 374}, {9, 562}, {10, 4600}, {11, 1318} };
        /// <summary>
        /// Each tuple (a, b, c) gives carbon = c·exp(a + b·ln h); Pooled at h = 10 m gives
        /// 1.1258·exp(-1.6145 + 2.6814·2.3026), about 107.6 kg.
        /// </summary>
        private static readonly Dictionary<string, (double, double, double)> CARBON_ESTIMATORS = new() {
            {"Pooled", (-1.61453698, 2.68137812, 1.12580235)},
            {"Acer", (-1.6217708, 2.7866908, 1.00307255)},
            {"Alnus", (-6.73778418, 4.5163581, 1.09415503)},
            {"Betula", (-3.39283832, 3.08242323, 1.010591)},
            {"General_Broadleaf", (-1.81894633, 2.66349658, 1.00866559)},
            {"General_Conifer", (-2.40743716, 2.71386199, 1.0014855)},
            {"Pinus", (-1.7878828, 2.52589289, 1.00241837)},
            {"Prunus", (-1.37837228, 3.01106057, 1.0077269)},
            {"Quercus", (-6.15820024, 4.58055363, 1.0312963)},
            {"Sorbus", (-1.24918261, 2.83027791, 1.003844)},
            {"Tilia", (-2.43375354, 3.1800794, 1.01649876)},
            {"Ulmus", (0.18030096, 2.18689977, 1.00021616)}
        };

        /// <summary>
        /// Keyed by the polarity string stored as the last field of each waterfall row.
        /// </summary>
        private static readonly Dictionary<string, Color> COLORS = new() {
            {"positive", Color.FromArgb(33, 147, 91)},
            {"negative", Color.FromArgb(210, 72, 72)},
            {"reference", Color.FromArgb(130, 139, 147)},
            {"local", Color.FromArgb(48, 64, 75)},
            {"zero", Color.FromArgb(165, 170, 175)}
        };

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool run = false;
            string modelPath = "";
            List<UrbanDataBox> dataBoxes = new();
            List<Point3d> sensors = new();
            Point3d query = Point3d.Unset;

            if (!DA.GetData(0, ref run)) return;

            // With Run off, only the Status output is written.
            if (!run)
            {
                DA.SetData(6, "Off. Set Run=True to explain.");
                return;
            }

            if (!DA.GetData(1, ref modelPath)) return;
            if (!DA.GetDataList(2, dataBoxes)) return;
            if (!DA.GetDataList(3, sensors)) return;
            if (!DA.GetData(4, ref query)) return;

            // The nearest sensor's index is reused to pick the data box, so the counts must be
            // equal and nonzero.
            if (dataBoxes.Count == 0 || dataBoxes.Count != sensors.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Parameters and Sensors count mismatch or empty."); return;
            }

            try
            {
                // The cloud is built in list order, so the returned index also addresses sensors
                // and dataBoxes.
                int nearestIndex = new PointCloud(sensors).ClosestPoint(query);
                var source = dataBoxes[nearestIndex];
                var sensor = sensors[nearestIndex];

                // Loads only when no session exists or the path changed; otherwise the session
                // from an earlier solve is reused.
                if (_session == null || _loadedModelPath != modelPath)
                {
                    // Thrown exceptions here and below end in the catch block and show in Status.
                    if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath)) throw new FileNotFoundException("ONNX model not found.");
                    var opts = new SessionOptions();
                    opts.IntraOpNumThreads = 2;
                    var session = new InferenceSession(modelPath, opts);
                    // The session for the previous path is released once its replacement loads.
                    _session?.Dispose();
                    _session = session;
                    _loadedModelPath = modelPath;
                }

                // Height must be positive because its logarithm feeds both the model and the
                // carbon estimator.
                double height = source.HeightM <= 0 ? throw new Exception("HeightM must be positive.") : source.HeightM;
                int sCode = source.SpeciesCode;
                
                // A noise value of zero or below is replaced by 40.0.
                double[] env = new double[] {
                    source.NoiseDb <= 0 ? 40.0 : source.NoiseDb,
                    source.Density25, source.MonocultureRate, source.SVF, source.Radiation, source.LST, source.Illumination, source.ParkContext, source.SoilInfill, source.SoilBedrock, source.SoilMoraine
                };

                // Only used to choose the carbon estimator and for the summary; unmapped codes,
                // including 0, fall back to Pooled.
                string spLabel = SPECIES_MAP.ContainsKey(sCode) ? SPECIES_MAP[sCode] : "Pooled";
                double carbon = source.InitialCarbonKg;
                // A carbon value of zero or below is estimated from height with the species
                // allometry.
                if (carbon <= 0) {
                    var est = CARBON_ESTIMATORS[spLabel];
                    carbon = est.Item3 * Math.Exp(est.Item1 + est.Item2 * Math.Log(height));
                }

                // Bit j of a combination index says whether feature j takes its local value, so
                // row 0 is all-reference and row 2047 is all-local.
                int m = 11; int numCombos = 1 << m;
                double[] avgPreds = new double[numCombos];
                // Code 0 runs the model once per mapped species and blends the results; any other
                // code runs one pass with weight 1.
                int[] speciesToAve = sCode == 0 ? SPECIES_MAP.Keys.ToArray() : new int[] { sCode };
                double totalWeight = sCode == 0 ? SPECIES_COUNTS.Values.Sum() : 1.0;

                foreach (int actualSpCode in speciesToAve)
                {
                    double weight = sCode == 0 ? SPECIES_COUNTS[actualSpCode] / totalWeight : 1.0;
                    string actualSpLabel = "Species_" + SPECIES_MAP[actualSpCode];

                    // Fresh 2048×23 feature and 2048×1 carbon tensors are built for each species
                    // pass.
                    var fTensor = new DenseTensor<float>(new[] { numCombos, 23 });
                    var carbonTensor = new DenseTensor<float>(new[] { numCombos, 1 });

                    for (int i = 0; i < numCombos; i++)
                    {
                        carbonTensor[i, 0] = (float)carbon;
                        fTensor[i, 0] = (float)Math.Log(height);
                        // Exactly one species column becomes 1, the one whose name equals
                        // actualSpLabel.
                        for (int f = 1; f <= 11; f++)
                            fTensor[i, f] = FEATURE_ORDER[f] == actualSpLabel ? 1f : 0f;

                        for (int j = 0; j < m; j++)
                        {
                            // For i = 5 (binary 101), noise and monoculture rate take local values
                            // and the other nine take reference values.
                            bool isFg = (i & (1 << j)) != 0;
                            fTensor[i, 12 + j] = (float)(isFg ? env[j] : REFERENCE_ENV[j]);
                        }
                    }

                    // The input names and the output name must match the model's; First throws if
                    // the output is absent.
                    var inputs = new List<NamedOnnxValue> { NamedOnnxValue.CreateFromTensor("features", fTensor), NamedOnnxValue.CreateFromTensor("initial_carbon_kg", carbonTensor) };
                    using var results = _session.Run(inputs);
                    var tensor = results.First(res => res.Name == "annual_growth_percent").AsTensor<float>();
                    
                    // The weights sum to 1 when averaging, so avgPreds ends as a count-weighted
                    // mean prediction per coalition.
                    for (int i = 0; i < numCombos; i++) avgPreds[i] += weight * tensor[i, 0];
                }

                // Exact Shapley values sum to avgPreds[2047] - avgPreds[0], so the waterfall steps
                // end at the local growth.
                double[] phi = ExactShapley(avgPreds, m);
                
                double refG = avgPreds[0];
                double locG = avgPreds[numCombos - 1];
                double dev = locG - refG;

                // Growth is a percentage, so carbon × growth / 100 gives the annual carbon gain.
                double refC = carbon * refG / 100.0;
                double locC = carbon * locG / 100.0;

                var lines = new List<string>();
                // Row fields: label, start, end, displayed value, carbon change, polarity key.
                var waterfallData = new List<Tuple<string, double, double, double, double, string>>();
                // Start equals end here, so this row is drawn as a tick.
                waterfallData.Add(Tuple.Create("Reference environment", refG, refG, refG, refC, "reference"));

                double current = refG;
                var sortedVars = new List<Tuple<string, double>>();
                for (int i = 0; i < m; i++) { lines.Add($"{LABELS[i]} = {phi[i]:+0.0000;-0.0000} pp"); sortedVars.Add(Tuple.Create(LABELS[i], phi[i])); }
                // The waterfall orders features by absolute contribution, largest first, while
                // lines keeps LABELS order for the Contributions output.
                sortedVars = sortedVars.OrderByDescending(a => Math.Abs(a.Item2)).ToList();

                foreach (var v in sortedVars)
                {
                    double delta = v.Item2;
                    double deltaC = carbon * delta / 100.0;
                    string pol = delta > 0 ? "positive" : (delta < 0 ? "negative" : "zero");
                    // Each step starts where the previous one ended, so current accumulates from
                    // refG toward locG.
                    waterfallData.Add(Tuple.Create(v.Item1, current, current + delta, delta, deltaC, pol));
                    current += delta;
                }

                // Starting at 0 makes this bar run from zero to the local growth, and it also puts
                // 0 inside the x range used below.
                waterfallData.Add(Tuple.Create("Local environment", 0.0, locG, locG, locC, "local"));

                string summary = $"Betula SHAP for point ({query.X:F2}, {query.Y:F2}, {query.Z:F2})\n" +
                                 $"Nearest sensor index : {nearestIndex}\n" +
                                 $"Species mode: {spLabel}   Height: {height:F2} m   Carbon: {carbon:F1} kg\n" +
                                 $"Reference growth : {refG, 8:F4} %\n" +
                                 $"Local growth     : {locG, 8:F4} %\n" +
                                 $"Deviation        : {dev, 8:F4} pp\n" +
                                 $"Carbon gain      : {refC:F3} -> {locC:F3} kg C/yr\n";

                // 3D waterfall chart
                double chartWidth = 20.0;
                // With chartWidth 20, the text size is 0.2 and the row pitch is 0.8.
                double textSize = 0.01 * chartWidth;
                double barHeight = 0.04 * chartWidth;

                // The chart lies in a world-XY-parallel plane 2 units above the query point.
                Plane basePlane = new Plane(new Point3d(query.X, query.Y, query.Z + 2.0), Vector3d.XAxis, Vector3d.YAxis);

                var resultGeoms = new List<GeometryBase>();
                var resText = new List<string>();
                var resPlanes = new List<Plane>();

                // X logic for plot
                double minX = waterfallData.Min(r => Math.Min(r.Item2, r.Item3));
                // The range spans every row's start and end, including the 0 from the local row,
                // so gx(0) falls within the bar area.
                double maxX = waterfallData.Max(r => Math.Max(r.Item2, r.Item3));
                // The floor stops a division by zero when all values coincide; then 2.5% padding
                // is added on each side.
                double span = Math.Max(maxX - minX, 0.00001);
                minX -= span * 0.025; maxX += span * 0.025;

                // Bars occupy x from 6.6 to 15.8, and gx maps minX to left and maxX to right
                // linearly; with minX = -1 and maxX = 3, a value of 1 maps to 11.2.
                double left = 0.33 * chartWidth;
                double right = 0.79 * chartWidth;

                // Helper function to transform values to 3D units (along X base plane)
                Func<double, double> gx = (double val) => left + (val - minX) / (maxX - minX) * (right - left);

                for (int i = 0; i < waterfallData.Count; i++)
                {
                    var row = waterfallData[i];
                    // Rows stack downward from the top; with 13 rows the reference sits at y = 9.6
                    // and the local row at y = 0.
                    double yB = (waterfallData.Count - 1 - i) * barHeight;

                    double x1 = gx(row.Item2);
                    double x2 = gx(row.Item3);

                    // Equal start and end would give a zero-width face, so a tick is drawn
                    // instead.
                    if (row.Item2 != row.Item3) {
                        Mesh mesh = new Mesh();
                        Color barCol = COLORS[row.Item6];
                        
                        // Thick bar
                        double thickVal = 0.29 * barHeight;
                        
                        double start = Math.Min(x1, x2);
                        double end = Math.Max(x1, x2);

                        // The bar is 0.58 of the row pitch tall, centred on yB.
                        double yTop = yB - thickVal;
                        double yBot = yB + thickVal;

                        // Bar face
                        mesh.Vertices.Add(basePlane.PointAt(start, yTop)); // 0
                        mesh.Vertices.Add(basePlane.PointAt(end, yTop));   // 1
                        mesh.Vertices.Add(basePlane.PointAt(end, yBot));   // 2
                        mesh.Vertices.Add(basePlane.PointAt(start, yBot)); // 3

                        // The polarity colour travels as vertex colours, since the geometry output
                        // carries no separate colour.
                        for (int v = 0; v < 4; v++) mesh.VertexColors.Add(barCol);

                        mesh.Faces.AddFace(0, 1, 2, 3);
                        mesh.Normals.ComputeNormals();
                        resultGeoms.Add(mesh);
                    } else {
                        // Short tick mark instead of a bar if value is same
                        LineCurve l = new LineCurve(basePlane.PointAt(x2, yB - 0.16 * barHeight), basePlane.PointAt(x2, yB + 0.16 * barHeight));
                        resultGeoms.Add(l);
                    }

                    // Connector
                    if (i < waterfallData.Count - 1) {
                        // The connector runs from this bar's edge down to the next row's bar edge
                        // at x2, which is where the next step starts.
                        Point3d p1 = basePlane.PointAt(x2, yB - 0.29 * barHeight);
                        Point3d p2 = basePlane.PointAt(x2, yB - 0.71 * barHeight);
                        resultGeoms.Add(new LineCurve(p1, p2));
                    }

                    // Text
                    string deltaStr = (row.Item6 == "reference" || row.Item6 == "local") ? $"{row.Item4:0.000}%" : $"{row.Item4:+0.000;-0.000} pp";
                    
                    // Each row adds a label plane at x 0 and a value plane at 0.81·chartWidth,
                    // keeping resText and resPlanes index-aligned; reference and local rows show
                    // absolute %, the others signed pp.
                    resText.Add(row.Item1);
                    resPlanes.Add(new Plane(basePlane.PointAt(0.0, yB - textSize / 2), basePlane.XAxis, basePlane.YAxis));

                    resText.Add(deltaStr);
                    resPlanes.Add(new Plane(basePlane.PointAt(0.81 * chartWidth, yB - textSize / 2), basePlane.XAxis, basePlane.YAxis));
                }

                // X Axis Line
                double yAxis = -barHeight;
                // The axis sits one row pitch below the bottom row.
                resultGeoms.Add(new LineCurve(basePlane.PointAt(left, yAxis), basePlane.PointAt(right, yAxis)));
                // Reference line at 0
                double x0 = gx(0.0);
                // Vertical line at zero growth, from the axis to half a row above the top row.
                resultGeoms.Add(new LineCurve(basePlane.PointAt(x0, yAxis), basePlane.PointAt(x0, (waterfallData.Count - 1) * barHeight + 0.5 * barHeight)));

                // Title
                resText.Add("Environmental contribution to annual growth (%)");
                // The title goes above the top row, after all row entries in the text and plane
                // lists.
                resPlanes.Add(new Plane(basePlane.PointAt(0.0, waterfallData.Count * barHeight + 0.65 * barHeight), basePlane.XAxis, basePlane.YAxis));

                DA.SetData(0, summary);
                DA.SetDataList(1, resultGeoms);
                DA.SetDataList(2, resText);
                DA.SetDataList(3, resPlanes);
                DA.SetData(4, textSize);
                DA.SetDataList(5, lines);
                // Reports the distance from the query point to the chosen sensor.
                DA.SetData(6, $"OK. Nearest point: {nearestIndex}. Distance: {query.DistanceTo(sensor):F2}m");
            }
            catch (Exception ex)
            {
                // On failure only Status is written; the other outputs stay unset for this solve.
                DA.SetData(6, "Error: " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        /// <summary>
        /// phi_j sums v(S∪j) − v(S) over every coalition S without j, where v is indexed by
        /// bitmask, weighted by |S|!(m−|S|−1)!/m!; the cost is m·2^m lookups.
        /// </summary>
        private double[] ExactShapley(double[] v, int m)
        {
            int numCombos = 1 << m;
            double[] phi = new double[m];
            int[] size = new int[numCombos];

            // Precomputes the coalition size, the number of set bits, for every mask.
            for (int mask = 0; mask < numCombos; mask++) {
                int count = 0;
                for (int j = 0; j < m; j++) if ((mask & (1 << j)) != 0) count++;
                size[mask] = count;
            }

            double[] weights = new double[m];
            // 1/(m·C(m−1,s)) equals the Shapley weight; for m = 11 it is 1/11 at s = 0 and 1/2772
            // at s = 5.
            for (int s = 0; s < m; s++) weights[s] = 1.0 / (m * NChooseK(m - 1, s));

            for (int j = 0; j < m; j++) {
                int bit = 1 << j;
                for (int mask = 0; mask < numCombos; mask++) {
                    // Each mask without bit j pairs with the mask that adds j, so each pair is
                    // counted once per feature.
                    if ((mask & bit) == 0) {
                        phi[j] += (v[mask | bit] - v[mask]) * weights[size[mask]];
                    }
                }
            }
            return phi;
        }

        /// <summary>
        /// Multiplicative binomial; c·(n−i)/(i+1) stays an integer at each step, e.g. C(10,3) goes
        /// 10, 45, 120.
        /// </summary>
        private long NChooseK(int n, int k) {
            if (k < 0 || k > n) return 0;
            if (k == 0 || k == n) return 1;
            // Uses symmetry to take the shorter loop.
            k = Math.Min(k, n - k);
            long c = 1;
            for (int i = 0; i < k; i++) c = c * (n - i) / (i + 1);
            return c;
        }

        protected override Bitmap Icon => Properties.Resources.SHAP;
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID.
        /// </summary>
        public override Guid ComponentGuid => new Guid("1f20ac89-b00d-4dfa-80bb-69b5c2a1abcd");
    }
}
