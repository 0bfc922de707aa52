// The host's part: loads the Betula plug-in as Grasshopper does, lists it, then wires one
// definition on inputs of its own, solves each component in turn and prints what each returns.
using System.Collections;
using System.Drawing;
using System.Reflection;
using Betula;
using Grasshopper.Kernel;
using Rhino.Geometry;

// Every input file is looked up beside the running executable, so the raster, the ONNX model and
// Betula.dll must sit in the output folder.
string here = AppContext.BaseDirectory;
string raster = Path.Combine(here, "site.asc");
string model = Path.Combine(here, "growth_model.onnx");

Assembly plugin = Assembly.LoadFrom(Path.Combine(here, "Betula.dll"));
// The first type in the plug-in that derives from GH_AssemblyInfo is created through its
// parameterless constructor; First throws if the assembly has no such type.
var info = (GH_AssemblyInfo)Activator.CreateInstance(plugin.GetTypes().First(t => t.IsSubclassOf(typeof(GH_AssemblyInfo))))!;
Console.WriteLine($"Plug-in {info.Name} {info.AssemblyVersion}, id {info.Id}");
Console.WriteLine($"  {info.Description}");
Console.WriteLine($"  by {info.AuthorName} <{info.AuthorContact}>");

// One instance of each concrete component is made up front and keyed by Name. ToDictionary throws
// if two components share a Name, and Solve below reuses these same instances for every call.
var components = plugin.GetTypes().Where(t => t.IsSubclassOf(typeof(GH_Component)) && !t.IsAbstract)
    .Select(t => (GH_Component)Activator.CreateInstance(t)!).ToDictionary(c => c.Name);
foreach (var tab in components.Values.GroupBy(c => c.Category))
{
    Console.WriteLine($"Tab {tab.Key}");
    // Tabs come in the order in which their first component was found, while the panels inside a
    // tab are sorted by name.
    foreach (var panel in tab.GroupBy(c => c.SubCategory).OrderBy(p => p.Key))
    {
        Console.WriteLine($"  Panel {panel.Key}");
        foreach (var c in panel)
            Console.WriteLine($"    {c.Name} ({c.NickName}): {c.Description} In: {string.Join(", ", c.Inputs.Select(p => p.Name))}. Out: {string.Join(", ", c.Outputs.Select(p => p.Name))}.");
    }
}

// The site: an L-shaped boundary, a pond inside it, two existing trees and a terrain that rises
// 3 units from south to north.
var boundary = new Polyline(new[] { P(0, 0), P(40, 0), P(40, 15), P(15, 15), P(15, 30), P(0, 30), P(0, 0) }).ToNurbsCurve();
var pond = new Polyline(new[] { P(9, 9), P(16, 9), P(16, 16), P(9, 16), P(9, 9) }).ToNurbsCurve();
var terrain = Brep.CreateFromLoft(new Curve[] { new LineCurve(P(-5, -5), P(45, -5)), new LineCurve(P(-5, 35, 3), P(45, 35, 3)) },
    Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0];

// Resolution goes in as a double; the Sensors this returns feed the sampler and the preview below.
var grid = Solve("SensorGridGenerator", ("Resolution", 5.0), ("Boundary", boundary));
var sensors = grid.Output("Sensors").Items;
Console.WriteLine($"  {sensors.Count} sensors: {string.Join("  ", sensors.Select(Show))}");

// One probe lies outside the raster, to show the null kept in its place.
var probes = sensors.Append(P(100, 100)).ToList();
var sampler = Solve("RasterSampler", ("Sensors", probes), ("RasterData", raster));
var values = sampler.Output("Values").Items.ToList();
// The loop indexes values by probe, so it relies on Values holding exactly one entry per probe, in
// the same order.
for (int i = 0; i < probes.Count; i++) Console.WriteLine($"  {Show(probes[i])} -> {Show(values[i])}");

var preview = Solve("SensorVisualiser", ("Sensors", probes), ("Values", values), ("PointSize", 8.0));
Console.WriteLine($"  ClippingBox {preview.ClippingBox}");
var display = new GH_PreviewArgs();
// DrawnPoints stays empty, and the loop prints nothing, when the component is not preview capable
// or is hidden.
if (preview.IsPreviewCapable && !preview.Hidden) preview.DrawViewportWires(display);
foreach (var d in display.Display.DrawnPoints) Console.WriteLine($"  drawn {Show(d.Point)} size {d.Size} {Show(d.Colour)}");

// Solve spreads arrays such as SpeciesID and CurrentTrees into one item per element, while scalars
// go in as single items.
var generator = Solve("TreeGenerator", ("RunIt", true), ("DesignArea", boundary), ("UnavailableSpaces", pond),
    ("MinDistance", 5.0), ("Buffer", 1.5), ("TreeNumber", 8), ("BaseHeight", 12.0), ("Seed", 7),
    ("SpeciesID", new[] { 2, 8, 1 }), ("CurrentTrees", new[] { P(5, 25), P(30, 5) }));
var trees = generator.Output("PlantedPoints").Items;
var heights = generator.Output("PlantedHeights").Items;
var species = generator.Output("PlantedSpecies").Items;
// PlantedPoints, PlantedHeights and PlantedSpecies are read as parallel lists indexed by tree.
for (int i = 0; i < trees.Count; i++) Console.WriteLine($"  tree {Show(trees[i])} height {Show(heights[i])} species {species[i]}");

// The raster holds daytime noise in dB; the trees take the noise where they stand.
var noise = Solve("RasterSampler", ("Sensors", trees), ("RasterData", raster)).Output("Values").Items.ToList();
Console.WriteLine($"  noise at the trees: {string.Join(", ", noise.Select(Show))}");

// Density25 goes in as one item and SVF and InitialCarbonKg as two each, so the packager receives
// lists of different lengths.
var packager = Solve("DataPackager", ("SpeciesCode", species), ("HeightM", heights), ("NoiseDb", noise),
    ("Density25", 18.0), ("SVF", new[] { 0.82, 0.9 }), ("InitialCarbonKg", new[] { 150.0, 0.0 }));
var boxes = packager.Output("Parameters").Items.ToList();
foreach (var box in boxes) Console.WriteLine($"  {Show(box)}");

var ml = Solve("MachineLearningModel", ("Run", true), ("ModelPath", model), ("Parameters", boxes));
foreach (var output in ml.Outputs) Console.WriteLine($"  {output.Name}: {string.Join(", ", output.Items.Select(Show))}");

var shap = Solve("SHAP", ("Run", true), ("ModelPath", model), ("Parameters", boxes), ("Sensors", trees), ("Point", P(20, 8)));
Console.WriteLine(shap.Output("Summary").Items.Single());
foreach (var line in shap.Output("Contributions").Items) Console.WriteLine($"  {line}");
Console.WriteLine($"  Status: {shap.Output("Status").Items.Single()}");
var chart = shap.Output("Chart").Items;
Console.WriteLine($"  Chart: {chart.OfType<Mesh>().Count()} bar meshes, {chart.OfType<LineCurve>().Count()} lines; {shap.Output("Text").Items.Count} texts on {shap.Output("TextPlanes").Items.Count} planes, size {Show(shap.Output("TextSize").Items.Single())}");

foreach (int type in new[] { 0, 1, 2 })
    ShowTrees(Solve("TreeVisualiser", ("RunIt", true), ("Points", trees), ("Heights", heights), ("SpeciesIDs", species),
        ("TreeType", type), ("GroundTerrain", terrain)));

// Type 3: species 2 takes the template at index 2, a capped cone 4 units tall; the others have
// none and fall back to the procedural crown.
var template = Brep.CreateFromLoft(new Curve[] { new Circle(Plane.WorldXY, 1.5).ToNurbsCurve(), new Circle(new Plane(P(0, 0, 4), Vector3d.ZAxis), 0.2).ToNurbsCurve() },
    Point3d.Unset, Point3d.Unset, LoftType.Normal, false)[0].CapPlanarHoles(0.001);
// Solve's loop keeps the nulls in Templates as items, so the cone stays at index 2.
ShowTrees(Solve("TreeVisualiser", ("RunIt", true), ("Points", trees), ("Heights", heights), ("SpeciesIDs", species),
    ("TreeType", 3), ("Templates", new object?[] { null, null, template })));

// Clears a component's inputs, fills them, solves the component and prints its runtime messages.
// The header is written after solving, so the messages follow it. If an input name is not on the
// component, Input returns null and the Add call throws.
GH_Component Solve(string name, params (string Input, object Value)[] inputs)
{
    var component = components[name];
    foreach (var input in component.Inputs) input.Items.Clear();
    foreach (var (input, value) in inputs)
    {
        // A string is an IEnumerable of chars, so it is excluded and stays one item; any other
        // collection becomes one item per element, nulls included.
        if (value is IEnumerable items and not string) foreach (var item in items) component.Input(input).Items.Add(item);
        else component.Input(input).Items.Add(value);
    }
    component.Solve();
    Console.WriteLine($"\n== {name}: {string.Join(", ", inputs.Select(i => i.Input))}");
    foreach (var message in component.RuntimeMessages) Console.WriteLine($"  {message.Level}: {message.Text}");
    return component;
}

void ShowTrees(GH_Component visualiser)
{
    var trunks = visualiser.Output("ModelTrunks").Items;
    var crowns = visualiser.Output("ModelCrowns").Items;
    // Colours are indexed by trunk and by crown, so each colour list must be at least as long as
    // its geometry list.
    for (int i = 0; i < trunks.Count; i++) Console.WriteLine($"  trunk {Show(trunks[i])} {Show(visualiser.Output("TrunkColors").Items[i])}");
    for (int i = 0; i < crowns.Count; i++) Console.WriteLine($"  crown {Show(crowns[i])} {Show(visualiser.Output("CrownColors").Items[i])}");
}

static Point3d P(double x, double y, double z = 0) => new Point3d(x, y, z);

// Formats an output for the console: doubles to three decimals, colours as rgb, meshes by face
// count and box, data boxes field by field, and anything else through ToString, with null spelled
// out.
static string Show(object? item) => item switch
{
    null => "null",
    double d => d.ToString("0.###"),
    Color c => $"rgb({c.R},{c.G},{c.B})",
    Mesh m => $"mesh {m.Faces.Count} faces in {m.GetBoundingBox(true)}",
    UrbanDataBox b => $"species {b.SpeciesCode}, height {b.HeightM:0.##} m, noise {b.NoiseDb:0.#} dB, density {b.Density25}, SVF {b.SVF}, " +
        $"LST {b.LST}, initial carbon {b.InitialCarbonKg} kg, fallback {b.UsedFallback}",
    _ => item.ToString() ?? "",
};
