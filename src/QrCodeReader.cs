using System;
using System.Collections;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A dialog that reads the text of a QR code seen by the camera (TangoCamFeedReader): it looks at
/// the current frame twice a second and, once a code is read, closes through OK with the text in
/// GetQrText. Cancel closes without a code.
/// </summary>
public class QrCodeReader : DlgBase
{
    public Text m_oLabelInstructions;

    private TangoCamFeedReader m_oFeedReader;
    private readonly ZXing.QrCode.QRCodeReader m_oReader = new ZXing.QrCode.QRCodeReader();
    private string m_sQrText;

    public string GetQrText()
    {
        return m_sQrText;
    }

    public override void Start()
    {
        base.Start();
        m_oFeedReader = FindObjectOfType<TangoCamFeedReader>();
        if (m_oFeedReader == null)
        {
            m_oFeedReader = gameObject.AddComponent<TangoCamFeedReader>();
        }
        m_oFeedReader.enabled = true;
        if (m_oLabelInstructions != null)
        {
            m_oLabelInstructions.text = SM.T("Point the camera at the QR code");
        }
        StartCoroutine(_ProcessFrames());
    }

    private IEnumerator _ProcessFrames()
    {
        for (;;)
        {
            yield return new WaitForSeconds(0.5f);
            string sText = _Decode(m_oFeedReader.currentActiveTexture);
            if (sText != null)
            {
                m_sQrText = sText;
                OnButtonOk();
                yield break;
            }
        }
    }

    /// <summary>The text of the QR code in the frame; null when there is no frame or no code.</summary>
    private string _Decode(Texture2D oFrame)
    {
        if (oFrame == null)
        {
            return null;
        }
        // The texture's rows run from the bottom up; the decoder wants them from the top down.
        Color32[] rgPixels = oFrame.GetPixels32();
        int nWidth = oFrame.width;
        int nHeight = oFrame.height;
        byte[] rgBytes = new byte[nWidth * nHeight * 3];
        for (int y = 0; y < nHeight; y++)
        {
            for (int x = 0; x < nWidth; x++)
            {
                Color32 oPixel = rgPixels[(nHeight - 1 - y) * nWidth + x];
                int i = (y * nWidth + x) * 3;
                rgBytes[i] = oPixel.r;
                rgBytes[i + 1] = oPixel.g;
                rgBytes[i + 2] = oPixel.b;
            }
        }
        ZXing.LuminanceSource oSource = new ZXing.RGBLuminanceSource(rgBytes, nWidth, nHeight, ZXing.RGBLuminanceSource.BitmapFormat.RGB24);
        try
        {
            ZXing.Result oResult = m_oReader.decode(new ZXing.BinaryBitmap(new ZXing.Common.HybridBinarizer(oSource)));
            return oResult == null ? null : oResult.Text;
        }
        catch (ZXing.ReaderException)
        {
            return null;
        }
    }
}
