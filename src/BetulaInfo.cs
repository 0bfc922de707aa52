/*
 * Registers the plugin's assembly metadata with Grasshopper: display name, description, a fixed
 * identifier, author fields and a version string read at runtime from the compiled assembly.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace Betula
{
    public class BetulaInfo : GH_AssemblyInfo
    {
        public override string Name => "Betula";
        public override Bitmap Icon => null;
        public override string Description => "A custom Grasshopper plugin for tree planting and carbon estimation workflows using ONNX and evolutionary optimization.";
        /// <summary>
        /// Grasshopper identifies the plugin by this value, so it must stay the same across builds.
        /// </summary>
        public override Guid Id => new Guid("9a388d4c-c216-4d7b-b38e-4d65e5d51e88");
        public override string AuthorName => "Jane Doe, John Roe";
        public override string AuthorContact => "jane.doe@university.example, john.roe@university.example";
        public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
    }
}
