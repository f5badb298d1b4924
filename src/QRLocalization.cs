/*
 * Decodes QR codes from raw image bytes or a Texture2D with ZXing's QRCodeReader and recovers the
 * camera's position from corner coordinates encoded in the code's text. determinePoseFromQR ties
 * the steps together: it takes or loads a texture and decodes it. GivePosition then parses four 3D
 * corners, pairs them with the detected image points (Y measured from the bottom) and solves with
 * PositioningUtils._solvePnP. Start first runs that path on a Resources image with fixed
 * intrinsics and then sets the reader's format hints, kept with the format list as instance state.
 */
using UnityEngine;
using ZXing;
using System.Collections.Generic;
using ZXing.Common;
using ZXing.QrCode;
using System;
using System.Globalization;
using Tango;

public partial class QRLocalization
{
    private List<BarcodeFormat> m_oFormats = new List<BarcodeFormat>();

    protected MultiFormatReader m_oReader = new MultiFormatReader();

    private void Start()
    {
        testQRImage("QRLocalizer/img1", "QRLocalizer/calib");
        // QR_CODE is added only when nothing was added beforehand, for example through AddFormat.
        if (m_oFormats.Count == 0)
        {
            AddFormat(BarcodeFormat.QR_CODE);
        }

        AddFormats(m_oFormats);
    }

    public virtual void AddFormat(BarcodeFormat eFormat)
    {
        m_oFormats.Add(eFormat);
    }

    /// <summary>
    /// Replaces the stored list with the one passed in (in Start, the same list) and gives it to
    /// the reader as its POSSIBLE_FORMATS hint, so later AddFormat calls change the list object
    /// held in the hint dictionary.
    /// </summary>
    protected virtual void AddFormats(List<BarcodeFormat> oFormats)
    {
        m_oFormats = oFormats;

        IDictionary<DecodeHintType, System.Object> hints =
            new Dictionary<DecodeHintType, System.Object>();

        hints.Add(DecodeHintType.POSSIBLE_FORMATS, m_oFormats);

        m_oReader.Hints = hints;
    }

    /// <summary>
    /// Builds a fresh QRCodeReader for each call; HybridBinarizer turns the luminance of imageBytes
    /// into black and white before decoding.
    /// </summary>
    public Result DecodeQR(byte[] imageBytes, int imageWidth, int imageHeight)
    {
        RGBLuminanceSource source = new RGBLuminanceSource(imageBytes, imageWidth, imageHeight);

        HybridBinarizer binarizer = new HybridBinarizer(source);

        BinaryBitmap binarybit = new BinaryBitmap(binarizer);

        QRCodeReader reader = new QRCodeReader();

        Result r = reader.decode(binarybit);

        return r;

    }

    /// <summary>
    /// Parses and solves as PositioningUtils._givePosition does, but the matrix and locationVector
    /// are filled from the solver's arrays whether or not it matched.
    /// </summary>
    public bool GivePosition(double textureHeight, Result qrScanResult, double[] camcalibFocalParams, double[] camcalibPrincipleOffset,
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
        // Requires exactly four colon-separated corners of three numbers each; a corner with fewer
        // numbers or a non-number throws from this method, since parsing is outside the try.
        string[] values = text.Trim().Split(':');
        if (values.Length != 4)
        {
            return matchFound;
        }

        for (int i = 0; i < 4; ++i)
        {
            string[] objPoint = values[i].Split(',');
            for(int j =0; j < 3; ++j)
            {
                objPts[i * 3 + j] = (float) Convert.ToDouble(objPoint[j], CultureInfo.InvariantCulture);
            }

            imgPts[i * 2] = qrScanResult.ResultPoints[i].X;
            // Y counts from the bottom: with textureHeight 1080, Y = 300 becomes 780.
            imgPts[i * 2 + 1] = (float)((float)textureHeight - qrScanResult.ResultPoints[i].Y);
        }


        double[] camcalibFocalParam = new double[4];
        camcalibFocalParam[0] = (float) camcalibFocalParams[0];
        camcalibFocalParam[1] = (float)camcalibFocalParams[1];
        camcalibFocalParam[2] = (float)camcalibPrincipleOffset[0];
        camcalibFocalParam[3] = (float)camcalibPrincipleOffset[1];

        double[] rotationMatrix = new double[9];
        double[] translationMatrix = new double[3];
        double[] positionVector = new double[3];
        try
        {
            for (int i = 0; i < objPts.Length; i++)
            {
                objPoints[i] = objPts[i];
            }
            matchFound = PositioningUtils._solvePnP(camcalibFocalParam, imgPts, objPts, out rotationMatrix, out translationMatrix,out positionVector);

            for (int i = 0; i < 3; ++i)
            {
                for (int j = 0; j < 3; ++j)
                {
                    qrTransformationMat[i, j] = (float)rotationMatrix[i * 3 + j];
                }
                qrTransformationMat[i, 3] = (float)translationMatrix[i];
            }
            qrTransformationMat[3, 3] = 1;

            Matrix4x4 adjustment = Matrix4x4.zero;
            adjustment.m00 = 1.0f;
            adjustment.m11 = -1.0f;
            adjustment.m22 = 1.0f;
            adjustment.m33 = 1.0f;

            // Left-multiplying by diag(1, -1, 1, 1) negates the second row, the Y row of rotation
            // and translation, and the product is then transposed.
            Matrix4x4 mtxFlipYAxis = adjustment * qrTransformationMat;

            qrTransformationMat = mtxFlipYAxis.transpose;
        }
        catch (Exception e)
        {
            ToastPanel.Toast(e.ToString(), Color.green, 5.0f);
            UnityEngine.Debug.LogError("SolvePNP " + e.ToString());
        }

        // Every entry is assigned here, replacing the flipped, transposed matrix, so callers
        // receive R in the upper 3x3, t in the fourth column and 0, 0, 0, 1 in the bottom row.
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

        locationVector.Set((float)positionVector[0], (float)positionVector[1], (float)positionVector[2]);
        UnityEngine.Debug.LogError("SolvePNP " + positionVector.ToString());

        return matchFound;
    }



    public void getCalibrationParameters(double[] camcalibFocalParams, double[] camcalibPrincipleOffset,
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

    public Result decodeQR(Texture2D imgTexture)
    {
        Debug.Log("Texture data: " + imgTexture.width + imgTexture.height);
        // GetRawTextureData returns its own array, replacing this allocation; its length follows
        // the texture's format and is logged next.
        byte[] textureData = new byte[4 * imgTexture.width * imgTexture.height];
        textureData = imgTexture.GetRawTextureData();
        Debug.Log("textureDataSize: " + textureData.Length);
        LuminanceSource luminance = new RGBLuminanceSource(textureData, imgTexture.width, imgTexture.height);
        HybridBinarizer h = new HybridBinarizer(luminance);
        BinaryBitmap binarybit = new BinaryBitmap(h);

        QRCodeReader qrDecoder = new QRCodeReader();
        Result r = qrDecoder.decode(binarybit);
        return r;
    }
    public void testQRImage(string imagePath, string calibPath)
    {
        // Uses a fixed focal length and principal point with zero distortion; the returned status
        // is not kept.
        double[] camcalibFocalParams = { 2101.13708765158, 2095.02535012454 };
        double[] camcalibPrincipleOffset = { 1348.59629267195, 753.288732522778};
        double[] camcalibDistortionCoeff = new double[2];
        Vector3 locationVector;
        bool status = determinePoseFromQR(null, imagePath, camcalibFocalParams, camcalibPrincipleOffset,
                                         camcalibDistortionCoeff, out locationVector);
    }

    /// <summary>
    /// Decodes the QR code in image (with none, in the texture at the Resources path imagePath)
    /// and gives the camera's position in the code's frame; false when no code or no pose is found.
    /// </summary>
    public bool determinePoseFromQR(Texture2D image, string imagePath, double[] camcalibFocalParams, double[] camcalibPrincipleOffset,
        double[] camcalibDistortionCoeff, out Vector3 locationVector)
    {
        locationVector = Vector3.zero;
        if (image == null)
        {
            image = Resources.Load<Texture2D>(imagePath);
        }
        if (image == null)
        {
            return false;
        }
        // A null decode result is treated as no code found.
        Result result = decodeQR(image);
        if (result == null)
        {
            return false;
        }
        Matrix4x4 qrTransformationMat;
        // The texture height lets GivePosition flip image Y; a fresh twelve-element array takes
        // the parsed corners.
        return GivePosition(image.height, result, camcalibFocalParams, camcalibPrincipleOffset, camcalibDistortionCoeff,
            out locationVector, out qrTransformationMat, new double[12]);
    }

    private Vector3 findLocation(Result result, int imgHeight)
    {
        string text = result.Text;
        Vector3 locationVector = new Vector3(0f, 0f, 0f);
        double[] objPts = new double[12];
        double[] imgPts = new double[8];
        if (result.ResultPoints.Length != 4)
        {
            return locationVector;
        }
        string[] values = text.Trim().Split(':');
        // Unlike GivePosition, this requires five colon-separated fields and parses only the first
        // four as corners.
        if (5 != values.Length)
        {
            return locationVector;
        }

        for (int i = 0; i < 4; ++i)
        {
            var objPoint = values[i].Split(',');

            for (int j = 0; j < 3; ++j)
            {
                objPts[i * 3 + j] = (float)Convert.ToDouble(objPoint[j], CultureInfo.InvariantCulture);
            }

            imgPts[i * 2] = result.ResultPoints[i].X;
            imgPts[i * 2 + 1] = imgHeight - result.ResultPoints[i].Y;
        }


        // Fixed intrinsics in the solver's fx, fy, cx, cy order, not read from the camera.
        double[] camcalibFocalParams = { 2163.3, 2165.9, 796.0, 600.0 };

        double[] rotationMatrix = new double[9];
        double[] translationMatrix = new double[3];
        double[] positionVector = new double[3];
        bool matchFound = PositioningUtils._solvePnP(camcalibFocalParams, imgPts, objPts, out rotationMatrix, out translationMatrix,
        out positionVector);
        return locationVector;
    }
}
