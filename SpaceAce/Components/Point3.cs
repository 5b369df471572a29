/*
 * A mutable 3-D vector with a copy constructor. Addition and subtraction work per component and
 * return new instances; there are also cross and dot products and a comma-joined ToString.
 */
using System.Windows;

namespace SpaceAce.Components
{
    public class Point3
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Point3()
        {
            X = 0.0;
            Y = 0.0;
            Z = 0.0;
        }

        public Point3(Point3 point)
        {
            X = point.X;
            Y = point.Y;
            Z = point.Z;
        }

        public Point3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override string ToString()
        {
            return X.ToString() + "," + Y.ToString() + "," + Z.ToString();
        }

        public static Point3 operator +(Point3 v1, Point3 v2)
        {
            return new Point3(v1.X + v2.X, v1.Y + v2.Y, v1.Z + v2.Z);
        }

        public static Point3 operator -(Point3 v1, Point3 v2)
        {
            return new Point3(v1.X - v2.X, v1.Y - v2.Y, v1.Z - v2.Z);
        }

        /// <summary>
        /// Right-handed cross product: (1,0,0) × (0,1,0) = (0,0,1).
        /// </summary>
        public static Point3 CrossProduct(Point3 v1, Point3 v2)
        {
            return new Point3((v1.Y * v2.Z) - (v1.Z * v2.Y), (v1.Z * v2.X) - (v1.X * v2.Z), (v1.X * v2.Y) - (v1.Y * v2.X));
        }

        /// <summary>
        /// The result is zero when the vectors are perpendicular.
        /// </summary>
        public static double DotProduct(Point3 v1, Point3 v2)
        {            
            return (v1.X * v2.X) + (v1.Y * v2.Y) + (v1.Z * v2.Z);
        }
    }
}
