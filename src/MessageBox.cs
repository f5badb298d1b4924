/*
 * Shows a modal message dialog loaded from the "Panels/MessageBox" prefab through DlgBase. The
 * static ShowError overloads build the dialog, set its title, message and button labels, and hide
 * or move buttons depending on which callbacks are given, then call ShowModal. The shorter
 * overloads forward down to the OK-callback overload with null parent and callback. Each full
 * overload clears the toast, logs the message, and on any exception logs only its message.
 */
using UnityEngine;
using UnityEngine.UI;

public class MessageBox : DlgBase {

	public Text oTitleText;
	public Text oMessageText;
	public Text oButtonOKText;
	public Text oButtonCancelText;

	/// <summary>
	/// X position given to the OK button when it is the only remaining confirm button; the Y and Z
	/// values from the prefab are kept.
	/// </summary>
	public float RealignedButtonOKPositionX;

	public MessageBox() : base() {

    }


    public override void Start()
    {
        base.Start();
        // Binds the keyword "OK" to OnButtonOk after the base setup has run.
        AddKeyWord("OK", OnButtonOk);
    }

    public override void ClosePanel()
    {
        base.ClosePanel();
    }

    /// <summary>
    /// Forwards with no parent, which then also forwards with no OK callback, so the OK button is
    /// hidden.
    /// </summary>
    public static new void ShowError(string sError)
    {
        ShowError(null, sError);
    }

    public static new void ShowError(PanelBase oParent, string sError)
    {
        ShowError(oParent, sError, null);
    }

    /// <summary>
    /// If oDialogOk is given, the close button is hidden and OK moves to
    /// RealignedButtonOKPositionX. Without a callback, the OK button is hidden instead.
    /// </summary>
    public static new void ShowError(PanelBase oParent, string sError, DialogOk oDialogOk, string sPositiveText = null, string sTitle = null)
    {
        try
        {
            ToastPanel.ClearToast();
            Debug.Log(sError);
            MessageBox oDialog = CreateDialog<MessageBox>("Panels/MessageBox");
            if (sTitle != null)
            {
                oDialog.oTitleText.resizeTextForBestFit = true;
                oDialog.oTitleText.text = sTitle;
            }

            if(sError != null)
            {
                oDialog.oMessageText.resizeTextForBestFit = true;
                oDialog.oMessageText.text = sError;
            }

            if (oDialogOk != null)
            {
                oDialog.ButtonClose.SetActive(false);
                Vector3 oTempAnchorPosition = oDialog.ButtonOk.GetComponent<RectTransform>().anchoredPosition3D;
                // anchoredPosition3D returns a Vector3 struct copy, so the copy is changed here
                // and then written back.
                oTempAnchorPosition.Set(oDialog.RealignedButtonOKPositionX, oTempAnchorPosition.y, oTempAnchorPosition.z);
                oDialog.ButtonOk.GetComponent<RectTransform>().anchoredPosition3D = oTempAnchorPosition;
                if (sPositiveText != null)
                {
                    oDialog.oButtonOKText.resizeTextForBestFit = true;
                    // An empty label becomes "Ok", while a null label keeps the prefab's text. For
                    // example, "" shows "Ok".
                    if(sPositiveText.Equals(string.Empty))
                    {
                        sPositiveText = "Ok";
                    }
                    oDialog.oButtonOKText.text = sPositiveText;
                }
            }
            else
            {
                oDialog.ButtonOk.SetActive(false);
            }

            oDialog.ShowModal(oParent, oDialogOk, null);
        }
        catch (System.Exception Ex)
        {
            Debug.Log(Ex.Message);
        }
    }

    /// <summary>
    /// Unlike the OK-only overload, this one does not replace an empty label with "Ok". The close
    /// button is hidden whenever either callback is given.
    /// </summary>
    public static new void ShowError(PanelBase oParent, string sError, DialogOk oDialogOk, DialogCancel oDialogCancel, string sPositiveText = null, string sNegativeText = null, string sTitle = null)
    {
        try
        {
            ToastPanel.ClearToast();
            Debug.Log(sError);
            MessageBox oDialog = CreateDialog<MessageBox>("Panels/MessageBox");
            if (sTitle != null)
            {
                oDialog.oTitleText.resizeTextForBestFit = true;
                oDialog.oTitleText.text = sTitle;
            }

            if (sError != null)
            {
                oDialog.oMessageText.resizeTextForBestFit = true;
                oDialog.oMessageText.text = sError;
            }

            if (oDialogOk != null)
            {
                oDialog.ButtonClose.SetActive(false);
                if (sPositiveText != null)
                {
                    oDialog.oButtonOKText.resizeTextForBestFit = true;
                    oDialog.oButtonOKText.text = sPositiveText;
                }
            }
            else
            {
                oDialog.ButtonOk.SetActive(false);
            }

            if (oDialogCancel != null)
            {
                oDialog.ButtonClose.SetActive(false);
                if (sNegativeText != null)
                {
                    oDialog.oButtonCancelText.resizeTextForBestFit = true;
                    oDialog.oButtonCancelText.text = sNegativeText;
                }
            }
            else
            {
                oDialog.ButtonCancel.SetActive(false);
                // For example, with OK given and cancel null, cancel is hidden and OK moves to the
                // realigned X. With both given, both buttons stay at their prefab positions.
                if (oDialogOk != null)
                {
                    Vector3 oTempAnchorPosition = oDialog.ButtonOk.GetComponent<RectTransform>().anchoredPosition3D;
                    oTempAnchorPosition.Set(oDialog.RealignedButtonOKPositionX, oTempAnchorPosition.y, oTempAnchorPosition.z);
                    oDialog.ButtonOk.GetComponent<RectTransform>().anchoredPosition3D = oTempAnchorPosition;
                }
            }

            // Null callbacks match the buttons hidden above.
            oDialog.ShowModal(oParent, oDialogOk, oDialogCancel);
        }
        catch (System.Exception Ex)
        {
            Debug.Log(Ex.Message);
        }
    }

}
