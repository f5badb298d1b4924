/*
 * Runs the local peer's side of a room-sharing protocol: it answers HTTP GET and PUT requests and
 * UDP broadcasts from other peers, and offers client helpers that send those same requests to
 * other hosts. Incoming handlers parse query strings or JSON, check model ids, and reply with a
 * JObject that either carries fields or tells the HTTP layer which raw file or data to send back.
 * Anything that touches scene objects is handed to UiDispatcher for the main thread; the handler
 * usually returns at once with a status that does not wait for that work. Positions and rotations
 * travel as semicolon-separated invariant-culture strings. Coordinates from another room are
 * mapped through its registration reference before they are applied.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Linq;

/// <summary>
/// A singleton that implements HTTPServerDelegate; the HTTP server calls its Process* methods with
/// the request path, query, headers and the sender's host.
/// </summary>
public class BrunoServer : UnitySingleton<BrunoServer>, HTTPServerDelegate
{
	
	/// <summary>
	/// Set once in Start. It tags every outgoing message so that a peer can drop the echo of its
	/// own broadcasts.
	/// </summary>
	string _serverId = null;
	object _lock = new object();
	
	/// <summary>
	/// Until Unity calls Start, ServerId is null, and so are the "serverid" fields sent in replies
	/// and messages.
	/// </summary>
	public void Start()
	{
		_serverId = GetUniqueID("SVR");
	}
	
	public string ServerId
	{
		get
		{
			return _serverId;
		}
	}

	#region GET
	
	/// <summary>
	/// Each case fills ret and falls through to the single return. An unknown path gives
	/// {"Error":"Invalid Request"}. Cases that read queryParams["..."] need that key, because the
	/// Dictionary indexer throws when it is missing.
	/// </summary>
	public JObject ProcessGETMessage(string path, Dictionary<string,string> queryParams, Dictionary<string, string> headers, string fromHost)
	{
		JObject ret = new JObject();

		switch(path)
		{
		case "/isrunning":
				// JObject.Add throws on a duplicate name, so a query parameter that is itself
				// called Status makes this call throw instead of overwriting the field.
				ret.Add("Status", "Running");
				foreach(KeyValuePair<string,string> kvp in queryParams)
					ret.Add(kvp.Key, kvp.Value);
			break;
		case "/model/data":
			{
				// serve the original 
				string modelId = queryParams["modelid"];
				// The id is checked before it is used to build a file path. LoadModelData is only
				// reached with a valid id.
				BrunoModelData md = IsValidModelId(modelId) ? DownloadManager.LoadModelData(modelId) : null;
				if (md == null)
					ret.Add("Error", "Invalid Model ID");
				else
				{
					// Serves the downloaded package when it exists on disk; otherwise it falls
					// back to the extracted inner file recorded in InternalDataFile.
					string useFile = DownloadManager.GetModelDataDownloadFile(md);
					if (!PlatformUtils.DoesFileExist (useFile))
						useFile = md.InternalDataFile;
					ret.Add(HTTPServer.RAW_FILE_KEY, useFile);
				}
				break;
			}
		case "/model/preview":
			{
				// return a thumbnail for this model
				string modelId = queryParams["modelid"];
				BrunoModelData md = IsValidModelId(modelId) ? DownloadManager.LoadModelData(modelId) : null;
				if (md == null)
					ret.Add("Error", "Invalid Model ID");
				else
				{
					// The preview path is returned as-is; this branch does not check that the file
					// exists.
					ret.Add(HTTPServer.RAW_FILE_KEY, DownloadManager.GetModelDataDownloadPreview(md));
					ret.Add(HTTPServer.FORCE_CONTENT_TYPE, "image");
				}
				break;
			}
		case "/model/info":
			{
				string modelId = queryParams["modelid"];
				BrunoModelData md = IsValidModelId(modelId) ? DownloadManager.LoadModelData(modelId) : null;
				if (md == null)
					ret.Add("Error", "Invalid Model ID");
				else
				{
					// Replaces ret completely, so the reply is the model's own JSON with no Status
					// field.
					ret = md.ToJSON();
				}
				break;
			}
		case "/room/image":
			{
				// When there is no JPEG, the reply is an empty object; there is no Error field.
				byte[] img = Singleton<RemoteRegistrationManager>.Instance().JPEG;
				if (img != null)
				{
					string base64 = Convert.ToBase64String (img);
					ret.Add(HTTPServer.RAW_DATA64_KEY, base64);
					ret.Add(HTTPServer.FORCE_CONTENT_TYPE, "image/jpeg");
				}
			}
			break;
		case "/server/info":
			ret.Add("host", UnitySingleton<HTTPServer>.Instance().HostName);
			ret.Add("serverid", _serverId);
			break;
		case "/room/info":
			// The room and model state is read inside a main-thread delegate. ret is only complete
			// if that delegate has run by the time the switch returns it.
			UnitySingleton<UiDispatcher>.Instance().RunOnMainThreadSync(delegate ()
			{
				// When this device has no recorded room owner, it reports itself as the owner.
				ret.Add("owner", new JValue (Singleton<RemoteRegistrationManager>.Instance().RoomOwner ?? _serverId));
				ret.Add("name", Singleton<RoomSettings>.Instance().DefaultRoomName);
				ret.Add("host", UnitySingleton<HTTPServer>.Instance().HostName);
				// The last gaze sent by BroadcastGaze is delivered once: the first /room/info
				// reader receives it and the field is cleared.
				if (_lastGaze != null)
				{
					ret.Add("gaze", _lastGaze);
					_lastGaze = null;
				}
				ret.Add("participants", new JValue(Singleton<RemoteRegistrationManager>.Instance().GetParticipants()));
				ret.Add("serverid", _serverId);
				ret.Add("allowsroaming", new JValue(Singleton<RemoteRegistrationManager>.Instance().AllowRoam));
				ret.Add("reg", Singleton<RemoteRegistrationManager>.Instance().MyRegistrationToJSON());
				ret.Add("roomactive", new JValue(Singleton<RemoteRegistrationManager>.Instance().State == RemoteRegistrationManager.RegistrationState.SessionActive));
				string[] activeModelIds = UnitySingleton<RoomManager>.Instance().GetActiveModelIds();
				// Model fields appear only when a model is active, and only for the first active
				// id. mh.Data can be null, in which case the name, scale and file-type fields are
				// left out.
				if (activeModelIds.Length > 0)
				{
					string modelId = activeModelIds[0];
					var mh = UnitySingleton<RoomManager>.Instance().GetFirstModelHolder(modelId);
					ret.Add("modelid", modelId);
					ret.Add("mode", new JValue(UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ImmersiveMode ? 1 : 0));
					var modelData = mh.Data;
					if (modelData != null)
					{
						ret.Add("modelname", modelData.DisplayName);
						ret.Add("modelinitialscale", modelData.InitialScaleText);
						ret.Add("modelfiletype", modelData.DownloadFileType.ToString());
					}
					ret.Add("modelpos", Vector3ToString(mh.GetModelPosition()));
					ret.Add("modelrot", QuaternionToString(mh.GetModelRotation()));
					ret.Add("modelscale", mh.GetModelScaleText());
					var model = mh.GetModel();
					// Scene and layer data are optional extras. An exception in either block only
					// leaves out "modelscene" or "modellayers", and the rest of the reply is still
					// sent.
					try
					{
						string sceneName = model.GetCurrentSceneName();
						if (!string.IsNullOrEmpty(sceneName))
							ret.Add("modelscene", sceneName);
					}
					catch (Exception) {} // pass
					try
					{
						JObject layersJson = new JObject();
						foreach (string name in model.GetLayerNames())
						{
							layersJson.Add(name, new JValue(model.GetLayerVisibility(name)));
						}
						// An empty layer set is left out rather than sent as {}.
						if (layersJson.Count > 0)
							ret.Add("modellayers", layersJson);
					}
					catch (Exception) {} // pass
				}
			});
			break;
		case "/login": // for logging in (OAuth)
			// The "src" query value is passed on as a URL, and the browser tab is told it can be
			// closed.
			LaunchURLManager.OnURL(queryParams["src"]);
			ret.Add("Success", "You may close this tab and return to the application");
			break;
		default:
			ret.Add("Error", "Invalid Request");
			break;
		}

		return ret;
	}

	#endregion
	#region POST

	/// <summary>
	/// No POST endpoints exist; every path receives the Invalid Request error.
	/// </summary>
	public JObject ProcessPOSTMessage(string path, Dictionary<string,string> queryParams, Dictionary<string, string> headers, Stream entityData, string fromHost)
	{
		JObject ret = new JObject();
		
		switch(path)
		{
		// nothing for now
			
		default:
			ret.Add("Error", "Invalid Request");
			break;
		}
		
		return ret;
	}

	#endregion
	#region PUT

	/// <summary>
	/// Each PUT path matches one Put* client helper below, which sends these same query names.
	/// Boolean flags accept "1", and for some of them also "true"; any other value counts as false.
	/// </summary>
	public JObject ProcessPUTMessage(string path, Dictionary<string,string> queryParams, Dictionary<string, string> headers, Stream entityData, string fromHost)
	{
		JObject ret = new JObject();
		
		switch(path)
		{
		case "/room/vr":
			// Times are parsed with the invariant culture, so "0.5" is read the same way whatever
			// the device locale is.
			ret = SetVRMode(queryParams["modelid"], queryParams["active"] == "1" || queryParams["active"] == "true", float.Parse(queryParams["transitiontime"], CultureInfo.InvariantCulture));
			break;
		case "/room/presenter":
			ret = SetPresenter(queryParams["ispresenter"] == "1");
			break;
		case "/room/roam":
			ret = SetRoomRoam(fromHost, queryParams["allowroam"] == "1");
			break;
		case "/room/gaze":
			ret = SetRoomGazes(fromHost, entityData);
			break;
		case "/model/layer":
			ret = SetModelLayer(queryParams["modelid"], queryParams["layername"], queryParams["visible"] == "1" || queryParams["visible"] == "true");
			break;
		case "/model/scene":
			// "newmode" "1" selects ImmersiveMode and any other value selects ExploreMode. pos and
			// rot use the semicolon formats from Vector3FromString and QuaternionFromString.
			ret = SetModelScene(fromHost, queryParams["modelid"], queryParams["scenename"], Vector3FromString(queryParams["pos"]), QuaternionFromString(queryParams["rot"]), 
				queryParams["scale"], queryParams["newmode"] == "1" ? RoomManager.RoomMode.ImmersiveMode : RoomManager.RoomMode.ExploreMode, float.Parse(queryParams["transitiontime"], CultureInfo.InvariantCulture));
			break;
		case "/model/datastarted":
			ret = SetModelDataStarted(queryParams["modelid"]);
			break;
		case "/model/data":
			// When "initialscaletext" is missing, the text is built from the numeric
			// "initialscale". For example, "0.01" gives 1/0.01 = 100, so the text is "1:100".
			ret = SetModelData(queryParams["modelid"], queryParams["modelname"], queryParams["filetype"], 
				queryParams.ContainsKey("initialscaletext") ? queryParams["initialscaletext"] : "1:" + (1.0f / float.Parse (queryParams["initialscale"], CultureInfo.InvariantCulture)).ToString(),
				entityData);
			break;
		case "/model/preview":
			ret = SetModelPreview(queryParams["modelid"], entityData);
			break;
		default:
			ret.Add("Error", "Invalid Request");
			break;
		}
		
		return ret;
	}

	#endregion
	#region UDP

	/// <summary>
	/// Only "discover" produces a reply. Gaze and model updates are applied locally and return
	/// null, and so does any unknown msg. message must contain "msg", or the Value call fails.
	/// </summary>
	public JObject ProcessUDPMessage(JObject message, string fromHost)
	{
		JObject retMessage = null;

		string msg = message["msg"].Value<string>();
		switch (msg)
		{
		case "discover":
			{
				retMessage = new JObject();
				retMessage.Add("msg", "host");
				retMessage.Add("serverid", _serverId);
				retMessage.Add("host", UnitySingleton<HTTPServer>.Instance().HostName);
			}
			break;
		case "gaze":
			SetRoomGaze(message, fromHost);
			break;
		// Model updates are ignored when they come from this server, and also when no shared
		// session is active.
		case "modelupdate":
			{
				string serverId = message["serverid"].Value<string>();
				if (serverId == _serverId)
					return null;
				if (Singleton<RemoteRegistrationManager>.Instance().State != RemoteRegistrationManager.RegistrationState.SessionActive)
					return null;
				RemoteRegistrationManager.RoomRegistration refReg = new RemoteRegistrationManager.RoomRegistration(message["ref"] as JObject);
				string modelId = message["modelid"].Value<string>();
				Vector3 pos = Vector3FromString(message["modelpos"].Value<string>());
				Quaternion rot = QuaternionFromString(message["modelrot"].Value<string>());
				string scale = message["modelscale"].Value<string>();
				// The sender's position and rotation are in the sender's frame; the "ref"
				// registration carried in the message maps them into this room's frame.
				pos = Singleton<RemoteRegistrationManager>.Instance().GetLocalPoint(pos, refReg);
				rot = Singleton<RemoteRegistrationManager>.Instance().GetLocalRotation(rot, refReg);
				try
				{
					// Every holder of the model is moved, not just the first one. The move runs
					// later on the main thread, using the converted values captured here.
					var models = UnitySingleton<RoomManager>.Instance().GetModelHolders(modelId);
					if (models != null)
						UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate {
							models.ForEach(mh => mh.SetModelPosition(pos, rot, scale));
						});
				}
				catch (Exception) {} // pass
			}
			break;
		default:
			break;
		}

		return retMessage;
	}
	
	#endregion
	#region more requests
	
	/// <summary>
	/// Reads "origin" and "dir" written by RayToJson. The Ray constructor normalises the direction.
	/// </summary>
	public static Ray RayFromJson(JObject rayJson)
	{
		return new Ray(Vector3FromString(rayJson["origin"].Value<string>()), Vector3FromString(rayJson["dir"].Value<string>()));
	}
	
	public static JObject RayToJson(Ray ray)
	{
		JObject ret = new JObject();
		ret.Add("origin", Vector3ToString(ray.origin));
		ret.Add("dir", Vector3ToString(ray.direction));
		return ret;
	}
	
	/// <summary>
	/// Parses "x;y[;z]" with the invariant culture. "1.5;2;3" gives (1.5,2,3), "1;2" gives (1,2,0),
	/// and "7" gives Vector3.zero. A token that is not a number makes float.Parse throw.
	/// </summary>
	public static Vector3 Vector3FromString(string s)
	{
		string [] toks = s.Split(';');
		if (toks.Length < 2)
			return Vector3.zero;
		
		float x = float.Parse(toks[0], CultureInfo.InvariantCulture);
		float y = float.Parse(toks[1], CultureInfo.InvariantCulture);
		float z = 0;
		if (toks.Length >= 3)
			z = float.Parse(toks[2], CultureInfo.InvariantCulture);
		
		return new Vector3(x, y, z);
	}
	
	/// <summary>
	/// Writes the format that Vector3FromString reads. Invariant culture keeps '.' as the decimal
	/// point, so ';' stays the only separator.
	/// </summary>
	public static string Vector3ToString(Vector3 v)
	{
		return String.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", v.x, v.y, v.z);
	}
	
	/// <summary>
	/// Needs four tokens "x;y;z;w". With fewer, it returns the identity rotation instead of
	/// throwing.
	/// </summary>
	public static Quaternion QuaternionFromString(string s)
	{
		string [] toks = s.Split(';');
		if (toks.Length < 4)
			return Quaternion.identity;

		float x = float.Parse(toks[0], CultureInfo.InvariantCulture);
		float y = float.Parse(toks[1], CultureInfo.InvariantCulture);
		float z = float.Parse(toks[2], CultureInfo.InvariantCulture);
		float w = float.Parse(toks[3], CultureInfo.InvariantCulture);
		
		return new Quaternion(x, y, z, w);
	}
	
	public static string QuaternionToString(Quaternion q)
	{
		return String.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3}", q.x, q.y, q.z, q.w);
	}
	
	#endregion
	#region local handling
	
	/// <summary>
	/// Model ids become file and folder names, so an id must be non-empty, must not be "." or "..",
	/// and must contain no character that is invalid in a file name. '/' is in that set, so "../x"
	/// is rejected.
	/// </summary>
	static bool IsValidModelId(string modelId)
	{
		return !string.IsNullOrEmpty(modelId) && modelId != "." && modelId != ".."
			&& modelId.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
	}
	
	/// <summary>
	/// Only a non-empty check is done here, because the id is used only to find a loaded holder.
	/// "Reloading" reports whether a model with this id is currently in the room.
	/// </summary>
	JObject SetModelDataStarted(string modelId)
	{
		JObject ret = new JObject();
		if (modelId == null || modelId.Length == 0)
			ret.Add("Error", "Invalid modelid");
		else
		{
			ModelHolder mh = UnitySingleton<RoomManager>.Instance().GetFirstModelHolder(modelId);
			if (mh != null)
			{
				UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate {
					StatusPanelManager.Toast(SM.T("ValnoTec is updating this model"), Color.white, 2);
				});
				ret.Add("Reloading", true);
			}
			else
			{
				ret.Add("Reloading", false);
			}
			ret.Add("Status", "Success");
		}
		return ret;
	}
	
	/// <summary>
	/// The order matters. The record is saved and the upload is written to disk, then the file is
	/// checked or unpacked, and the record is saved again with the inner file and its type.
	/// </summary>
	JObject SetModelData(string modelId, string dispName, string fileType, string initialScale, Stream data)
	{
		JObject ret = new JObject();
		if (!IsValidModelId(modelId))
			ret.Add("Error", "Invalid modelid");
		else
		{
			Debug.Log("Updating model " + modelId);
			BrunoModelData md = new BrunoModelData(modelId, dispName, string.Empty, string.Empty, BrunoModelData.GetFileType(fileType));
			md.InitialScaleText = initialScale;
			
			string destFile = DownloadManager.GetModelDataDownloadFile(md);
			PlatformUtils.CreateFolder (Path.GetDirectoryName(destFile));
			
			md.Origin = BrunoModelData.ModelSource.ValnoTec;
			// This first save stores the record before the data file is written. DeleteModel can
			// then remove it if the upload turns out to be invalid.
			DownloadManager.SaveModelData(md);
			using (Stream destStream = PlatformUtils.CreateFile(destFile))
			{
				StreamUtils.CopyStream(data, destStream);
			}
			
			// determine if we need to find an inner file
			bool fileValid = false;
			// Collada, KMZ and HoloZ uploads are archives. The first inner file with the wanted
			// extension becomes the file to open. Other types are used directly as uploaded.
			switch (md.DownloadFileType)
			{
			case BrunoModelData.ModelFileType.Collada:
			case BrunoModelData.ModelFileType.KMZ:
				// find the first .dae file and unzip it
				// start extraction
				UnityUtils.StartCoroutineSync(ColladaLoader.ExtractAndFindFile(destFile, ".dae", delegate(string daeFile)
				                                                               {
					if (daeFile == null)
					{
						fileValid = false;
						return;
					}
					fileValid = true;
					md.InternalDataFile = daeFile;
					md.OpenFileType = BrunoModelData.ModelFileType.DAE;
				}));
				break;
			case BrunoModelData.ModelFileType.HoloZ:
				// find the first .z file and unzip it
				// start extraction
				UnityUtils.StartCoroutineSync(ColladaLoader.ExtractAndFindFile(destFile, ".z", delegate(string daeFile)
				                                                               {
					if (daeFile == null)
					{
						fileValid = false;
						return;
					}
					fileValid = true;
					md.InternalDataFile = daeFile;
					md.OpenFileType = BrunoModelData.ModelFileType.HoloZU;
				}));
				break;
			default:
				fileValid = true;
				break;
			}
			
			// An archive with no matching inner file removes the saved model and returns an error
			// instead of Success.
			if (!fileValid)
			{
				DownloadManager.DeleteModel(md);
				ret.Add("Error", "Invalid file");
				return ret;
			}
			
			// Saved again so that the InternalDataFile and OpenFileType set in the callback are
			// stored.
			DownloadManager.SaveModelData(md);
			
			// When the model is on screen, a joined non-host is only told about it, while anyone
			// else is asked whether to reload. A model that is not shown is announced as new.
			UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate {
				if (UnitySingleton<RoomManager>.Instance().HasActiveModel(md))
				{
					if (UnitySingleton<BrunoCollaborationManager>.Instance().IsJoined && !UnitySingleton<BrunoCollaborationManager>.Instance().isHost())
					{
						StatusPanelManager.Toast(SM.T("Model has been updated, but you are not the host. Model will not be reloaded."), Color.white, 2);
					}
					else
					{
						MessageBoxPanel.ShowYesNo(null, 
						                          SM.T("This model has been updated from ValnoTec. Do you want to reload?"),
						                          delegate ()
						{
							UnitySingleton<RoomManager>.Instance().UpdateModel(md);
						}, null);
					}
				}
				else
				{
					// tell the local library that a new model is available
					StatusPanelManager.Toast(SM.T("New model available.", "A new model has been uploaded to this device"), Color.white, 2);
					// The library tabs are not under this object: every root object is told.
					foreach (GameObject root in FindObjectsOfType<GameObject>().Where(go => go.transform.parent == null))
						root.BroadcastMessage("ModelAvailable", md, SendMessageOptions.DontRequireReceiver);
				}
			});
			ret.Add("Status", "Success");
		}
		return ret;
	}
	
	/// <summary>
	/// A preview can only be attached to a model whose record is already on this device; otherwise
	/// the reply is "Model not available".
	/// </summary>
	JObject SetModelPreview(string modelId, Stream data)
	{
		JObject ret = new JObject();
		if (!IsValidModelId(modelId))
			ret.Add("Error", "Invalid modelid");
		else
		{
			try
			{
				Debug.Log("Updating preview " + modelId);
				// load the model definition from local storage
				BrunoModelData md = DownloadManager.LoadModelData(modelId);
				if (md == null)
				{
					ret.Add("Error", "Model not available");
					return ret;
				}
				
				// destination
				string destFile = DownloadManager.GetModelDataDownloadPreview(md);
				PlatformUtils.CreateFolder (Path.GetDirectoryName(destFile));
				// The reply includes the path the preview was written to and the model's JSON,
				// together with Status.
				ret.Add("destfile", destFile);
				ret.Add ("modeldata", md.ToJSON());
				using (Stream destStream = PlatformUtils.CreateFile(destFile))
				{
					StreamUtils.CopyStream(data, destStream);
				}
				UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate {
					foreach (GameObject root in FindObjectsOfType<GameObject>().Where(go => go.transform.parent == null))
						root.BroadcastMessage("PreviewAvailable", md, SendMessageOptions.DontRequireReceiver);
				});
				ret.Add("Status", "Success");
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				ret.Add("Error", e.Message);
			}
		}
		return ret;
	}

	/// <summary>
	/// The caller's host must match a known remote room, because the pose is given in that room's
	/// frame and is converted through its Reference.
	/// </summary>
	JObject SetModelScene(string fromHost, string modelId, string sceneName, Vector3 modelPos, Quaternion modelRot, 
	                      string modelScale, RoomManager.RoomMode newMode, float transitionTime)
	{
		JObject ret = new JObject();
		var remoteRoom = Singleton<RemoteRegistrationManager>.Instance().FindRemoteRoomByHost(fromHost);
		if (modelId == null || modelId.Length == 0)
			ret.Add("Error", "Invalid modelid");
		else if (remoteRoom == null)
			ret.Add("Error", "Unknown remote room");
		else
		{
			var mhs = UnitySingleton<RoomManager>.Instance().GetModelHolders(modelId);
			if (mhs == null || mhs.Count == 0)
				ret.Add("Error", "Model not loaded");
			else
			{
				UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate ()
				{
					// Only the first holder is changed. The scene switch, mode transition and pose
					// transitions all use the same transitionTime, so they run together.
					var mh = mhs[0];
					mh.GetModel().ShowScene(sceneName, newMode == RoomManager.RoomMode.ImmersiveMode, transitionTime);
					UnitySingleton<RoomManager>.Instance().TransitionToRoomMode(mh, newMode, transitionTime);
					mh.TransitionModelPosition(Singleton<RemoteRegistrationManager>.Instance().GetLocalPoint(modelPos, remoteRoom.Reference), transitionTime);
					mh.TransitionModelRotation(Singleton<RemoteRegistrationManager>.Instance().GetLocalRotation(modelRot, remoteRoom.Reference), transitionTime);
					mh.TransitionModelScale(modelScale, transitionTime);
				});
				ret.Add("Status", "Success");
			}
		}
		
		return ret;
	}
	
	/// <summary>
	/// A toast appears only when the presenter role changes. The new value is always stored, even
	/// when it is unchanged.
	/// </summary>
	JObject SetPresenter(bool isPresenter)
	{
		JObject ret = new JObject();
		ret.Add("Status", "Success");
		
		// notify if it's different
		if (!isPresenter && Singleton<RemoteRegistrationManager>.Instance().IsRoomPresenter)
		{
			UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate {
				ToastPanel.Toast(SM.T("You are no longer the presenter"), Color.white, 3);
			});
		}
		if (isPresenter && !Singleton<RemoteRegistrationManager>.Instance().IsRoomPresenter)
		{
			UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate {
				ToastPanel.Toast(SM.T("You are now the presenter"), Color.white, 3);
			});
		}
		Singleton<RemoteRegistrationManager>.Instance().SetIsRoomPresenter(isPresenter);
		return ret;
	}
	
	JObject SetRoomRoam(string fromHost, bool allowRoam)
	{
		JObject ret = new JObject();
		ret.Add("Status", "Success");
		
		// When roaming is switched off, the sending participant's info is refreshed first. The
		// first model holder then jumps to that participant's position. The callback's success
		// flag is not checked.
		if (!allowRoam && Singleton<RemoteRegistrationManager>.Instance().AllowRoam)
		{
			var pi = Singleton<RemoteRegistrationManager>.Instance().GetParticipantByHost(fromHost);
			if (pi != null)
			{
				pi.UpdateInfo(delegate (bool success)
				{
					UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate ()
					{
						var mh = UnitySingleton<RoomManager>.Instance().GetFirstModelHolder();
						if (mh != null)
							mh.JumpToUser(pi);
						ToastPanel.Toast(SM.T("You have been recalled to the presenter", "You are being moved to where the presenter is"), Color.white, 3);
					});
				});
			}
		}
		
		if (allowRoam && !Singleton<RemoteRegistrationManager>.Instance().AllowRoam)
		{
			UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate {
				ToastPanel.Toast(SM.T("You may now roam freely", "You can now walk around and browse the model"), Color.white, 3);
			});
		}
		// Stored with notify set to true, whether or not the value changed.
		Singleton<RemoteRegistrationManager>.Instance().SetAllowRoam(allowRoam, true /*notify*/);
		return ret;
	}
	
	/// <summary>
	/// The visibility change is applied to the first holder on the main thread. Success means it
	/// was queued, not that the layer exists.
	/// </summary>
	JObject SetModelLayer(string modelId, string layerName, bool isVisible)
	{
		JObject ret = new JObject();
		if (modelId == null || modelId.Length == 0)
			ret.Add("Error", "Invalid modelid");
		else
		{
			var mhs = UnitySingleton<RoomManager>.Instance().GetModelHolders(modelId);
			if (mhs == null || mhs.Count == 0)
				ret.Add("Error", "Model not loaded");
			else
			{
				UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate () {
					var mh = mhs[0];
					mh.GetModel().SetLayerVisibility(layerName, isVisible);
				});
				ret.Add("Status", "Success");
			}
		}
		return ret;
	}
	
	/// <summary>
	/// Entering VR uses the first holder of the model. Leaving VR does not depend on which model is
	/// named, but the model must still be loaded.
	/// </summary>
	JObject SetVRMode(string modelId, bool isVR, float transitionTime)
	{
		JObject ret = new JObject();
		if (modelId == null || modelId.Length == 0)
			ret.Add("Error", "Invalid modelid");
		else
		{
			var mhs = UnitySingleton<RoomManager>.Instance().GetModelHolders(modelId);
			if (mhs == null || mhs.Count == 0)
				ret.Add("Error", "Model not loaded");
			else
			{
				UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate ()
				                                     {
					if (isVR)
						UnitySingleton<RoomManager>.Instance().StartVRMode(mhs[0], transitionTime, true);
					else
						UnitySingleton<RoomManager>.Instance().LeaveVRMode(transitionTime, true);
				});
				ret.Add("Status", "Success");
			}
		}
		return ret;
	}
	
	/// <summary>
	/// Expects a UTF-8 body like {"gazes":[{...},...]} and passes each item to SetRoomGaze. Parse
	/// errors are logged, and the method always returns null, whether it succeeds or fails.
	/// </summary>
	JObject SetRoomGazes(string fromHost, Stream entityData)
	{
		string gazesStr = null;
		if (StreamUtils.ReadAsUTF8String(entityData, out gazesStr).Failed())
			return null;
		try
		{
			var obj = JObject.Parse(gazesStr);
			var lst = obj["gazes"] as JArray;
			foreach(var item in lst)
			{
				var gazeMessage = item as JObject;
				SetRoomGaze(gazeMessage, fromHost);
			}
		}
		catch (Exception e)
		{
			Debug.LogException(e);
		}
		return null;
	}
	
	/// <summary>
	/// Also used for UDP "gaze" messages. An entry that is null or comes from this server's own id
	/// is ignored.
	/// </summary>
	JObject SetRoomGaze(JObject message, string fromHost)
	{
		if (message == null)
			return null;
		string serverId = message["serverid"].Value<string>();
		if (serverId == _serverId)
			return null;
		
		// A gaze sent by its own room's owner tells this device where that remote room is, so the
		// room is recorded against the sender's host.
		string roomOwner = message["owner"].Value<string>();
		if (roomOwner == serverId)
			Singleton<RemoteRegistrationManager>.Instance().UpdateRemoteRoom(serverId, fromHost);
		
		// Only gazes that belong to this device's room are used: the owner must be this server or
		// the owner this device has joined.
		if (roomOwner != _serverId && roomOwner != Singleton<RemoteRegistrationManager>.Instance().RoomOwner)
		{
			// not a local broadcast to begin with
			return null;
		}
		
		var ray = RayFromJson(message["ray"] as JObject);
		string modelId = message["modelref"].Value<string>();
		string avatar = message["avatar"].Value<string>();
		
		bool isRemote = message["remote"].Value<bool>();
		bool hideAvatar = message["hideavatar"].Value<bool>();
		string userName = message["username"].Value<string>();
		string remoteModelScale = message["scale"].Value<string>();
		// "time" is the frameCount of the sender when it built the message (see BuildGazeJSON).
		int remoteTimeStamp = message["time"].Value<int>();
		// Gazes for a model that is not loaded are dropped. When a participant is seen for the
		// first time, a "has joined" toast is shown.
		UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate {
			var mh = UnitySingleton<RoomManager>.Instance().GetFirstModelHolder(modelId);
			if (mh != null)
			{
				var isNew = Singleton<RemoteRegistrationManager>.Instance().UpdateRoomParticipant(serverId, fromHost, ray, mh, avatar, userName, hideAvatar, isRemote, remoteModelScale, remoteTimeStamp);
				if (isNew)
				{
					ToastPanel.Toast(String.Format(SM.T("{0} has joined", "The placeholder is a username that has now joined the session"), userName), Color.white, 3);
				}
			}
		});
		
		return null;
	}

	#endregion
	#region further room/client stuff

	/// <summary>
	/// Gives the prefix, a dash and two hex numbers. X4 pads to at least four digits, so Next()=255
	/// becomes "00FF", and larger values can take up to eight digits.
	/// </summary>
	public static string GetUniqueID(string prefix = "BMS")
	{
		string id = prefix + "-";
		System.Random rnd = new System.Random();
		id += rnd.Next().ToString("X4") + "-" + rnd.Next().ToString("X4");
		return id;
	}
	
	public static string GetBrunoURL(string host, string endPoint, params KeyValuePair<string, string> [] options)
	{
		string url = "http://" + host + ":" + UnitySingleton<HTTPServer>.Instance().ServicePort + endPoint + "?t=" + DateTime.Now.Ticks.ToString();
		foreach (KeyValuePair<string, string> opt in options)
			url += "&" + Uri.EscapeDataString(opt.Key) + "=" + Uri.EscapeDataString(opt.Value) + "&";
		return url;
	}
	
	/// <summary>
	/// Set by BroadcastGaze and read once by the /room/info handler, which clears it.
	/// </summary>
	JObject _lastGaze = null;
	
	/// <summary>
	/// Broadcast this client's current gaze.
	/// </summary>
	public void BroadcastGaze(Ray gaze, string modelRefId, string modelScale, string useServerId = null)
	{
		// The avatar and user name come from the local RoomSettings, and the message is kept for
		// /room/info before it is sent by UDP.
		JObject message = BuildGazeJSON(gaze, modelRefId, modelScale, useServerId, Singleton<RoomSettings>.Instance().Avatar, Singleton<RoomSettings>.Instance().DefaultUserName);
		_lastGaze = message;
		UnitySingleton<HTTPServer>.Instance().BroadcastUDP(message);
	}

	/// <summary>
	/// useServerId lets this device relay another user's gaze under that user's id. When it is
	/// null, the message uses this server's id.
	/// </summary>
	public JObject BuildGazeJSON(Ray gaze, string modelRefId, string modelScale, string useServerId, string avatar, string userName)
	{
		JObject message = new JObject();
		message.Add("msg", "gaze");
		message.Add("serverid", useServerId ?? _serverId);
		message.Add("modelref", modelRefId);
		message.Add("ray", RayToJson(gaze));
		message.Add("owner", new JValue(Singleton<RemoteRegistrationManager>.Instance().RoomOwner ?? _serverId));
		// The flags depend only on whether useServerId was given. A null value means hideavatar is
		// true and remote is false; a given value reverses both.
		message.Add("hideavatar", new JValue(useServerId == null));
		message.Add("remote", new JValue(useServerId != null));
		message.Add("avatar", avatar);
		message.Add("username", userName);
		message.Add ("scale", modelScale);
		// frameCount is a per-process counter, so it can only be compared with other messages from
		// the same sender.
		message.Add("time", new JValue(Time.frameCount));
		return message;
	}

	/// <summary>
	/// The UDP "modelupdate" case above reads this message. It includes the registration reference
	/// so that the receiver can map the pose into its own room.
	/// </summary>
	public void BroadcastModelUpdate(ModelHolder mh, RemoteRegistrationManager.RoomRegistration reg)
	{
		JObject message = new JObject();
		message.Add("msg", "modelupdate");
		message.Add("serverid", _serverId);
		message.Add("ref", reg.ToJSON());
		string id = mh.GetModel().ModelID;
		message.Add("modelid", id);
		message.Add("modelpos", Vector3ToString(mh.GetModelPosition()));
		message.Add("modelrot", QuaternionToString(mh.GetModelRotation()));
		// mh must be a BrunoModelHolder, because the cast is made without a check.
		message.Add ("modelscale", (mh as BrunoModelHolder).GetModelScaleText());
		UnitySingleton<HTTPServer>.Instance().BroadcastUDP(message);
	}
	
	/// <summary>
	/// The request runs on TaskPool with a 2000 timeout. result gets null on failure and is called
	/// from inside the task, not on the main thread.
	/// </summary>
	public void GetRoomInfo(string host, Action<JObject> result)
	{
		TaskPool.AddTask(delegate {
			RestClient rc = new RestClient();
			rc.SetTimeout(2000);
			JObject ret;
			if (rc.DownloadJSON(GetBrunoURL(host, "/room/info"), out ret).Failed())
			{
				result(null);
				return;
			}
			result(ret);
		});
	}
	
	public void GetServerInfo(string host, Action<JObject> result)
	{
		TaskPool.AddTask(delegate {
			RestClient rc = new RestClient();
			rc.SetTimeout(2000);
			JObject ret;
			if (rc.DownloadJSON(GetBrunoURL(host, "/server/info"), out ret).Failed())
			{
				result(null);
				return;
			}
			result(ret);
		});
	}
	
	/// <summary>
	/// Returns null if the download fails or the stream cannot be read to bytes; otherwise it
	/// returns the whole body.
	/// </summary>
	byte [] BrunoDownloadBytes(string url)
	{
		RestClient rc = new RestClient();
		rc.SetTimeout(2000);
		Stream outStr = null;
		long sz = 0;
		if (rc.DownloadFromURL(url, out outStr, out sz).Succeeded())
		{
			byte [] ret = null;
			if (StreamUtils.ReadAsBytes(outStr, out ret).Succeeded())
				return ret;
		}
		return null;
	}
	
	/// <summary>
	/// Sends a PUT and parses the JSON reply. It returns null on failure, and the Put* helpers pass
	/// that null to their callbacks.
	/// </summary>
	JObject BrunoPut(string host, string endpoint, params KeyValuePair<string, string> [] opts)
	{
		RestClient rc = new RestClient();
		rc.SetTimeout(2000);
		JObject ret;
		if (rc.DownloadJSON(GetBrunoURL(host, endpoint, opts), RestClient.Verb.PUT, out ret).Failed())
			return null;
		return ret;
	}
	
	/// <summary>
	/// A short way to build the query pairs given to GetBrunoURL.
	/// </summary>
	public static KeyValuePair<string, string> kvp(string k, string v)
	{
		return new KeyValuePair<string, string>(k, v);
	}
	
	/// <summary>
	/// Gets the JPEG served by /room/image. The callback receives null when no image exists or the
	/// request fails.
	/// </summary>
	public void GetRoomImage(string host, Action<byte []> result)
	{
		TaskPool.AddTask(delegate {
			result(BrunoDownloadBytes(GetBrunoURL(host, "/room/image")));
		});
	}
	public void GetModelPreview(string host, string modelId, Action<byte []> result)
	{
		TaskPool.AddTask(delegate {
			result(BrunoDownloadBytes(GetBrunoURL(host, "/model/preview", kvp("modelid", modelId))));
		});
	}
	/// <summary>
	/// Builds the URL that the GET /model/data handler answers, with modelid as the only query
	/// value besides the timestamp.
	/// </summary>
	public static string GetModelDataURL(string host, string modelId)
	{
		return GetBrunoURL(host, "/model/data", kvp("modelid", modelId));
	}
	public void GetModelData(string host, string modelId, Action<byte []> result)
	{
		TaskPool.AddTask(delegate {
			result(BrunoDownloadBytes(GetModelDataURL(host, modelId)));
		});
	}
	
	/// <summary>
	/// Sends the values that the /model/scene PUT handler reads. The time is written in the
	/// invariant culture so that the receiver's float.Parse accepts it.
	/// </summary>
	public void PutModelScene(string host, string modelId, string sceneName, Vector3 modelPos, Quaternion modelQuat, string modelScale, RoomManager.RoomMode newMode, float transitionTime, Action<JObject> response = null)
	{
		TaskPool.AddTask(delegate {
			var ret = BrunoPut(host, "/model/scene", kvp("modelid", modelId), kvp("scenename",  sceneName), 
			                  kvp("pos", Vector3ToString(modelPos)), kvp("rot", QuaternionToString(modelQuat)), kvp("scale", modelScale), 
			                  kvp("newmode", newMode == RoomManager.RoomMode.ImmersiveMode ? "1" : "0"), kvp ("transitiontime", transitionTime.ToString(CultureInfo.InvariantCulture)));
			if (response != null)
				response(ret);
		});
	}
	
	public void PutModelLayer(string host, string modelId, string layerName, bool visible, Action<JObject> response = null)
	{
		TaskPool.AddTask(delegate {
			var ret = BrunoPut(host, "/model/layer", kvp("modelid", modelId), kvp("layername",  layerName), 
			                  kvp("visible", visible ? "1" : "0"));
			if (response != null)
				response(ret);
		});
	}
	
	/// <summary>
	/// "active" is sent as "1" or "0"; the /room/vr handler also accepts "true" for on.
	/// </summary>
	public void PutRoomVR(string host, string modelId, bool isVR, float transitionTime, Action<JObject> response = null)
	{
		TaskPool.AddTask(delegate {
			var ret = BrunoPut(host, "/room/vr", kvp("modelid", modelId), kvp("active",  isVR ? "1" : "0"), 
			                  kvp("transitiontime", transitionTime.ToString(CultureInfo.InvariantCulture)));
			if (response != null)
				response(ret);
		});
	}
	
	public void PutRoomPresenter(string host, bool isPresenter, Action<JObject> response = null)
	{
		TaskPool.AddTask(delegate {
			var ret = BrunoPut(host, "/room/presenter", kvp("ispresenter",  isPresenter ? "1" : "0"));
			if (response != null)
				response(ret);
		});
	}
	
	/// <summary>
	/// Sends the flag that SetRoomRoam reads on the other host. There, "0" recalls the receiver to
	/// this sender's position if roaming was allowed.
	/// </summary>
	public void PutRoomRoam(string host, bool allowRoam, Action<JObject> response = null)
	{
		TaskPool.AddTask(delegate {
			var ret = BrunoPut(host, "/room/roam", kvp("allowroam",  allowRoam ? "1" : "0"));
			if (response != null)
				response(ret);
		});
	}

	#endregion
}
