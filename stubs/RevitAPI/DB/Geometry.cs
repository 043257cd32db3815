// Stand-in for Revit's API (Revit is a CAD host that is not rebuilt here): points, boxes, transforms and plain curves.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);

        public XYZ() : this(0, 0, 0) { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
        public static XYZ operator *(double k, XYZ a) => a * k;
        public static XYZ operator /(XYZ a, double k) => new XYZ(a.X / k, a.Y / k, a.Z / k);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    // An affine transform: basis vectors (columns) and an origin.
    public class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        private Transform(XYZ bx, XYZ by, XYZ bz, XYZ origin) { BasisX = bx; BasisY = by; BasisZ = bz; Origin = origin; }

        public static Transform Identity => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, XYZ.Zero);

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => OfVector(p) + Origin;

        public Transform Inverse
        {
            get
            {
                double a = BasisX.X, b = BasisY.X, c = BasisZ.X;
                double d = BasisX.Y, e = BasisY.Y, f = BasisZ.Y;
                double g = BasisX.Z, h = BasisY.Z, i = BasisZ.Z;
                double det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
                if (Math.Abs(det) < 1e-12) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform cannot be inverted.");
                // Columns of the inverse matrix.
                var ix = new XYZ(e * i - f * h, -(d * i - f * g), d * h - e * g) / det;
                var iy = new XYZ(-(b * i - c * h), a * i - c * g, -(a * h - b * g)) / det;
                var iz = new XYZ(b * f - c * e, -(a * f - c * d), a * e - b * d) / det;
                var inv = new Transform(ix, iy, iz, XYZ.Zero);
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }

        public static Transform operator *(Transform left, Transform right) =>
            new Transform(left.OfVector(right.BasisX), left.OfVector(right.BasisY), left.OfVector(right.BasisZ), left.OfPoint(right.Origin));
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
    }

    public abstract class Curve
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract Curve CreateTransformed(Transform transform);
    }

    public class Line : Curve
    {
        private readonly XYZ _start, _end;
        private Line(XYZ start, XYZ end) { _start = start; _end = end; }
        /// <summary>
        /// Revit throws when the two points are closer than its short-curve tolerance; this stub
        /// accepts any pair, even equal points.
        /// </summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line(endpoint1, endpoint2);
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_start), transform.OfPoint(_end));
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();
        /// <summary>
        /// Revit throws when the curve does not join the end of the previous one; this stub appends
        /// without a check.
        /// </summary>
        public void Append(Curve curve) => _curves.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
