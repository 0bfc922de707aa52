using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources.Extensions;
using Grasshopper.Kernel;
using Xunit;

namespace Betula.Tests
{
    public class PluginTests
    {
        [Fact]
        public void The_plugin_shows_its_info_and_eight_components_under_the_Betula_tab_with_their_icons()
        {
            var assembly = typeof(BetulaInfo).Assembly;
            var info = (GH_AssemblyInfo)Activator.CreateInstance(assembly.GetTypes().Single(t => t.IsSubclassOf(typeof(GH_AssemblyInfo))));
            Assert.Equal("Betula", info.Name);
            // The Id and each ComponentGuid identify the plugin and its components in saved
            // definitions, so they must stay fixed and distinct.
            Assert.Equal(new Guid("9a388d4c-c216-4d7b-b38e-4d65e5d51e88"), info.Id);
            Assert.Equal("1.0.0.0", info.AssemblyVersion);

            var components = assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(GH_Component)))
                .Select(t => (GH_Component)Activator.CreateInstance(t)).ToList();
            Assert.Equal(8, components.Count);
            Assert.All(components, c => Assert.Equal("Betula", c.Category));
            Assert.Equal(8, components.Select(c => c.ComponentGuid).Distinct().Count());
            // All three subcategories are used, and no others.
            Assert.Equal(new[] { "1_Data", "2_Calculation", "3_Display" }, components.Select(c => c.SubCategory).Distinct().OrderBy(s => s));

            // Bitmaps can't be made on Linux, so each icon is looked up by name in the resources, not drawn.
            using var reader = new DeserializingResourceReader(assembly.GetManifestResourceStream("Betula.Properties.Resources.resources"));
            var icons = new List<string>();
            for (var entry = reader.GetEnumerator(); entry.MoveNext();) icons.Add((string)entry.Key);
            // Every component needs a resource entry named exactly as the component, one for one.
            Assert.Equal(components.Select(c => c.Name).OrderBy(n => n), icons.OrderBy(n => n));
        }
    }
}
