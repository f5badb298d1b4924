/*
 * Queries a remote model warehouse over HTTP and turns its JSON listings into model and collection
 * records for the caller. Search, GetCollection and GetUserInfo build request URLs and pass them
 * to _GetJsonAsync, which runs on the TaskPool, makes up to two attempts, and attaches the stored
 * session through AddHeadersIfNecessary. Entity listings then go through _ProcessEntityResponse,
 * which picks a preview binary and a download binary for each entry and builds WarehouseData or
 * WarehouseCollectionData objects. Results reach the caller only through callbacks, which run on
 * the pooled task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brimeto.Core;
using UnityEngine;

public class WarehouseModelSource : IModelSource {
	public WarehouseModelSource() {
		// Credentials are on by default. Turning them off stops both the session headers and the
		// createUserId filter on searches.
		UseLoggedInCredentials = true;
	}

	public string DisplayName {
		get { return "3D Warehouse"; }
	}

	public bool UseLoggedInCredentials { get; set; }

	/// <summary>
	/// The login is attached only to valnotec.com URLs and those of the warehouse and its login
	/// (AppSettings), and only while the stored SID is non-empty and not expired.
	/// </summary>
	public void AddHeadersIfNecessary(RestClient wd, string url) {
		// url must not be null, because Contains and StartsWith are called on it. The warehouse
		// and login URLs are matched as prefixes.
		if (UseLoggedInCredentials && (url.Contains(".valnotec.com") || url.StartsWith(AppSettings.Instance().WarehouseUrl) ||
										url.StartsWith(AppSettings.Instance().WarehouseLoginUrl)) &&
			!String.IsNullOrEmpty(RoomSettings.Instance().WarehouseSID) &&
			RoomSettings.Instance().WarehouseSIDExp > DateTime.Now) {
			// The same SID is sent twice, once as the Authorization header and once as an SID
			// cookie.
			wd.Headers.Add(new KeyValuePair<string, string>("Authorization", RoomSettings.Instance().WarehouseSID));
			wd.Headers.Add(new KeyValuePair<string, string>("Cookie", "SID=" + RoomSettings.Instance().WarehouseSID));
		}
	}

	public void GetUserInfo(Action<Result, JObject> result) {
		// Success requires a 3dw_id field. A null download or JSON without that field is reported
		// as an error with a null payload.
		_GetJsonAsync(AppSettings.Instance().WarehouseLoginUrl + "idp/userinfo", (JObject json) => {
			if(json == null || json["3dw_id"] == null) {
				result(Result.LogError("Failed to load"), null);
				return;
			}
			result(Result.Success, json);
		});
	}

	/// <summary>
	/// Each attempt gets a distinct URL because the current tick count is appended as t. The
	/// callback receives the json left by the last attempt, and callers treat null as failure.
	/// </summary>
	void _GetJsonAsync(string url, Action<JObject> result) {
		TaskPool.AddTask(() => {
			JObject json = null;

			int tries = 0;
			// The separator is chosen once, before the loop, so t either joins an existing query
			// string or starts one.
			if (url.Contains("?")) {
				url += "&t=";
			} else {
				url += "?t=";
			}
			// tries is 0 and then 1 here, so there are at most two attempts. There is a pause
			// after every failure, including the last one.
			while (tries++ < 2) {
				var url2 = url + DateTime.Now.Ticks;

				var wd = new RestClient();
				wd.SetTimeout(3000);
				AddHeadersIfNecessary(wd, url2);
				var loadResult = wd.DownloadJSON(url2, out json);
				if (loadResult.Failed()) {
					Result.LogError(loadResult);
					PlatformUtils.Sleep(500);
				}
				else {
					break;
				}
			}
			result(json);
		});
	}

	public void Search(string query, int pageNum, int numPerPage, ModelSourceSearchResult result) {
		// Passing null for the extra parameters means the class=both default is applied.
		Search(query, pageNum, numPerPage, null, result, null);
	}

	public void Search(string query, int pageNum, int numPerPage, string sortBy, ModelSourceSearchResult result, Dictionary<string, string> extraQueryParams) {
		string querySuffix = string.Empty;
		// Extra parameters replace the class=both default rather than adding to it, so an empty
		// dictionary sends neither.
		if (extraQueryParams != null) {
			foreach (KeyValuePair<string, string> pair in extraQueryParams) {
				string param = string.Format("{0}={1}", PlatformUtils.UrlEncode(pair.Key), PlatformUtils.UrlEncode(pair.Value));
				querySuffix += "&" + param;
			}
		} else {
			querySuffix = "&class=both";
		}

		// Rows are 1-based and inclusive, and pageNum is 0-based. For example, pageNum 2 with
		// numPerPage 20 gives startRow 41 and endRow 60.
		var url = string.Format("{4}warehouse/search?showBinaryMetadata=true&showAttributes=true&q={0}&startRow={1}&endRow={2}{3}",
								PlatformUtils.UrlEncode(query),
								pageNum*numPerPage + 1,
								(pageNum + 1)*numPerPage,
								sortBy == null ? string.Empty : "&sortBy=" + PlatformUtils.UrlEncode(sortBy),
								AppSettings.Instance().WarehouseUrl);

		if (UseLoggedInCredentials && !string.IsNullOrEmpty(RoomSettings.Instance().WarehouseUID)) {
			url += "&createUserId=" + RoomSettings.Instance().WarehouseUID;
		}

		// The suffix goes last, after any createUserId.
		url += querySuffix;

		_GetJsonAsync(url, (JObject json) => {
			_ProcessEntityResponse(json, result);
		});
	}

	public void GetCollection(string collectionId, int pageNum, int numPerPage, string sortBy, ModelSourceSearchResult result) {
		// Uses the same paging as Search, always with class=both, filtered by parent collection
		// and with no text query.
		var url = string.Format("{4}warehouse/search?class=both&showAttributes=true&startRow={0}&endRow={1}&parentCollectionId={2}&showBinaryMetadata=true{3}",
								pageNum*numPerPage + 1,
								(pageNum + 1)*numPerPage,
								collectionId,
								sortBy == null ? string.Empty : "&sortBy=" + PlatformUtils.UrlEncode(sortBy),
								AppSettings.Instance().WarehouseUrl);

		if (UseLoggedInCredentials && !string.IsNullOrEmpty(RoomSettings.Instance().WarehouseUID)) {
			url += "&createUserId=" + RoomSettings.Instance().WarehouseUID;
		}

		_GetJsonAsync(url, (JObject json) => {
			_ProcessEntityResponse(json, result);
		});
	}

	/// <summary>
	/// Returns the name with the highest number among names whose leading non-digit run is exactly
	/// "s" and whose number is between 1 and 16. For example, {s8, s15, s21, st} yields s15,
	/// because s21 is above the cap and st has the letter run "st". On a tie the first name wins,
	/// and null means no match.
	/// </summary>
	string GetLatestSUVersion(IEnumerable<string> binNames) {
		string latestVersion = null;
		int latestNumber = 0;
		foreach (var binName in binNames) {
			if (!binName.StartsWith("s")) {
				continue;
			}

			Match match = Regex.Match(binName, @"(\D*)(\d*)");
			string letter = match.Groups[1].Value;
			int number = 0;
			if (letter == "s" && int.TryParse(match.Groups[2].Value, out number) && number > latestNumber && number <= 16) {
				latestNumber = number;
				latestVersion = binName;
			}
		}

		return latestVersion;
	}

	void _ProcessEntityResponse(JObject json, ModelSourceSearchResult result) {
		// A missing entries field is an error. Entries that are empty or not an array give success
		// with an empty list.
		if (json == null || json["entries"] == null) {
			result(this, "Failed to load", null);
			return;
		}

		var modelList = new List<BrunoModelData>();

		var arr = json["entries"] as JArray;
		if(arr == null || arr.Count == 0) {
			result(this, null, modelList);
			return;
		}

		foreach(var ent in arr) {
			var entData = ent as JObject;
			// Entries without a title or id are skipped without any message.
			if(entData == null || entData["title"] == null || entData["id"] == null) {
				continue;
			}

			string fileID = entData["id"].Value<string>().Trim('\"');
			string title = entData["title"].Value<string>().Trim('\"');
			string fileSKP = null;
			string filezip = null;
			int numMats = 0;
			int numPolys = 0;
			long fileSize = 0;
			bool isCollection = entData["class"].Value<string>() == "collection";
			string author = null;
			string description = null;
			// A value of -1 marks a count the response did not include. The date defaults to the
			// current time as text.
			int downloads = -1;
			int likes = -1;
			string date = DateTime.Now.ToString();

			// The total of entityCount and collectionCount is only used when a collection record
			// is built.
			int numModels = 0;
			if (entData["entityCount"] != null) {
				numModels += entData["entityCount"].Value<int>();
			}
			if(entData["collectionCount"] != null) {
				numModels += entData["collectionCount"].Value<int>();
			}

			if (entData["reviewCount"] != null) {
				likes = entData["reviewCount"].Value<int>();
			}
			if (entData["downloads"] != null) {
				downloads = entData["downloads"].Value<int>();
			}
			if (entData["description"] != null) {
				description = entData["description"].Value<string>();
			}
			if (entData["creator"] != null) {
				var creatorData = entData["creator"] as JObject;
				if (creatorData != null && creatorData["displayName"] != null) {
					author = creatorData["displayName"].Value<string>();
				}
			}
			if (entData["modifyTime"] != null) {
				date = entData["modifyTime"].Value<string>();
			}

			var fileType = BrunoModelData.ModelFileType.Unknown;
			// Two response shapes are handled. With binaryNames, getbinary URLs are built from the
			// names. With binaries, each key's object already holds a contentUrl and a fileSize.
			if (entData["binaryNames"] != null) {
				var binNames = entData["binaryNames"] as JArray;

				var latestSU = GetLatestSUVersion(binNames.Values<string>());
				if (latestSU != null) {
					fileType = BrunoModelData.ModelFileType.SKP;
				}

				string ltKey = null;

				// bot_lt wins as preview wherever it appears; otherwise the first st, bot_st or lt
				// is used. For example, [st, bot_lt] first takes st, then replaces it with bot_lt.
				foreach (var bin in binNames) {
					string binVal = bin.ToString().Trim('\"');
					if (binVal == "bot_lt") {
						ltKey = binVal;
					}
					if (ltKey == null) {
						if (binVal == "st" || binVal == "bot_st" || binVal == "lt") {
							ltKey = binVal;
						}
					}
					// Without an s-version, the first k2, zip or ks binary is the download. Only
					// zip maps to Collada (a zipped .dae), and the rest map to KMZ.
					if(latestSU == null) {
						if(binVal == "k2" || binVal == "zip" || binVal == "ks") {
							latestSU = binVal;
							fileType = latestSU == "zip" ? BrunoModelData.ModelFileType.Collada : BrunoModelData.ModelFileType.KMZ;
						}
					}
				}
				// An entry needs a preview, and a download unless it is a collection.
				if(ltKey == null || (latestSU == null && !isCollection)) {
					continue;
				}

				// A collection may have no download, and then fileSKP stays null.
				if (latestSU != null) {
					fileSKP = string.Format("{0}warehouse/getbinary?subjectId={1}&subjectClass=entity&name={2}", AppSettings.Instance().WarehouseUrl, fileID, latestSU);
				}
				filezip = string.Format("{0}warehouse/getbinary?subjectId={1}&subjectClass=entity&name={2}", AppSettings.Instance().WarehouseUrl, fileID, ltKey);
			} else if (entData["binaries"] != null) {
				var binData = ent["binaries"] as JObject;
				var binKeys = new List<string>();
				foreach (var bin in binData) {
					binKeys.Add(bin.Key);
				}
				var latestSU = GetLatestSUVersion(binKeys);
				// The preview preference is the same as in the name list. fileSize is only filled
				// in this shape.
				foreach (var bin in binData) {
					if (bin.Key == "bot_lt") {
						filezip = (bin.Value as JObject)["contentUrl"].Value<string>();
					}
					if (filezip == null) {
						if (bin.Key == "st" || bin.Key == "bot_st" || bin.Key == "lt") {
							filezip = (bin.Value as JObject)["contentUrl"].Value<string>();
						}
					}
					// The k2, zip or ks fallback applies only when there is no s-version, and only
					// its first match counts.
					if (fileSKP == null && latestSU == null) {
						if (bin.Key == "k2" || bin.Key == "zip" || bin.Key == "ks") {
							fileSKP = (bin.Value as JObject)["contentUrl"].Value<string>();
							fileType = bin.Key == "zip" ? BrunoModelData.ModelFileType.Collada : BrunoModelData.ModelFileType.KMZ;
							fileSize = (bin.Value as JObject)["fileSize"].Value<long>();
						}
					}
					// The chosen s-version overrides any fallback and marks the file as SKP.
					if (latestSU != null && bin.Key == latestSU) {
						fileSKP = (bin.Value as JObject)["contentUrl"].Value<string>();
						fileType = BrunoModelData.ModelFileType.SKP;
						fileSize = (bin.Value as JObject)["fileSize"].Value<long>();
					}
				}
				// Entries without a preview are dropped. An entry with no download still gets
				// through here, but it yields data only if it is a collection.
				if(filezip == null) {
					continue;
				}
			}

			if (entData["attributes"] != null) {
				try {
					// A shape mismatch anywhere in attributes.skp is caught and logged. Counts
					// read before the failure are kept, and the rest stay 0.
					JObject attData = entData["attributes"] as JObject;
					if (attData["skp"] != null) {
						JObject entDataSKP = attData["skp"] as JObject;
						if (entDataSKP["materials"] != null) {
							numMats = (entDataSKP["materials"] as JObject)["value"].Value<int>();
						}
						if (entDataSKP["polygons"] != null) {
							numPolys = (entDataSKP["polygons"] as JObject)["value"].Value<int>();
						}
					}
				}
				catch(Exception) {
					Debug.LogError("Unable to find materials and polygons");
				}
			}

			// Reached with both null when neither binaryNames nor binaries was present.
			if (fileSKP == null && filezip == null) {
				continue;
			}

			BrunoModelData mData = null;

			// An entry with both a download and a preview becomes a model. An entry with only a
			// preview becomes a collection, or it is dropped if it is not a collection.
			if (fileSKP != null && filezip != null) {
				WarehouseData md = new WarehouseData(fileID, title, fileSKP, filezip, fileType,fileSize);
				md.Polygons = numPolys;
				md.Materials = numMats;
				md.Author = author;
				md.Description = description;
				md.Popular = downloads;
				md.Liked = likes;
				md.Modified = date;
				mData = md;
			} else if (filezip != null) {
				if(isCollection) {
					WarehouseCollectionData md = new WarehouseCollectionData(fileID, title, null, filezip,fileType,numModels);
					md.Author = author;
					md.Description = description;
					md.Popular = downloads;
					md.Liked = likes;
					mData = md;
				}
			}
			if (mData != null) {
				if (entData["modifyTime"] != null) {
					DateTime modifyDate;
					string modifyDateStr = entData["modifyTime"].Value<string>();
					// Everything from the last '.' onward is cut off, removing fractional seconds
					// and anything after them. The rest is parsed as UTC, and text that cannot be
					// parsed leaves LastOpened unset.
					if (modifyDateStr.LastIndexOf('.') > 0) {
						modifyDateStr = modifyDateStr.Substring(0, modifyDateStr.LastIndexOf('.'));
					}
					if (DateTime.TryParse(modifyDateStr, null, System.Globalization.DateTimeStyles.AssumeUniversal, out modifyDate)) {
						mData.LastOpened = modifyDate;
					}
				}
				modelList.Add(mData);
			}
		}

		// Success is reported with a null message even if every entry was skipped.
		result(this, null, modelList);
	}
}
