/*
 * Holds the saved record for one model, serialized by Json.NET with every public property included
 * unless it is marked JsonIgnore. Several getters fall back to a derived value while their backing
 * field is unset: scale text from InitialScale, anchor scale from the scale text, open type from
 * download type, origin from open type, and data file path from DownloadManager. Because
 * serialization reads through these getters, the JSON that is written contains the effective
 * values. Preview data comes either from a file on disk or from a memory stream that
 * DownloadPreview fills.
 */
using UnityEngine;
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Brimeto;
using Brimeto.Core;

[JsonObject( MemberSerialization.OptOut )]
public partial class BrunoModelData : IPreviewProvider {

	public enum ModelFileType {
		Unknown,
		Collada,
		KMZ,
		HoloZ,
		HoloZU,
		DAE,
		BSQ,
		SKP,

		PTS,
	}

	//! Source of model - e.g. Warehouse, ValnoTec
	public enum ModelSource {
		Unknown,
		ValnoTec,
		Warehouse,
		BrimetoConnect,
		Collaboration,
		External
	}
	private	string	_id;

	private	string	_displayName;

	/// <summary>
	/// Only NetworkId is set here; everything else keeps type defaults until JSON or the caller
	/// sets it.
	/// </summary>
	public BrunoModelData() {
		NetworkId = -1;
	}

	public BrunoModelData(string id, string dispName, string modelURL, string previewURL, ModelFileType fileType) {
		ID = id;
		DisplayName = dispName;
		DownloadURL = modelURL;
		PreviewURL = previewURL;
		DownloadFileType = fileType;
		// Stays DateTime.MaxValue until MarkOpened stamps the current time.
		LastOpened = DateTime.MaxValue;
		// Stored as text in the current culture's default DateTime format.
		Modified = DateTime.Now.ToString();
		InitialScale = 1f;
		Temporary = false;
		NetworkId = -1;
		LastAnchorOffset = Vector3.zero;
		LastAnchorRotation = Quaternion.identity;
	}

	public string ID {
		get {
			return _id;
		}
		set {
			_id = value;
		}
	}
	public string DisplayName {
		get {
			return _displayName;
		}
		set {
			_displayName = value;
		}
	}
	public string DownloadURL {
		get;
		set;
	}
	public string PreviewURL {
		get;
		set;
	}
	public DateTime LastOpened {
		get;
		set;
	}
	public string Modified {
		get;
		set;
	}
	//! deprecated: migrated to InitialScaleText
	[System.Obsolete("Use InitialScaleText instead")]
	public float InitialScale { get; set; }
	private string _initialScaleText;
	public string InitialScaleText {
		// Only null triggers the fallback; an empty string counts as set and is returned as is.
		get => _initialScaleText ?? ScaleUtils.ScaleFloatToText(InitialScale);
		set => _initialScaleText = value;
	}
	[JsonConverter( typeof( JsonUnityConverter ) )]
	public Vector3 LastAnchorOffset { get; set; }
	[JsonConverter( typeof( JsonUnityConverter ) )]
	public Quaternion LastAnchorRotation { get; set; }
	private string _lastAnchorScale;
	public string LastAnchorScale {
		// As with InitialScaleText, only null falls back, so an empty string is kept.
		get => _lastAnchorScale != null ? _lastAnchorScale : InitialScaleText;
		set => _lastAnchorScale = value;
	}
	public bool Temporary { get; set; }
	[JsonIgnore]
	public float DownloadProgress { get; set; }
	[JsonIgnore]
	public bool DownloadComplete { get; set; }
	[JsonIgnore]
	public bool DownloadCancelled { get; set; }
	//! Networkd ID for this object
	[JsonIgnore]
	public int NetworkId { get; set; }

	private string _internalDataFile;
	[JsonIgnore]
	public string UploadedFileId { get; set; }
	public string InternalDataFile {
		// Unlike the scale fallbacks, an empty string also falls back here to the path computed by
		// DownloadManager.
		get => !string.IsNullOrEmpty(_internalDataFile) ? _internalDataFile : DownloadManager.GetModelDataDownloadFile(this);
		set => _internalDataFile = value;
	}

	[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
	public ModelFileType DownloadFileType { get; set; }
	private ModelFileType _openFileType = ModelFileType.Unknown;
	[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
	public ModelFileType OpenFileType {
		// Storing Unknown, including setting it explicitly, makes the getter report
		// DownloadFileType instead.
		get => _openFileType != ModelFileType.Unknown ? _openFileType : DownloadFileType;
		set => _openFileType = value;
	}

	private ModelSource _origin = ModelSource.Unknown;
	[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
	public ModelSource Origin {
		// When no origin was stored, it is inferred from the open file type; any type not listed
		// counts as ValnoTec.
		get {
			if (_origin == ModelSource.Unknown) {
				switch (OpenFileType) {
				case ModelFileType.Collada:
				case ModelFileType.KMZ:
				case ModelFileType.DAE:
					return ModelSource.Warehouse;
				case ModelFileType.BSQ:
				case ModelFileType.PTS:
					return ModelSource.BrimetoConnect;
				default:
					return ModelSource.ValnoTec;
				}
			} else {
				return _origin;
			}
		}
		set => _origin = value;
	}

	protected System.IO.Stream _previewStream;
	protected GameObject _previewGameObject;
	[JsonIgnore]
	public System.IO.Stream PreviewStream {
		get {
			// Each read reopens the preview file if it exists and overwrites the field; without
			// the file it returns whatever DownloadPreview stored, or null.
			string path = DownloadManager.GetModelDataDownloadPreview( this );
			if (PlatformUtils.DoesFileExist( path )) {
				_previewStream = PlatformUtils.OpenFile( path);
			}
			return _previewStream;
		}
	}
	[JsonIgnore]
	public GameObject PreviewGameObject { get => _previewGameObject; }

	public void MarkOpened() {
		LastOpened = DateTime.Now;
	}

	public string GetDownloadExtension() {
		string ext = string.Empty;
		// HoloZ and HoloZU share ".z"; Unknown and any unlisted value give an empty string.
		switch ( DownloadFileType ) {
		case ModelFileType.Collada:
			return ".zip";
		case ModelFileType.KMZ:
			return ".kmz";
		case ModelFileType.HoloZ:
		case ModelFileType.HoloZU:
			return ".z";
		case ModelFileType.DAE:
			return ".dae";
		case ModelFileType.BSQ:
			return ".bsq";
		case ModelFileType.SKP:
			return ".skp";
		case ModelFileType.PTS:
			return ".pts";
		}

		return ext;
	}

	public override string ToString() {
		return ToJSON().ToString();
	}
	public JObject ToJSON() {
		return JObject.FromObject( this );
	}

	public static ModelFileType GetFileType(string fileType) {
		// Leading and trailing dots are trimmed and the text is lowercased, so ".KMZ" maps to KMZ;
		// fileType must not be null.
		string ft = fileType.Trim(new char[] { '.' }).ToLower();
		switch ( ft ) {
		case "kmz":
			return ModelFileType.KMZ;
		case "collada":
			return ModelFileType.Collada;
		case "z":
			return ModelFileType.HoloZ;
		case "bsq":
			return ModelFileType.BSQ;
		case "dae":
			return ModelFileType.DAE;
		case "skp":
			return ModelFileType.SKP;
		case "pts":
			return ModelFileType.PTS;
		}
		// Any unrecognized text, e.g. "obj", maps to KMZ, and "z" always gives HoloZ, never
		// HoloZU.
		return ModelFileType.KMZ;
	}

	public static BrunoModelData FromJSONString(string json) {
		try {
			return Newtonsoft.Json.JsonConvert.DeserializeObject<BrunoModelData>( json );
		} catch (Exception e) {
			// Any parse failure is logged and the method returns null, so callers must check for
			// null.
			Debug.LogException( e );
		}

		return null;
	}

	public virtual void DownloadPreview( Action<bool> onDone ) {
		string previewFile = DownloadManager.GetModelDataDownloadPreview( this );
		// If the preview file already exists, onDone(true) runs at once and nothing is downloaded.
		if (!PlatformUtils.DoesFileExist( previewFile )) {
			TaskPool.AddTask( () => {
				RestClient client = new RestClient();
				client.SetTimeout( 1000 );
				long size = 0;
				System.IO.Stream ret_stream = null;
				byte[] ret_bytes = null;
				Result result;
				result = client.DownloadFromURL( PreviewURL, out ret_stream, out size, (Func<float, bool>)null);
				if (!result.Failed()) {
					using ( ret_stream ) {
						result = StreamUtils.ReadAsBytes( ret_stream, out ret_bytes );
					}
				}
				if (!result.Failed() && ret_bytes != null ) {
					// The downloaded bytes are kept in memory only; no preview file is written
					// here.
					_previewStream = new MemoryStream( ret_bytes );
				}
				// Reports true only when neither the download nor the read failed.
				onDone( !result.Failed() );
			} );
		} else {
			onDone( true );
		}
	}
}
