/*
 * Defines simple value types for 3D vectors and points, which use NaN in every component to mark
 * invalid or undefined, and a row-major 4x4 matrix of doubles.
 */
using Brimeto.Vce.Data.Skp.SkpLib;

namespace Brimeto.Vce.Geometry
{
    // defines 3D vector.
    internal struct Vector3D
    {
        public double X;
        public double Y;
        public double Z;

        public Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        // dirty support to extract SKP.
        public double f { get { return X; } }
        public double g { get { return Y; } }
        public double h { get { return Z; } }

        /// <summary>
        /// NaN never compares equal, not even to itself, so test components with double.IsNaN
        /// rather than comparing against Invalid.
        /// </summary>
        public static Vector3D Invalid = new Vector3D(double.NaN, double.NaN, double.NaN);
    }

    // Vector is same as Point3D here
    internal struct Point3D
    {
        public double X;
        public double Y;
        public double Z;

        public Point3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Point3D Undefined = new Point3D(double.NaN, double.NaN, double.NaN);
    }

    // 4x4 3D matrix. 
    public class Matrix4D
    {
        public double[] values = new double[16];

        public Matrix4D()
        {
            _identity();
        }

        public Matrix4D(double x, double y, double z)
        {
            _identity();
            // Fills the diagonal at indexes 0, 5 and 10 to give a scale matrix; for example (2, 3,
            // 4) scales x by 2, y by 3 and z by 4.
            values[0] = x;
            values[5] = y;
            values[10] = z;
        }

        private void _identity()
        {
            for (int i = 0; i < 16; i++)
            {
                values[i] = 0.0;
            }

            values[0] = values[5] = values[10] = values[15] = 1.0;
        }

        public double this[int row, int col]
        {
            // Row-major: row 1, column 2 maps to values[6].
            get { return values[row * 4 + col]; }
            set { values[row * 4 + col] = value; }
        }

        static public Matrix4D identity = new Matrix4D();
    }
}
