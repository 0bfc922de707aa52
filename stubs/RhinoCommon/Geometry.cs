// Stand-in for RhinoCommon's basic geometry types (Rhino.Geometry), written from what Betula
// calls. Plain: points, vectors, planes, boxes and affine transforms with only those members.
using System;
using System.Collections.Generic;

namespace Rhino.Runtime
{
    /// <summary>
    /// Empty here, unlike RhinoCommon, where CommonObject is disposable and carries user data.
    /// </summary>
    public abstract class CommonObject
    {
    }
}

namespace Rhino.Geometry
{
    public struct Vector3d
    {
        public double X, Y, Z;

        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        internal Vector3d Unit => this * (1.0 / Length);
        internal static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        internal static Vector3d Cross(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        public static Vector3d operator *(Vector3d v, double f) => new Vector3d(v.X * f, v.Y * f, v.Z * f);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public struct Point3d
    {
        public double X, Y, Z;

        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        /// <summary>The value Rhino uses for "no point".</summary>
        public static Point3d Unset => new Point3d(-1.23432101234321e+308, -1.23432101234321e+308, -1.23432101234321e+308);

        public bool IsValid => Math.Abs(X) < 1e300 && Math.Abs(Y) < 1e300 && Math.Abs(Z) < 1e300;

        public double DistanceTo(Point3d other) => (this - other).Length;

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);

        public override string ToString() => $"{X:0.###},{Y:0.###},{Z:0.###}";
    }

    public struct Plane
    {
        public Point3d Origin;
        public Vector3d XAxis, YAxis, ZAxis;

        /// <summary>A plane through origin with the given normal; its X axis lies level where it can.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            Vector3d z = normal.Unit;
            Vector3d x = Math.Abs(z.Z) > 0.9 ? Vector3d.XAxis : new Vector3d(-z.Y, z.X, 0);
            x = (x - z * Vector3d.Dot(x, z)).Unit;
            Origin = origin; XAxis = x; YAxis = Vector3d.Cross(z, x); ZAxis = z;
        }

        /// <summary>A plane through origin spanned by two directions; Y is made square to X.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Vector3d x = xDirection.Unit;
            Vector3d y = (yDirection - x * Vector3d.Dot(yDirection, x)).Unit;
            Origin = origin; XAxis = x; YAxis = y; ZAxis = Vector3d.Cross(x, y);
        }

        public static Plane WorldXY => new Plane(new Point3d(0, 0, 0), Vector3d.XAxis, Vector3d.YAxis);

        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;

        /// <summary>The point's coordinates in the plane: (u, v) along the axes, w above it.</summary>
        internal Vector3d Local(Point3d p)
        {
            Vector3d d = p - Origin;
            return new Vector3d(Vector3d.Dot(d, XAxis), Vector3d.Dot(d, YAxis), Vector3d.Dot(d, ZAxis));
        }
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;

        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
            : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }

        /// <summary>A box with Min above Max: it holds nothing and is not valid.</summary>
        public static BoundingBox Empty => new BoundingBox(1, 0, 0, -1, 0, 0);

        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        public void Union(Point3d point) => Union(new BoundingBox(point, point));

        /// <summary>Grows this box to hold the other; with an invalid box the valid one is kept.</summary>
        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
            Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
        }

        public bool Contains(Point3d p) =>
            IsValid && p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z;

        public void Inflate(double amount)
        {
            Min = new Point3d(Min.X - amount, Min.Y - amount, Min.Z - amount);
            Max = new Point3d(Max.X + amount, Max.Y + amount, Max.Z + amount);
        }

        internal static BoundingBox Of(IEnumerable<Point3d> points)
        {
            BoundingBox box = Empty;
            foreach (Point3d p in points) box.Union(p);
            return box;
        }

        public override string ToString() => IsValid ? $"[{Min} .. {Max}]" : "[empty]";
    }

    /// <summary>An affine 4×4 transform acting on points as columns.</summary>
    public class Transform
    {
        /// <summary>
        /// A class here, so copies share one matrix, unlike RhinoCommon, where Transform is a
        /// struct copied by value.
        /// </summary>
        private readonly double[,] m = new double[4, 4];

        public static Transform Identity
        {
            get
            {
                Transform t = new Transform();
                for (int i = 0; i < 4; i++) t.m[i, i] = 1;
                return t;
            }
        }

        public static Transform Translation(Vector3d motion)
        {
            Transform t = Identity;
            t.m[0, 3] = motion.X; t.m[1, 3] = motion.Y; t.m[2, 3] = motion.Z;
            return t;
        }

        /// <summary>Uniform scaling that keeps anchor where it is.</summary>
        public static Transform Scale(Point3d anchor, double factor)
        {
            Transform t = Identity;
            t.m[0, 0] = t.m[1, 1] = t.m[2, 2] = factor;
            t.m[0, 3] = anchor.X * (1 - factor); t.m[1, 3] = anchor.Y * (1 - factor); t.m[2, 3] = anchor.Z * (1 - factor);
            return t;
        }

        /// <summary>a * b applies b first, then a.</summary>
        public static Transform operator *(Transform a, Transform b)
        {
            Transform t = new Transform();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        t.m[i, j] += a.m[i, k] * b.m[k, j];
            return t;
        }

        internal Point3d Apply(Point3d p)
        {
            double w = m[3, 0] * p.X + m[3, 1] * p.Y + m[3, 2] * p.Z + m[3, 3];
            return new Point3d(
                (m[0, 0] * p.X + m[0, 1] * p.Y + m[0, 2] * p.Z + m[0, 3]) / w,
                (m[1, 0] * p.X + m[1, 1] * p.Y + m[1, 2] * p.Z + m[1, 3]) / w,
                (m[2, 0] * p.X + m[2, 1] * p.Y + m[2, 2] * p.Z + m[2, 3]) / w);
        }
    }

    public abstract class GeometryBase : Rhino.Runtime.CommonObject
    {
        public abstract GeometryBase Duplicate();
        public abstract bool Transform(Transform xform);
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    public enum PointContainment { Unset, Inside, Outside, Coincident }

    public class PointCloud
    {
        private readonly List<Point3d> points;

        public PointCloud(IEnumerable<Point3d> points) { this.points = new List<Point3d>(points); }

        /// <summary>The index of the point nearest to testPoint, or -1 for an empty cloud.</summary>
        public int ClosestPoint(Point3d testPoint)
        {
            int best = -1;
            for (int i = 0; i < points.Count; i++)
                if (best < 0 || points[i].DistanceTo(testPoint) < points[best].DistanceTo(testPoint)) best = i;
            return best;
        }
    }
}
