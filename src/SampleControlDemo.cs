/*
 * A sample dialog: the close button closes the panel and then reports a cancellation to
 * SampleStateManager, and the test button shows an error message box.
 */
using UnityEngine;
using UnityEngine.UI;


public class SampleControlDemo : DlgBase
{
    public SampleControlDemo()
    {
    }

    public override void Start()
    {
        base.Start();
    }

    public override void Update()
    {
        base.Update();
    }

    public void OnButtonClose()
    {
        ClosePanel();
        SampleStateManager.Instance().Notify(SM_INPUT2.OperationCancelled, null);
    }

    public void OnButtonTest()
    {
        MessageBox.ShowError(this, "This is a test.");
    }

    public void OnPinPressed()
    {
        GameObject _pinObject = transform.Find("Control-WindowBackground/Control-Pin").gameObject;
    }

}
