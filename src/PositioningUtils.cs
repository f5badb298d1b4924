/*
 * Estimates where a scanned QR code sits in the Unity world from corner coordinates written in the
 * code's own text. ProcessQRPosition reads the colour camera's intrinsics from Tango.
 * _givePosition then parses the four encoded 3D corners, pairs them with the detected image
 * corners (Y flipped to count from the bottom) and hands them to _solvePnP, a wrapper over P3P. A
 * successful camera-from-QR matrix goes to getTransformQRToUW, which stores the QR-to-world
 * transform in a static field that findPositionInUW reads, so those two calls must run in that
 * order. The rotation conversion and decomposition helpers are not on that path.
 */
using System;
using System.IO;
using System.Globalization;
using UnityEngine;
using Tango;



using Brimeto.Core;





public static class PositioningUtils
{

    private static string logfileName;
    /// <summary>
    /// Created lazily on the first ProcessQRPosition call, then closed and set back to null only
    /// after a successful pose, so failed calls keep appending to the same open file.
    /// </summary>
    public static StreamWriter debugLogWriter;
    /// <summary>
    /// Written by getTransformQRToUW and read by findPositionInUW; it stays Matrix4x4.zero until
    /// the first getTransformQRToUW call.
    /// </summary>
    private static Matrix4x4 transformQRToUW;

    /// <summary>
    /// Only queries the Tango extrinsics into locals; nothing this class stores is changed.
    /// </summary>
    public static void Initialize()
    {
        _SetCameraExtrinsics();
        
    }

    /// <summary>
    /// Fails when the code's text or points give no pose; the out values then stay at their zero
    /// defaults (transformationQRtoUW is Matrix4x4.zero, not identity).
    /// </summary>
    public static Brimeto.Core.Result ProcessQRPosition(ZXing.Result oQrResult, double textureHeight, Matrix4x4 deviceMat, out Vector3 locationVector, out Quaternion rotation,
     out Vector3 position, out Matrix4x4 transformationQRtoUW)
    {
        // File.CreateText truncates any existing file, so each call that finds the writer null
        // starts the log afresh.
        if(debugLogWriter == null)
        {
            logfileName = Path.Combine(Application.persistentDataPath, "debugLog.txt");
            debugLogWriter = File.CreateText(logfileName);
        }
        rotation = Quaternion.identity;
        locationVector = Vector3.zero;
        position = Vector3.zero;
        transformationQRtoUW = Matrix4x4.zero;
        
        
        // Everything below, including the log writes, runs inside this try, so a throw from
        // parsing the QR text in _givePosition or from the logging loop comes back as
        // Result.FromException instead of escaping.
        try
        {
           
            
            double[] camcalibFocalParams = new double[2];
            double[] camcalibPrincipleOffset = new double[2];
            double[] camcalibDistortionCoeff = new double[2];
            // Fills the three arrays in place with fx and fy, cx and cy, and the first two
            // distortion terms of the colour camera.
            _getCalibrationParameters(camcalibFocalParams, camcalibPrincipleOffset, camcalibDistortionCoeff);
            Matrix4x4 qrTransformationmat;
            double[] matrix = new double[12];
            // The twelve-element matrix array receives a copy of the parsed corner coordinates;
            // the camera-from-QR matrix and the location come back through the out parameters.
            bool status = _givePosition(textureHeight, oQrResult, camcalibFocalParams, camcalibPrincipleOffset, camcalibDistortionCoeff, out locationVector, out qrTransformationmat, matrix);

            debugLogWriter.WriteLine("camcalibFocalParams"+ camcalibFocalParams[0]+ ","+camcalibFocalParams[1]+ "camcalibPrincipleOffset "+ camcalibPrincipleOffset[0]+","+ camcalibPrincipleOffset[1] + "camcalibDistortionCoeff "+ camcalibDistortionCoeff);
            debugLogWriter.WriteLine("Bstatus"+ status + "\n");
            debugLogWriter.WriteLine("locationVector in qr frame (" + locationVector.x + "," + locationVector.y + "," + locationVector.z + ")\ntransformMatrix \n" + qrTransformationmat + "\noQrResult : " + oQrResult + "\n");
            debugLogWriter.WriteLine("imgPts for original image");

            // Logs the corners the way _givePosition feeds them to the solver, with Y measured
            // from the bottom: for a 1200-pixel-high texture a point at Y = 681.5 is written as
            // 518.5. It reads four points without checking, so a null result or fewer points
            // throws into the catch below.
            for (int i = 0; i < 4; i++)
            {
                double temp = textureHeight - oQrResult.ResultPoints[i].Y;
                debugLogWriter.WriteLine(oQrResult.ResultPoints[i].X + "," + temp + "\n");
            }
            if (status)
            {
                // Writes transformQRToUW as a side effect; the next two lines depend on it having
                // been set.
                getTransformQRToUW(qrTransformationmat);
                transformationQRtoUW = transformQRToUW;
                // Mapping the QR frame's origin gives the code's origin point in world
                // coordinates, which differs from locationVector, the solver's position vector in
                // the QR frame.
                position = findPositionInUW(new Vector3(0, 0, 0));
                debugLogWriter.WriteLine("transformation matrix QR in UW : \n" + transformationQRtoUW);
                debugLogWriter.WriteLine("locationVector in unity frame: (" + position.x + "," + position.y + "," + position.z + ")");
                // The writer is closed and cleared only here, so the next call opens a new file;
                // on failure or exception it stays open.
                debugLogWriter.Flush();
                debugLogWriter.Dispose();
                debugLogWriter = null;
            }
            
           
            // A false status is reported as ERROR_BAD_ARGUMENTS, with the out values as set above.
            return status ? Brimeto.Core.Result.Success : new Brimeto.Core.Result(WINERROR.ERROR_BAD_ARGUMENTS, "No pose found for the QR code.");
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError(e.ToString());
            return Brimeto.Core.Result.FromException(e);
        }
    }
    /// <summary>
    /// Builds the QR-to-world transform as world-from-camera times a Y flip times camera-from-QR;
    /// the order matters because matrix products are not commutative. The Y flip is the one change
    /// of handedness (the QR code's frame to Unity's left-handed world), so the result holds a
    /// mirror.
    /// </summary>
    public static void getTransformQRToUW (Matrix4x4 cTqr)
    {
        // The camera pose is read from the UnifiedCamera singleton when this runs; unit scale
        // keeps uTc a rigid transform.
        Matrix4x4 uTc = Matrix4x4.TRS(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition(), UnitySingleton<UnifiedCamera>.Instance().GetCameraRotation(),new Vector3(1,1,1));
        // cUcAdj is diag(1, -1, 1, 1): it negates the Y component of whatever it multiplies,
        // turning (0.2, 0.3, 1) into (0.2, -0.3, 1).
        Matrix4x4 cUcAdj = Matrix4x4.zero;
        cUcAdj.SetColumn(0, new Vector4(1, 0, 0, 0));
        cUcAdj.SetColumn(1, new Vector4(0, -1, 0, 0));
        cUcAdj.SetColumn(2, new Vector4(0, 0, 1, 0));
        cUcAdj.SetColumn(3, new Vector4(0, 0, 0, 1));
        transformQRToUW = uTc * cUcAdj * cTqr ;
    }
    public static Vector3 findPositionInUW (Vector3 qr_Point )
    {
        // MultiplyPoint applies the full matrix including translation, so for this affine
        // transform the origin maps to the fourth column of transformQRToUW.
        Vector3 locationInUnityWorld = transformQRToUW.MultiplyPoint(qr_Point);
        return locationInUnityWorld;
    }

    /// <summary>
    /// Looks up the IMU-to-device and IMU-to-colour-camera poses and turns each into a TRS matrix
    /// held in a local.
    /// </summary>
    private static void _SetCameraExtrinsics()
    {
        double timestamp = 0.0;
        TangoCoordinateFramePair pair;

        TangoPoseData poseData = new TangoPoseData();

        pair.baseFrame = Tango.TangoEnums.TangoCoordinateFrameType.TANGO_COORDINATE_FRAME_IMU;
        pair.targetFrame = Tango.TangoEnums.TangoCoordinateFrameType.TANGO_COORDINATE_FRAME_DEVICE;

        // GetPoseAtTime fills poseData in place, and the same object is queried again below, so
        // this pose is copied out into IMUToDevice before that second query.
        PoseProvider.GetPoseAtTime(poseData, timestamp, pair);

        Vector3 position = new Vector3((float)poseData.translation[0], (float)poseData.translation[1], (float)poseData.translation[2]);
        Quaternion rotation = new Quaternion((float)poseData.orientation[0], (float)poseData.orientation[1], (float)poseData.orientation[2], (float)poseData.orientation[3]);
        Matrix4x4 IMUToDevice = Matrix4x4.TRS(position, rotation, new Vector3(1, 1, 1));
        pair.baseFrame = Tango.TangoEnums.TangoCoordinateFrameType.TANGO_COORDINATE_FRAME_IMU;
        pair.targetFrame = Tango.TangoEnums.TangoCoordinateFrameType.TANGO_COORDINATE_FRAME_CAMERA_COLOR;

        PoseProvider.GetPoseAtTime(poseData, timestamp, pair);

        position = new Vector3((float)poseData.translation[0], (float)poseData.translation[1], (float)poseData.translation[2]);
        rotation = new Quaternion((float)poseData.orientation[0], (float)poseData.orientation[1], (float)poseData.orientation[2], (float)poseData.orientation[3]);
        Matrix4x4 IMUToCamera = Matrix4x4.TRS(position, rotation, new Vector3(1, 1, 1));

    }

    /// <summary>
    /// Converts the upper 3x3 of m to a quaternion by cases on its trace, reading the off-diagonal
    /// differences as m[1,2] - m[2,1] and so on.
    /// </summary>
    public static Quaternion matToQuat(Matrix4x4 m) // rotation matrix to quaternion
    {
        double qw, qx, qy, qz;
        double eps = double.Epsilon;
        // tr is w squared when m is a pure rotation; for the identity tr = 0.25 * 4 = 1, so qw =
        // 1, S = 4 and x, y, z are all 0.
        double tr = 0.25f * (1 + m[0, 0] + m[1, 1] + m[2, 2]);

        // eps is double.Epsilon, the smallest positive double, so any positive tr takes this
        // branch; for a pure rotation tr reaches zero only at 180 degrees.
        if (tr > eps)
        {

            qw = (float)Math.Sqrt(tr);
            double S = 4 * qw;
            qx = (m[1, 2] - m[2, 1]) / S;
            qy = (m[2, 0] - m[0, 2]) / S;
            qz = (m[0, 1] - m[1, 0]) / S;
        }
        else
        {
            // With w = 0 the axis comes from the diagonal: for a 180-degree turn about Z (diagonal
            // -1, -1, 1) both x and y come out 0, and the last branch returns (0, 0, 1, 0).
            qw = 0;
            double x = -(m[1, 1] + m[2, 2]) / 2;
            if (x > eps)
            {
                qx = (float)Math.Sqrt(x);
                double S = 2 * qx;
                qy = m[0, 1] / S;
                qz = m[0, 2] / S;
            }
            else
            {
                qx = 0;
                double y = (1 - m[2, 2]) / 2;
                if (y > eps)
                {
                    qy = (float)Math.Sqrt(y);
                    qz = m[1, 2] / (2 * qy);
                }
                else
                {
                    qy = 0;
                    qz = 1;
                }
            }
        }

        return new Quaternion((float)qx, (float)qy, (float)qz, (float)qw);
    }

    /// <summary>
    /// Gram-Schmidt on the columns of m gives kQ with orthonormal columns; kR = kQ^T m is then
    /// upper triangular, its diagonal becomes kD (scale) and its scaled upper entries kU (shear).
    /// For m = diag(2, 3, 4), kQ is the identity, kD = (2, 3, 4) and kU = (0, 0, 0).
    /// </summary>
    static void QDUDecomposition(float[,] m, float[,] kQ, out Vector3 kD, out Vector3 kU)
    {

        float invLength = m[0, 0] * m[0, 0] + m[1, 0] * m[1, 0] + m[2, 0] * m[2, 0];
        // A squared length of about zero is left as is instead of inverted, avoiding a division by
        // zero; the column is then scaled by that small value.
        if (!Mathf.Approximately(invLength, 0.0f))
        {
            invLength = 1.0f / Mathf.Sqrt(invLength);
        }


        kQ[0, 0] = m[0, 0] * invLength;
        kQ[1, 0] = m[1, 0] * invLength;
        kQ[2, 0] = m[2, 0] * invLength;


        float fDot = kQ[0, 0] * m[0, 1] + kQ[1, 0] * m[1, 1] + kQ[2, 0] * m[2, 1];

        kQ[0, 1] = m[0, 1] - fDot * kQ[0, 0];
        kQ[1, 1] = m[1, 1] - fDot * kQ[1, 0];
        kQ[2, 1] = m[2, 1] - fDot * kQ[2, 0];

        invLength = kQ[0, 1] * kQ[0, 1] + kQ[1, 1] * kQ[1, 1] + kQ[2, 1] * kQ[2, 1];
        if (!Mathf.Approximately(invLength, 0.0f))
        {
            invLength = 1.0f / Mathf.Sqrt(invLength);
        }

        kQ[0, 1] *= invLength;
        kQ[1, 1] *= invLength;
        kQ[2, 1] *= invLength;


        fDot = kQ[0, 0] * m[0, 2] + kQ[1, 0] * m[1, 2] + kQ[2, 0] * m[2, 2];

        kQ[0, 2] = m[0, 2] - fDot * kQ[0, 0];
        kQ[1, 2] = m[1, 2] - fDot * kQ[1, 0];
        kQ[2, 2] = m[2, 2] - fDot * kQ[2, 0];

        fDot = kQ[0, 1] * m[0, 2] + kQ[1, 1] * m[1, 2] + kQ[2, 1] * m[2, 2];
        kQ[0, 2] -= fDot * kQ[0, 1];
        kQ[1, 2] -= fDot * kQ[1, 1];
        kQ[2, 2] -= fDot * kQ[2, 1];

        invLength = kQ[0, 2] * kQ[0, 2] + kQ[1, 2] * kQ[1, 2] + kQ[2, 2] * kQ[2, 2];
        if (!Mathf.Approximately(invLength, 0.0f))
        {
            invLength = 1.0f / Mathf.Sqrt(invLength);
        }

        kQ[0, 2] *= invLength;
        kQ[1, 2] *= invLength;
        kQ[2, 2] *= invLength;

        float m11;
        // This sum is det(kQ). When it is negative, kQ is a reflection, and negating all nine
        // entries turns it into a rotation; that also negates every entry of kR and so of kD,
        // while kU, a ratio of two negated values, keeps its sign.
        if ((kQ[0, 0] * kQ[1, 1] * kQ[2, 2] + kQ[0, 1] * kQ[1, 2] * kQ[2, 0] + kQ[0, 2] * kQ[1, 0] * kQ[2, 1]
             - kQ[0, 2] * kQ[1, 1] * kQ[2, 0] - kQ[0, 1] * kQ[1, 0] * kQ[2, 2] -
             kQ[0, 0] * kQ[1, 2] * kQ[2, 1]) < 0.0)
        {
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    kQ[i, j] = -kQ[i, j];
                }
            }
        }

        // Only the diagonal and upper entries of kR are computed; below the diagonal they are zero
        // up to rounding.
        float[,] kR = new float[3, 3];
        kR[0, 0] = kQ[0, 0] * m[0, 0] + kQ[1, 0] * m[1, 0] + kQ[2, 0] * m[2, 0];
        kR[0, 1] = kQ[0, 0] * m[0, 1] + kQ[1, 0] * m[1, 1] + kQ[2, 0] * m[2, 1];
        kR[1, 1] = kQ[0, 1] * m[0, 1] + kQ[1, 1] * m[1, 1] + kQ[2, 1] * m[2, 1];
        kR[0, 2] = kQ[0, 0] * m[0, 2] + kQ[1, 0] * m[1, 2] + kQ[2, 0] * m[2, 2];
        kR[1, 2] = kQ[0, 1] * m[0, 2] + kQ[1, 1] * m[1, 2] + kQ[2, 1] * m[2, 2];
        kR[2, 2] = kQ[0, 2] * m[0, 2] + kQ[1, 2] * m[1, 2] + kQ[2, 2] * m[2, 2];


        kD.x = kR[0, 0];
        kD.y = kR[1, 1];
        kD.z = kR[2, 2];

        // kU.x and kU.y divide by the X scale and kU.z by the Y scale, so a zero scale there gives
        // infinities or NaN.
        m11 = 1.0f / kD[0];
        kU.x = kR[0, 1] * m11;
        kU.y = kR[0, 2] * m11;
        kU.z = kR[1, 2] / kD[1];

    }

    /// <summary>
    /// A positive trace gives w directly. Otherwise the largest diagonal entry picks which of x, y,
    /// z is computed first, keeping the divisor away from a small root.
    /// </summary>
    public static Quaternion FromRotationMatrix(float[,] kRot)
    {
        Quaternion q = Quaternion.identity;
        float fTrace = kRot[0, 0] + kRot[1, 1] + kRot[2, 2];
        float fRoot;

        if (fTrace > 0.0)
        {

            // For the identity the trace is 3, so fRoot = 2 and w = 1, then fRoot = 0.25 and x, y
            // and z are 0.
            fRoot = Mathf.Sqrt(fTrace + 1.0f);  // 2w
            q.w = 0.5f * fRoot;
            fRoot = 0.5f / fRoot;  // 1/(4w)
            q.x = (kRot[2, 1] - kRot[1, 2]) * fRoot;
            q.y = (kRot[0, 2] - kRot[2, 0]) * fRoot;
            q.z = (kRot[1, 0] - kRot[0, 1]) * fRoot;
        }
        else
        {

            // s_iNext cycles 0 to 1 to 2 to 0, so i, j and k always cover all three axes once.
            int[] s_iNext = { 1, 2, 0 };
            int i = 0;
            if (kRot[1, 1] > kRot[0, 0])
                i = 1;
            if (kRot[2, 2] > kRot[i, i])
                i = 2;
            int j = s_iNext[i];
            int k = s_iNext[j];

            fRoot = Mathf.Sqrt(kRot[i, i] - kRot[j, j] - kRot[k, k] + 1.0f);
            // Wrapping q's three components in ReferenceType objects lets them be written through
            // apkQuat by index; the initial 1, 2, 3 are always overwritten because i, j and k are
            // a permutation of 0, 1, 2.
            ReferenceType<float> rq0 = new ReferenceType<float>(1);
            ReferenceType<float> rq1 = new ReferenceType<float>(2);
            ReferenceType<float> rq2 = new ReferenceType<float>(3);
            ReferenceType<float>[] apkQuat = new ReferenceType<float>[] { rq0, rq1, rq2 };

            // For a 180-degree turn about X (diagonal 1, -1, -1) i = 0 and fRoot = 2, so x = 1;
            // then fRoot = 0.25 and w, y and z come out 0.
            apkQuat[i].Value = 0.5f * fRoot;
            fRoot = 0.5f / fRoot;
            q.w = (kRot[k, j] - kRot[j, k]) * fRoot;
            apkQuat[j].Value = (kRot[j, i] + kRot[i, j]) * fRoot;
            apkQuat[k].Value = (kRot[k, i] + kRot[i, k]) * fRoot;
            q.x = rq0.Value;
            q.y = rq1.Value;
            q.z = rq2.Value;
        }

        return q;
    }

    /// <summary>
    /// A null result or the wrong number of points or fields returns false with the outs zeroed,
    /// but a corner with too few numbers or a non-number throws out of this method, since parsing
    /// is outside the try blocks.
    /// </summary>
    private static bool _givePosition(double textureHeight, ZXing.Result qrScanResult, double[] camcalibFocalParams, double[] camcalibPrincipleOffset,
        double[] camcalibDistortionCoeff, out Vector3 locationVector, out Matrix4x4 qrTransformationMat, double[] objPoints)
    {
        bool matchFound = false;
        double[] objPts = new double[12];
        double[] imgPts = new double[8];
        qrTransformationMat = new Matrix4x4();
        locationVector = Vector3.zero;
        locationVector.Set(0f, 0f, 0f);
        Debug.LogError("Came here");
        if (qrScanResult == null)
        {
            Debug.LogError("QR decode failed");
            return matchFound;
        }

        string text = qrScanResult.Text;


        if (4 != qrScanResult.ResultPoints.Length)
        {
            return matchFound;
        }
        // The text must be four colon-separated corners of three comma-separated numbers, read
        // with the invariant culture: "0,0,0:0.1,0,0:0.1,0.1,0:0,0.1,0" gives objPts 0, 0, 0, 0.1,
        // 0, 0, 0.1, 0.1, 0, 0, 0.1, 0.
        string[] values = text.Trim().Split(':');
        if (values.Length != 4)
        {
            return matchFound;
        }
        for (int i = 0; i < 4; ++i)
        {
            string[] objPoint = values[i].Split(',');
            for (int j = 0; j < 3; ++j)
            {
                // Each number passes through float before being stored, so only float precision
                // reaches the solver.
                objPts[i * 3 + j] = (float)Convert.ToDouble(objPoint[j], CultureInfo.InvariantCulture);
            }

            imgPts[i * 2] = qrScanResult.ResultPoints[i].X;
            // Image Y is flipped to count from the bottom of the texture: with textureHeight 1200,
            // a point at Y = 401.5 becomes 798.5.
            imgPts[i * 2 + 1] = (float)((float)textureHeight - qrScanResult.ResultPoints[i].Y);
        }


        // Packs the intrinsics in the order _solvePnP unpacks them: fx, fy, cx, cy.
        double[] camcalibFocalParam = new double[4];
        camcalibFocalParam[0] = (float)camcalibFocalParams[0];
        camcalibFocalParam[1] = (float)camcalibFocalParams[1];
        camcalibFocalParam[2] = (float)camcalibPrincipleOffset[0];
        camcalibFocalParam[3] = (float)camcalibPrincipleOffset[1];

        double[] rotationMatrix = new double[9];
        double[] translationMatrix = new double[3];
        double[] positionVector = new double[3];
        try
        {
           
            // The caller's objPoints must hold at least twelve values; a shorter array throws
            // here, the outer handler catches it, and matchFound stays false.
            for (int i = 0; i < objPts.Length; i++)
            {
                objPoints[i] = objPts[i];
            }
        // Solver exceptions are shown to the user and leave matchFound false, so the code below
        // treats them like a failed solve.
        try
        {
            matchFound = _solvePnP(camcalibFocalParam, imgPts, objPts, out rotationMatrix, out translationMatrix, out positionVector);
        }
        catch(Exception e)
        {
            MessageBox.ShowError(e.ToString());
            ToastPanel.Toast(e.ToString(), Color.green, 2.0f);
        }

            if (matchFound)
            {
                for (int i = 0; i < 3; ++i)
                {
                    for (int j = 0; j < 3; ++j)
                    {
                        // rotationMatrix is row-major, so entry i * 3 + j lands in row i, column
                        // j, and the translation fills the fourth column.
                        qrTransformationMat[i, j] = (float)rotationMatrix[i * 3 + j];
                    }
                    qrTransformationMat[i, 3] = (float)translationMatrix[i];
                }
                qrTransformationMat[3, 3] = 1;


            }
        }
        catch (Exception e)
        {
            ToastPanel.Toast(e.ToString(), Color.green, 5.0f);
            UnityEngine.Debug.LogError("SolvePNP " + e.ToString());
        }

        if (matchFound)
        {
            // These assignments use the loop's layout, written by field name: rotationMatrix[5]
            // goes to m12 and translationMatrix[1] to m13.
            qrTransformationMat.m00 = (float)rotationMatrix[0];
            qrTransformationMat.m01 = (float)rotationMatrix[1];
            qrTransformationMat.m02 = (float)rotationMatrix[2];

            qrTransformationMat.m10 = (float)rotationMatrix[3];
            qrTransformationMat.m11 = (float)rotationMatrix[4];
            qrTransformationMat.m12 = (float)rotationMatrix[5];

            qrTransformationMat.m20 = (float)rotationMatrix[6];
            qrTransformationMat.m21 = (float)rotationMatrix[7];
            qrTransformationMat.m22 = (float)rotationMatrix[8];

            qrTransformationMat.m03 = (float)translationMatrix[0];
            qrTransformationMat.m13 = (float)translationMatrix[1];
            qrTransformationMat.m23 = (float)translationMatrix[2];

            qrTransformationMat.m30 = 0;
            qrTransformationMat.m31 = 0;
            qrTransformationMat.m32 = 0;
            qrTransformationMat.m33 = 1;

            // positionVector is the solver's -R^T t, reported through locationVector.
            locationVector.Set((float)positionVector[0], (float)positionVector[1], (float)positionVector[2]);
            UnityEngine.Debug.LogError("SolvePNP " + positionVector.ToString());
        }
        else
        {
            ToastPanel.Toast("SolvePNP failed", Color.green, 5.0f);
        }
        
        return matchFound;
    }





    /// <summary>
    /// Fills the caller's arrays in place; each must hold at least two entries.
    /// </summary>
    private static void _getCalibrationParameters(double[] camcalibFocalParams, double[] camcalibPrincipleOffset,
        double[] camcalibDistortionCoeff)
    {
        TangoCameraIntrinsics ccIntrinsics = new TangoCameraIntrinsics();
        VideoOverlayProvider.GetIntrinsics(TangoEnums.TangoCameraId.TANGO_CAMERA_COLOR, ccIntrinsics);
        camcalibFocalParams[0] = ccIntrinsics.fx;
        camcalibFocalParams[1] = ccIntrinsics.fy;

        camcalibPrincipleOffset[0] = ccIntrinsics.cx;
        camcalibPrincipleOffset[1] = ccIntrinsics.cy;

        camcalibDistortionCoeff[0] = ccIntrinsics.distortion0;
        camcalibDistortionCoeff[1] = ccIntrinsics.distortion1;
    }

    /// <summary>
    /// Expects cameraCalib as fx, fy, cx, cy, imagePoints as four (u, v) pairs and worldPoints as
    /// four (x, y, z) triples, and returns P3P's success flag; the rotation comes back flattened
    /// row-major.
    /// </summary>
    public static bool _solvePnP(double[] cameraCalib, double[] imagePoints, double[] worldPoints,
        out double[] rotationMatrix, out double[] translationMatrix, out double[] positionVector)
    {

        double focal_x = cameraCalib[0];
        double focal_y = cameraCalib[1];
        double principal_x = cameraCalib[2];
        double principal_y = cameraCalib[3];

        rotationMatrix = new double[9];
        translationMatrix = new double[3];
        positionVector = new double[3];
        //outputs rotation matrix
        double[,] iterative_R = new double[3, 3];
        P3P p3p_solver = new P3P(focal_x, focal_y, principal_x, principal_y);
        bool successful = false;

        double u1 = imagePoints[0];
        double v1 = imagePoints[1];
        double x1 = worldPoints[0];
        double y1 = worldPoints[1];
        double z1 = worldPoints[2];

        double u2 = imagePoints[2];
        double v2 = imagePoints[3];
        double x2 = worldPoints[3];
        double y2 = worldPoints[4];
        double z2 = worldPoints[5];

        double u3 = imagePoints[4];
        double v3 = imagePoints[5];
        double x3 = worldPoints[6];
        double y3 = worldPoints[7];
        double z3 = worldPoints[8];

        double u4 = imagePoints[6];
        double v4 = imagePoints[7];
        double x4 = worldPoints[9];
        double y4 = worldPoints[10];
        double z4 = worldPoints[11];

        
            successful = p3p_solver.solve(iterative_R, translationMatrix, u1, v1,
                                          x1, y1, z1, u2, v2, x2, y2, z2, u3, v3, x3, y3, z3, u4, v4, x4, y4, z4);
        
        // The position is -R^T t, computed whether or not the solve succeeded; with R the identity
        // and t = (0, 0, 2) it is (0, 0, -2).
        positionVector[0] = -(iterative_R[0, 0] * translationMatrix[0] + iterative_R[1, 0] * translationMatrix[1] + iterative_R[2, 0] * translationMatrix[2]);
        positionVector[1] = -(iterative_R[0, 1] * translationMatrix[0] + iterative_R[1, 1] * translationMatrix[1] + iterative_R[2, 1] * translationMatrix[2]);
        positionVector[2] = -(iterative_R[0, 2] * translationMatrix[0] + iterative_R[1, 2] * translationMatrix[1] + iterative_R[2, 2] * translationMatrix[2]);

        for (int i = 0; i < 3; ++i)
        {
            for (int j = 0; j < 3; ++j)
            {
                rotationMatrix[i * 3 + j] = iterative_R[i, j];
            }
        }


        return successful;
    }

    /// <summary>
    /// Runs _solvePnP on a fixed calibration and four coplanar correspondences (all with y =
    /// -0.622) and returns only its success flag.
    /// </summary>
    public static bool TestSolvePnp()
    {
        double[] cameraCalib = { 2163.3f, 2165.9f, 796.0f, 600.0f };
        double[] worldPoints = { -1.137f, -0.622f, 1.336f, -1.137f, -0.622f, 1.449f, -1.250f, -0.622f, 1.449f, -1.237f, -0.622f, 1.349f };
        double[] imagePoints = { 643.5, 681.5, 636.0, 410.0, 856.5, 401.5, 839.25, 665.5 };
        double[] rotMatrix = new double[9];
        double[] transMatrix = new double[3];
        double[] posMatrix = new double[3];
        return _solvePnP(cameraCalib, imagePoints, worldPoints, out rotMatrix, out transMatrix, out posMatrix);
    }

    /// <summary>
    /// Each component's size comes from a diagonal combination and its sign from an off-diagonal
    /// difference, leaving w non-negative. Mathf.Sign returns 1 for zero, so a zero difference
    /// keeps the positive root; for the identity w = 1 and x, y, z are 0.
    /// </summary>
    public static Quaternion MatrixToRotation(Matrix4x4 m)
    {
        Quaternion q = new Quaternion();
        q.w = Mathf.Sqrt(Mathf.Max(0, 1 + m[0, 0] + m[1, 1] + m[2, 2])) / 2;
        q.x = Mathf.Sqrt(Mathf.Max(0, 1 + m[0, 0] - m[1, 1] - m[2, 2])) / 2;
        q.y = Mathf.Sqrt(Mathf.Max(0, 1 - m[0, 0] + m[1, 1] - m[2, 2])) / 2;
        q.z = Mathf.Sqrt(Mathf.Max(0, 1 - m[0, 0] - m[1, 1] + m[2, 2])) / 2;
        q.x *= Mathf.Sign(q.x * (m[2, 1] - m[1, 2]));
        q.y *= Mathf.Sign(q.y * (m[0, 2] - m[2, 0]));
        q.z *= Mathf.Sign(q.z * (m[1, 0] - m[0, 1]));
        return q;
    }

    /// <summary>
    /// Splits a transform into its translation (the fourth column), its scale and its rotation
    /// (the upper 3x3 as rotation * scale * shear).
    /// </summary>
    public static void decomposition(Matrix4x4 m, out Vector3 position, out Vector3 scale, out Quaternion rotation)
    {
        position = m.GetTranslation();
        float[,] kMatrix = new float[3, 3];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                kMatrix[i, j] = m[i, j];
            }
        }
        float[,] kQ = new float[3, 3];
        Vector3 kShear;
        // The shear from QDUDecomposition is dropped; a mirrored input comes back with negative
        // scale, and kQ is turned into a proper rotation.
        QDUDecomposition(kMatrix, kQ, out scale, out kShear);
        rotation = FromRotationMatrix(kQ);
    }

    /// <summary>
    /// Reads the fourth column, where a TRS matrix keeps its translation.
    /// </summary>
    public static Vector3 GetTranslation(this Matrix4x4 m) {
        var v = m.GetColumn(3);
        return new Vector3(v.x, v.y, v.z);
    }

}

/// <summary>
/// Boxes a struct value in a class so several references can share and change one value;
/// FromRotationMatrix uses it to write quaternion components by index.
/// </summary>
public class ReferenceType<T> where T : struct
{
    public T Value { get; set; }
    public ReferenceType(T value)
    {
        Value = value;
    }
}
