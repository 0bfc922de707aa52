/*
 * Runs an ONNX regression model over packaged tree records and reports, per record, how local site
 * conditions shift predicted growth against a fixed reference site. Each record is read by
 * reflection and turned into a 23-column feature vector. A second copy of the vector has its site
 * columns (12–22) overwritten with constants. Both copies go through PredictForSpeciesMode, which
 * either one-hot encodes the species or averages over all eleven species codes, weighted by fixed
 * counts. Missing initial carbon is estimated from height with a per-species power law. A
 * reliability code is derived from two range checks and the fallback flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.Linq;
using Betula.Properties;

namespace Betula
{
    public class MachineLearningModel : GH_Component
    {
        /// <summary>
        /// Guards the shared session cache, which is static and so shared by every instance of this
        /// component.
        /// </summary>
        private static readonly object sessionLock = new object();
        /// <summary>
        /// Sessions are keyed by model path, ignoring case, so each model file is loaded once and
        /// reused across solves.
        /// </summary>
        private static readonly Dictionary<string, InferenceSession> sessions =
            new Dictionary<string, InferenceSession>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Equals the sum of marginalSpeciesCounts, so the mixing weights in PredictForSpeciesMode
        /// add up to exactly 1.
        /// </summary>
        private const double marginalSpeciesTotal = 18922.0;
        private static readonly int[] marginalSpeciesCodes = new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };
        /// <summary>
        /// Parallel to marginalSpeciesCodes: the count at position i belongs to code i + 1.
        /// </summary>
        private static readonly double[] marginalSpeciesCounts = new double[]
        {
            1479.0, 5861.0, 2198.0, 382.0, 1146.0, 658.0,
            344.0, 374.0, 562.0, 4600.0, 1318.0
        };

        /// <summary>
        /// Keyed by species code 0 to 11. Each entry gives carbon = Smearing * exp(Intercept +
        /// Slope * ln(height)), together with the height bounds used for the carbon range check.
        /// </summary>
        private static readonly Dictionary<int, CarbonEstimator> carbonEstimators = new Dictionary<int, CarbonEstimator>
        {
            { 0, new CarbonEstimator(-1.6145369830, 2.6813781283, 1.1258023574, 3.3127212, 27.618331) },
            { 1, new CarbonEstimator(-2.4074371625, 2.7138619997, 1.0014855077, 3.1785902, 31.0531100) },
            { 2, new CarbonEstimator(-1.8189463326, 2.6634965827, 1.0086655964, 2.9990800, 28.6139040) },
            { 3, new CarbonEstimator(-1.6217708019, 2.7866908041, 1.0030725566, 4.3067145, 25.0829970) },
            { 4, new CarbonEstimator(-6.7377841857, 4.5163581032, 1.0941550315, 3.5902664, 23.7828160) },
            { 5, new CarbonEstimator(-3.3928383273, 3.0824232380, 1.0105910054, 4.3701139, 26.7952320) },
            { 6, new CarbonEstimator(-1.7878828008, 2.5258928920, 1.0024183736, 2.4300000, 23.6747220) },
            { 7, new CarbonEstimator(-1.3783722857, 3.0110605730, 1.0077269014, 2.5883241, 18.8366980) },
            { 8, new CarbonEstimator(-6.1582002420, 4.5805536364, 1.0312963074, 4.6502780, 23.2843450) },
            { 9, new CarbonEstimator(-1.2491826133, 2.8302779193, 1.0038440039, 2.6269556, 21.5861160) },
            { 10,new CarbonEstimator(-2.4337535427, 3.1800794071, 1.0164987637, 4.0444522, 24.6202460) },
            { 11,new CarbonEstimator(0.1803009659,  2.1868997773, 1.0002161693, 4.6597116, 27.3273000) }
        };

        /// <summary>
        /// Holds the model's two scalar outputs for one feature vector, or their weighted mix.
        /// </summary>
        private sealed class PredictionResult
        {
            public double GrowthPercent;
            public double CarbonGainKgYr;
        }

        private sealed class CarbonEstimator
        {
            public double Intercept;
            public double Slope;
            public double Smearing;
            public double HeightP01;
            public double HeightP99;

            /// <summary>
            /// Argument order is intercept, slope, smearing factor, lower height bound, upper
            /// height bound, matching the table above.
            /// </summary>
            public CarbonEstimator(double i, double s, double sm, double h1, double h99)
            {
                Intercept = i;
                Slope = s;
                Smearing = sm;
                HeightP01 = h1;
                HeightP99 = h99;
            }
        }

        public MachineLearningModel()
            : base("MachineLearningModel", "MLModel", "Evaluates packaged tree data using an ONNX model.",
                   "Betula", "2_Calculation")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Defaults to false, so nothing is computed until the toggle is switched on.
            pManager.AddBooleanParameter("Run", "Run", "Trigger the calculation", GH_ParamAccess.item, false);
            pManager.AddTextParameter("ModelPath", "ModelPath", "File path to the ONNX model", GH_ParamAccess.item);
            pManager.AddGenericParameter("Parameters", "Parameters", "Packaged data from DataPackager", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("ReferenceGrowthPercent", "ReferenceGrowthPercent", "Reference growth percent", GH_ParamAccess.list);
            pManager.AddNumberParameter("ReferenceCarbonGainKgYr", "ReferenceCarbonGainKgYr", "Reference carbon gain (kg/yr)", GH_ParamAccess.list);
            pManager.AddNumberParameter("LocalDeviationPP", "LocalDeviationPP", "Local deviation percentage points", GH_ParamAccess.list);
            pManager.AddNumberParameter("EstimatedOffsetPercent", "EstimatedOffsetPercent", "Estimated offset percent", GH_ParamAccess.list);
            pManager.AddIntegerParameter("ReliabilityCode", "ReliabilityCode", "Data reliability code", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool run = false;
            string modelPath = string.Empty;
            List<object> dataBoxes = new List<object>();

            // If any input fails to arrive, or if Run is off or the list is empty, the method
            // returns before setting outputs, leaving them empty.
            if (!DA.GetData(0, ref run)) return;
            if (!DA.GetData(1, ref modelPath)) return;
            if (!DA.GetDataList(2, dataBoxes)) return;

            if (!run || dataBoxes.Count == 0) return;
            // A missing file stops the solve with an error message before any session is created.
            if (!File.Exists(modelPath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "ONNX model not found at: " + modelPath);
                return;
            }

            List<double> referenceGrowthPercentList = new List<double>();
            List<double> referenceCarbonGainKgYrList = new List<double>();
            List<double> localDeviationPPList = new List<double>();
            List<double> estimatedOffsetPercentList = new List<double>();
            List<int> reliabilityCodeList = new List<int>();

            // Obtained once per solve and shared by every record and species in the loop below.
            InferenceSession session = GetSession(modelPath);

            // Reflection handles are resolved lazily from the first non-null record. This lets any
            // object exposing UrbanDataBox's public field names be read without referencing that
            // type directly.
            Type runtimeType = null;
            System.Reflection.FieldInfo speciesCodeField = null;
            System.Reflection.FieldInfo heightMField = null;
            System.Reflection.FieldInfo noiseDbField = null;
            System.Reflection.FieldInfo density25Field = null;
            System.Reflection.FieldInfo monocultureRateField = null;
            System.Reflection.FieldInfo svfField = null;
            System.Reflection.FieldInfo radiationField = null;
            System.Reflection.FieldInfo lstField = null;
            System.Reflection.FieldInfo illuminationField = null;
            System.Reflection.FieldInfo parkContextField = null;
            System.Reflection.FieldInfo soilInfillField = null;
            System.Reflection.FieldInfo soilBedrockField = null;
            System.Reflection.FieldInfo soilMoraineField = null;
            System.Reflection.FieldInfo initialCarbonKgField = null;
            System.Reflection.FieldInfo usedFallbackField = null;

            for (int i = 0; i < dataBoxes.Count; i++)
            {
                object genericData = dataBoxes[i];
                // Grasshopper may hand generic data over wrapped, so the wrapper is unwrapped to
                // reach the record itself.
                if (genericData is Grasshopper.Kernel.Types.GH_ObjectWrapper wrapper)
                {
                    genericData = wrapper.Value;
                }

                // Null entries are skipped and add no row, so output lists can be shorter than the
                // input list.
                if (genericData == null) continue;

                // Only the first record's type is inspected, so every later record is read with
                // the same field handles and must share that type's layout.
                if (runtimeType == null)
                {
                    runtimeType = genericData.GetType();
                    speciesCodeField = runtimeType.GetField("SpeciesCode");
                    heightMField = runtimeType.GetField("HeightM");
                    noiseDbField = runtimeType.GetField("NoiseDb");
                    density25Field = runtimeType.GetField("Density25");
                    monocultureRateField = runtimeType.GetField("MonocultureRate");
                    svfField = runtimeType.GetField("SVF");
                    radiationField = runtimeType.GetField("Radiation");
                    lstField = runtimeType.GetField("LST");
                    illuminationField = runtimeType.GetField("Illumination");
                    parkContextField = runtimeType.GetField("ParkContext");
                    soilInfillField = runtimeType.GetField("SoilInfill");
                    soilBedrockField = runtimeType.GetField("SoilBedrock");
                    soilMoraineField = runtimeType.GetField("SoilMoraine");
                    initialCarbonKgField = runtimeType.GetField("InitialCarbonKg");
                    usedFallbackField = runtimeType.GetField("UsedFallback");
                }

                int speciesCode = Convert.ToInt32(speciesCodeField.GetValue(genericData));
                double heightM = GetDoubleValue(heightMField, genericData);
                double noiseDb = GetDoubleValue(noiseDbField, genericData);
                double density25 = GetDoubleValue(density25Field, genericData);
                double monocultureRate = GetDoubleValue(monocultureRateField, genericData);
                double svf = GetDoubleValue(svfField, genericData);
                double radiation = GetDoubleValue(radiationField, genericData);
                double lst = GetDoubleValue(lstField, genericData);
                double illumination = GetDoubleValue(illuminationField, genericData);
                // Park and soil values are truncated to whole numbers before they reach the model,
                // so 0.9 becomes 0.
                int parkContext = (int)GetDoubleValue(parkContextField, genericData);
                int soilInfill = (int)GetDoubleValue(soilInfillField, genericData);
                int soilBedrock = (int)GetDoubleValue(soilBedrockField, genericData);
                int soilMoraine = (int)GetDoubleValue(soilMoraineField, genericData);
                double initialCarbonKg = GetDoubleValue(initialCarbonKgField, genericData);
                bool usedFallback = (bool)usedFallbackField.GetValue(genericData);


                // Codes outside 0–11 are treated as 0, the species-averaged mode.
                if (speciesCode < 0 || speciesCode > 11)
                {
                    speciesCode = 0;
                }

                // Averaging over species is itself counted as a fallback, so such records cannot
                // get reliability code 1.
                if (speciesCode == 0)
                {
                    usedFallback = true;
                }

                float[] baseFeatures = BuildBaseFeatures(
                    heightM, noiseDb, density25, monocultureRate,
                    svf, radiation, lst, illumination,
                    parkContext, soilInfill, soilBedrock, soilMoraine
                );

                // The range check uses only log height and site columns 12–18, so the species
                // encoding does not affect it.
                bool domainInRange = CheckGrowthDomain(baseFeatures);
                double actualInitialCarbonKg;
                bool carbonDomainInRange = true;

                // With a positive given carbon, no estimate is made and carbonDomainInRange stays
                // true.
                if (initialCarbonKg > 0)
                {
                    actualInitialCarbonKg = initialCarbonKg;
                }
                else
                {
                    usedFallback = true;
                    // Codes 0–11 are all in the table here after the range clamp above. Code 0
                    // uses its own coefficients rather than a species mix.
                    CarbonEstimator estimator = carbonEstimators.ContainsKey(speciesCode) ? carbonEstimators[speciesCode] : carbonEstimators[0];
                    // For code 0 and height 14.076: ln h ≈ 2.6445, so the exponent ≈ -1.6145 +
                    // 2.6814 × 2.6445 ≈ 5.476. e^5.476 ≈ 239, and times the smearing factor 1.1258
                    // this gives about 269.
                    actualInitialCarbonKg = estimator.Smearing * Math.Exp(estimator.Intercept + estimator.Slope * Math.Log(heightM));
                    // The estimate counts as in range only for heights between that species' two
                    // bounds. For code 0 these are about 3.31 m and 27.62 m, so 14.076 passes.
                    carbonDomainInRange = heightM >= estimator.HeightP01 && heightM <= estimator.HeightP99;
                }


                // The clone keeps log height and species columns but replaces every site column
                // (12–22) with fixed values. The difference between the two predictions therefore
                // reflects only the site.
                float[] referenceFeatures = (float[])baseFeatures.Clone();
                referenceFeatures[12] = 52.5f;
                referenceFeatures[13] = 13.0f;
                referenceFeatures[14] = 0.63704413f;
                referenceFeatures[15] = 0.964184f;
                referenceFeatures[16] = 985.241f;
                referenceFeatures[17] = 25.593456f;
                referenceFeatures[18] = 70.0f;
                referenceFeatures[19] = 1.0f;
                referenceFeatures[20] = 1.0f;
                referenceFeatures[21] = 1.0f;
                referenceFeatures[22] = 0.0f;

                // In species-averaged mode each of these calls runs the model eleven times, so one
                // record costs 22 runs instead of 2.
                PredictionResult currentPrediction = PredictForSpeciesMode(
                    session, baseFeatures, speciesCode, actualInitialCarbonKg
                );

                PredictionResult referencePrediction = PredictForSpeciesMode(
                    session, referenceFeatures, speciesCode, actualInitialCarbonKg
                );

                double referenceGrowthPercent = referencePrediction.GrowthPercent;
                double referenceCarbonGainKgYr = referencePrediction.CarbonGainKgYr;

                // For example, a current growth of 5.0 and a reference of 4.0 give a deviation of
                // 1.0 percentage points and an offset of 25%.
                double localDeviationPP = currentPrediction.GrowthPercent - referenceGrowthPercent;
                // A reference growth within 1e-12 of zero yields 0 instead of a division blow-up.
                double estimatedOffsetPercent = Math.Abs(referenceGrowthPercent) > 1e-12
                    ? 100.0 * localDeviationPP / referenceGrowthPercent
                    : 0.0;

                // 2 means a feature or height lies outside its checked range, whatever the
                // fallback state. 0 means in range but some value was defaulted or estimated. 1
                // means in range with all inputs supplied.
                int reliabilityCode = !domainInRange || !carbonDomainInRange ? 2 : (usedFallback ? 0 : 1);

                referenceGrowthPercentList.Add(referenceGrowthPercent);
                referenceCarbonGainKgYrList.Add(referenceCarbonGainKgYr);
                localDeviationPPList.Add(localDeviationPP);
                estimatedOffsetPercentList.Add(estimatedOffsetPercent);
                reliabilityCodeList.Add(reliabilityCode);
            }

            // Output indices follow RegisterOutputParams, and all five lists share one index per
            // non-null record.
            DA.SetDataList(0, referenceGrowthPercentList);
            DA.SetDataList(1, referenceCarbonGainKgYrList);
            DA.SetDataList(2, localDeviationPPList);
            DA.SetDataList(3, estimatedOffsetPercentList);
            DA.SetDataList(4, reliabilityCodeList);
        }

        private double GetDoubleValue(System.Reflection.FieldInfo f, object box)
        {
            return Convert.ToDouble(f.GetValue(box));
        }

        private static InferenceSession GetSession(string path)
        {
            lock (sessionLock)
            {
                if (!sessions.TryGetValue(path, out InferenceSession session))
                {
                    // Created inside the lock so two solves on the same path cannot load the model
                    // twice.
                    session = new InferenceSession(path);
                    sessions[path] = session;
                }
                return session;
            }
        }

        /// <summary>
        /// A nonzero code predicts once with that species one-hot encoded. Code 0 runs the model
        /// for every code 1–11 and mixes both outputs by weight count/18922. Code 2, for instance,
        /// weighs 5861/18922 ≈ 0.31.
        /// </summary>
        private static PredictionResult PredictForSpeciesMode(
            InferenceSession session,
            float[] baseFeatures,
            int speciesCode,
            double initialCarbonKg)
        {
            if (speciesCode != 0)
            {
                float[] features = EncodeSpecies(baseFeatures, speciesCode);
                return Predict(session, features, initialCarbonKg);
            }

            double growth = 0;
            double carbon = 0;

            for (int i = 0; i < marginalSpeciesCodes.Length; i++)
            {
                double weight = marginalSpeciesCounts[i] / marginalSpeciesTotal;
                float[] speciesFeatures = EncodeSpecies(baseFeatures, marginalSpeciesCodes[i]);
                PredictionResult prediction = Predict(session, speciesFeatures, initialCarbonKg);

                growth += weight * prediction.GrowthPercent;
                carbon += weight * prediction.CarbonGainKgYr;
            }

            return new PredictionResult
            {
                GrowthPercent = growth,
                CarbonGainKgYr = carbon
            };
        }

        private static PredictionResult Predict(InferenceSession session, float[] features, double initialCarbonKg)
        {
            // The model expects named inputs "features" of shape [1, 23] and "initial_carbon_kg"
            // of shape [1, 1], so the feature array must hold exactly 23 values.
            var tensor = new DenseTensor<float>(features, new[] { 1, 23 });
            var carbonTensor = new DenseTensor<float>(new float[] { (float)initialCarbonKg }, new[] { 1, 1 });

            var containers = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor("features", tensor),
                NamedOnnxValue.CreateFromTensor("initial_carbon_kg", carbonTensor)
            };

            // Both outputs are read and converted to double before the result collection is
            // disposed; only the first element of each named output is used.
            using (var results = session.Run(containers))
            {
                return new PredictionResult
                {
                    GrowthPercent = Convert.ToDouble(results.First(r => r.Name == "annual_growth_percent").AsEnumerable<float>().First()),
                    CarbonGainKgYr = Convert.ToDouble(results.First(r => r.Name == "carbon_gain_kg_tree_year").AsEnumerable<float>().First())
                };
            }
        }

        /// <summary>
        /// Builds the 23-column vector in the column order the model was given. All species columns
        /// (1–11) start at zero for EncodeSpecies to fill. Height enters as its natural log, so a
        /// height of 0 or less gives a non-finite value, and that fails CheckGrowthDomain.
        /// </summary>
        private static float[] BuildBaseFeatures(
            double heightM, double noiseDb, double density25, double monocultureRate,
            double svf, double radiation, double lst, double illumination,
            int parkContext, int soilInfill, int soilBedrock, int soilMoraine)
        {
            return new float[]
            {
                (float)Math.Log(heightM),      // 0  logHeightMNum
                0f,                            // 1  qGinkgoBiloba
                0f,                            // 2  qPicea
                0f,                            // 3  qPinus
                0f,                            // 4  qQuercus
                0f,                            // 5  qTilia
                0f,                            // 6  qFraxinus
                0f,                            // 7  qAcerPseudoplatanus
                0f,                            // 8  qBetula
                0f,                            // 9  qCarpinus
                0f,                            // 10 qAcerPlatanoides
                0f,                            // 11 qMarginalOther
                (float)noiseDb,                // 12 noisedb
                (float)density25,              // 13 Density25
                (float)monocultureRate,        // 14 monocultureRate
                (float)svf,                    // 15 SVFSimpleMean_10Ha
                (float)radiation,              // 16 ExtremeRadSum_10Ha
                (float)lst,                    // 17 LSTymean_10Ha
                (float)illumination,           // 18 IlluminationEyelevelMean_10Ha
                (float)parkContext,            // 19 parkContextBinary
                (float)soilInfill,             // 20 SoilTypeInfill_1Ha
                (float)soilBedrock,            // 21 SoilTypeBedrock_1Ha
                (float)soilMoraine             // 22 SoilTypeMoraine_1Ha
            };
        }

        private static float[] EncodeSpecies(float[] baseFeatures, int speciesCode)
        {
            // Works on a copy, so the same base vector can be re-encoded for each of the eleven
            // species without leaking a previous one-hot bit.
            float[] features = (float[])baseFeatures.Clone();
            // Zero out the species bucket columns (indices 1 through 11)
            for (int i = 1; i <= 11; i++)
            {
                features[i] = 0f;
            }

            // Species codes do not map to columns in numeric order. Code 1 sets column 5 and code
            // 3 sets column 1, so this table and the column comments in BuildBaseFeatures must
            // stay in step.
            switch (speciesCode)
            {
                case 1: features[5] = 1f; break;    // Tilia
                case 2: features[4] = 1f; break;    // Quercus
                case 3: features[1] = 1f; break;    // Ginkgo
                case 4: features[2] = 1f; break;    // Picea
                case 5: features[3] = 1f; break;    // Pinus
                case 6: features[6] = 1f; break;    // Fraxinus
                case 7: features[7] = 1f; break;    // Acer pseudo
                case 8: features[8] = 1f; break;    // Betula
                case 9: features[9] = 1f; break;    // Carpinus
                case 10: features[10] = 1f; break;  // Acer plat
                case 11: features[11] = 1f; break;  // Other
                // Any other code leaves all eleven species columns at zero.
                default: break;                    // Transparent (s0)
            }
            return features;
        }

        /// <summary>
        /// True only when log height and columns 12–18 all fall inside fixed bounds. The log-height
        /// bounds correspond to roughly 3.3 m to 27.6 m. A NaN in any checked column makes a
        /// comparison false, so the result is false.
        /// </summary>
        private static bool CheckGrowthDomain(float[] x)
        {
            return x[0] >= 1.19776991 && x[0] <= 3.31847963 &&
                   x[12] >= 35 && x[12] <= 72.5 &&
                   x[13] >= 1 && x[13] <= 45 &&
                   x[14] >= 0 && x[14] <= 1 &&
                   x[15] >= 0.6027508 && x[15] <= 1 &&
                   x[16] >= 378.18197 && x[16] <= 1221.93605 &&
                   x[17] >= 19.16074 && x[17] <= 31.62968 &&
                   x[18] >= 40 && x[18] <= 170;
        }

        protected override Bitmap Icon => Resources.MachineLearningModel;

        public override Guid ComponentGuid => new Guid("f1a7c8d9-3b2e-4a1f-9c5d-6e8b4a2f7c9e");
    }
}
