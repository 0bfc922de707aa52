// Stand-in for RhinoCommon's curves (Rhino.Geometry), written from what Betula calls. Plain: every
// curve is a polyline kept as its points, and a curve parameter is the length along it from its
// start. A circle is 64 straight segments; an interpolated curve is the polyline through its points.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public class Curve : GeometryBase
    {
        internal readonly List<Point3d> Points;

        internal Curve(IEnumerable<Point3d> points) { Points = new List<Point3d>(points); }

        internal double Length
        {
            get
            {
                double length = 0;
                for (int i = 1; i < Points.Count; i++) length += Points[i].DistanceTo(Points[i - 1]);
                return length;
            }
        }

        public bool IsValid => Points.Count >= 2 && Points.All(p => p.IsValid) && Length > 0;

        public bool IsClosed => Points.Count >= 4 && Points[0].DistanceTo(Points[Points.Count - 1]) < 1e-9;

        /// <summary>True with the curve's plane when all its points lie in one plane; else WorldXY.</summary>
        public bool TryGetPlane(out Plane plane)
        {
            plane = Plane.WorldXY;
            // Newell's sum gives the normal of a polygon, and of any curve that is not a line.
            Vector3d normal = new Vector3d(0, 0, 0);
            for (int i = 0; i < Points.Count; i++)
            {
                Vector3d a = Points[i] - Points[0], b = Points[(i + 1) % Points.Count] - Points[0];
                normal = normal + Vector3d.Cross(a, b);
            }
            if (normal.Length < 1e-12) return false;
            Plane fitted = new Plane(Points[0], normal);
            if (Points.Any(p => Math.Abs(fitted.Local(p).Z) > 1e-6)) return false;
            plane = fitted;
            return true;
        }

        public override BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(Points);

        public override GeometryBase Duplicate() => new NurbsCurve(Points);

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Points.Count; i++) Points[i] = xform.Apply(Points[i]);
            return true;
        }

        /// <summary>Where the point lies against this closed curve, measured in the plane.</summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            Vector3d p = plane.Local(testPoint);
            bool inside = false;
            for (int i = 1; i < Points.Count; i++)
            {
                Vector3d a = plane.Local(Points[i - 1]), b = plane.Local(Points[i]);
                Vector3d ab = new Vector3d(b.X - a.X, b.Y - a.Y, 0), ap = new Vector3d(p.X - a.X, p.Y - a.Y, 0);
                double s = Math.Clamp(Vector3d.Dot(ap, ab) / Math.Max(Vector3d.Dot(ab, ab), 1e-300), 0, 1);
                if ((ap - ab * s).Length <= tolerance) return PointContainment.Coincident;
                // Even-odd rule: count the edges that a ray from the point towards +u crosses.
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) / (b.Y - a.Y) * (b.X - a.X)) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        public static Curve ProjectToPlane(Curve curve, Plane plane) =>
            new NurbsCurve(curve.Points.Select(p => p + plane.ZAxis * -plane.Local(p).Z));

        /// <summary>The parameter of the point on the curve nearest to testPoint.</summary>
        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            t = 0;
            if (Points.Count < 2) return false;
            double best = double.MaxValue, along = 0;
            for (int i = 1; i < Points.Count; i++)
            {
                Vector3d ab = Points[i] - Points[i - 1];
                double segment = ab.Length;
                double s = segment > 0 ? Math.Clamp(Vector3d.Dot(testPoint - Points[i - 1], ab) / (segment * segment), 0, 1) : 0;
                double distance = testPoint.DistanceTo(Points[i - 1] + ab * s);
                if (distance < best) { best = distance; t = along + s * segment; }
                along += segment;
            }
            return true;
        }

        public Point3d PointAt(double t)
        {
            for (int i = 1; i < Points.Count; i++)
            {
                double segment = Points[i].DistanceTo(Points[i - 1]);
                if (t <= segment || i == Points.Count - 1)
                    return Points[i - 1] + (Points[i] - Points[i - 1]) * (segment > 0 ? Math.Clamp(t / segment, 0, 1) : 0);
                t -= segment;
            }
            return Points[0];
        }

        /// <summary>Parameters splitting the curve into count equal lengths: count of them on a
        /// closed curve, count + 1 on an open one, less the ends unless includeEnds.</summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            if (segmentCount < 1 || !IsValid) return null;
            int last = IsClosed ? segmentCount - 1 : segmentCount;
            var parameters = new List<double>();
            for (int k = 0; k <= last; k++)
                if (includeEnds || (k > 0 && k < segmentCount)) parameters.Add(Length * k / segmentCount);
            return parameters.ToArray();
        }

        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree) =>
            points.Count() >= 2 ? new NurbsCurve(points) : null;
    }

    public class NurbsCurve : Curve
    {
        internal NurbsCurve(IEnumerable<Point3d> points) : base(points) { }
    }

    public class LineCurve : Curve
    {
        public LineCurve(Point3d from, Point3d to) : base(new[] { from, to }) { }
    }

    public class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> points) : base(points) { }

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(this);
    }

    public struct Circle
    {
        private readonly Plane plane;
        private readonly double radius;

        public Circle(Plane plane, double radius) { this.plane = plane; this.radius = radius; }

        public NurbsCurve ToNurbsCurve()
        {
            var points = new List<Point3d>();
            for (int k = 0; k <= 64; k++)
            {
                double angle = 2 * Math.PI * (k % 64) / 64;
                points.Add(plane.PointAt(radius * Math.Cos(angle), radius * Math.Sin(angle)));
            }
            return new NurbsCurve(points);
        }
    }
}
