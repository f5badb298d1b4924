/*
 * Acts as a progress panel that shows nothing and only records whether CancelOperation was called;
 * SetProgress ignores its arguments and reports that flag, and this class never raises OnUpdate.
 */
using UnityEngine;
using Brimeto;
using Brimeto.Core;

public delegate void UpdateEventDelegate( object sender, ProgressEventArgs evt = null);

public class DummyProgressPanel : IProgressPanel {
	public event UpdateEventDelegate	OnUpdate;

	private bool _cancel;
	public bool	DidCancel{ get { return _cancel; } }

	public void CancelOperation(){
		_cancel = true;
	}

	public void ClosePanel(){
	}

	public bool SetProgress (string message, float perc)
	{
		return DidCancel;
	}
}
