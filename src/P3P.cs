using System;

/// <summary>
/// Camera pose from four image points of known world points (a pinhole camera with focal lengths
/// fx, fy and principal point cx, cy, no distortion). The first three points give up to four
/// poses (the perspective-three-point problem); the fourth picks one, and all four then refine it.
/// The pose maps world to camera: x_cam = R * x_world + t, with the camera looking along +z and
/// image u = fx * x/z + cx, v = fy * y/z + cy.
/// </summary>
public class P3P
{
    private readonly double m_fx;
    private readonly double m_fy;
    private readonly double m_cx;
    private readonly double m_cy;

    /// <summary>
    /// A pose whose worst reprojection error is above this many pixels is not a solution.
    /// </summary>
    private const double MaxReprojectionError = 10.0;

    public P3P(double fx, double fy, double cx, double cy)
    {
        m_fx = fx;
        m_fy = fy;
        m_cx = cx;
        m_cy = cy;
    }

    /// <summary>
    /// Fills R (3x3) and t (3) and returns true when a pose fits the four points; false (R and t
    /// untouched) when none does.
    /// </summary>
    public bool solve(double[,] R, double[] t,
        double u1, double v1, double x1, double y1, double z1,
        double u2, double v2, double x2, double y2, double z2,
        double u3, double v3, double x3, double y3, double z3,
        double u4, double v4, double x4, double y4, double z4)
    {
        double[][] world = { new[] { x1, y1, z1 }, new[] { x2, y2, z2 }, new[] { x3, y3, z3 }, new[] { x4, y4, z4 } };
        double[][] image = { new[] { u1, v1 }, new[] { u2, v2 }, new[] { u3, v3 }, new[] { u4, v4 } };

        double[] bestR = null;
        double[] bestT = null;
        double bestError = double.MaxValue;
        foreach (double[] depths in _SolveDepths(world, image))
        {
            double[] rot;
            double[] trans;
            if (!_AlignTriangles(world, image, depths, out rot, out trans))
            {
                continue;
            }
            double error = _ReprojectionError(rot, trans, world[3], image[3]);
            if (error < bestError)
            {
                bestError = error;
                bestR = rot;
                bestT = trans;
            }
        }
        if (bestR == null)
        {
            return false;
        }

        _Refine(bestR, bestT, world, image);

        for (int i = 0; i < 4; i++)
        {
            if (_ReprojectionError(bestR, bestT, world[i], image[i]) > MaxReprojectionError)
            {
                return false;
            }
        }
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                R[i, j] = bestR[i * 3 + j];
            }
            t[i] = bestT[i];
        }
        return true;
    }

    /// <summary>
    /// The unit ray through an image point.
    /// </summary>
    private double[] _Bearing(double[] uv)
    {
        double[] f = { (uv[0] - m_cx) / m_fx, (uv[1] - m_cy) / m_fy, 1.0 };
        double n = Math.Sqrt(Dot(f, f));
        return new[] { f[0] / n, f[1] / n, f[2] / n };
    }

    /// <summary>
    /// The distances s1, s2, s3 of the first three points from the camera along their rays. The
    /// law of cosines holds on each side of the triangle:
    /// s1² + s2² - 2 s1 s2 cos g = c², s1² + s3² - 2 s1 s3 cos b = b², s2² + s3² - 2 s2 s3 cos a = a².
    /// The first two give s2 and s3 from s1 (two branches each); the roots of the third in s1 are
    /// found by sampling and bisection.
    /// </summary>
    private System.Collections.Generic.List<double[]> _SolveDepths(double[][] world, double[][] image)
    {
        var solutions = new System.Collections.Generic.List<double[]>();
        double[] f1 = _Bearing(image[0]);
        double[] f2 = _Bearing(image[1]);
        double[] f3 = _Bearing(image[2]);
        double a = Distance(world[1], world[2]);
        double b = Distance(world[0], world[2]);
        double c = Distance(world[0], world[1]);
        double cosA = Dot(f2, f3);
        double cosB = Dot(f1, f3);
        double cosG = Dot(f1, f2);
        double sinB = Math.Sqrt(Math.Max(0.0, 1.0 - cosB * cosB));
        double sinG = Math.Sqrt(Math.Max(0.0, 1.0 - cosG * cosG));
        if (a < 1e-12 || b < 1e-12 || c < 1e-12 || sinB < 1e-12 || sinG < 1e-12)
        {
            return solutions;
        }
        // The triangle must not be degenerate (three points on a line).
        double[] e1 = Sub(world[1], world[0]);
        double[] e2 = Sub(world[2], world[0]);
        if (Math.Sqrt(Dot(Cross(e1, e2), Cross(e1, e2))) < 1e-9 * c * b)
        {
            return solutions;
        }

        double sMax = Math.Min(c / sinG, b / sinB);
        const int samples = 4000;
        for (int branch = 0; branch < 4; branch++)
        {
            double sign2 = (branch & 1) == 0 ? 1.0 : -1.0;
            double sign3 = (branch & 2) == 0 ? 1.0 : -1.0;
            Func<double, double?> residual = s1 =>
            {
                double r2 = c * c - s1 * s1 * sinG * sinG;
                double r3 = b * b - s1 * s1 * sinB * sinB;
                if (r2 < 0.0 || r3 < 0.0)
                {
                    return null;
                }
                double s2 = s1 * cosG + sign2 * Math.Sqrt(r2);
                double s3 = s1 * cosB + sign3 * Math.Sqrt(r3);
                if (s2 <= 0.0 || s3 <= 0.0)
                {
                    return null;
                }
                return s2 * s2 + s3 * s3 - 2.0 * s2 * s3 * cosA - a * a;
            };

            double prevS = 0.0;
            double? prevF = null;
            for (int i = 1; i <= samples; i++)
            {
                double s = sMax * i / samples;
                double? f = residual(s);
                if (f.HasValue && prevF.HasValue && (f.Value == 0.0 || Math.Sign(f.Value) != Math.Sign(prevF.Value)))
                {
                    double lo = prevS;
                    double hi = s;
                    double flo = prevF.Value;
                    for (int k = 0; k < 100; k++)
                    {
                        double mid = 0.5 * (lo + hi);
                        double? fm = residual(mid);
                        if (!fm.HasValue)
                        {
                            break;
                        }
                        if (Math.Sign(fm.Value) == Math.Sign(flo))
                        {
                            lo = mid;
                            flo = fm.Value;
                        }
                        else
                        {
                            hi = mid;
                        }
                    }
                    double s1 = 0.5 * (lo + hi);
                    double s2 = s1 * cosG + sign2 * Math.Sqrt(Math.Max(0.0, c * c - s1 * s1 * sinG * sinG));
                    double s3 = s1 * cosB + sign3 * Math.Sqrt(Math.Max(0.0, b * b - s1 * s1 * sinB * sinB));
                    solutions.Add(new[] { s1, s2, s3 });
                }
                prevS = s;
                prevF = f;
            }
        }
        return solutions;
    }

    /// <summary>
    /// The rigid motion taking the three world points onto the camera points at the given depths:
    /// an orthonormal frame is built on each triangle and R maps one onto the other.
    /// </summary>
    private bool _AlignTriangles(double[][] world, double[][] image, double[] depths, out double[] rot, out double[] trans)
    {
        rot = null;
        trans = null;
        double[][] cam = new double[3][];
        for (int i = 0; i < 3; i++)
        {
            double[] f = _Bearing(image[i]);
            cam[i] = new[] { f[0] * depths[i], f[1] * depths[i], f[2] * depths[i] };
        }
        double[,] fw;
        double[,] fc;
        if (!_TriangleFrame(world[0], world[1], world[2], out fw) || !_TriangleFrame(cam[0], cam[1], cam[2], out fc))
        {
            return false;
        }
        // R = Fc * Fw^T
        rot = new double[9];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                double sum = 0.0;
                for (int k = 0; k < 3; k++)
                {
                    sum += fc[i, k] * fw[j, k];
                }
                rot[i * 3 + j] = sum;
            }
        }
        double[] rp = Rotate(rot, world[0]);
        trans = Sub(cam[0], rp);
        return true;
    }

    /// <summary>
    /// Columns: the unit vector p0 to p1, the unit vector in the triangle's plane at right angles
    /// to it, and their cross product.
    /// </summary>
    private static bool _TriangleFrame(double[] p0, double[] p1, double[] p2, out double[,] frame)
    {
        frame = new double[3, 3];
        double[] e1 = Normalize(Sub(p1, p0));
        double[] n = Cross(e1, Sub(p2, p0));
        if (Math.Sqrt(Dot(n, n)) < 1e-15)
        {
            return false;
        }
        double[] e3 = Normalize(n);
        double[] e2 = Cross(e3, e1);
        for (int i = 0; i < 3; i++)
        {
            frame[i, 0] = e1[i];
            frame[i, 1] = e2[i];
            frame[i, 2] = e3[i];
        }
        return true;
    }

    /// <summary>
    /// The pixel distance between the projection of a world point and its image point; infinite
    /// for a point behind the camera.
    /// </summary>
    private double _ReprojectionError(double[] rot, double[] trans, double[] world, double[] uv)
    {
        double[] p = Rotate(rot, world);
        p[0] += trans[0];
        p[1] += trans[1];
        p[2] += trans[2];
        if (p[2] <= 0.0)
        {
            return double.PositiveInfinity;
        }
        double du = m_fx * p[0] / p[2] + m_cx - uv[0];
        double dv = m_fy * p[1] / p[2] + m_cy - uv[1];
        return Math.Sqrt(du * du + dv * dv);
    }

    /// <summary>
    /// A few Gauss-Newton steps on the reprojection errors of all points, over a small rotation
    /// (applied on the left) and the translation. A step that does not lower the error is dropped.
    /// </summary>
    private void _Refine(double[] rot, double[] trans, double[][] world, double[][] image)
    {
        int n = world.Length;
        for (int iteration = 0; iteration < 10; iteration++)
        {
            double[] residual = _Residuals(rot, trans, world, image);
            double error = Dot(residual, residual);
            double[,] jacobian = new double[2 * n, 6];
            const double h = 1e-7;
            for (int p = 0; p < 6; p++)
            {
                double[] delta = new double[6];
                delta[p] = h;
                double[] r2;
                double[] t2;
                _Apply(rot, trans, delta, out r2, out t2);
                double[] res2 = _Residuals(r2, t2, world, image);
                for (int i = 0; i < 2 * n; i++)
                {
                    jacobian[i, p] = (res2[i] - residual[i]) / h;
                }
            }
            // Normal equations (J^T J) d = -J^T r.
            double[,] jtj = new double[6, 7];
            for (int r = 0; r < 6; r++)
            {
                for (int c = 0; c < 6; c++)
                {
                    double sum = 0.0;
                    for (int i = 0; i < 2 * n; i++)
                    {
                        sum += jacobian[i, r] * jacobian[i, c];
                    }
                    jtj[r, c] = sum;
                }
                double g = 0.0;
                for (int i = 0; i < 2 * n; i++)
                {
                    g += jacobian[i, r] * residual[i];
                }
                jtj[r, 6] = -g;
            }
            double[] step;
            if (!_SolveLinear(jtj, 6, out step))
            {
                return;
            }
            double[] newRot;
            double[] newTrans;
            _Apply(rot, trans, step, out newRot, out newTrans);
            double[] newResidual = _Residuals(newRot, newTrans, world, image);
            double newError = Dot(newResidual, newResidual);
            if (double.IsNaN(newError) || newError >= error)
            {
                return;
            }
            Array.Copy(newRot, rot, 9);
            Array.Copy(newTrans, trans, 3);
        }
    }

    private double[] _Residuals(double[] rot, double[] trans, double[][] world, double[][] image)
    {
        double[] res = new double[2 * world.Length];
        for (int i = 0; i < world.Length; i++)
        {
            double[] p = Rotate(rot, world[i]);
            double z = p[2] + trans[2];
            res[2 * i] = m_fx * (p[0] + trans[0]) / z + m_cx - image[i][0];
            res[2 * i + 1] = m_fy * (p[1] + trans[1]) / z + m_cy - image[i][1];
        }
        return res;
    }

    /// <summary>
    /// delta[0..2] is a rotation vector applied before rot, delta[3..5] is added to the translation.
    /// </summary>
    private static void _Apply(double[] rot, double[] trans, double[] delta, out double[] newRot, out double[] newTrans)
    {
        double angle = Math.Sqrt(delta[0] * delta[0] + delta[1] * delta[1] + delta[2] * delta[2]);
        double[] dr = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        if (angle > 0.0)
        {
            double kx = delta[0] / angle, ky = delta[1] / angle, kz = delta[2] / angle;
            double cs = Math.Cos(angle), sn = Math.Sin(angle), vc = 1.0 - cs;
            dr = new[]
            {
                cs + kx * kx * vc, kx * ky * vc - kz * sn, kx * kz * vc + ky * sn,
                ky * kx * vc + kz * sn, cs + ky * ky * vc, ky * kz * vc - kx * sn,
                kz * kx * vc - ky * sn, kz * ky * vc + kx * sn, cs + kz * kz * vc
            };
        }
        newRot = new double[9];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                newRot[i * 3 + j] = dr[i * 3] * rot[j] + dr[i * 3 + 1] * rot[3 + j] + dr[i * 3 + 2] * rot[6 + j];
            }
        }
        // The translation is rotated with the points, so the step turns the pose about the camera.
        newTrans = Rotate(dr, trans);
        newTrans[0] += delta[3];
        newTrans[1] += delta[4];
        newTrans[2] += delta[5];
    }

    /// <summary>
    /// Gaussian elimination with partial pivoting on an n by n+1 augmented matrix.
    /// </summary>
    private static bool _SolveLinear(double[,] m, int n, out double[] x)
    {
        x = new double[n];
        for (int col = 0; col < n; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < n; r++)
            {
                if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col]))
                {
                    pivot = r;
                }
            }
            if (Math.Abs(m[pivot, col]) < 1e-18)
            {
                return false;
            }
            for (int c = 0; c <= n; c++)
            {
                double tmp = m[col, c];
                m[col, c] = m[pivot, c];
                m[pivot, c] = tmp;
            }
            for (int r = 0; r < n; r++)
            {
                if (r == col)
                {
                    continue;
                }
                double factor = m[r, col] / m[col, col];
                for (int c = col; c <= n; c++)
                {
                    m[r, c] -= factor * m[col, c];
                }
            }
        }
        for (int i = 0; i < n; i++)
        {
            x[i] = m[i, n] / m[i, i];
        }
        return true;
    }

    private static double Dot(double[] a, double[] b)
    {
        double sum = 0.0;
        for (int i = 0; i < a.Length; i++)
        {
            sum += a[i] * b[i];
        }
        return sum;
    }

    private static double[] Sub(double[] a, double[] b)
    {
        return new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
    }

    private static double[] Cross(double[] a, double[] b)
    {
        return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    }

    private static double[] Normalize(double[] a)
    {
        double n = Math.Sqrt(Dot(a, a));
        return new[] { a[0] / n, a[1] / n, a[2] / n };
    }

    private static double Distance(double[] a, double[] b)
    {
        double[] d = Sub(a, b);
        return Math.Sqrt(Dot(d, d));
    }

    private static double[] Rotate(double[] rot, double[] p)
    {
        return new[]
        {
            rot[0] * p[0] + rot[1] * p[1] + rot[2] * p[2],
            rot[3] * p[0] + rot[4] * p[1] + rot[5] * p[2],
            rot[6] * p[0] + rot[7] * p[1] + rot[8] * p[2]
        };
    }
}
