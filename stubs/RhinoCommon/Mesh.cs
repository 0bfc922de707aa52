// Stand-in for RhinoCommon's meshes, surfaces and breps (Rhino.Geometry and
// Rhino.Geometry.Intersect), written from what Betula calls. Plain: a surface or brep is kept as
// its section curves, lofted straight from one to the next; meshing joins consecutive sections
// with quads and closes capped ends with fans; projection meets those meshes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry
{
    public class MeshVertexList : List<Point3d> { }

    public class MeshVertexColorList : List<Color> { }

    public class MeshFaceList : List<int[]>
    {
        public void AddFace(int a, int b, int c) => Add(new[] { a, b, c });
        public void AddFace(int a, int b, int c, int d) => Add(new[] { a, b, c, d });
    }

    public class MeshVertexNormalList : List<Vector3d>
    {
        private readonly Mesh mesh;

        internal MeshVertexNormalList(Mesh mesh) { this.mesh = mesh; }

        /// <summary>Each vertex gets the unit sum of the normals of the faces around it.</summary>
        public bool ComputeNormals()
        {
            Clear();
            var sums = new Vector3d[mesh.Vertices.Count];
            foreach (int[] f in mesh.Faces)
            {
                for (int k = 1; k + 1 < f.Length; k++)
                {
                    Vector3d n = Vector3d.Cross(mesh.Vertices[f[k]] - mesh.Vertices[f[0]], mesh.Vertices[f[k + 1]] - mesh.Vertices[f[0]]);
                    foreach (int v in f) sums[v] = sums[v] + n;
                }
            }
            AddRange(sums.Select(n => n.Length > 0 ? n.Unit : n));
            return true;
        }
    }

    public class Mesh : GeometryBase
    {
        public Mesh() { Normals = new MeshVertexNormalList(this); }

        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshVertexColorList VertexColors { get; } = new MeshVertexColorList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public MeshVertexNormalList Normals { get; }

        public bool IsValid => Vertices.Count > 0 && Faces.All(f => f.All(v => v >= 0 && v < Vertices.Count));

        public void Append(Mesh other)
        {
            int offset = Vertices.Count;
            Vertices.AddRange(other.Vertices);
            VertexColors.AddRange(other.VertexColors);
            Normals.AddRange(other.Normals);
            Faces.AddRange(other.Faces.Select(f => f.Select(v => v + offset).ToArray()));
        }

        public override GeometryBase Duplicate()
        {
            Mesh copy = new Mesh();
            copy.Append(this);
            return copy;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices[i] = xform.Apply(Vertices[i]);
            if (Normals.Count > 0) Normals.ComputeNormals();
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(Vertices);

        /// <summary>One mesh per brep: a band of quads between each pair of consecutive sections
        /// (point k to point k), and a fan around the centre of each capped end.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            // meshingParameters is ignored and the mesh always uses exactly the section points,
            // whereas RhinoCommon meshes to the density the parameters ask for.
            List<Curve> sections = brep.Sections;
            if (sections.Count < 2) return null;
            int n = sections.Max(c => c.Points.Count);
            // Sections with other point counts are resampled at equal lengths to the largest count.
            List<List<Point3d>> rings = sections.Select(c => c.Points.Count == n ? c.Points
                : c.DivideByCount(n - 1, true).Select(c.PointAt).ToList()).ToList();
            foreach (var ring in rings) if (ring.Count < n) ring.Add(ring[0]);

            Mesh mesh = new Mesh();
            foreach (var ring in rings) mesh.Vertices.AddRange(ring);
            for (int s = 0; s + 1 < rings.Count; s++)
                for (int k = 0; k + 1 < n; k++)
                    mesh.Faces.AddFace(s * n + k, s * n + k + 1, (s + 1) * n + k + 1, (s + 1) * n + k);

            if (brep.Capped)
            {
                foreach (int s in new[] { 0, rings.Count - 1 })
                {
                    var ring = rings[s].Take(n - 1).ToList();
                    int centre = mesh.Vertices.Count;
                    mesh.Vertices.Add(new Point3d(ring.Average(p => p.X), ring.Average(p => p.Y), ring.Average(p => p.Z)));
                    for (int k = 0; k + 1 < n; k++) mesh.Faces.AddFace(centre, s * n + k, s * n + k + 1);
                }
            }
            return new[] { mesh };
        }
    }

    public class MeshingParameters
    {
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
    }

    public enum LoftType { Normal, Straight }

    public class Surface
    {
        private readonly List<Curve> sections;

        private Surface(List<Curve> sections) { this.sections = sections; }

        /// <summary>The profile swept straight along the direction.</summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            Curve top = (Curve)profile.Duplicate();
            top.Transform(Geometry.Transform.Translation(direction));
            return new Surface(new List<Curve> { (Curve)profile.Duplicate(), top });
        }

        public Brep ToBrep() => new Brep(sections, false);
    }

    public class Brep : GeometryBase
    {
        internal readonly List<Curve> Sections;
        internal readonly bool Capped;

        internal Brep(IEnumerable<Curve> sections, bool capped)
        {
            Sections = sections.Select(c => (Curve)c.Duplicate()).ToList();
            Capped = capped;
        }

        /// <summary>
        /// start, end, loftType and closed are ignored here, so sections are always joined straight
        /// and open; RhinoCommon's loft honours the loft type, closure and end points.
        /// </summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            var sections = curves.Where(c => c != null).ToList();
            return sections.Count >= 2 ? new[] { new Brep(sections, false) } : null;
        }

        /// <summary>A capped copy when both end sections are closed and planar, else null.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            Curve first = Sections[0], last = Sections[Sections.Count - 1];
            // tolerance is ignored in this stub, whereas RhinoCommon uses it when judging whether
            // the ends can be capped.
            if (!first.IsClosed || !last.IsClosed || !first.TryGetPlane(out _) || !last.TryGetPlane(out _)) return null;
            return new Brep(Sections, true);
        }

        public override GeometryBase Duplicate() => new Brep(Sections, Capped);

        public override bool Transform(Transform xform)
        {
            foreach (Curve c in Sections) c.Transform(xform);
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(Sections.SelectMany(c => c.Points));
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>Where the line through each point along direction meets the breps' faces.</summary>
        public static Point3d[] ProjectPointsToBreps(IEnumerable<Brep> breps, IEnumerable<Point3d> points, Vector3d direction, double tolerance)
        {
            var hits = new List<Point3d>();
            var meshes = breps.Where(b => b != null).SelectMany(b => Mesh.CreateFromBrep(b, null) ?? new Mesh[0]).ToList();
            foreach (Point3d p in points)
                foreach (Mesh mesh in meshes)
                    foreach (int[] f in mesh.Faces)
                        for (int k = 1; k + 1 < f.Length; k++)
                            if (LineMeetsTriangle(p, direction, mesh.Vertices[f[0]], mesh.Vertices[f[k]], mesh.Vertices[f[k + 1]], out Point3d hit)
                                && !hits.Any(h => h.DistanceTo(hit) <= tolerance))
                                hits.Add(hit);
            return hits.ToArray();
        }

        // Möller–Trumbore, for the whole line rather than a ray.
        private static bool LineMeetsTriangle(Point3d p, Vector3d d, Point3d a, Point3d b, Point3d c, out Point3d hit)
        {
            hit = Point3d.Unset;
            Vector3d e1 = b - a, e2 = c - a, h = Vector3d.Cross(d, e2);
            double det = Vector3d.Dot(e1, h);
            if (Math.Abs(det) < 1e-12) return false;
            Vector3d s = p - a;
            double u = Vector3d.Dot(s, h) / det;
            Vector3d q = Vector3d.Cross(s, e1);
            double v = Vector3d.Dot(d, q) / det;
            if (u < -1e-9 || v < -1e-9 || u + v > 1 + 1e-9) return false;
            hit = p + d * (Vector3d.Dot(e2, q) / det);
            return true;
        }
    }
}
