using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace Betula.Tests
{
    /// <summary>What the host does in these tests: feed a component's inputs, solve it once, read it back.</summary>
    internal static class Host
    {
        internal static readonly string Model = Path.Combine(AppContext.BaseDirectory, "growth_model.onnx");

        internal static T Solve<T>(params (string Input, object Value)[] inputs) where T : GH_Component, new()
        {
            var component = new T();
            foreach (var (input, value) in inputs)
            {
                // A string is itself IEnumerable (of char), so it is kept whole; otherwise a path
                // would be fed in one character at a time. Any other sequence becomes one input
                // item per element.
                if (value is IEnumerable items and not string) foreach (object item in items) component.Input(input).Items.Add(item);
                else component.Input(input).Items.Add(value);
            }
            component.Solve();
            return component;
        }

        /// <summary>
        /// Cast&lt;T&gt; throws on an item that is not a T, and a null only passes for reference
        /// types, which is why outputs that hold nulls are read as object.
        /// </summary>
        internal static List<T> Out<T>(this GH_Component component, string output) => component.Output(output).Items.Cast<T>().ToList();

        internal static bool Says(this GH_Component component, GH_RuntimeMessageLevel level, string text) =>
            component.RuntimeMessages.Any(m => m.Level == level && m.Text.Contains(text));

        internal static Point3d P(double x, double y, double z = 0) => new Point3d(x, y, z);

        internal static Curve Square(double min, double max) =>
            new Polyline(new[] { P(min, min), P(max, min), P(max, max), P(min, max), P(min, min) }).ToNurbsCurve();
    }
}
