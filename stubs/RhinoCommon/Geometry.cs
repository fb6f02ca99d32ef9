// Stand-in for RhinoCommon's geometry (Rhino.Geometry, Rhino.Collections): planar polygon geometry
// only, with Rhino's names and signatures, computed for real. Rhino itself is not on these machines.
using System.Globalization;
using Rhino.Collections;

namespace Rhino.Collections
{
    public class Point3dList : List<Rhino.Geometry.Point3d>
    {
        public Point3dList() { }
        public Point3dList(IEnumerable<Rhino.Geometry.Point3d> collection) : base(collection) { }
    }
}

namespace Rhino.Geometry
{
    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
    }

    public struct Plane
    {
        /// <summary>
        /// The axes are stored as given, so ZAxis is their raw cross product and XAxis and YAxis
        /// keep their lengths. Rhino's constructor instead unitizes the X axis and makes the Y axis
        /// orthogonal to it. Contains projects with these axes as they are, so with non-unit axes
        /// its coordinates and its tolerance are scaled.
        /// </summary>
        public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin; XAxis = xAxis; YAxis = yAxis; ZAxis = Vector3d.CrossProduct(xAxis, yAxis);
        }
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public static Plane WorldXY => new Plane(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
    }

    /// <summary>A 4x4 affine transformation applied to points.</summary>
    public struct Transform
    {
        private double[,] _m;

        public static Transform PlanarProjection(Plane plane)
        {
            // p' = p - ((p - o) . n) n with n the unit plane normal.
            var n = plane.ZAxis * (1 / plane.ZAxis.Length);
            var o = plane.Origin;
            double d = o.X * n.X + o.Y * n.Y + o.Z * n.Z;
            var xf = new Transform { _m = new double[4, 4] };
            double[] nn = { n.X, n.Y, n.Z };
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                    xf._m[r, c] = (r == c ? 1 : 0) - nn[r] * nn[c];
                xf._m[r, 3] = d * nn[r];
            }
            xf._m[3, 3] = 1;
            return xf;
        }

        public static Point3d operator *(Transform t, Point3d p) => new Point3d(
            t._m[0, 0] * p.X + t._m[0, 1] * p.Y + t._m[0, 2] * p.Z + t._m[0, 3],
            t._m[1, 0] * p.X + t._m[1, 1] * p.Y + t._m[1, 2] * p.Z + t._m[1, 3],
            t._m[2, 0] * p.X + t._m[2, 1] * p.Y + t._m[2, 2] * p.Z + t._m[2, 3]);
    }

    public enum PointContainment { Unset, Inside, Outside, Coincident }

    public abstract class GeometryBase
    {
        public abstract bool Transform(Transform xform);
    }

    public class Polyline : Point3dList
    {
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
        public bool IsClosed => Count > 2 && this[0].DistanceTo(this[Count - 1]) < 1e-9;

        internal Polyline Closed()
        {
            var copy = new Polyline(this);
            if (!copy.IsClosed) copy.Add(copy[0]);
            return copy;
        }

        /// <summary>Area and area centroid of the closed planar polygon, from a triangle fan.</summary>
        internal (double Area, Point3d Centroid) AreaCentroid()
        {
            var loop = Closed();
            var normal = new Vector3d();
            for (int i = 0; i < loop.Count - 1; i++)
            {
                var c = Vector3d.CrossProduct(loop[i] - Point3d.Origin, loop[i + 1] - Point3d.Origin);
                normal = new Vector3d(normal.X + c.X, normal.Y + c.Y, normal.Z + c.Z);
            }
            double area = normal.Length / 2;
            if (area == 0) return (0, loop[0]);
            var unit = normal * (1 / normal.Length);
            double total = 0, cx = 0, cy = 0, cz = 0;
            for (int i = 1; i < loop.Count - 2; i++)
            {
                double a = Vector3d.CrossProduct(loop[i] - loop[0], loop[i + 1] - loop[0]) * unit / 2;
                total += a;
                cx += a * (loop[0].X + loop[i].X + loop[i + 1].X) / 3;
                cy += a * (loop[0].Y + loop[i].Y + loop[i + 1].Y) / 3;
                cz += a * (loop[0].Z + loop[i].Z + loop[i + 1].Z) / 3;
            }
            return (area, new Point3d(cx / total, cy / total, cz / total));
        }
    }

    public abstract class Curve : GeometryBase
    {
        internal Polyline Points { get; set; } = new Polyline();

        public bool IsClosed => Points.IsClosed;

        public Curve DuplicateCurve() => new PolylineCurve(Points);

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Points.Count; i++) Points[i] = xform * Points[i];
            return true;
        }

        /// <summary>Tests a point against this closed curve in the given plane: within tolerance of
        /// an edge is Coincident, else an even-odd ray count decides Inside or Outside.</summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed) return PointContainment.Unset;
            (double, double) Local(Point3d p) => ((p - plane.Origin) * plane.XAxis, (p - plane.Origin) * plane.YAxis);
            var (px, py) = Local(testPoint);
            bool inside = false;
            for (int i = 0; i < Points.Count - 1; i++)
            {
                var (ax, ay) = Local(Points[i]);
                var (bx, by) = Local(Points[i + 1]);
                double dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy;
                double t = len2 > 0 ? Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / len2)) : 0;
                double ex = ax + t * dx - px, ey = ay + t * dy - py;
                if (Math.Sqrt(ex * ex + ey * ey) <= tolerance) return PointContainment.Coincident;
                if ((ay > py) != (by > py) && px < ax + (py - ay) * dx / dy) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        /// <summary>Chains curves whose ends meet into as few polylines as possible.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves)
        {
            // A chain grows only at its end. A piece joins when its start or its end meets the
            // chain's last point, so a piece that touches only the chain's first point starts a
            // chain of its own. Rhino joins at either end.
            const double tol = 1e-6;
            var pieces = inputCurves.Select(c => new Polyline(c.Points)).ToList();
            var result = new List<Curve>();
            while (pieces.Count > 0)
            {
                var chain = pieces[0];
                pieces.RemoveAt(0);
                bool grown = true;
                while (grown && !chain.IsClosed)
                {
                    grown = false;
                    foreach (var piece in pieces)
                    {
                        var next = piece;
                        if (piece[piece.Count - 1].DistanceTo(chain[chain.Count - 1]) < tol)
                            next = new Polyline(Enumerable.Reverse(piece));
                        if (next[0].DistanceTo(chain[chain.Count - 1]) >= tol) continue;
                        chain.AddRange(next.Skip(1));
                        pieces.Remove(piece);
                        grown = true;
                        break;
                    }
                }
                result.Add(new PolylineCurve(chain));
            }
            return result.ToArray();
        }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) { Points = new Polyline(points); }
    }

    public abstract class Surface : GeometryBase
    {
    }

    /// <summary>A planar polygonal face of a Brep.</summary>
    public class BrepFace : Surface
    {
        internal BrepFace(IEnumerable<Point3d> loop) { Loop = new Polyline(loop).Closed(); }
        internal Polyline Loop { get; }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Loop.Count; i++) Loop[i] = xform * Loop[i];
            return true;
        }
    }

    public class BrepFaceList : IEnumerable<BrepFace>
    {
        private readonly List<BrepFace> _faces;
        internal BrepFaceList(List<BrepFace> faces) { _faces = faces; }
        public int Count => _faces.Count;
        public BrepFace this[int index] => _faces[index];
        public IEnumerator<BrepFace> GetEnumerator() => _faces.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Brep : GeometryBase
    {
        private readonly List<BrepFace> _faces;

        internal Brep(IEnumerable<BrepFace> faces) { _faces = faces.ToList(); }

        public BrepFaceList Faces => new BrepFaceList(_faces);

        /// <summary>Edges keyed without direction, with the number of faces that use each.</summary>
        private Dictionary<string, (Point3d A, Point3d B, int Count)> EdgeUse()
        {
            string Key(Point3d p) => $"{Math.Round(p.X, 6)},{Math.Round(p.Y, 6)},{Math.Round(p.Z, 6)}";
            var edges = new Dictionary<string, (Point3d, Point3d, int)>();
            foreach (var face in _faces)
                for (int i = 0; i < face.Loop.Count - 1; i++)
                {
                    var a = face.Loop[i];
                    var b = face.Loop[i + 1];
                    var key = string.CompareOrdinal(Key(a), Key(b)) < 0 ? Key(a) + "|" + Key(b) : Key(b) + "|" + Key(a);
                    edges[key] = edges.TryGetValue(key, out var e) ? (e.Item1, e.Item2, e.Item3 + 1) : (a, b, 1);
                }
            return edges;
        }

        /// <summary>True when every edge is shared by two faces.</summary>
        public bool IsSolid => _faces.Count > 0 && EdgeUse().Values.All(e => e.Count == 2);

        /// <summary>The edges that belong to one face only, each as a curve.</summary>
        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner) =>
            EdgeUse().Values.Where(e => e.Count == 1).Select(e => (Curve)new PolylineCurve(new[] { e.A, e.B })).ToArray();

        public override bool Transform(Transform xform)
        {
            foreach (var face in _faces) face.Transform(xform);
            return true;
        }

        public static Brep CreateFromBox(BoundingBox box)
        {
            var (a, b) = (box.Min, box.Max);
            Point3d P(double x, double y, double z) => new Point3d(x, y, z);
            return new Brep(new[]
            {
                new BrepFace(new[] { P(a.X, a.Y, a.Z), P(a.X, b.Y, a.Z), P(b.X, b.Y, a.Z), P(b.X, a.Y, a.Z) }),
                new BrepFace(new[] { P(a.X, a.Y, b.Z), P(b.X, a.Y, b.Z), P(b.X, b.Y, b.Z), P(a.X, b.Y, b.Z) }),
                new BrepFace(new[] { P(a.X, a.Y, a.Z), P(b.X, a.Y, a.Z), P(b.X, a.Y, b.Z), P(a.X, a.Y, b.Z) }),
                new BrepFace(new[] { P(b.X, a.Y, a.Z), P(b.X, b.Y, a.Z), P(b.X, b.Y, b.Z), P(b.X, a.Y, b.Z) }),
                new BrepFace(new[] { P(b.X, b.Y, a.Z), P(a.X, b.Y, a.Z), P(a.X, b.Y, b.Z), P(b.X, b.Y, b.Z) }),
                new BrepFace(new[] { P(a.X, b.Y, a.Z), P(a.X, a.Y, a.Z), P(a.X, a.Y, b.Z), P(a.X, b.Y, b.Z) }),
            });
        }

        /// <summary>
        /// Only closure is checked and tolerance is ignored, so a closed curve that is not planar
        /// still gives a face here. Rhino returns null for a curve that is not planar within
        /// tolerance.
        /// </summary>
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) =>
            inputLoop.IsClosed ? new[] { new Brep(new[] { new BrepFace(inputLoop.Points) }) } : null;
    }

    /// <summary>A closed planar profile extruded straight up by a height, capped or not.</summary>
    public class Extrusion : Surface
    {
        internal Polyline Profile { get; private set; }
        internal double Height { get; private set; }
        internal bool Capped { get; private set; }

        /// <summary>
        /// An open curve gives null here, while Rhino extrudes it without caps. The profile always
        /// goes up world Z here, not along the normal of the curve's plane as in Rhino.
        /// </summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap) =>
            planarCurve.IsClosed ? new Extrusion { Profile = new Polyline(planarCurve.Points), Height = height, Capped = cap } : null;

        public bool IsSolid => Capped && Profile.IsClosed;

        /// <summary>
        /// Only the profile points move. Height and the world-Z direction that ToBrep uses stay the
        /// same, so a rotation or a scale does not turn or stretch the extruded side as it would in
        /// Rhino.
        /// </summary>
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Profile.Count; i++) Profile[i] = xform * Profile[i];
            return true;
        }

        public Brep ToBrep()
        {
            var up = new Vector3d(0, 0, Height);
            var faces = new List<BrepFace>();
            for (int i = 0; i < Profile.Count - 1; i++)
                faces.Add(new BrepFace(new[] { Profile[i], Profile[i + 1], Profile[i + 1] + up, Profile[i] + up }));
            if (Capped)
            {
                faces.Add(new BrepFace(Profile));
                faces.Add(new BrepFace(Profile.Select(p => p + up)));
            }
            return new Brep(faces);
        }
    }

    /// <summary>A mesh over one closed planar outline.</summary>
    public class Mesh : GeometryBase
    {
        internal Polyline Outline { get; private set; }

        public static Mesh CreateFromClosedPolyline(Polyline polyline) =>
            polyline.IsClosed ? new Mesh { Outline = new Polyline(polyline) } : null;

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Outline.Count; i++) Outline[i] = xform * Outline[i];
            return true;
        }
    }

    public class AreaMassProperties
    {
        private AreaMassProperties(double area, Point3d centroid) { Area = area; Centroid = centroid; }
        public double Area { get; }
        public Point3d Centroid { get; }

        private static AreaMassProperties Of(Polyline loop)
        {
            var (area, centroid) = loop.AreaCentroid();
            return new AreaMassProperties(area, centroid);
        }

        /// <summary>Null for an open curve, as in Rhino.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve) =>
            closedPlanarCurve.IsClosed ? Of(closedPlanarCurve.Points) : null;

        public static AreaMassProperties Compute(Surface surface) => surface switch
        {
            BrepFace face => Of(face.Loop),
            Extrusion extrusion => Compute(extrusion.ToBrep()),
            _ => null
        };

        public static AreaMassProperties Compute(Mesh mesh) => Of(mesh.Outline);

        /// <summary>Total area of all faces, with the area-weighted centroid.</summary>
        public static AreaMassProperties Compute(Brep brep)
        {
            var parts = brep.Faces.Select(f => f.Loop.AreaCentroid()).ToList();
            double area = parts.Sum(p => p.Area);
            if (area == 0) return null;
            return new AreaMassProperties(area, new Point3d(
                parts.Sum(p => p.Area * p.Centroid.X) / area,
                parts.Sum(p => p.Area * p.Centroid.Y) / area,
                parts.Sum(p => p.Area * p.Centroid.Z) / area));
        }
    }
}
