/*
 * Turns fourteen optional numeric input lists into one list of UrbanDataBox records, one record
 * per index up to the longest input list. Each field is filled by GetValue. GetValue repeats the
 * last item of a shorter list, and it substitutes a fixed default for a missing list or a
 * non-finite number. Every substitution sets a per-record fallback flag. That flag, and a zero or
 * negative initial carbon, are carried to MachineLearningModel. MachineLearningModel reads the
 * records' public fields by name and turns the flag into its reliability code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Betula.Properties;

namespace Betula
{
    public class DataPackager : GH_Component
    {
        public DataPackager()
            : base("DataPackager", "DPack", "Packages urban environment data into data boxes for carbon estimation.", 
                   "Betula", "1_Data")
        {
        }

        /// <summary>
        /// Input order matters: SolveInstance reads each list by its index here, 0 for SpeciesCode
        /// through 13 for InitialCarbonKg.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("SpeciesCode", "SpeciesCode", "Species code", GH_ParamAccess.list);
            pManager.AddNumberParameter("HeightM", "HeightM", "Height in meters", GH_ParamAccess.list);
            pManager.AddNumberParameter("NoiseDb", "NoiseDb", "Noise in dB", GH_ParamAccess.list);
            pManager.AddNumberParameter("Density25", "Density25", "Density 25", GH_ParamAccess.list);
            pManager.AddNumberParameter("MonocultureRate", "MonocultureRate", "Monoculture rate", GH_ParamAccess.list);
            pManager.AddNumberParameter("SVF", "SVF", "Sky View Factor", GH_ParamAccess.list);
            pManager.AddNumberParameter("Radiation", "Radiation", "Radiation", GH_ParamAccess.list);
            pManager.AddNumberParameter("LST", "LST", "Land Surface Temperature", GH_ParamAccess.list);
            pManager.AddNumberParameter("Illumination", "Illumination", "Illumination", GH_ParamAccess.list);
            pManager.AddNumberParameter("ParkContext", "ParkContext", "Park context", GH_ParamAccess.list);
            pManager.AddNumberParameter("SoilInfill", "SoilInfill", "Soil infill", GH_ParamAccess.list);
            pManager.AddNumberParameter("SoilBedrock", "SoilBedrock", "Soil bedrock", GH_ParamAccess.list);
            pManager.AddNumberParameter("SoilMoraine", "SoilMoraine", "Soil moraine", GH_ParamAccess.list);
            pManager.AddNumberParameter("InitialCarbonKg", "InitialCarbonKg", "Initial carbon in kg", GH_ParamAccess.list);
            
            // Set all parameters to optional to allow fallback defaults
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                // Optional inputs let an unconnected parameter through without an error, so its
                // list stays empty and GetValue supplies the default.
                pManager[i].Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Parameters", "Parameters", "Packaged urban data boxes", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Retrieve lists (null-safe)
            List<double> speciesCodeList = new List<double>();
            List<double> heightMList = new List<double>();
            List<double> noiseDbList = new List<double>();
            List<double> density25List = new List<double>();
            List<double> monocultureRateList = new List<double>();
            List<double> svfList = new List<double>();
            List<double> radiationList = new List<double>();
            List<double> lstList = new List<double>();
            List<double> illuminationList = new List<double>();
            List<double> parkContextList = new List<double>();
            List<double> soilInfillList = new List<double>();
            List<double> soilBedrockList = new List<double>();
            List<double> soilMoraineList = new List<double>();
            List<double> initialCarbonKgList = new List<double>();

            // The return values are ignored on purpose; a list that receives nothing simply stays
            // empty and counts as missing.
            DA.GetDataList(0, speciesCodeList);
            DA.GetDataList(1, heightMList);
            DA.GetDataList(2, noiseDbList);
            DA.GetDataList(3, density25List);
            DA.GetDataList(4, monocultureRateList);
            DA.GetDataList(5, svfList);
            DA.GetDataList(6, radiationList);
            DA.GetDataList(7, lstList);
            DA.GetDataList(8, illuminationList);
            DA.GetDataList(9, parkContextList);
            DA.GetDataList(10, soilInfillList);
            DA.GetDataList(11, soilBedrockList);
            DA.GetDataList(12, soilMoraineList);
            DA.GetDataList(13, initialCarbonKgList);

            // Default values used when an input is missing
            double defaultSpecies = 0; // Transparent null option
            double defaultHeight = 14.076; 
            double defaultNoise = 40.0;
            double defaultDensity25 = 13.0;
            double defaultMonoculture = 0.637;
            double defaultSVF = 0.963;
            double defaultRadiation = 982.487;
            double defaultLST = 25.617;
            double defaultIllumination = 70.0;
            double defaultParkContext = 1.0; // Park
            double defaultSoilInfill = 0.0; // False
            double defaultSoilBedrock = 0.0; // False
            double defaultSoilMoraine = 0.0; // False
            double defaultInitialCarbon = 0.0; // Will trigger fallback in ML component

            // The record count is the longest input list, so a single value on one input is spread
            // across every record. For example, 3 heights and 1 noise value give 3 records, all
            // with that noise value.
            int count = 0;
            count = Math.Max(count, speciesCodeList.Count);
            count = Math.Max(count, heightMList.Count);
            count = Math.Max(count, noiseDbList.Count);
            count = Math.Max(count, density25List.Count);
            count = Math.Max(count, monocultureRateList.Count);
            count = Math.Max(count, svfList.Count);
            count = Math.Max(count, radiationList.Count);
            count = Math.Max(count, lstList.Count);
            count = Math.Max(count, illuminationList.Count);
            count = Math.Max(count, parkContextList.Count);
            count = Math.Max(count, soilInfillList.Count);
            count = Math.Max(count, soilBedrockList.Count);
            count = Math.Max(count, soilMoraineList.Count);
            count = Math.Max(count, initialCarbonKgList.Count);

            // With no inputs at all, one record built entirely from defaults is still produced,
            // and its fallback flag is set.
            if (count == 0) count = 1; // At least one default box

            List<UrbanDataBox> packagedList = new List<UrbanDataBox>();
            for (int i = 0; i < count; i++)
            {
                UrbanDataBox box = new UrbanDataBox();
                // Shared by reference across all fourteen GetValue calls, so any one substituted
                // field marks the whole record.
                bool fallback = false;

                // The cast truncates toward zero, so a code of 3.7 becomes 3.
                box.SpeciesCode = (int)GetValue(speciesCodeList, i, defaultSpecies, ref fallback);
                box.HeightM = GetValue(heightMList, i, defaultHeight, ref fallback);
                box.NoiseDb = GetValue(noiseDbList, i, defaultNoise, ref fallback);
                box.Density25 = GetValue(density25List, i, defaultDensity25, ref fallback);
                box.MonocultureRate = GetValue(monocultureRateList, i, defaultMonoculture, ref fallback);
                box.SVF = GetValue(svfList, i, defaultSVF, ref fallback);
                box.Radiation = GetValue(radiationList, i, defaultRadiation, ref fallback);
                box.LST = GetValue(lstList, i, defaultLST, ref fallback);
                box.Illumination = GetValue(illuminationList, i, defaultIllumination, ref fallback);
                box.ParkContext = GetValue(parkContextList, i, defaultParkContext, ref fallback);
                box.SoilInfill = GetValue(soilInfillList, i, defaultSoilInfill, ref fallback);
                box.SoilBedrock = GetValue(soilBedrockList, i, defaultSoilBedrock, ref fallback);
                box.SoilMoraine = GetValue(soilMoraineList, i, defaultSoilMoraine, ref fallback);
                box.InitialCarbonKg = GetValue(initialCarbonKgList, i, defaultInitialCarbon, ref fallback);

                // If not provided or zero, means fallback should be applied later during ML model run
                if (box.InitialCarbonKg <= 0)
                {
                    fallback = true;
                }

                box.UsedFallback = fallback;
                packagedList.Add(box);
            }

            DA.SetDataList(0, packagedList);
        }

        /// <summary>
        /// Returns the item at index, or the list's last item when the index runs past the end. For
        /// a list [10, 12] and index 2, it returns 12 and does not flag a fallback. It returns
        /// defaultValue and sets hasFallback for a null or empty list, or for a NaN or infinite
        /// item. It never clears hasFallback, so earlier flags survive.
        /// </summary>
        private double GetValue(List<double> list, int index, double defaultValue, ref bool hasFallback)
        {
            if (list == null || list.Count == 0)
            {
                hasFallback = true;
                return defaultValue;
            }

            // A non-empty list always yields a valid index here, since Count - 1 is at least 0.
            int safeIndex = index < list.Count ? index : list.Count - 1;
            double val = list[safeIndex];
            
            if (double.IsNaN(val) || double.IsInfinity(val))
            {
                hasFallback = true;
                return defaultValue;
            }

            return val;
        }

        protected override Bitmap Icon => Resources.DataPackager;

        public override Guid ComponentGuid => new Guid("a458b29c-851f-4318-b223-95e54d896bfa");
    }

    /// <summary>
    /// Plain data record passed downstream as a generic object. MachineLearningModel reads these
    /// public fields through reflection by their exact names, so renaming a field breaks that
    /// component at runtime.
    /// </summary>
    public class UrbanDataBox
    {
        public int SpeciesCode;
        public double HeightM;
        public double NoiseDb;
        public double Density25;
        public double MonocultureRate;
        public double SVF;
        public double Radiation;
        public double LST;
        public double Illumination;
        public double ParkContext;
        public double SoilInfill;
        public double SoilBedrock;
        public double SoilMoraine;
        public double InitialCarbonKg;
        /// <summary>
        /// True when any field was defaulted or InitialCarbonKg is zero or below.
        /// </summary>
        public bool UsedFallback;
    }
}
