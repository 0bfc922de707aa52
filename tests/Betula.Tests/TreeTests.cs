/*
 * Tests for two Grasshopper components, TreeGenerator and TreeVisualiser, each run through the
 * Host helpers: inputs are given as name and value pairs, the component is solved, and named
 * outputs and runtime messages are read back. The generator tests check spacing, repeatability for
 * a seed, heights, species order and each stopping message. The visualiser tests take the
 * generator's points, heights and species, or literal lists, and measure the bounding boxes and
 * colours of the trunk and crown meshes. They also cover custom sizes, placement on terrain and
 * template geometry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static Betula.Tests.Host;

namespace Betula.Tests
{
    public class TreeGeneratorTests
    {
        /// <summary>
        /// Baseline inputs: a 0 to 30 design area with a 10 to 20 exclusion, spacing 4, buffer 2,
        /// twelve trees at base height 10 and two existing trees. Each test's extra pairs are
        /// appended after these defaults.
        /// </summary>
        private static TreeGenerator Plant(int seed = 3, params (string, object)[] more) =>
            Solve<TreeGenerator>(new (string, object)[] { ("RunIt", true), ("DesignArea", Square(0, 30)), ("UnavailableSpaces", Square(10, 20)),
                ("MinDistance", 4.0), ("Buffer", 2.0), ("TreeNumber", 12), ("BaseHeight", 10.0), ("Seed", seed),
                ("SpeciesID", new[] { 3, 7 }), ("CurrentTrees", new[] { P(5, 5), P(25, 25, 1) }) }.Concat(more).ToArray());

        [Fact]
        public void Plants_trees_inside_the_area_away_from_edges_exclusions_and_other_trees()
        {
            var generator = Plant();
            var points = generator.Out<Point3d>("PlantedPoints");
            Assert.Equal(12, points.Count);
            foreach (var p in points)
            {
                // Buffer 2 inside a 0 to 30 area leaves 2 to 28 on each axis.
                Assert.InRange(p.X, 2, 28);
                Assert.InRange(p.Y, 2, 28);
                // Plan distance to the 10 to 20 exclusion square: each axis overshoot is clamped
                // at zero. For p = (22, 15): dx = max(-12, 2, 0) = 2 and dy = max(-5, -5, 0) = 0,
                // giving 2, which just meets the buffer.
                double fromPond = Math.Sqrt(Math.Pow(Math.Max(Math.Max(10 - p.X, p.X - 20), 0), 2) + Math.Pow(Math.Max(Math.Max(10 - p.Y, p.Y - 20), 0), 2));
                Assert.True(fromPond >= 2, $"{p} is {fromPond} from the exclusion");
                Assert.True(p.DistanceTo(P(5, 5)) >= 4 && p.DistanceTo(P(25, 25, 1)) >= 4);
                // Each point is checked against every other planted point, leaving itself out by
                // equality.
                Assert.All(points.Where(q => !q.Equals(p)), q => Assert.True(p.DistanceTo(q) >= 4));
            }
            // BaseHeight 10 with a spread of 1.5 either way.
            Assert.All(generator.Out<double>("PlantedHeights"), h => Assert.InRange(h, 8.5, 11.5));
            // Of the two species IDs, the first tree takes 3 and the other eleven take 7.
            Assert.Equal(new[] { 3 }.Concat(Enumerable.Repeat(7, 11)), generator.Out<int>("PlantedSpecies"));
            Assert.True(generator.Says(GH_RuntimeMessageLevel.Remark, "Successfully Planted: 12"));

            // Spacing is kept in plan: an existing tree on higher ground still takes the whole area.
            var belowHill = Solve<TreeGenerator>(("RunIt", true), ("DesignArea", Square(0, 10)), ("MinDistance", 8.0), ("CurrentTrees", P(5, 5, 10)));
            // In a 10 by 10 area the farthest plan point from (5, 5) is a corner about 7.07 away,
            // which is under 8, so nothing fits.
            Assert.Empty(belowHill.Output("PlantedPoints").Items);
        }

        [Fact]
        public void The_same_seed_plants_the_same_trees()
        {
            // Each Plant call solves a new component, so equal lists show that the seed alone
            // fixes the result.
            Assert.Equal(Plant(5).Out<Point3d>("PlantedPoints"), Plant(5).Out<Point3d>("PlantedPoints"));
            Assert.Equal(Plant(5).Out<double>("PlantedHeights"), Plant(5).Out<double>("PlantedHeights"));
            Assert.NotEqual(Plant(5).Out<Point3d>("PlantedPoints"), Plant(6).Out<Point3d>("PlantedPoints"));
        }

        [Fact]
        public void Stops_with_its_message_when_off_without_a_closed_area_or_out_of_room()
        {
            var off = Plant();
            // The component already solved is reused: RunIt is switched off in place and solved
            // again, and the old outputs must be gone.
            off.Input("RunIt").Items[0] = false;
            off.Solve();
            Assert.True(off.Says(GH_RuntimeMessageLevel.Remark, "Set RunIt to True."));
            Assert.Empty(off.Output("PlantedPoints").Items);

            var open = Solve<TreeGenerator>(("RunIt", true), ("DesignArea", new LineCurve(P(0, 0), P(30, 30))));
            Assert.True(open.Says(GH_RuntimeMessageLevel.Error, "Please provide valid closed curves for DesignArea."));

            // An 8 by 8 area with the default spacing cannot hold five trees, so the warning comes
            // with a partial result of one to four.
            var crowded = Solve<TreeGenerator>(("RunIt", true), ("DesignArea", Square(0, 8)), ("TreeNumber", 5));
            Assert.True(crowded.Says(GH_RuntimeMessageLevel.Warning, "Stopped early. Max attempts reached."));
            Assert.InRange(crowded.Output("PlantedPoints").Items.Count, 1, 4);
        }
    }

    public class TreeVisualiserTests
    {
        private static readonly Color Conifer = Color.FromArgb(46, 107, 69), Broadleaf = Color.FromArgb(138, 184, 86), Bark = Color.FromArgb(120, 80, 50);

        private static TreeVisualiser Visualise(params (string, object)[] inputs) =>
            Solve<TreeVisualiser>(new (string, object)[] { ("RunIt", true) }.Concat(inputs).ToArray());

        /// <summary>
        /// Accurate bounding box of an output item cast to Mesh.
        /// </summary>
        private static BoundingBox Box(object mesh) => ((Mesh)mesh).GetBoundingBox(true);

        [Fact]
        public void Builds_trunks_and_crowns_for_generated_trees_and_clears_them_when_off()
        {
            var trees = Solve<TreeGenerator>(("RunIt", true), ("DesignArea", Square(0, 30)), ("TreeNumber", 3), ("SpeciesID", new[] { 2, 6 }));
            var visualiser = Visualise(("Points", trees.Output("PlantedPoints").Items), ("Heights", trees.Output("PlantedHeights").Items),
                ("SpeciesIDs", trees.Output("PlantedSpecies").Items));

            var trunks = visualiser.Out<Mesh>("ModelTrunks");
            var crowns = visualiser.Out<Mesh>("ModelCrowns");
            Assert.Equal(3, trunks.Count);
            Assert.All(trunks.Concat(crowns), m => Assert.True(m.IsValid && m.Faces.Count > 0));
            Assert.Equal(new[] { Bark, Bark, Bark }, visualiser.Out<Color>("TrunkColors"));
            // Species 2 gives a broadleaf crown and 6 a conifer one. The generator gives the first
            // tree the first ID and the rest the second.
            Assert.Equal(new[] { Broadleaf, Conifer, Conifer }, visualiser.Out<Color>("CrownColors"));
            var heights = trees.Out<double>("PlantedHeights");
            // Each crown's top sits at the tree's planted height, to six decimals.
            for (int i = 0; i < 3; i++) Assert.Equal(heights[i], Box(crowns[i]).Max.Z, 6);

            visualiser.Input("RunIt").Items[0] = false;
            visualiser.Solve();
            // Every output is emptied, not only the meshes.
            Assert.All(visualiser.Outputs, o => Assert.Empty(o.Items));
        }

        [Fact]
        public void Trunk_height_follows_the_species_unless_a_positive_custom_one_is_given()
        {
            var visualiser = Visualise(("Points", new[] { P(0, 0), P(10, 0), P(20, 0), P(30, 0) }), ("Heights", 12.0),
                ("SpeciesIDs", new[] { 8, 1, 12, 8 }), ("TrunkHeights", new[] { 0.0, -1.0, 0.0, 4.0 }));
            // Zero or negative custom heights are ignored: species 8 gives 3.0, 1 gives 1.5 and 12
            // gives 2.0, while the positive 4.0 is used as given.
            Assert.Equal(new[] { 3.0, 1.5, 2.0, 4.0 }, visualiser.Out<Mesh>("ModelTrunks").Select(m => Math.Round(Box(m).Max.Z, 6)));
        }

        [Fact]
        public void Conifers_get_a_narrow_cone_and_widths_follow_the_height_by_default()
        {
            var visualiser = Visualise(("Points", new[] { P(0, 0), P(20, 0), P(40, 0) }), ("Heights", 9.0), ("SpeciesIDs", new[] { 6, 2, 2 }),
                ("TreeType", 0), ("CrownDiameters", new[] { 0.0, 0.0, 0.05 }), ("TrunkDiameters", new[] { 0.0, 1.0, 0.0 }));
            var crowns = visualiser.Out<Mesh>("ModelCrowns");
            var trunks = visualiser.Out<Mesh>("ModelTrunks");

            // Default crown widths scale with height: 0.35 × 9 = 3.15 for the conifer and 0.6 × 9
            // = 5.4 for the broadleaf. A custom 0.05 yields a width of 0.1.
            Assert.Equal(9 * 0.35, Box(crowns[0]).Max.X - Box(crowns[0]).Min.X, 6);
            Assert.Equal(9 * 0.6, Box(crowns[1]).Max.X - Box(crowns[1]).Min.X, 6);
            Assert.Equal(0.1, Box(crowns[2]).Max.X - Box(crowns[2]).Min.X, 6);
            // The default trunk width is 0.4, and a custom trunk value of 1.0 shows up as a width
            // of 1.0.
            Assert.Equal(new[] { 0.4, 1.0, 0.4 }, trunks.Select(m => Math.Round(Box(m).Max.X - Box(m).Min.X, 6)));
            // The cone narrows to its tip; the broadleaf crown narrows to 15 % of its width.
            double TopWidth(Mesh m) { var top = m.Vertices.Where(v => v.Z > Box(m).Max.Z - 1e-9).ToList(); return top.Max(v => v.X) - top.Min(v => v.X); }
            Assert.True(TopWidth(crowns[0]) < 0.01);
            // 0.15 × 5.4 = 0.81.
            Assert.Equal(0.15 * 9 * 0.6, TopWidth(crowns[1]), 6);
            Assert.Equal(new[] { Conifer, Broadleaf, Broadleaf }, visualiser.Out<Color>("CrownColors"));
        }

        [Fact]
        public void Sets_each_tree_on_the_terrain()
        {
            // The loft rises from z 0 at y = -10 to z 4 at y = 10, so the ground is 4 × (y + 10) /
            // 20 high: 3 at y = 5 and 1 at y = -5.
            var terrain = Brep.CreateFromLoft(new Curve[] { new LineCurve(P(-10, -10), P(10, -10)), new LineCurve(P(-10, 10, 4), P(10, 10, 4)) },
                Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];
            var visualiser = Visualise(("Points", new[] { P(0, 5, 20), P(0, -5) }), ("Heights", 10.0), ("SpeciesIDs", 2), ("GroundTerrain", terrain));
            Assert.Equal(new[] { 3.0, 1.0 }, visualiser.Out<Mesh>("ModelTrunks").Select(m => Math.Round(Box(m).Min.Z, 6)));
            // Crown tops are the ground plus height 10. The first point's own z of 20 plays no
            // part.
            Assert.Equal(new[] { 13.0, 11.0 }, visualiser.Out<Mesh>("ModelCrowns").Select(m => Math.Round(Box(m).Max.Z, 6)));
        }

        [Fact]
        public void Type_3_scales_a_mesh_brep_or_block_template_onto_the_tree_and_falls_back_without_one()
        {
            var mesh = new Mesh();
            // Template 2 wide at its base with an apex 4 up.
            foreach (var v in new[] { P(0, 0, 0), P(2, 0, 0), P(0, 2, 0), P(1, 1, 4) }) mesh.Vertices.Add(v);
            mesh.Faces.AddFace(0, 1, 3);
            mesh.Faces.AddFace(1, 2, 3);
            var brep = Brep.CreateFromLoft(new Curve[] { Square(0, 2), new Polyline(new[] { P(0, 0, 4), P(2, 0, 4), P(2, 2, 4), P(0, 2, 4), P(0, 0, 4) }).ToNurbsCurve() },
                Point3d.Unset, Point3d.Unset, LoftType.Straight, false)[0];
            // The same mesh becomes a block definition in the active document. The instance's (7,
            // 7, 7) translation must not shift the placed crown.
            Guid block = RhinoDoc.ActiveDoc.InstanceDefinitions.Add(new GeometryBase[] { mesh });
            var instance = new InstanceReferenceGeometry(block, Transform.Translation(new Vector3d(7, 7, 7)));

            var points = new[] { P(10, 0, 1), P(20, 0, 1), P(30, 0, 1), P(40, 0, 1) };
            var visualiser = Visualise(("Points", points), ("Heights", 8.0), ("SpeciesIDs", new[] { 0, 1, 2, 3 }), ("TreeType", 3),
                ("Templates", new object[] { mesh, brep, instance }));

            var crowns = visualiser.Out<Mesh>("ModelCrowns");
            Assert.Equal(4, crowns.Count);
            for (int i = 0; i < 3; i++)
            {
                // Each template is fitted 4 wide and 8 high, centred on its point with its base at
                // the point's z.
                Assert.Equal(points[i] + new Vector3d(-2, -2, 0), Box(crowns[i]).Min);
                Assert.Equal(points[i] + new Vector3d(2, 2, 8), Box(crowns[i]).Max);
            }
            // Only three templates are given, so the fourth tree falls back to a built trunk,
            // topped at 1 + 2.5. The three templated trees get no trunk.
            Assert.Equal(1.0 + 2.5, Box(visualiser.Out<Mesh>("ModelTrunks").Single()).Max.Z, 6);
            // The template mesh's vertices are unchanged after being scaled onto the trees.
            Assert.Equal(new[] { P(0, 0, 0), P(2, 0, 0), P(0, 2, 0), P(1, 1, 4) }, mesh.Vertices);
        }
    }
}
