// Stand-in for RhinoCommon's document, block and display types (Rhino, Rhino.DocObjects,
// Rhino.Display), written from what Betula calls. Plain: one document that is always open, a
// table of block definitions, and a display pipeline that keeps what is drawn instead of drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public InstanceDefinitionTable InstanceDefinitions { get; } = new InstanceDefinitionTable();
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry) { Geometry = geometry; }

        public GeometryBase Geometry { get; }
    }

    public class InstanceDefinition
    {
        private readonly RhinoObject[] objects;

        internal InstanceDefinition(IEnumerable<GeometryBase> geometry)
        {
            objects = geometry.Select(g => new RhinoObject(g)).ToArray();
        }

        public RhinoObject[] GetObjects() => objects;
    }

    public class InstanceDefinitionTable
    {
        private readonly Dictionary<Guid, InstanceDefinition> definitions = new Dictionary<Guid, InstanceDefinition>();

        /// <summary>Adds a block definition holding the geometry and returns its id.</summary>
        public Guid Add(IEnumerable<GeometryBase> geometry)
        {
            Guid id = Guid.NewGuid();
            definitions[id] = new InstanceDefinition(geometry);
            return id;
        }

        public InstanceDefinition FindId(Guid id) => definitions.TryGetValue(id, out var d) ? d : null;
    }
}

namespace Rhino.Geometry
{
    /// <summary>A block instance: its definition's id and where the instance puts it.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }

        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform);

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate)
        {
            BoundingBox box = BoundingBox.Empty;
            foreach (RhinoObject o in RhinoDoc.ActiveDoc?.InstanceDefinitions.FindId(ParentIdefId)?.GetObjects() ?? new RhinoObject[0])
            {
                GeometryBase g = o.Geometry.Duplicate();
                g.Transform(Xform);
                box.Union(g.GetBoundingBox(accurate));
            }
            return box;
        }
    }
}

namespace Rhino.Display
{
    public enum PointStyle { RoundSimple }

    public class DisplayPipeline
    {
        /// <summary>Every point drawn so far, with its size and colour, for the host to read.</summary>
        public List<(Point3d Point, float Size, Color Colour)> DrawnPoints { get; } = new List<(Point3d, float, Color)>();

        public void DrawPoint(Point3d point, PointStyle style, float radius, Color color) => DrawnPoints.Add((point, radius, color));
    }
}
