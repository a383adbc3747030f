/*
 * Value type holding two doubles, with component-wise addition and subtraction, scaling by a
 * scalar, Euclidean length and "(x, y)" text.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Norvilin.Robobase.Geometry
{
    [Serializable]
    public struct Point2D
    {
        public double X { get; set; }
        public double Y { get; set; }
        
        public Point2D(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        /// <summary>
        /// (0,0)
        /// </summary>
        public static Point2D Zero
        {
            // A fresh value is built on each read, and as a struct it is copied on assignment, so
            // no shared instance can be altered.
            get { return new Point2D(0, 0); }
        }

        public static Point2D operator +(Point2D a, Point2D b)
        {
            return new Point2D(a.X + b.X, a.Y + b.Y);
        }

        public static Point2D operator -(Point2D a, Point2D b)
        {
            return new Point2D(a.X - b.X, a.Y - b.Y);
        }

        public static Point2D operator *(Point2D v, double scalar)
        {
            return new Point2D(v.X * scalar, v.Y * scalar);
        }
        
        public double L2Norm()
        {
            // Euclidean length: (3, 4) gives 5.
            return Math.Sqrt(X * X + Y * Y);
        }

        public override string ToString()
        {
            return string.Format("({0}, {1})", X, Y);
        }
    }
}
