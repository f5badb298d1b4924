/*
 * Searches frames from an AR camera feed for a barcode, by default a QR code, and turns a
 * successful decode into a world pose. Start enables the feed and sets the reader's format hints,
 * then starts the _ProcessFrame coroutine. Each cycle of that coroutine waits, refreshes the
 * instruction label and cursor, plays a ping in front of the camera and tries one frame. A decoded
 * pose goes to _OnQrPositionDecoded, which stops polling, fills m_position, m_rotation and m_scale
 * and confirms the dialog. _InitializeCamera and _CleanupCamera switch m_bIsQrCheckEnabled and the
 * feed reader's enabled flag together.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;

public class QRPositionReader : DlgBase
{
	public Text m_oLabelInstrunctions;

	/// <summary>
	/// _BeforeQrCodePoll cycles through these strings, so the label alternates between them on
	/// successive polls.
	/// </summary>
	protected string[] m_oInstructions = { "Searching for QR Code...", "Tap to cancel" };
	public AudioClip m_oAudioClipPing;
	public float m_nLerpTime = 0.1f;

	protected WebCamTexture m_oCamera;
	protected Color32[] m_oImageBufferColor32;
	protected byte[] m_oImageBufferBytes;

	protected bool m_bIsQrCheckEnabled;
	/// <summary>
	/// Grows by one on every poll and is never reset; the modulo in _BeforeQrCodePoll keeps it in
	/// range.
	/// </summary>
	protected int m_nInstructionIndex;

	// Currently decoded QR code contents.
	protected string m_sQrText;
	/// <summary>
	/// Filled by AddFormat before Start; if it is still empty at Start, QR_CODE alone is added.
	/// </summary>
	private List<ZXing.BarcodeFormat> m_oFormats = new List<ZXing.BarcodeFormat>();
	protected ZXing.MultiFormatReader m_oReader = new ZXing.MultiFormatReader();

	private Matrix4x4 m_transformationMatrix;
	protected byte[] m_oImageBufferBytesUndistorted;

	private TangoCamFeedReader _ARFeedReader;

	// The cursor shown at the centre of the view while searching
	public GameObject m_oQrCursor;

	// The pose decoded from the code: where the code's frame lies in the world
	public Vector3 m_position;
	public Quaternion m_rotation;
	public Vector3 m_scale;

	public virtual void AddFormat(ZXing.BarcodeFormat eFormat)
	{
		m_oFormats.Add(eFormat);
	}

	/// <summary>
	/// The list reaches the reader as its POSSIBLE_FORMATS hint, which restricts the symbologies
	/// decodeWithState looks for.
	/// </summary>
	protected virtual void AddFormats(List<ZXing.BarcodeFormat> oFormats)
	{
		m_oFormats = oFormats;
		IDictionary<ZXing.DecodeHintType, System.Object> hints = new Dictionary<ZXing.DecodeHintType, System.Object>();
		hints.Add(ZXing.DecodeHintType.POSSIBLE_FORMATS, m_oFormats);
		m_oReader.Hints = hints;
	}

	public override void Start()
	{
		base.Start();
		PositioningUtils.Initialize();

		if (m_oQrCursor != null) {
			m_oQrCursor.SetActive(false);
		}

		if (m_oLabelInstrunctions != null) {
			m_oLabelInstrunctions.gameObject.SetActive(false);
		}

		AddKeyWord("Cancel", _OnVoiceCancel);

		// Must be found before EnableQrCheck, because enabling and cleanup both set this reader's
		// enabled flag.
		_ARFeedReader = FindObjectOfType<TangoCamFeedReader>();

		// On failure an error box is shown and the panel closes when it is dismissed; the formats,
		// the mesh voice commands and the polling coroutine are then never set up.
		var oResult = EnableQrCheck(true);
		if (oResult.Failed()) {
			MessageBox.ShowError(
				this,
				oResult.m_sError,
				() => { ClosePanel(); }
			);
			return;
		}

		if (m_oFormats.Count == 0) {
			AddFormat(ZXing.BarcodeFormat.QR_CODE);
		}
		AddFormats(m_oFormats);

		AddKeyWord("Mesh ON", _OnVoiceMeshOn);
		AddKeyWord("Mesh OFF", _OnVoiceMeshOff);

		_UpdateCursorPosition();

		_BeforeQrCodePoll();
		// Started by name; StopAllCoroutines in _CleanupCamera is what ends it.
		StartCoroutine("_ProcessFrame");
	}

	public override void OnDestroy()
	{
		base.OnDestroy();

		_CleanupCamera();
	}

	
	/// <summary>
	/// Each poll waits at least 1.5 seconds. While checking is off, the loop only adds a 2 second
	/// wait and then still reaches the poll.
	/// </summary>
	protected virtual IEnumerator _ProcessFrame()
	{
		for (;;)
		{
			if (!m_bIsQrCheckEnabled)
			{
				// Intentional silence.
				yield return new WaitForSeconds(2);
			}

			// Ping the click
			yield return new WaitForSeconds(1.5f);

			_BeforeQrCodePoll();
			// The ping plays 3 units along the normalized camera forward at half volume, so it
			// sounds in front of the user.
			Vector3 position = UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition() + UnitySingleton<UnifiedCamera>.Instance().GetCameraForward().normalized * 3;
			AudioSource.PlayClipAtPoint(m_oAudioClipPing, position, 0.5F);

			_ProcessSingleFrame();
		}
	}

	/// <summary>
	/// Copies the bottom-left Screen.width by Screen.height block of the feed into an RGB24 texture
	/// and writes both images as PNGs to persistentDataPath. Its raw bytes go to ZXing through an
	/// RGBLuminanceSource and a hybrid binarizer. When no code is found it returns
	/// ERROR_FILE_NOT_FOUND, and any exception comes back as a Result instead of being thrown. The
	/// cropped texture is destroyed in finally on every path.
	/// </summary>
	protected virtual Brimeto.Core.Result _ProcessSingleFrame()
	{
		Debug.Log("_ProcessSingleFrame called");
		Texture2D arFeedCroppedTexture = null;
		try
		{
			Texture2D arFeedTexture = null;
			arFeedTexture = _ARFeedReader.currentActiveTexture; //received texture from AR video Feed
			// The feed matrix is read together with the texture and handed to ProcessQRPosition
			// along with the decode result and the cropped height.
			Matrix4x4 arFeedMatrix = _ARFeedReader.m_ssTd; //update the video feed matrix

			arFeedCroppedTexture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
			arFeedCroppedTexture.SetPixels(arFeedTexture.GetPixels(0, 0, Screen.width, Screen.height));
			arFeedCroppedTexture.Apply();
			byte[] arFeedTextureByte = arFeedTexture.EncodeToPNG();
			byte[] arFeedCroppedTextureByte = arFeedCroppedTexture.EncodeToPNG();
			File.WriteAllBytes(Path.Combine(Application.persistentDataPath, "OriginalImage.png"), arFeedTextureByte);
			File.WriteAllBytes(Path.Combine(Application.persistentDataPath, "CroppedImage.png"), arFeedCroppedTextureByte);

			m_oImageBufferBytes = arFeedCroppedTexture.GetRawTextureData();
			ZXing.LuminanceSource source;
			source = new ZXing.RGBLuminanceSource(m_oImageBufferBytes, arFeedCroppedTexture.width, arFeedCroppedTexture.height);
			var binarizer = new ZXing.Common.HybridBinarizer(source);
			var binBitmap = new ZXing.BinaryBitmap(binarizer);
			if (binBitmap != null)
			{
				Debug.Log("BINARY BITAMP  NOT NULL");
			}
			else
			{
				Debug.Log("BINARY BITAMP  NULL");
			}
			ZXing.Result result = m_oReader.decodeWithState(binBitmap);

			if (result == null)
			{
				ToastPanel.Toast("QR Decode FAILURE!", Color.green);
				return new Brimeto.Core.Result(Brimeto.Core.WINERROR.ERROR_FILE_NOT_FOUND, "No code found.");
			}

			Vector3 position, scale;
			Quaternion rotation;
			Matrix4x4 _transformOutput;

			Matrix4x4 matrix = arFeedMatrix;

			//We need to calculate the actual QR code position as world space matrix
			Brimeto.Core.Result oResult = PositioningUtils.ProcessQRPosition(result, arFeedCroppedTexture.height, matrix, out position, out rotation, out scale, out _transformOutput);

			var WriteFile = true;
			if (WriteFile)
			{
				var arfeed = arFeedTexture.EncodeToPNG();
				// The uncropped frame is saved under a name built from the decoded position; for
				// example, position (1.5, 0, 2) gives "1.5,0,2.png".
				File.WriteAllBytes(Path.Combine(Application.persistentDataPath, position.x + "," + position.y + "," + position.z + ".png"), arfeed);
				Debug.LogError("Image saved: " + Application.persistentDataPath);
			}

			// Only a successful ProcessQRPosition ends the search. A failed one falls through to
			// return Success, and the coroutine polls again.
			if (oResult == Brimeto.Core.Result.Success)
			{
				ToastPanel.Toast("QR Decode Success!", Color.green);
				_OnQrPositionDecoded(_transformOutput);
			}
			return Brimeto.Core.Result.Success;
		}
		catch (Exception ex)
		{
			// Just quietly fail.
			return Brimeto.Core.Result.FromException(ex);
		}
		finally
		{
			Destroy(arFeedCroppedTexture);
		}
	}
	
	/// <summary>
	/// Returns Success at once when the flag already matches, so repeated calls neither restart nor
	/// clean up the feed again.
	/// </summary>
	public virtual Brimeto.Core.Result EnableQrCheck(bool bEnable)
	{
		if (m_bIsQrCheckEnabled == bEnable)
		{
			// Nothing to do.
			return Brimeto.Core.Result.Success;
		}

		if (bEnable)
		{
			Debug.Log("EnableQrCheck _InitializeCamera called");
			return _InitializeCamera();
		}

		Debug.Log("EnableQrCheck _CleanupCamera called");
		return _CleanupCamera();
	}

	protected virtual Brimeto.Core.Result _InitializeCamera()
	{
		Debug.Log("_InitializeCamera called");
		try
		{
			// Clearing first also stops every running coroutine, so a caller that re-enables must
			// start _ProcessFrame afterwards, as Start does.
			_CleanupCamera();

			_ARFeedReader.enabled = true;
			m_bIsQrCheckEnabled = true;

			return Brimeto.Core.Result.Success;
		}
		catch (Exception exception)
		{
			Debug.Log("Exception called" + exception.ToString()); 
			return Brimeto.Core.Result.FromException(exception);
		}
	}

	protected virtual Brimeto.Core.Result _CleanupCamera()
	{
		try
		{
			// Ends _ProcessFrame; this cleanup runs from OnDestroy, from ClosePanel and after a
			// successful decode.
			StopAllCoroutines();

			m_oImageBufferColor32 = null;
			m_oImageBufferBytes = null;

			_ARFeedReader.enabled = false;
			m_bIsQrCheckEnabled = false;

			return Brimeto.Core.Result.Success;
		}
		catch (Exception exception)
		{
			return Brimeto.Core.Result.FromException(exception);
		}
	}

	public override void Update()
	{
		base.Update();

		// A select gesture or Escape cancels before the cursor is moved for this frame.
		if (UnitySingleton<InputManager>.Instance().IsSelectDetected() || Input.GetKeyDown(KeyCode.Escape))
		{
			OnButtonCancel();
			return;
		}

		_UpdateCursorPosition();
	}

	// Updates the cursor position to appear at the center of the screen.
	protected virtual void _UpdateCursorPosition()
	{
		// Update the position of the screen to align with the center of the screen.
		var oXForm = UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform();

		var fNearestDistance = Single.MaxValue;
		RaycastHit oHit;

		if (Physics.Raycast(oXForm.position, oXForm.forward, out oHit))
		{
			fNearestDistance = oHit.distance;
		}

		// The cursor sits 0.1 short of the nearest hit along the centre ray, capped at 2 units. A
		// hit at 0.8 places it 0.7 away, and no hit or a far hit places it 1.9 away.
		fNearestDistance = Math.Min(fNearestDistance, 2.0f);

		var oTargetPosition = oXForm.position + oXForm.forward.normalized * (fNearestDistance - 0.1f);
		var oTargetRotation = Quaternion.LookRotation(oXForm.forward);

		TransformUtils.LerpTransform(m_oQrCursor.transform, oTargetPosition, oTargetRotation, 0.3f);

		var fDistance = fNearestDistance * 1.0f;
		// The scale equals the capped distance (0.8 or 2 in those cases), so the cursor keeps
		// about the same apparent size.
		m_oQrCursor.transform.localScale = new Vector3(fDistance, fDistance, fDistance);
	}

	// Set up the panel for polling.
	protected void _BeforeQrCodePoll()
	{
		// The label and cursor, hidden in Start, show from the first poll on.
		m_oLabelInstrunctions.gameObject.SetActive(true);
		m_oQrCursor.SetActive(true);

		// Update the instruction label.
		m_oLabelInstrunctions.text = m_oInstructions[m_nInstructionIndex++ % m_oInstructions.Length];
	}

	public override void ClosePanel()
	{
		base.ClosePanel();
		_CleanupCamera();

		// Also turns off the mesh rendering that the "Mesh ON" voice command can switch on.
		UnitySingleton<SurfaceObserverManager>.Instance().SetRenderModeOff();
	}

	protected void _OnVoiceCancel()
	{
		// Voice callbacks run their work through the UI dispatcher rather than directly inside the
		// callback.
		UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
		{
			OnButtonCancel();
		});
	}

	protected void _OnVoiceMeshOn()
	{
		UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
		{
			UnitySingleton<SurfaceObserverManager>.Instance().SetRenderModeOn();
		});
	}

	protected void _OnVoiceMeshOff()
	{
		UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
		{
			UnitySingleton<SurfaceObserverManager>.Instance().SetRenderModeOff();
		});
	}

	protected virtual void _OnQrPositionDecoded(Matrix4x4 transformOutput)
	{
		// Stops polling and the feed first. It then splits the matrix into position, scale and
		// rotation and stores it before OnButtonOk, so whatever handles the confirmation can read
		// the pose; the out parameters overwrite the fresh values.
		UnitySingleton<UiDispatcher>.Instance().Dispatch(() => {
			_CleanupCamera();
			m_position = new Vector3();
    		m_rotation = new Quaternion();
    		m_scale = new Vector3();
			PositioningUtils.decomposition(transformOutput, out m_position, out m_scale, out m_rotation);
			this.m_transformationMatrix = transformOutput;
			OnButtonOk();
		});
	}
}
