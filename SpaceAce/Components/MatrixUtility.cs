/*
 * Builds and applies 4x4 matrices for 3D points using the row-vector convention, where a point is
 * multiplied on the left and translation lives in OffsetX/Y/Z. Rotation, scale and projection
 * matrices are combined with ApplyMatrixToMatrix. TransformTo2D then projects a point through the
 * result to screen pixels, or ApplyMatrixToVector transforms it with a perspective divide. Angles
 * are in radians, and DegToRad and RadToDeg convert them.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;

//A simple matrix utility class for 3D math calculations
namespace SpaceAce.Components
{
    public static class MatrixUtility
    {
        public static Matrix3D CreateIdentity()
        {
            // Every element is set explicitly, so the result does not depend on what the
            // parameterless constructor leaves in place.
            Matrix3D m = new Matrix3D();
            m.M11 = 1;
            m.M12 = 0;
            m.M13 = 0;
            m.M14 = 0;
            m.M21 = 0;
            m.M22 = 1;
            m.M23 = 0;
            m.M24 = 0;
            m.M31 = 0;
            m.M32 = 0;
            m.M33 = 1;
            m.M34 = 0;
            m.OffsetX = 0;
            m.OffsetY = 0;
            m.OffsetZ = 0;
            m.M44 = 1;
            return m;
        }

        public static Matrix3D CreateRotationX(double radians)
        {
            double sin = Math.Sin(radians);
            double cos = Math.Cos(radians);

            Matrix3D m = new Matrix3D();
            m.M11 = 1;
            m.M12 = 0;
            m.M13 = 0;
            m.M14 = 0;
            m.M21 = 0;
            // Rotates y toward z: with radians π/2 the point (0,1,0) becomes (0,0,1).
            m.M22 = cos;
            m.M23 = sin;
            m.M24 = 0;
            m.M31 = 0;
            m.M32 = -sin;
            m.M33 = cos;
            m.M34 = 0;
            m.OffsetX = 0;
            m.OffsetY = 0;
            m.OffsetZ = 0;
            m.M44 = 1;
            return m;
        }

        public static Matrix3D CreateRotationY(double radians)
        {
            double sin = Math.Sin(radians);
            double cos = Math.Cos(radians);

            Matrix3D m = new Matrix3D();
            m.M11 = cos;
            m.M12 = 0;
            // Here x' = x·cos + z·sin and z' = -x·sin + z·cos, so with radians π/2 the point
            // (1,0,0) becomes (0,0,-1).
            m.M13 = -sin;
            m.M14 = 0;
            m.M21 = 0;
            m.M22 = 1;
            m.M23 = 0;
            m.M24 = 0;
            m.M31 = sin;
            m.M32 = 0;
            m.M33 = cos;
            m.M34 = 0;
            m.OffsetX = 0;
            m.OffsetY = 0;
            m.OffsetZ = 0;
            m.M44 = 1;
            return m;
        }

        public static Matrix3D CreateRotationZ(double radians)
        {
            double sin = Math.Sin(radians);
            double cos = Math.Cos(radians);

            Matrix3D m = new Matrix3D();
            // With radians π/2 the point (1,0,0) becomes (0,1,0).
            m.M11 = cos;
            m.M12 = sin;
            m.M13 = 0;
            m.M14 = 0;
            m.M21 = -sin;
            m.M22 = cos;
            m.M23 = 0;
            m.M24 = 0;
            m.M31 = 0;
            m.M32 = 0;
            m.M33 = 1;
            m.M34 = 0;
            m.OffsetX = 0;
            m.OffsetY = 0;
            m.OffsetZ = 0;
            m.M44 = 1;
            return m;
        }

        public static Matrix3D CreateScale(float x, float y, float z)
        {
            Matrix3D m = new Matrix3D();
            m.M11 = x;
            m.M12 = 0;
            m.M13 = 0;
            m.M14 = 0;
            m.M21 = 0;
            m.M22 = y;
            m.M23 = 0;
            m.M24 = 0;
            m.M31 = 0;
            m.M32 = 0;
            m.M33 = z;
            m.M34 = 0;
            m.OffsetX = 0;
            m.OffsetY = 0;
            m.OffsetZ = 0;
            m.M44 = 1;
            return m;
        }

        public static Matrix3D ApplyMatrixToMatrix(Matrix3D a, Matrix3D b)
        {
            Matrix3D m = new Matrix3D();
            // Each element is row i of a times column j of b, so for row vectors the result
            // applies a first and then b. Order matters, since rotations do not commute.
            m.M11 = a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31 + a.M14 * b.OffsetX;
            m.M12 = a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.OffsetY;
            m.M13 = a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33 + a.M14 * b.OffsetZ;
            m.M14 = a.M11 * b.M14 + a.M12 * b.M24 + a.M13 * b.M34 + a.M14 * b.M44;
            m.M21 = a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31 + a.M24 * b.OffsetX;
            m.M22 = a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32 + a.M24 * b.OffsetY;
            m.M23 = a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33 + a.M24 * b.OffsetZ;
            m.M24 = a.M21 * b.M14 + a.M22 * b.M24 + a.M23 * b.M34 + a.M24 * b.M44;
            m.M31 = a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31 + a.M34 * b.OffsetX;
            m.M32 = a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32 + a.M34 * b.OffsetY;
            m.M33 = a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33 + a.M34 * b.OffsetZ;
            m.M34 = a.M31 * b.M14 + a.M32 * b.M24 + a.M33 * b.M34 + a.M34 * b.M44;
            m.OffsetX = a.OffsetX * b.M11 + a.OffsetY * b.M21 + a.OffsetZ * b.M31 + a.M44 * b.OffsetX;
            m.OffsetY = a.OffsetX * b.M12 + a.OffsetY * b.M22 + a.OffsetZ * b.M32 + a.M44 * b.OffsetY;
            m.OffsetZ = a.OffsetX * b.M13 + a.OffsetY * b.M23 + a.OffsetZ * b.M33 + a.M44 * b.OffsetZ;
            m.M44 = a.OffsetX * b.M14 + a.OffsetY * b.M24 + a.OffsetZ * b.M34 + a.M44 * b.M44;
            return m;
        }

        public static Point3 TransformTo2D(Point3 v, Matrix3D m, Size screen)
        {
            Point3 w = new Point3();
            double tempx = 0, tempy = 0, tempw = 0;
            tempx = m.M11 * v.X + m.M21 * v.Y + m.M31 * v.Z + m.OffsetX;
            tempy = m.M12 * v.X + m.M22 * v.Y + m.M32 * v.Z + m.OffsetY;
            tempw = m.M14 * v.X + m.M24 * v.Y + m.M34 * v.Z + m.M44;
            double x2d = 0, y2d = 0;
            // When w is zero the divide is skipped and the point lands at the screen centre.
            if (tempw != 0.0)
            {
                x2d = tempx / tempw;
                y2d = tempy / tempw;
            }
            // Maps normalised -1..1 to pixels with y flipped: on an 800x600 screen x2d 0 gives 400
            // and y2d 0.5 gives 150. Z returns w from before the divide.
            w.X = (1 + x2d) * (screen.Width * 0.5);
            w.Y = (1 - y2d) * (screen.Height * 0.5);
            w.Z = tempw;
            return w;
        }

        public static Matrix3D CreateProjection(double fov, double aspect, double nearPlane, double farPlane)
        {
            // This is the cotangent of half the field of view, so fov π/2 gives 1; the x scale is
            // multiplied by aspect.
            double xScale = aspect * (Math.Cos(fov * 0.5) / Math.Sin(fov * 0.5));
            double yScale = 1.00 * (Math.Cos(fov * 0.5) / Math.Sin(fov * 0.5));
            double zScale = farPlane / (farPlane - nearPlane);

            Matrix3D m = CreateIdentity();
            m.M11 = xScale;
            m.M22 = yScale;
            m.M33 = zScale;
            // M34 = 1 copies z into w and M44 = 0 drops the constant term, so the later divide is
            // by z.
            m.M34 = 1;
            // With near 1 and far 101, zScale is 1.01, so z 1 maps to 0 and z 101 maps to 101/101
            // = 1 after the divide.
            m.OffsetZ = -zScale * nearPlane;
            m.M44 = 0;

            return m;
        }

        public static Point3 ApplyMatrixToVector(Point3 v, Matrix3D m)
        {
            // The original components are copied first because v.X and v.Y are overwritten before
            // later lines read them.
            Point3 temp = new Point3(v.X, v.Y, v.Z);
            v.X = (temp.X * m.M11) + (temp.Y * m.M21) + (temp.Z * m.M31) + m.OffsetX;
            v.Y = (temp.X * m.M12) + (temp.Y * m.M22) + (temp.Z * m.M32) + m.OffsetY;
            v.Z = (temp.X * m.M13) + (temp.Y * m.M23) + (temp.Z * m.M33) + m.OffsetZ;
            double w = (temp.X * m.M14) + (temp.Y * m.M24) + (temp.Z * m.M34) + m.M44;

            if (w != 0.0)
            {
                v.X /= w;
                v.Y /= w;
                v.Z /= w;
            }
            return v;
        }

        public static double DegToRad(double deg)
        {
            // The factor is rounded to float, so 180 degrees comes out close to but not exactly
            // Math.PI.
            return deg * (float)(Math.PI / 180);
        }

        public static double RadToDeg(double rad)
        {
            return (180 / Math.PI) * rad;
        }
    }
}
