// The 3D Warehouse stand-in (no warehouse or its sign-in here): search with sort and paging over
// the models and collections listed in the data folder, their files (getbinary, which each
// entry's contentUrl names), and the sign-in: a login page that, for a right e-mail and password
// (users.json), sends the browser on to the app's callback URL with a session token (SID), and
// userinfo for that token.
//   warehouse/entries.json   [{id, title, class ("entity" or "collection"), description,
//                              creator {id, displayName}, createTime, modifyTime (ISO),
//                              downloads, averageRating, reviewCount, attributes {skp: {...}},
//                              binaries {name: file under warehouse/}, items [ids] (collections)}]
//   Binary names as the app reads them: s1-s16 (.skp), k2/ks (.kmz), zip (a zipped .dae),
//   previews bot_lt, st, bot_st, lt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Services
{
    public static class WarehouseApi
    {
        public const string WarehouseAudience = "warehouse";
        /// <summary>The app's sign-in callback: its LAN server's /login on this machine.</summary>
        public const string DefaultCallback = "http://localhost:8086/login";
        private const string LoginPath = "/login/brimetoid/skpaction";

        public static void Map(WebApplication oApp, string sDataDir)
        {
            string sFolder = Path.GetFullPath(Path.Combine(sDataDir, "warehouse"));
            Tokens oTokens = Tokens.For(sDataDir);

            oApp.MapGet("/warehouse/search", (HttpRequest oRequest) => _Search(oRequest, sFolder));
            oApp.MapGet("/warehouse/getbinary", (string subjectId, string name) =>
            {
                JsonObject oEntry = _Entries(sFolder).FirstOrDefault(e => (string)e["id"] == subjectId);
                string sPath = oEntry == null ? null : _BinaryPath(sFolder, oEntry, name);
                if (sPath == null)
                {
                    return _Error(404, "No such binary");
                }
                return Results.File(sPath, sPath.EndsWith(".png") ? "image/png" : "application/octet-stream", Path.GetFileName(sPath));
            });

            oApp.MapGet(LoginPath, (string callback) => _LoginPage(callback ?? DefaultCallback, null, 200));
            oApp.MapPost(LoginPath, async (HttpRequest oRequest) =>
            {
                if (!oRequest.HasFormContentType)
                {
                    return _Error(400, "Send the login form");
                }
                IFormCollection oForm = await oRequest.ReadFormAsync();
                string sCallback = string.IsNullOrEmpty(oForm["callback"]) ? DefaultCallback : (string)oForm["callback"];
                Uri oCallback;
                if (!Uri.TryCreate(sCallback, UriKind.Absolute, out oCallback) || (oCallback.Scheme != "http" && oCallback.Scheme != "https"))
                {
                    return _Error(400, "The callback must be an http(s) URL");
                }
                JsonObject oUser = Accounts.ByPassword(sDataDir, oForm["email"], oForm["password"]);
                if (oUser == null)
                {
                    return _LoginPage(sCallback, "Wrong e-mail or password", 401);
                }
                string sToken = oTokens.Issue((string)oUser["id"], (string)oUser["email"], WarehouseAudience);
                // The app reads the JSON after the '@' of the launch URL, unescaped.
                string sLaunch = "skp:signin@" + Uri.EscapeDataString(new JsonObject { ["token"] = sToken }.ToJsonString());
                return Results.Redirect(sCallback + (sCallback.Contains('?') ? "&" : "?") + "src=" + Uri.EscapeDataString(sLaunch));
            });

            // The SID comes as the Authorization header or the SID cookie.
            oApp.MapGet("/idp/userinfo", (HttpRequest oRequest) =>
            {
                string sToken = oRequest.Headers.Authorization;
                if (string.IsNullOrEmpty(sToken))
                {
                    sToken = oRequest.Cookies["SID"];
                }
                else if (sToken.StartsWith("Bearer "))
                {
                    sToken = sToken.Substring(7);
                }
                string sUserId = oTokens.Validate(sToken, WarehouseAudience);
                JsonObject oUser = sUserId == null ? null : Accounts.ById(sDataDir, sUserId);
                if (oUser == null)
                {
                    return _Error(401, "Sign in first");
                }
                return _Json(new JsonObject
                {
                    ["3dw_id"] = sUserId,
                    ["email"] = (string)oUser["email"],
                    ["displayName"] = ((string)oUser["firstName"] + " " + (string)oUser["lastName"]).Trim()
                });
            });
        }

        /// <summary>
        /// q (every word in the title or description), class (entity, collection or both),
        /// parentCollectionId (the collection's items), containsId/containsClass (the collections
        /// holding that item), createUserId (the creator), sortBy ("field ASC|DESC"; unsorted: the
        /// file's order), rows startRow..endRow (1-based, inclusive).
        /// </summary>
        private static IResult _Search(HttpRequest oRequest, string sFolder)
        {
            IQueryCollection oQuery = oRequest.Query;
            List<JsonObject> rgAll = _Entries(sFolder);
            Dictionary<string, JsonObject> oById = rgAll.GroupBy(e => (string)e["id"]).ToDictionary(g => g.Key, g => g.First());
            IEnumerable<JsonObject> oFound = rgAll;

            string sClass = oQuery["class"];
            if (!string.IsNullOrEmpty(sClass) && sClass != "both")
            {
                oFound = oFound.Where(e => (string)e["class"] == sClass);
            }
            string sParent = oQuery["parentCollectionId"];
            if (!string.IsNullOrEmpty(sParent))
            {
                JsonObject oParent;
                if (!oById.TryGetValue(sParent, out oParent) || (string)oParent["class"] != "collection")
                {
                    return _Error(404, "No such collection");
                }
                HashSet<string> oItems = _Items(oParent);
                oFound = oFound.Where(e => oItems.Contains((string)e["id"]));
            }
            string sContains = oQuery["containsId"];
            if (!string.IsNullOrEmpty(sContains))
            {
                JsonObject oItem;
                string sContainsClass = oQuery["containsClass"];
                bool bKnown = oById.TryGetValue(sContains, out oItem) && (string.IsNullOrEmpty(sContainsClass) || (string)oItem["class"] == sContainsClass);
                oFound = oFound.Where(e => bKnown && (string)e["class"] == "collection" && _Items(e).Contains(sContains));
            }
            string sCreator = oQuery["createUserId"];
            if (!string.IsNullOrEmpty(sCreator))
            {
                oFound = oFound.Where(e => (string)e["creator"]?["id"] == sCreator);
            }
            string[] rgWords = ((string)oQuery["q"] ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            oFound = oFound.Where(e => rgWords.All(w => ((string)e["title"] ?? string.Empty).Contains(w, StringComparison.OrdinalIgnoreCase) ||
                                                        ((string)e["description"] ?? string.Empty).Contains(w, StringComparison.OrdinalIgnoreCase)));

            string sSortBy = oQuery["sortBy"];
            if (!string.IsNullOrEmpty(sSortBy))
            {
                string[] rgSort = sSortBy.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                bool bDesc = rgSort.Length > 1 && rgSort[1].Equals("DESC", StringComparison.OrdinalIgnoreCase);
                switch (rgSort[0])
                {
                case "title":
                    oFound = _Sort(oFound, e => (string)e["title"] ?? string.Empty, bDesc, StringComparer.OrdinalIgnoreCase);
                    break;
                case "createTime":
                case "modifyTime":
                    oFound = _Sort(oFound, e => (string)e[rgSort[0]] ?? string.Empty, bDesc, StringComparer.Ordinal);
                    break;
                case "averageRating":
                    oFound = _Sort(oFound, e => _Number(e, "averageRating"), bDesc, null);
                    break;
                case "popularity":
                    oFound = _Sort(oFound, e => _Number(e, "downloads"), bDesc, null);
                    break;
                case "entityCount":
                    oFound = _Sort(oFound, e => (double)_Count(e, oById, "entity"), bDesc, null);
                    break;
                default:
                    return _Error(400, "Unknown sortBy " + sSortBy);
                }
            }

            int nStart, nEnd;
            if (!int.TryParse(oQuery["startRow"], out nStart))
            {
                nStart = 1;
            }
            if (!int.TryParse(oQuery["endRow"], out nEnd))
            {
                nEnd = nStart + 19;
            }
            if (nStart < 1 || nEnd < nStart)
            {
                return _Error(400, "Bad row range");
            }
            List<JsonObject> rgFound = oFound.ToList();
            bool bMetadata = (string)oQuery["showBinaryMetadata"] == "true";
            bool bAttributes = (string)oQuery["showAttributes"] == "true";
            string sBase = oRequest.Scheme + "://" + oRequest.Host.Value;
            return _Json(new JsonObject
            {
                ["total"] = rgFound.Count,
                ["startRow"] = nStart,
                ["endRow"] = Math.Min(nEnd, rgFound.Count),
                ["entries"] = new JsonArray(rgFound.Skip(nStart - 1).Take(nEnd - nStart + 1)
                                                   .Select(e => (JsonNode)_Reply(e, oById, sFolder, sBase, bMetadata, bAttributes)).ToArray())
            });
        }

        /// <summary>The entry as the search answers it: its fields, the counts of a collection, and
        /// its binaries (with contentUrl and fileSize when bMetadata, else their names).</summary>
        private static JsonObject _Reply(JsonObject oEntry, Dictionary<string, JsonObject> oById, string sFolder, string sBase, bool bMetadata, bool bAttributes)
        {
            JsonObject oReply = oEntry.DeepClone().AsObject();
            oReply.Remove("items");
            oReply.Remove("binaries");
            if (!bAttributes)
            {
                oReply.Remove("attributes");
            }
            if ((string)oEntry["class"] == "collection")
            {
                oReply["entityCount"] = _Count(oEntry, oById, "entity");
                oReply["collectionCount"] = _Count(oEntry, oById, "collection");
            }
            string sId = (string)oEntry["id"];
            List<string> rgNames = (oEntry["binaries"] as JsonObject ?? new JsonObject()).Select(p => p.Key)
                                   .Where(n => _BinaryPath(sFolder, oEntry, n) != null).ToList();
            if (bMetadata)
            {
                JsonObject oBinaries = new JsonObject();
                foreach (string sName in rgNames)
                {
                    oBinaries[sName] = new JsonObject
                    {
                        ["contentUrl"] = sBase + "/warehouse/getbinary?subjectId=" + Uri.EscapeDataString(sId) + "&subjectClass=" +
                                         Uri.EscapeDataString((string)oEntry["class"] ?? "entity") + "&name=" + Uri.EscapeDataString(sName),
                        ["fileSize"] = new FileInfo(_BinaryPath(sFolder, oEntry, sName)).Length
                    };
                }
                oReply["binaries"] = oBinaries;
            }
            else
            {
                oReply["binaryNames"] = new JsonArray(rgNames.Select(n => (JsonNode)JsonValue.Create(n)).ToArray());
            }
            return oReply;
        }

        private static IEnumerable<JsonObject> _Sort<TKey>(IEnumerable<JsonObject> oEntries, Func<JsonObject, TKey> fnKey, bool bDesc, IComparer<TKey> oComparer)
        {
            return bDesc ? oEntries.OrderByDescending(fnKey, oComparer) : oEntries.OrderBy(fnKey, oComparer);
        }

        private static List<JsonObject> _Entries(string sFolder)
        {
            string sPath = Path.Combine(sFolder, "entries.json");
            JsonArray oAll = File.Exists(sPath) ? JsonNode.Parse(File.ReadAllText(sPath)) as JsonArray : null;
            return (oAll ?? new JsonArray()).OfType<JsonObject>().Where(e => e["id"] != null).ToList();
        }

        private static HashSet<string> _Items(JsonObject oCollection)
        {
            return new HashSet<string>((oCollection["items"] as JsonArray ?? new JsonArray()).Select(n => (string)n));
        }

        /// <summary>How many of a collection's items are of class sClass (0 for an entity).</summary>
        private static int _Count(JsonObject oEntry, Dictionary<string, JsonObject> oById, string sClass)
        {
            JsonObject oItem;
            return _Items(oEntry).Count(id => oById.TryGetValue(id, out oItem) && (string)oItem["class"] == sClass);
        }

        private static double _Number(JsonObject oEntry, string sField)
        {
            JsonValue oValue = oEntry[sField] as JsonValue;
            double nValue;
            return oValue != null && oValue.TryGetValue(out nValue) ? nValue : 0;
        }

        /// <summary>The file of an entry's binary, inside the warehouse folder; null when there is none.</summary>
        private static string _BinaryPath(string sFolder, JsonObject oEntry, string sName)
        {
            string sFile = sName == null ? null : (string)oEntry["binaries"]?[sName];
            if (string.IsNullOrEmpty(sFile))
            {
                return null;
            }
            string sPath = Path.GetFullPath(Path.Combine(sFolder, sFile));
            return sPath.StartsWith(sFolder + Path.DirectorySeparatorChar) && File.Exists(sPath) ? sPath : null;
        }

        private static IResult _LoginPage(string sCallback, string sMessage, int nStatus)
        {
            string sHtml = "<!DOCTYPE html><html><head><title>3D Warehouse sign-in</title></head><body><h1>Sign in to 3D Warehouse</h1>" +
                           (sMessage == null ? string.Empty : "<p>" + WebUtility.HtmlEncode(sMessage) + "</p>") +
                           "<form method=\"post\" action=\"" + LoginPath + "\">" +
                           "<input type=\"hidden\" name=\"callback\" value=\"" + WebUtility.HtmlEncode(sCallback) + "\">" +
                           "<label>E-mail <input name=\"email\" type=\"email\"></label> " +
                           "<label>Password <input name=\"password\" type=\"password\"></label> " +
                           "<button type=\"submit\">Sign in</button></form></body></html>";
            return Results.Content(sHtml, "text/html", null, nStatus);
        }

        private static IResult _Json(JsonNode oNode)
        {
            return Results.Content(oNode.ToJsonString(), "application/json");
        }

        private static IResult _Error(int nStatus, string sMessage)
        {
            return Results.Content(new JsonObject { ["message"] = sMessage }.ToJsonString(), "application/json", null, nStatus);
        }
    }
}
