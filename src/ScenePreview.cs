/*
 * Describes one scene entry for a preview list: an ID, a display name and an optional preview
 * image file that is opened on demand.
 */
using UnityEngine;
using System;
using System.IO;

public class ScenePreview : IPreviewProvider {
		private string _displayName;
		private string _id;
	private string _previewFile;

	public ScenePreview(string id, string dispName, string previewPath) {
		_id = id;
		_displayName = dispName;
		_previewFile = previewPath;
	}

		public string DisplayName {
			get {
				return _displayName;
			}
			set {
				_displayName = value;
			}
		}

		public string ID {
			get {
				return _id;
			}
			set {
			_id = value;
			}
		}

	public string PreviewFile {
		get {
			return _previewFile;
		}
		set {
			_previewFile = value;
		}
	}

	public Stream PreviewStream {
		get {
			// Returns null when no path is set or the file is missing; each read calls OpenFile
			// again.
			if(PreviewFile != null && PlatformUtils.DoesFileExist(PreviewFile)) {
				return PlatformUtils.OpenFile(PreviewFile);
			} else {
				return null;
			}
		}
	}

	public GameObject PreviewGameObject {
		get {
			return null;
		}
	}

	public void DownloadPreview(Action<bool> onDone) {
		// The preview is a local file, so success is reported immediately.
		onDone(true);
	}

	public bool IsImmersive { get; set; }
	public int DefaultOrder { get; set; }
}
