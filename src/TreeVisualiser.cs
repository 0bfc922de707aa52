/*
 * Turns lists of base points, heights and species IDs into trunk and crown meshes, with one colour
 * list for each. SolveInstance reads the inputs and turns the template inputs into geometry. For
 * each valid point it resolves that tree's values through GetItem, which repeats the last item of
 * any shorter list, then calls CreateTreeGeometry. CreateTreeGeometry either places a scaled
 * template mesh (type 3) or builds an extruded cylinder trunk and a lofted crown from circles,
 * polygons or jittered curves (types 0 to 2). AddToMesh flattens meshes, breps and block instances
 * into one mesh. One Random seeded with 1 is shared by all trees in a solve, so type 2 jitter
 * repeats on every solve but depends on tree order.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Runtime;
using Grasshopper.Kernel.Types;

namespace Betula
{
    public class TreeVisualiser : GH_Component
    {
        public TreeVisualiser() : base("TreeVisualiser", "TreeVis", 
            "Visualises 3D tree geometries.", "Betula", "3_Display") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Defaults to false, so the component outputs empty lists until this input is set
            // true.
            pManager.AddBooleanParameter("RunIt", "RunIt", "Trigger the calculation", GH_ParamAccess.item, false);
            pManager.AddPointParameter("Points", "Points", "Base points for trees", GH_ParamAccess.list);
            pManager.AddNumberParameter("Heights", "Heights", "Tree heights", GH_ParamAccess.list);
            pManager.AddIntegerParameter("SpeciesIDs", "SpeciesIDs", "Species IDs", GH_ParamAccess.list);
            // Values 0 to 3 pick circles, faceted polygons, jittered curves or templates. Any
            // other value adds no crown sections, so only a trunk is built.
            pManager.AddIntegerParameter("TreeType", "TreeType", "Tree generation type (0-3)", GH_ParamAccess.item, 2);
            pManager.AddBrepParameter("GroundTerrain", "GroundTerrain", "Terrain for projection", GH_ParamAccess.item);
            // In template mode this list is indexed by species ID, so the item at index k is used
            // for species k.
            pManager.AddGenericParameter("Templates", "Templates", "Block or mesh templates", GH_ParamAccess.list);
            pManager.AddNumberParameter("TrunkDiameters", "TrunkDiameters", "Custom trunk diameters", GH_ParamAccess.list);
            pManager.AddNumberParameter("CrownDiameters", "CrownDiameters", "Custom crown diameters", GH_ParamAccess.list);
            pManager.AddNumberParameter("TrunkHeights", "TrunkHeights", "Custom trunk heights", GH_ParamAccess.list);

            // Set trailing optional parameters
            for (int i = 5; i < pManager.ParamCount; i++)
            {
                // Only inputs 5 to 9 (terrain, templates and the three custom lists) become
                // optional; inputs 0 to 4 stay required even though RunIt and TreeType have
                // defaults.
                pManager[i].Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("ModelTrunks", "ModelTrunks", "Generated trunk meshes", GH_ParamAccess.list);
            pManager.AddMeshParameter("ModelCrowns", "ModelCrowns", "Generated crown meshes", GH_ParamAccess.list);
            pManager.AddColourParameter("TrunkColors", "TrunkColors", "Trunk colors", GH_ParamAccess.list);
            pManager.AddColourParameter("CrownColors", "CrownColors", "Crown colors", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            bool run = false;
            DA.GetData(0, ref run);

            List<Mesh> trunkMeshes = new List<Mesh>();
            List<Mesh> crownMeshes = new List<Mesh>();
            List<System.Drawing.Color> trunkColors = new List<System.Drawing.Color>();
            List<System.Drawing.Color> crownColors = new List<System.Drawing.Color>();

            if (!run)
            {
                // Writing empty lists while not running clears whatever the outputs held from the
                // last run.
                DA.SetDataList(0, trunkMeshes);
                DA.SetDataList(1, crownMeshes);
                DA.SetDataList(2, trunkColors);
                DA.SetDataList(3, crownColors);
                return;
            }

            List<Point3d> pts = new List<Point3d>();
            // A missing or empty Points input ends the solve before any output is set.
            if (!DA.GetDataList(1, pts) || pts.Count == 0) return;

            List<double> heights = new List<double>();
            DA.GetDataList(2, heights);

            List<int> speciesIds = new List<int>();
            DA.GetDataList(3, speciesIds);

            int treeType = 2;
            DA.GetData(4, ref treeType);

            Brep terrain = null;
            DA.GetData(5, ref terrain);

            List<object> templatesGoo = new List<object>();
            DA.GetDataList(6, templatesGoo);

            List<GeometryBase> templates = new List<GeometryBase>();
            foreach (var goo in templatesGoo)
            {
                // Null entries are kept as null so each template stays at the index of its species
                // ID.
                if (goo == null) { templates.Add(null); continue; }

                if (goo is IGH_Goo ghGoo)
                {
                    // ScriptVariable unwraps the Grasshopper wrapper; anything that is not
                    // GeometryBase becomes null through the as cast.
                    templates.Add(ghGoo.ScriptVariable() as GeometryBase);
                }
                else if (goo is GH_ObjectWrapper ghWrapper)
                {
                    templates.Add(ghWrapper.Value as GeometryBase);
                }
                else
                {
                    templates.Add(goo as GeometryBase);
                }
            }

            List<double> customTrunkDiameters = new List<double>();
            DA.GetDataList(7, customTrunkDiameters);

            List<double> customCrownDiameters = new List<double>();
            DA.GetDataList(8, customCrownDiameters);

            List<double> customTrunkHeights = new List<double>();
            DA.GetDataList(9, customTrunkHeights);

            // The active document supplies the tolerance for projection and capping, and the block
            // definitions that AddToMesh looks up.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            double tol = doc.ModelAbsoluteTolerance;
            // The fixed seed makes the type 2 jitter the same on every solve, as long as the
            // points keep the same order.
            Random rnd = new Random(1);

            System.Drawing.Color coniferColor = System.Drawing.Color.FromArgb(255, 46, 107, 69);
            System.Drawing.Color broadleafColor = System.Drawing.Color.FromArgb(255, 138, 184, 86);
            System.Drawing.Color trunkColor = System.Drawing.Color.FromArgb(255, 120, 80, 50);

            for (int i = 0; i < pts.Count; i++)
            {
                var pt = pts[i];
                // Invalid points are skipped, so output items no longer line up with input
                // indices; each mesh list still lines up with its own colour list.
                if (!pt.IsValid) continue;

                // A missing height comes through as 0, and CreateTreeGeometry turns it into 1.0.
                double h = GetItem(heights, i, 0.0);
                double customCrownD = GetItem(customCrownDiameters, i, 0.0);
                double customTrunkD = GetItem(customTrunkDiameters, i, 0.0);
                int speciesId = GetItem(speciesIds, i, 0);

                double autoTrunkHeight = GetAutoTrunkHeight(speciesId);
                double currentTrunkHeight = GetItem(customTrunkHeights, i, autoTrunkHeight);
                // A custom trunk height of zero or less falls back to the species value; for
                // example, species 8 with -1 gives 3.0.
                if (currentTrunkHeight <= 0) currentTrunkHeight = autoTrunkHeight;

                Mesh[] treeGeo = CreateTreeGeometry(pt, h, customCrownD, customTrunkD, speciesId,
                    treeType, terrain, tol, currentTrunkHeight, templates, doc, rnd);

                if (treeGeo != null)
                {
                    // Template trees return a null trunk, so they add only a crown and its colour.
                    if (treeGeo[0] != null) 
                    { 
                        trunkMeshes.Add(treeGeo[0]); 
                        trunkColors.Add(trunkColor); 
                    }
                    
                    if (treeGeo.Length == 2 && treeGeo[1] != null) 
                    { 
                        crownMeshes.Add(treeGeo[1]); 
                        // Species 1 and 6 use the conifer colour, the same IDs that
                        // CreateTreeGeometry builds as cones.
                        if (speciesId == 1 || speciesId == 6) crownColors.Add(coniferColor);
                        else crownColors.Add(broadleafColor);
                    }
                }
            }

            DA.SetDataList(0, trunkMeshes);
            DA.SetDataList(1, crownMeshes);
            DA.SetDataList(2, trunkColors);
            DA.SetDataList(3, crownColors);
        }

        /// <summary>
        /// Clamps past-the-end indices to the last item, so a per-tree list of one value applies to
        /// every tree. For example, [5, 8] at index 3 gives 8, and an empty list gives defaultVal.
        /// </summary>
        private T GetItem<T>(List<T> list, int index, T defaultVal)
        {
            if (list == null || list.Count == 0) return defaultVal;
            if (index < list.Count) return list[index];
            return list[list.Count - 1];
        }

        private double GetAutoTrunkHeight(int speciesId)
        {
            // Any ID not listed here, negatives included, gets 2.0.
            switch (speciesId)
            {
                case 1: return 1.5;
                case 4: return 2.0;
                case 6: return 1.5;
                case 7: return 1.5;
                case 8: return 3.0;
                case 9: return 1.75;
                case 10: return 3.0;
                case 11: return 3.0;
                case 0:
                case 2:
                case 3:
                case 5: return 2.5;
                default: return 2.0;
            }
        }

        /// <summary>
        /// Returns an empty mesh rather than null when nothing converts, which is why the caller
        /// also checks the face count.
        /// </summary>
        private Mesh ExtractAndJoinMesh(GeometryBase geo, Transform xform, RhinoDoc doc)
        {
            Mesh finalMesh = new Mesh();
            AddToMesh(geo, xform, finalMesh, doc);
            return finalMesh;
        }

        /// <summary>
        /// Accepts meshes, breps and block instances, and ignores every other geometry type.
        /// </summary>
        private void AddToMesh(GeometryBase g, Transform xform, Mesh finalMesh, RhinoDoc doc)
        {
            if (g is Mesh meshToAdd)
            {
                // Works on a duplicate so the template geometry that was passed in is not moved.
                Mesh m = (Mesh)meshToAdd.Duplicate();
                m.Transform(xform);
                finalMesh.Append(m);
            }
            else if (g is Brep brepToMesh)
            {
                // Breps are meshed with the fast render settings, so face density follows those
                // parameters and not the model tolerance.
                Mesh[] meshes = Mesh.CreateFromBrep(brepToMesh, MeshingParameters.FastRenderMesh);
                if (meshes != null)
                {
                    foreach (var m in meshes)
                    {
                        m.Transform(xform);
                        finalMesh.Append(m);
                    }
                }
            }
            else if (g is InstanceReferenceGeometry iref && doc != null)
            {
                InstanceDefinition idef = doc.InstanceDefinitions.FindId(iref.ParentIdefId);
                if (idef != null)
                {
                    foreach (var ro in idef.GetObjects())
                    {
                        // The instance transform is applied first and the outer transform after
                        // it, so nested blocks compose their placements down the recursion.
                        Transform newXform = xform * iref.Xform;
                        AddToMesh(ro.Geometry, newXform, finalMesh, doc);
                    }
                }
            }
        }

        private Mesh[] CreateTreeGeometry(Point3d basePt, double height, double crownDiam, double trunkDiam,
            int speciesId, int treeType, Brep terrain, double tol, double trunkHeight, List<GeometryBase> templates,
            RhinoDoc doc, Random rnd)
        {
            // A non-positive height becomes 1.0, so every later proportion has a positive base.
            if (height <= 0) height = 1.0;

            if (treeType == 3)
            {
                // The species ID doubles as the template index; a missing or null template drops
                // through to the jittered procedural tree.
                if (templates != null && speciesId >= 0 && speciesId < templates.Count && templates[speciesId] != null)
                {
                    GeometryBase template = templates[speciesId];
                    Mesh templateMesh = ExtractAndJoinMesh(template, Transform.Identity, doc);
                    // A template that yields an invalid or face-less mesh also falls back to type
                    // 2.
                    if (templateMesh != null && templateMesh.IsValid && templateMesh.Faces.Count > 0)
                    {
                        if (terrain != null)
                        {
                            // The point is projected straight down onto the terrain; if there is
                            // no hit, the base point stays where it was.
                            var projected = Rhino.Geometry.Intersect.Intersection.ProjectPointsToBreps(new[] { terrain }, new[] { basePt }, new Vector3d(0, 0, -1), tol);
                            if (projected != null && projected.Length > 0) basePt = projected[0];
                        }

                        BoundingBox bbox = templateMesh.GetBoundingBox(true);
                        if (bbox.IsValid)
                        {
                            // The anchor is the bottom centre of the template's box, so the tree
                            // stands on the base point and not on its box centre.
                            Point3d anchor = new Point3d((bbox.Min.X + bbox.Max.X) / 2.0, (bbox.Min.Y + bbox.Max.Y) / 2.0, bbox.Min.Z);
                            double templateHeight = bbox.Max.Z - bbox.Min.Z;
                            if (templateHeight > 0.001 && height > 0)
                            {
                                // The scale is uniform, so the template keeps its proportions; a
                                // template 5 tall with height 10 is scaled by 2 about the anchor.
                                double scale = height / templateHeight;
                                templateMesh.Transform(Transform.Scale(anchor, scale));
                            }
                            templateMesh.Transform(Transform.Translation(basePt - anchor));
                            // The template is returned as the crown only; no trunk is built for
                            // it.
                            return new Mesh[] { null, templateMesh };
                        }
                    }
                }
                // Every template failure reaches this line, and the procedure then builds a
                // jittered tree.
                treeType = 2;
            }

            string shape = (speciesId == 1 || speciesId == 6) ? "conifer" : "leaf";

            // Auto crown diameter for height 10 is 3.5 for a conifer and 6 for a leaf tree; a
            // positive custom value below 0.1 is raised to 0.1.
            if (crownDiam <= 0) crownDiam = shape == "conifer" ? height * 0.35 : height * 0.6;
            else if (crownDiam < 0.1) crownDiam = 0.1;

            // A tree 9 tall with no trunk diameter gets radius 0.2.
            double trunkRad = trunkDiam <= 0 ? (height / 45.0) : (trunkDiam / 2.0);

            if (terrain != null)
            {
                var pts = Rhino.Geometry.Intersect.Intersection.ProjectPointsToBreps(new[] { terrain }, new[] { basePt }, new Vector3d(0, 0, -1), tol);
                if (pts != null && pts.Length > 0) basePt = pts[0];
            }

            // For example, height 10 with a trunk 2.5 tall leaves a crown 7.5 tall; a trunk as
            // tall as the tree still gets a 0.1 crown.
            double crownHeight = height - trunkHeight;
            if (crownHeight <= 0.1) crownHeight = 0.1;

            double crownRad = crownDiam / 2.0;
            Circle trunkCircle = new Circle(new Plane(basePt, Vector3d.ZAxis), trunkRad);
            NurbsCurve trunkCrv = trunkCircle.ToNurbsCurve();
            Vector3d trunkVec = new Vector3d(0, 0, trunkHeight);
            // The trunk is a circle extruded up by the trunk height from the projected base, and
            // its ends are capped when that works.
            Brep trunkBrep = Surface.CreateExtrusion(trunkCrv, trunkVec)?.ToBrep();

            if (trunkBrep != null)
            {
                var cap = trunkBrep.CapPlanarHoles(tol);
                if (cap != null) trunkBrep = cap;
            }

            // The crown starts at the top of the trunk, so the crown height is measured from
            // there.
            Point3d crownBase = basePt + trunkVec;
            List<Curve> crownCurves = new List<Curve>();
            double[] radii, heightsArr;

            if (shape == "leaf")
            {
                // The leaf profile is narrow (15%) at the bottom and top and at full radius from
                // 30% to 70% of the height. With radius 3 and height 7.5, that gives radii 0.45,
                // 3, 3, 0.45 at 0, 2.25, 5.25 and 7.5.
                radii = new[] { 0.15 * crownRad, crownRad, crownRad, 0.15 * crownRad };
                heightsArr = new[] { 0.0, 0.3 * crownHeight, 0.7 * crownHeight, 1.0 * crownHeight };
            }
            else
            {
                // The cone tip uses a tiny radius instead of zero, so the top section is still a
                // usable circle for the loft.
                radii = new[] { crownRad, 0.001 };
                heightsArr = new[] { 0.0, 1.0 * crownHeight };
            }

            for (int i = 0; i < radii.Length; i++)
            {
                double r = radii[i];
                double h = heightsArr[i];
                Point3d origin = crownBase + new Vector3d(0, 0, h);

                Circle circle = new Circle(new Plane(origin, Vector3d.ZAxis), r);
                Curve crv = circle.ToNurbsCurve();
                if (crv == null) continue;

                if (treeType == 0)
                {
                    crownCurves.Add(crv);
                }
                else if (treeType == 1)
                {
                    // The circle is sampled into five division points and closed by repeating the
                    // first point, so the crown looks faceted.
                    double[] divisions = crv.DivideByCount(5, true);
                    if (divisions != null)
                    {
                        List<Point3d> crvPts = new List<Point3d>();
                        foreach (double t in divisions) crvPts.Add(crv.PointAt(t));
                        Polyline poly = new Polyline(crvPts);
                        poly.Add(crvPts[0]);
                        crownCurves.Add(poly.ToNurbsCurve());
                    }
                }
                else if (treeType == 2)
                {
                    double[] divisions = crv.DivideByCount(7, true);
                    if (divisions != null)
                    {
                        List<Point3d> crvPts = new List<Point3d>();
                        foreach (double t in divisions) crvPts.Add(crv.PointAt(t));

                        List<Point3d> jittered = new List<Point3d>();
                        foreach (var p in crvPts)
                        {
                            Vector3d v = p - origin;
                            // Each point's distance from the section centre is scaled by 0.75 to
                            // 1.25; with radius 3 that is 2.25 to 3.75.
                            v *= (0.75 + rnd.NextDouble() * 0.5);
                            jittered.Add(origin + v);
                        }
                        jittered.Add(jittered[0]);

                        // Repeating the first point closes the loop before a degree-3 curve is
                        // interpolated through the jittered points.
                        var interpCrv = Curve.CreateInterpolatedCurve(jittered, 3);
                        if (interpCrv != null) crownCurves.Add(interpCrv);
                    }
                }
            }

            Brep crownBrep = null;
            // A loft needs at least two sections; with no curves, for example with an unknown tree
            // type, the crown stays null.
            if (crownCurves.Count >= 2)
            {
                // A straight loft keeps the flat facets of type 1; the other types get a smooth
                // loft.
                LoftType loft = (treeType == 1) ? LoftType.Straight : LoftType.Normal;
                var lofts = Brep.CreateFromLoft(crownCurves, Point3d.Unset, Point3d.Unset, loft, false);
                if (lofts != null && lofts.Length > 0 && lofts[0] != null)
                {
                    crownBrep = lofts[0];
                    // Capping closes the flat bottom and top openings of the loft; if capping
                    // fails, the open loft is kept.
                    var cap = crownBrep.CapPlanarHoles(tol);
                    if (cap != null) crownBrep = cap;
                }
            }

            MeshingParameters mp = MeshingParameters.FastRenderMesh;
            Mesh trunkMesh = null, crownMesh = null;

            if (trunkBrep != null)
            {
                Mesh[] meshes = Mesh.CreateFromBrep(trunkBrep, mp);
                if (meshes != null && meshes.Length > 0)
                {
                    trunkMesh = new Mesh();
                    // Meshing may return several pieces, and they are appended into one mesh per
                    // part.
                    foreach (var m in meshes) trunkMesh.Append(m);
                }
            }

            if (crownBrep != null)
            {
                Mesh[] meshes = Mesh.CreateFromBrep(crownBrep, mp);
                if (meshes != null && meshes.Length > 0)
                {
                    crownMesh = new Mesh();
                    foreach (var m in meshes) crownMesh.Append(m);
                }
            }

            // Either entry may be null when its brep or meshing failed; SolveInstance skips null
            // entries.
            return new[] { trunkMesh, crownMesh };
        }

        protected override System.Drawing.Bitmap Icon => Betula.Properties.Resources.TreeVisualiser;
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this ID, so changing it
        /// breaks files that already use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3f98721c-5d12-4c28-918a-6b4d3f58a9e0");
    }
}
