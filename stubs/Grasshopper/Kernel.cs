// Stand-in for Grasshopper's component API (Grasshopper.Kernel), written from what Betula calls and
// what a host needs to feed a component and read it back. Plain: params are lists of items, and
// Solve() runs a component once as Grasshopper would; there is no canvas, no data tree and no undo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list }

    public enum GH_RuntimeMessageLevel { Error, Warning, Remark }

    public enum GH_Conversion { Both }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => GetType().Assembly.GetName().Name;
        public virtual Bitmap Icon => null;
        public virtual string Description => string.Empty;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => string.Empty;
        public virtual string AuthorContact => string.Empty;
        public virtual string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }

    /// <summary>One input or output: its name, its default, and the items it holds.</summary>
    public class GH_Param
    {
        internal GH_Param(string name, object defaultValue) { Name = name; Default = defaultValue; }

        public string Name { get; }
        public object Default { get; }
        public bool Optional { get; set; }
        public List<object> Items { get; } = new List<object>();
    }

    public abstract class GH_ParamManager
    {
        private readonly List<GH_Param> parameters;

        internal GH_ParamManager(List<GH_Param> parameters) { this.parameters = parameters; }

        public GH_Param this[int index] => parameters[index];
        public int ParamCount => parameters.Count;

        private void Add(string name, object defaultValue) => parameters.Add(new GH_Param(name, defaultValue));

        /// <summary>
        /// Nickname, description and access are ignored and nothing is returned, unlike
        /// Grasshopper, where each Add call returns the new param's index and item or list access
        /// decides how data reach SolveInstance.
        /// </summary>
        public void AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, object defaultValue = null) => Add(name, defaultValue);
        public void AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, object defaultValue = null) => Add(name, defaultValue);
        public void AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, object defaultValue = null) => Add(name, defaultValue);
        public void AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
        public void AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, object defaultValue = null) => Add(name, defaultValue);
        public void AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
        public void AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
        public void AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
        public void AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
        public void AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
        public void AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
        public void AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, null);
    }

    public class GH_InputParamManager : GH_ParamManager
    {
        internal GH_InputParamManager(List<GH_Param> parameters) : base(parameters) { }
    }

    public class GH_OutputParamManager : GH_ParamManager
    {
        internal GH_OutputParamManager(List<GH_Param> parameters) : base(parameters) { }
    }

    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
    }

    /// <summary>What the host hands to a component's preview: a pipeline that keeps what is drawn.</summary>
    public class GH_PreviewArgs : IGH_PreviewArgs
    {
        public DisplayPipeline Display { get; } = new DisplayPipeline();
    }

    public abstract class GH_Component
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> messages = new List<(GH_RuntimeMessageLevel, string)>();

        /// <summary>Keeps the component's names and registers its inputs and outputs.</summary>
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(Inputs));
            RegisterOutputParams(new GH_OutputParamManager(Outputs));
        }

        public string Name { get; }
        public string NickName { get; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public List<GH_Param> Inputs { get; } = new List<GH_Param>();
        public List<GH_Param> Outputs { get; } = new List<GH_Param>();
        public bool Hidden { get; set; }
        public IReadOnlyList<(GH_RuntimeMessageLevel Level, string Text)> RuntimeMessages => messages;

        protected virtual Bitmap Icon => null;
        public abstract Guid ComponentGuid { get; }
        public virtual bool IsPreviewCapable => false;
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;

        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected virtual void BeforeSolveInstance() { }
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => messages.Add((level, text));

        public GH_Param Input(string name) => Inputs.Find(p => p.Name == name);
        public GH_Param Output(string name) => Outputs.Find(p => p.Name == name);

        /// <summary>Solves the component once, as Grasshopper does when its inputs change.</summary>
        public void Solve()
        {
            messages.Clear();
            foreach (GH_Param output in Outputs) output.Items.Clear();
            BeforeSolveInstance();
            bool missing = false;
            foreach (GH_Param input in Inputs)
            {
                if (input.Optional || input.Items.Count > 0 || input.Default != null) continue;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {input.Name} failed to collect data");
                missing = true;
            }
            // In this stub SolveInstance runs at most once per Solve, and SetData replaces the
            // output. Grasshopper instead runs it once per set of items when inputs use item
            // access and collects each result.
            if (!missing) SolveInstance(new GH_DataAccess(this));
        }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool SetData(int index, object data);
        bool SetDataList(int index, IEnumerable data);
    }

    internal class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component component;

        internal GH_DataAccess(GH_Component component) { this.component = component; }

        private int IndexOf(string name) => component.Inputs.FindIndex(p => p.Name == name);

        public bool GetData<T>(string name, ref T destination) => GetData(IndexOf(name), ref destination);
        public bool GetDataList<T>(string name, List<T> list) => GetDataList(IndexOf(name), list);

        /// <summary>The first item, else the param's default; false when neither converts to T.</summary>
        public bool GetData<T>(int index, ref T destination)
        {
            GH_Param input = component.Inputs[index];
            object item = input.Items.Count > 0 ? input.Items[0] : input.Default;
            if (item == null || !TryConvert(item, out T value)) return false;
            destination = value;
            return true;
        }

        /// <summary>Every item that converts to T; a null stays where T can hold it.</summary>
        public bool GetDataList<T>(int index, List<T> list)
        {
            GH_Param input = component.Inputs[index];
            if (input.Items.Count == 0) return false;
            foreach (object item in input.Items)
            {
                if (item == null) { if (default(T) == null) list.Add(default); }
                else if (TryConvert(item, out T value)) list.Add(value);
            }
            return true;
        }

        public bool SetData(int index, object data)
        {
            component.Outputs[index].Items.Clear();
            component.Outputs[index].Items.Add(data);
            return true;
        }

        public bool SetDataList(int index, IEnumerable data)
        {
            component.Outputs[index].Items.Clear();
            foreach (object item in data) component.Outputs[index].Items.Add(item);
            return true;
        }

        /// <summary>
        /// Converts only between int and double besides exact type matches; Grasshopper's casting
        /// also turns numeric text into numbers.
        /// </summary>
        private static bool TryConvert<T>(object item, out T value)
        {
            if (item is GH_ObjectWrapper wrapper && typeof(T) != typeof(object)) item = wrapper.Value;
            value = default;
            if (item is T same) { value = same; return true; }
            bool isNumber = item is int || item is double;
            if (isNumber && typeof(T) == typeof(double)) { value = (T)(object)Convert.ToDouble(item); return true; }
            if (isNumber && typeof(T) == typeof(int)) { value = (T)(object)Convert.ToInt32(item); return true; }
            return false;
        }
    }

    public static class GH_Convert
    {
        /// <summary>A number, a numeric string or a wrapped number as a double; false otherwise.</summary>
        public static bool ToDouble(object data, out double destination, GH_Conversion conversion_level)
        {
            destination = 0;
            if (data is GH_ObjectWrapper wrapper) data = wrapper.Value;
            switch (data)
            {
                case double d: destination = d; return true;
                case int i: destination = i; return true;
                case string s: return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out destination);
                default: return false;
            }
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        object ScriptVariable();
    }

    /// <summary>Wraps any object so that it can travel through a generic param.</summary>
    public class GH_ObjectWrapper : IGH_Goo
    {
        public GH_ObjectWrapper(object value) { Value = value; }

        public object Value { get; }

        public object ScriptVariable() => Value;
    }
}
