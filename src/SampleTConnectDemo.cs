/*
 * Drives login for the connect demo. Credentials come either from a scanned QR code or from the
 * fixed values in TestLogin. _PerformLogin sends them to BrimetoConnectController and tells the
 * state manager whether login succeeded or was cancelled.
 */
using System;
using UnityEngine;

/// <summary>
/// Main panel
/// </summary>
public class SampleTConnectDemo : PanelBase
{
	public override void Start()
	{
		base.Start();
	}

	public override void Update()
	{
		base.Update();
	}

	public  void QRLogin()
	{
		QrCodeReader oDlg = LoadPanel<QrCodeReader>("Panels/QrCodeReader");
		// The lambda reads oDlg's text only when it is invoked, so it gets whatever was scanned at
		// that point.
		oDlg.ShowModal(this, () =>
			{
				// On OK, read the QrCode
				_OnQrCodeOk(oDlg.GetQrText());
			}, null);
	}

	public void TestLogin()
	{
		_PerformLogin("demo.user@mail.example", "YOUR_API_KEY");
	}


	private void _PerformLogin(string userName, string apiKey)
	{
		try {
			Brimeto.Core.Result result = BrimetoConnectController.Instance().Login(userName, apiKey);
			if (result == Brimeto.Core.Result.Success) {
				SampleStateManager.Instance().Notify(SM_INPUT2.BrimetoConnectAuthenticated, null);
			} else {
				// A failed login is reported as cancelled before the message box shows the result
				// code.
				SampleStateManager.Instance().Notify(SM_INPUT2.OperationCancelled, null);
				MessageBox.ShowError(this, result.ToString ());
			}
		} catch (System.Exception ex) {
			MessageBox.ShowError(this, "Something went wrong. Try again !" + ex.ToString ());
		}
	}

	public void OnButtonClose()
	{
		SampleStateManager.Instance().Notify(SM_INPUT2.ShowStartDemo, null);
		this.ClosePanel ();
	}

	protected void _OnQrCodeOk(string sQrText)
	{
		ToastPanel.Toast("QR Code detected", Color.white, 2.0f).ShowPanel(true);
		try {
			// Expects "user,key". For example, "a,b" gives username a and key b, and text after a
			// second comma is ignored. Text with no comma throws on credentials[1], and the error
			// is shown below.
			string[] credentials = sQrText.Split(','); 
			string username = credentials[0];
			string apikey = credentials[1];
			this._PerformLogin(username, apikey);
		} catch (System.Exception ex) {
			MessageBox.ShowError(this, "Something went wrong. Try again !" + ex.ToString ());
		}
	}
}
