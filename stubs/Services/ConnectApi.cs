// The Connect stand-in (no Connect service here): the calls TConnectCommunicator makes, answered
// from the data folder (ConnectData.cs). Every call but the two sign-ins needs
// "Authorization: Bearer <token>" with a token from one of them; a project's items are shown only
// to its members. Regions all point at this server ("origin": "//<the host asked>").
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Services
{
    public static class ConnectApi
    {
        public const string ConnectAudience = "connect";
        private const string UserKey = "connect.user";
        private const string Api = "/tc/api/2.0";

        public static void Map(WebApplication oApp, string sDataDir)
        {
            ConnectData oData = new ConnectData(sDataDir);
            Tokens oTokens = Tokens.For(sDataDir);

            // Sign-in with an identity token (from /oauth2/token), or with an e-mail and API key.
            oApp.MapPost(Api + "/auth/token", async (HttpRequest oRequest) =>
            {
                JsonObject oBody = await _ReadBody(oRequest) as JsonObject;
                string sUserId = oTokens.Validate(oBody == null ? null : (string)oBody["jwt"], SignInApi.IdentityAudience);
                JsonObject oUser = sUserId == null ? null : Accounts.ById(sDataDir, sUserId);
                if (oUser == null)
                {
                    return _Error(401, "Invalid identity token");
                }
                return _Json(new JsonObject { ["token"] = oTokens.Issue(sUserId, (string)oUser["email"], ConnectAudience) });
            });
            oApp.MapPost("/tc/app/1.0/auth", async (HttpRequest oRequest) =>
            {
                JsonObject oBody = await _ReadBody(oRequest) as JsonObject;
                JsonObject oUser = oBody == null ? null : Accounts.ByApiKey(sDataDir, (string)oBody["emailAddress"], (string)oBody["key"]);
                if (oUser == null)
                {
                    return _Error(401, "Wrong e-mail address or API key");
                }
                return _Json(new JsonObject { ["token"] = oTokens.Issue((string)oUser["id"], (string)oUser["email"], ConnectAudience) });
            });

            RouteGroupBuilder oTc = oApp.MapGroup("/tc");
            oTc.AddEndpointFilter(async (oContext, fnNext) =>
            {
                HttpContext oHttp = oContext.HttpContext;
                string sHeader = oHttp.Request.Headers.Authorization;
                string sUserId = sHeader != null && sHeader.StartsWith("Bearer ") ? oTokens.Validate(sHeader.Substring(7), ConnectAudience) : null;
                if (sUserId == null)
                {
                    return _Error(401, "Sign in first");
                }
                oHttp.Items[UserKey] = sUserId;
                return await fnNext(oContext);
            });

            _MapBrowsing(oTc, oData);
            _MapToDos(oTc, oData);
            _MapViews(oTc, oData);
        }

        private static void _MapBrowsing(RouteGroupBuilder oTc, ConnectData oData)
        {
            oTc.MapGet("/api/2.0/regions", (HttpContext oHttp) =>
            {
                JsonArray oRegions = ConnectData.ReadJson(Path.Combine(oData.DataDir, "regions.json")) as JsonArray
                                     ?? new JsonArray(new JsonObject { ["location"] = "Local", ["isMaster"] = true });
                foreach (JsonObject oRegion in oRegions.OfType<JsonObject>())
                {
                    oRegion["origin"] = "//" + oHttp.Request.Host.Value;
                }
                return _Json(oRegions);
            });
            oTc.MapGet("/api/2.0/projects", (HttpContext oHttp) =>
            {
                string sUserId = _User(oHttp);
                return _Json(new JsonArray(oData.ProjectIds().Where(p => oData.IsMember(p, sUserId))
                                                 .Select(p => (JsonNode)_Project(oData, p, oHttp)).ToArray()));
            });
            oTc.MapGet("/api/2.0/projects/{projectId}/thumbnail", (HttpContext oHttp, string projectId) =>
            {
                if (!oData.IsMember(projectId, _User(oHttp)))
                {
                    return _Error(404, "No such project");
                }
                string sPath = Path.Combine(oData.ProjectDir(projectId), "thumbnail.png");
                return File.Exists(sPath) ? Results.File(sPath, "image/png") : _Error(404, "No thumbnail");
            });
            oTc.MapGet("/api/2.0/projects/{projectId}/users", (HttpContext oHttp, string projectId) =>
            {
                if (!oData.IsMember(projectId, _User(oHttp)))
                {
                    return _Error(404, "No such project");
                }
                return _Json(new JsonArray(oData.Members(projectId).Select(id => Accounts.ById(oData.DataDir, id))
                                                 .Where(u => u != null).Select(u => (JsonNode)Accounts.Public(u)).ToArray()));
            });
            oTc.MapGet("/api/2.0/folders/{id}/items", (HttpContext oHttp, string id) =>
            {
                string sProjectId, sRelPath, sFullPath;
                if (!_ResolveItem(oHttp, oData, id, out sProjectId, out sRelPath, out sFullPath) || !Directory.Exists(sFullPath))
                {
                    return _Error(404, "No such folder");
                }
                string sProjectDir = oData.ProjectDir(sProjectId);
                return _Json(new JsonArray(oData.FolderItems(sFullPath)
                                                 .Select(s => (JsonNode)_Item(oData, oHttp, sProjectId, ConnectData.RelPath(sProjectDir, s), s)).ToArray()));
            });
            oTc.MapGet("/api/2.0/files/{id}", (HttpContext oHttp, string id) =>
            {
                string sProjectId, sRelPath, sFullPath;
                if (!_ResolveItem(oHttp, oData, id, out sProjectId, out sRelPath, out sFullPath))
                {
                    return _Error(404, "No such file");
                }
                return _Json(_Item(oData, oHttp, sProjectId, sRelPath, sFullPath));
            });
            oTc.MapGet("/api/2.0/files/{id}/content", (HttpContext oHttp, string id) =>
            {
                string sProjectId, sRelPath, sFullPath;
                if (!_ResolveItem(oHttp, oData, id, out sProjectId, out sRelPath, out sFullPath) || !File.Exists(sFullPath))
                {
                    return _Error(404, "No such file");
                }
                return Results.File(sFullPath, "application/octet-stream", Path.GetFileName(sFullPath));
            });
            oTc.MapGet("/api/2.0/files/{id}/thumbnail", (HttpContext oHttp, string id) =>
            {
                string sProjectId, sRelPath, sFullPath;
                string sThumbnail = _ResolveItem(oHttp, oData, id, out sProjectId, out sRelPath, out sFullPath)
                                    ? ConnectData.Sidecar(sFullPath, ".thumb.png") : null;
                return sThumbnail != null ? Results.File(sThumbnail, "image/png") : _Error(404, "No thumbnail");
            });
            oTc.MapGet("/api/2.0/files/{id}/alignment", (HttpContext oHttp, string id) =>
            {
                string sProjectId, sRelPath, sFullPath;
                string sAlignment = _ResolveItem(oHttp, oData, id, out sProjectId, out sRelPath, out sFullPath)
                                    ? ConnectData.Sidecar(sFullPath, ".alignment.json") : null;
                if (sAlignment == null)
                {
                    return _Error(404, "No alignment");
                }
                JsonObject oAlignment = ConnectData.ReadJson(sAlignment).AsObject();
                string sBy = (string)oAlignment["createdBy"] ?? (string)oData.ProjectConfig(sProjectId)["createdBy"];
                oAlignment["id"] = id + ".alignment";
                oAlignment["fileId"] = id;
                oAlignment["versionId"] = id;
                oAlignment["createdOn"] = ConnectData.Date(File.GetLastWriteTimeUtc(sAlignment));
                oAlignment["modifiedOn"] = ConnectData.Date(File.GetLastWriteTimeUtc(sAlignment));
                oAlignment["createdBy"] = _UserRef(oData, sBy);
                oAlignment["modifiedBy"] = _UserRef(oData, sBy);
                return _Json(oAlignment);
            });
            // The model as the service's BSQ conversion, gzipped.
            oTc.MapGet("/api/models/bsqfile", (HttpContext oHttp, string storageId) =>
            {
                string sProjectId, sRelPath, sFullPath;
                string sBsq = _ResolveItem(oHttp, oData, storageId, out sProjectId, out sRelPath, out sFullPath) && File.Exists(sFullPath)
                              ? ConnectData.BsqOf(sFullPath) : null;
                if (sBsq == null)
                {
                    return _Error(404, "No BSQ conversion of this file");
                }
                MemoryStream oGzip = new MemoryStream();
                using (GZipStream oZip = new GZipStream(oGzip, CompressionLevel.Optimal, true))
                using (FileStream oFile = File.OpenRead(sBsq))
                {
                    oFile.CopyTo(oZip);
                }
                return Results.Bytes(oGzip.ToArray(), "application/gzip");
            });
            oTc.MapGet("/app/query/getPropertySets", (HttpContext oHttp, string id, string prjId) =>
            {
                if (!oData.IsMember(prjId, _User(oHttp)))
                {
                    return _Error(404, "No such project");
                }
                JsonObject oAll = ConnectData.ReadJson(Path.Combine(oData.ProjectDir(prjId), "properties.json")) as JsonObject;
                JsonNode oProperties = oAll == null || id == null ? null : oAll[id];
                return _Json(new JsonObject { ["properties"] = oProperties == null ? new JsonArray() : oProperties.DeepClone() });
            });
        }

        private static void _MapToDos(RouteGroupBuilder oTc, ConnectData oData)
        {
            oTc.MapGet("/api/2.0/todos", (HttpContext oHttp, string projectId) =>
            {
                if (!oData.IsMember(projectId, _User(oHttp)))
                {
                    return _Error(404, "No such project");
                }
                return _Json(new JsonArray(oData.ReadList(projectId, "todos.json").OfType<JsonObject>()
                                                 .Select(t => (JsonNode)_ToDo(oData, projectId, t)).ToArray()));
            });
            oTc.MapPost("/api/2.0/todos", async (HttpContext oHttp) =>
            {
                JsonObject oBody = await _ReadBody(oHttp.Request) as JsonObject;
                string sProjectId = oBody == null ? null : (string)oBody["projectId"];
                if (!oData.IsMember(sProjectId, _User(oHttp)))
                {
                    return _Error(404, "No such project");
                }
                string sNow = ConnectData.Date(DateTime.UtcNow);
                string sDescription = (string)oBody["description"] ?? string.Empty;
                JsonObject oToDo = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString("N"),
                    ["label"] = sDescription.Split('\n')[0],
                    ["description"] = sDescription,
                    ["status"] = "NEW",
                    ["priority"] = (string)oBody["priority"] ?? "NORMAL",
                    ["dueDate"] = (string)oBody["dueDate"],
                    ["projectId"] = sProjectId,
                    ["createdOn"] = sNow,
                    ["createdBy"] = _User(oHttp),
                    ["modifiedOn"] = sNow,
                    ["modifiedBy"] = _User(oHttp),
                    ["assignees"] = _AssigneeIds(oBody["assignees"]),
                    ["attachments"] = new JsonArray()
                };
                oData.UpdateList(sProjectId, "todos.json", oList => { oList.Add(oToDo.DeepClone()); return 0; });
                return _Json(_ToDo(oData, sProjectId, oToDo));
            });
            oTc.MapMethods("/api/2.0/todos/{id}", new[] { "PATCH" }, async (HttpContext oHttp, string id) =>
            {
                JsonObject oBody = await _ReadBody(oHttp.Request) as JsonObject ?? new JsonObject();
                JsonObject oFound;
                string sProjectId = oData.FindInLists("todos.json", id, out oFound);
                if (sProjectId == null || !oData.IsMember(sProjectId, _User(oHttp)))
                {
                    return _Error(404, "No such task");
                }
                JsonObject oToDo = oData.UpdateList(sProjectId, "todos.json", oList =>
                {
                    JsonObject oEntry = oList.OfType<JsonObject>().First(o => (string)o["id"] == id);
                    foreach (string sField in new[] { "description", "priority", "status", "dueDate" })
                    {
                        if (oBody.ContainsKey(sField))
                        {
                            oEntry[sField] = (string)oBody[sField];
                        }
                    }
                    if (oBody.ContainsKey("description"))
                    {
                        oEntry["label"] = ((string)oBody["description"] ?? string.Empty).Split('\n')[0];
                    }
                    if (oBody.ContainsKey("assignees"))
                    {
                        oEntry["assignees"] = _AssigneeIds(oBody["assignees"]);
                    }
                    oEntry["modifiedOn"] = ConnectData.Date(DateTime.UtcNow);
                    oEntry["modifiedBy"] = _User(oHttp);
                    return (JsonObject)oEntry.DeepClone();
                });
                return _Json(_ToDo(oData, sProjectId, oToDo));
            });
            oTc.MapDelete("/api/2.0/todos/{id}", (HttpContext oHttp, string id) =>
            {
                JsonObject oFound;
                string sProjectId = oData.FindInLists("todos.json", id, out oFound);
                if (sProjectId == null || !oData.IsMember(sProjectId, _User(oHttp)))
                {
                    return _Error(404, "No such task");
                }
                oData.UpdateList(sProjectId, "todos.json", oList => oList.Remove(oList.OfType<JsonObject>().First(o => (string)o["id"] == id)));
                return _Json(new JsonObject { ["id"] = id, ["deleted"] = true });
            });
            oTc.MapGet("/api/2.0/todos/{id}/attachments", (HttpContext oHttp, string id) =>
            {
                JsonObject oToDo;
                string sProjectId = oData.FindInLists("todos.json", id, out oToDo);
                if (sProjectId == null || !oData.IsMember(sProjectId, _User(oHttp)))
                {
                    return _Error(404, "No such task");
                }
                return _Json(_Attachments(oData, oHttp, sProjectId, oToDo));
            });
            oTc.MapMethods("/api/2.0/todos/{id}/attachments", new[] { "POST", "DELETE" }, async (HttpContext oHttp, string id) =>
            {
                JsonArray oChanges = await _ReadBody(oHttp.Request) as JsonArray ?? new JsonArray();
                JsonObject oFound;
                string sProjectId = oData.FindInLists("todos.json", id, out oFound);
                if (sProjectId == null || !oData.IsMember(sProjectId, _User(oHttp)))
                {
                    return _Error(404, "No such task");
                }
                bool bAdd = oHttp.Request.Method == "POST";
                JsonObject oToDo = oData.UpdateList(sProjectId, "todos.json", oList =>
                {
                    JsonObject oEntry = oList.OfType<JsonObject>().First(o => (string)o["id"] == id);
                    JsonArray oAttached = oEntry["attachments"] as JsonArray;
                    if (oAttached == null)
                    {
                        oEntry["attachments"] = oAttached = new JsonArray();
                    }
                    foreach (JsonObject oChange in oChanges.OfType<JsonObject>())
                    {
                        JsonNode oExisting = oAttached.OfType<JsonObject>().FirstOrDefault(a => (string)a["id"] == (string)oChange["id"]);
                        if (bAdd && oExisting == null)
                        {
                            oAttached.Add(new JsonObject { ["id"] = (string)oChange["id"], ["type"] = ((string)oChange["type"] ?? "FILE").ToUpperInvariant() });
                        }
                        else if (!bAdd && oExisting != null)
                        {
                            oAttached.Remove(oExisting);
                        }
                    }
                    return (JsonObject)oEntry.DeepClone();
                });
                return _Json(_Attachments(oData, oHttp, sProjectId, oToDo));
            });
        }

        private static void _MapViews(RouteGroupBuilder oTc, ConnectData oData)
        {
            oTc.MapGet("/api/2.0/views", (HttpContext oHttp, string projectId) =>
            {
                if (!oData.IsMember(projectId, _User(oHttp)))
                {
                    return _Error(404, "No such project");
                }
                return _Json(new JsonArray(oData.ReadList(projectId, "views.json").OfType<JsonObject>()
                                                 .Select(v => (JsonNode)_View(oData, oHttp, projectId, v)).ToArray()));
            });
            oTc.MapGet("/api/2.0/views/{id}", (HttpContext oHttp, string id) =>
            {
                JsonObject oView;
                string sProjectId = _FindView(oHttp, oData, id, out oView);
                return sProjectId == null ? _Error(404, "No such view") : _Json(_View(oData, oHttp, sProjectId, oView));
            });
            oTc.MapGet("/api/2.0/views/{id}/camera", (HttpContext oHttp, string id) =>
            {
                JsonObject oView;
                string sProjectId = _FindView(oHttp, oData, id, out oView);
                JsonObject oCamera = sProjectId == null ? null : oView["camera"] as JsonObject;
                if (oCamera == null)
                {
                    return _Error(404, "No camera for this view");
                }
                oCamera = (JsonObject)oCamera.DeepClone();
                oCamera["cameraId"] = (string)oCamera["cameraId"] ?? id + ".camera";
                oCamera["viewId"] = id;
                return _Json(oCamera);
            });
            oTc.MapGet("/api/2.0/views/{id}/markups", (HttpContext oHttp, string id) =>
            {
                JsonObject oView;
                string sProjectId = _FindView(oHttp, oData, id, out oView);
                if (sProjectId == null)
                {
                    return _Error(404, "No such view");
                }
                JsonArray oMarkups = new JsonArray();
                int nIndex = 0;
                foreach (JsonObject oStored in (oView["markups"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    JsonObject oMarkup = (JsonObject)oStored.DeepClone();
                    oMarkup["markupId"] = (string)oMarkup["markupId"] ?? id + ".markup" + nIndex;
                    oMarkup["projectId"] = sProjectId;
                    _UserFields(oData, oView, oMarkup);
                    oMarkups.Add(oMarkup);
                    nIndex++;
                }
                return _Json(oMarkups);
            });
            oTc.MapGet("/api/2.0/views/{id}/thumbnail", (HttpContext oHttp, string id) =>
            {
                JsonObject oView;
                string sProjectId = _FindView(oHttp, oData, id, out oView);
                string sPath = sProjectId == null ? null : _ViewThumbnail(oData, sProjectId, id);
                return sPath != null ? Results.File(sPath, "image/png") : _Error(404, "No thumbnail");
            });
        }

        // ---- reply shapes ----

        private static JsonObject _Project(ConnectData oData, string sProjectId, HttpContext oHttp)
        {
            string sDir = oData.ProjectDir(sProjectId);
            JsonObject oConfig = oData.ProjectConfig(sProjectId);
            string sFiles = Path.Combine(sDir, "files");
            Directory.CreateDirectory(sFiles);
            List<string> oAllFiles = Directory.GetFiles(sFiles, "*", SearchOption.AllDirectories).Where(s => !ConnectData.IsHidden(s)).ToList();
            string sModified = (string)oConfig["modifiedOn"] ?? ConnectData.Date(Directory.GetLastWriteTimeUtc(sDir));
            return new JsonObject
            {
                ["id"] = sProjectId,
                ["name"] = (string)oConfig["name"] ?? sProjectId,
                ["description"] = (string)oConfig["description"] ?? string.Empty,
                ["startDate"] = (string)oConfig["startDate"],
                ["endDate"] = (string)oConfig["endDate"],
                ["thumbnail"] = File.Exists(Path.Combine(sDir, "thumbnail.png")) ? _Url(oHttp, Api + "/projects/" + sProjectId + "/thumbnail") : string.Empty,
                ["size"] = oAllFiles.Sum(s => new FileInfo(s).Length),
                ["rootId"] = ConnectData.ItemId(sProjectId, string.Empty),
                ["filesCount"] = oAllFiles.Count,
                ["versionsCount"] = oAllFiles.Count,
                ["usersCount"] = oData.Members(sProjectId).Count,
                ["createdOn"] = (string)oConfig["createdOn"] ?? sModified,
                ["createdBy"] = _UserObject(oData, (string)oConfig["createdBy"]),
                ["modifiedOn"] = sModified,
                ["modifiedBy"] = _UserObject(oData, (string)oConfig["modifiedBy"] ?? (string)oConfig["createdBy"]),
                ["lastVisitedOn"] = (string)oConfig["lastVisitedOn"] ?? sModified
            };
        }

        private static JsonObject _Item(ConnectData oData, HttpContext oHttp, string sProjectId, string sRelPath, string sFullPath)
        {
            string sId = ConnectData.ItemId(sProjectId, sRelPath);
            bool bFolder = Directory.Exists(sFullPath);
            string sDate = ConnectData.Date(bFolder ? Directory.GetLastWriteTimeUtc(sFullPath) : File.GetLastWriteTimeUtc(sFullPath));
            // A file has exactly one version here, so versionId repeats the item id. Connect gives
            // each version of a file its own id.
            JsonObject oItem = new JsonObject
            {
                ["id"] = sId,
                ["name"] = sRelPath.Length == 0 ? (string)oData.ProjectConfig(sProjectId)["name"] ?? sProjectId : Path.GetFileName(sFullPath),
                ["versionId"] = sId,
                ["projectId"] = sProjectId,
                ["size"] = bFolder ? 0 : new FileInfo(sFullPath).Length,
                ["type"] = bFolder ? "FOLDER" : "FILE",
                ["createdOn"] = sDate,
                ["modifiedOn"] = sDate
            };
            if (bFolder)
            {
                oItem["hasChildren"] = oData.FolderItems(sFullPath).Any();
            }
            else if (ConnectData.Sidecar(sFullPath, ".thumb.png") != null)
            {
                oItem["thumbnailUrl"] = new JsonArray(_Url(oHttp, Api + "/files/" + sId + "/thumbnail"));
            }
            return oItem;
        }

        private static JsonObject _ToDo(ConnectData oData, string sProjectId, JsonObject oStored)
        {
            JsonObject oToDo = (JsonObject)oStored.DeepClone();
            oToDo.Remove("attachments");
            oToDo["projectId"] = sProjectId;
            oToDo["createdBy"] = _UserRef(oData, (string)oStored["createdBy"]);
            oToDo["modifiedBy"] = _UserRef(oData, (string)oStored["modifiedBy"]);
            oToDo["assignees"] = new JsonArray((oStored["assignees"] as JsonArray ?? new JsonArray())
                                               .Select(n => (JsonNode)_UserRef(oData, (string)n)).ToArray());
            return oToDo;
        }

        private static JsonArray _Attachments(ConnectData oData, HttpContext oHttp, string sProjectId, JsonObject oToDo)
        {
            JsonArray oResult = new JsonArray();
            foreach (JsonObject oAttached in (oToDo["attachments"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                string sId = (string)oAttached["id"];
                string sType = (string)oAttached["type"];
                JsonObject oAttachment = new JsonObject { ["id"] = sId, ["type"] = sType, ["embedded"] = "false",
                                                          ["modifiedOn"] = (string)oToDo["modifiedOn"],
                                                          ["modifiedBy"] = _UserRef(oData, (string)oToDo["modifiedBy"]) };
                string sItemProject, sRelPath, sFullPath;
                JsonObject oView = oData.ReadList(sProjectId, "views.json").OfType<JsonObject>().FirstOrDefault(v => (string)v["id"] == sId);
                if (sType == "VIEW" && oView != null)
                {
                    oAttachment["name"] = (string)oView["name"];
                    oAttachment["thumbnailUrl"] = _ViewThumbnail(oData, sProjectId, sId) != null ? _Url(oHttp, Api + "/views/" + sId + "/thumbnail") : null;
                }
                else if (sType == "FILE" && oData.ResolveItem(sId, out sItemProject, out sRelPath, out sFullPath) && sItemProject == sProjectId)
                {
                    oAttachment["name"] = Path.GetFileName(sFullPath);
                    oAttachment["thumbnailUrl"] = ConnectData.Sidecar(sFullPath, ".thumb.png") != null ? _Url(oHttp, Api + "/files/" + sId + "/thumbnail") : null;
                }
                else
                {
                    continue;
                }
                oResult.Add(oAttachment);
            }
            return oResult;
        }

        private static JsonObject _View(ConnectData oData, HttpContext oHttp, string sProjectId, JsonObject oStored)
        {
            string sId = (string)oStored["id"];
            JsonArray oFiles = new JsonArray((oStored["files"] as JsonArray ?? new JsonArray())
                                             .Select(n => (JsonNode)ConnectData.ItemId(sProjectId, (string)n)).ToArray());
            JsonObject oView = new JsonObject
            {
                ["id"] = sId,
                ["name"] = (string)oStored["name"],
                ["description"] = (string)oStored["description"] ?? string.Empty,
                ["projectId"] = sProjectId,
                ["models"] = oFiles.DeepClone(),
                ["files"] = oFiles,
                ["thumbnail"] = _ViewThumbnail(oData, sProjectId, sId) != null ? _Url(oHttp, Api + "/views/" + sId + "/thumbnail") : string.Empty,
                ["assignees"] = new JsonArray((oStored["assignees"] as JsonArray ?? new JsonArray())
                                              .Select(n => (JsonNode)_UserRef(oData, (string)n)).ToArray())
            };
            _UserFields(oData, oStored, oView);
            if (oStored["backgroundColor"] != null)
            {
                // Sent as the text of a JSON object, as Connect does.
                oView["backgroundColor"] = oStored["backgroundColor"].ToJsonString();
            }
            return oView;
        }

        private static string _ViewThumbnail(ConnectData oData, string sProjectId, string sViewId)
        {
            if (sViewId == null || sViewId != Path.GetFileName(sViewId))
            {
                return null;
            }
            string sPath = Path.Combine(oData.ProjectDir(sProjectId), "views", sViewId + ".png");
            return File.Exists(sPath) ? sPath : null;
        }

        /// <summary>createdOn/By and modifiedOn/By as full user objects, taken from oSource.</summary>
        private static void _UserFields(ConnectData oData, JsonObject oSource, JsonObject oTarget)
        {
            string sCreatedOn = (string)oSource["createdOn"] ?? ConnectData.Date(DateTime.UtcNow);
            oTarget["createdOn"] = sCreatedOn;
            oTarget["createdBy"] = _UserObject(oData, (string)oSource["createdBy"]);
            oTarget["modifiedOn"] = (string)oSource["modifiedOn"] ?? sCreatedOn;
            oTarget["modifiedBy"] = _UserObject(oData, (string)oSource["modifiedBy"] ?? (string)oSource["createdBy"]);
        }

        private static string _FindView(HttpContext oHttp, ConnectData oData, string sId, out JsonObject oView)
        {
            string sProjectId = oData.FindInLists("views.json", sId, out oView);
            return sProjectId != null && oData.IsMember(sProjectId, _User(oHttp)) ? sProjectId : null;
        }

        private static bool _ResolveItem(HttpContext oHttp, ConnectData oData, string sId, out string sProjectId, out string sRelPath, out string sFullPath)
        {
            return oData.ResolveItem(sId, out sProjectId, out sRelPath, out sFullPath) && oData.IsMember(sProjectId, _User(oHttp));
        }

        private static JsonArray _AssigneeIds(JsonNode oAssignees)
        {
            return new JsonArray((oAssignees as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                                 .Select(a => (JsonNode)JsonValue.Create((string)a["id"])).ToArray());
        }

        private static JsonObject _UserObject(ConnectData oData, string sUserId)
        {
            JsonObject oUser = sUserId == null ? null : Accounts.ById(oData.DataDir, sUserId);
            return oUser == null ? new JsonObject { ["id"] = sUserId } : Accounts.Public(oUser);
        }

        private static JsonObject _UserRef(ConnectData oData, string sUserId)
        {
            JsonObject oUser = sUserId == null ? null : Accounts.ById(oData.DataDir, sUserId);
            string sName = oUser == null ? sUserId : ((string)oUser["firstName"] + " " + (string)oUser["lastName"]).Trim();
            return new JsonObject { ["id"] = sUserId, ["name"] = sName };
        }

        private static string _User(HttpContext oHttp)
        {
            return (string)oHttp.Items[UserKey];
        }

        private static string _Url(HttpContext oHttp, string sPath)
        {
            return oHttp.Request.Scheme + "://" + oHttp.Request.Host.Value + sPath;
        }

        private static async Task<JsonNode> _ReadBody(HttpRequest oRequest)
        {
            using (StreamReader oReader = new StreamReader(oRequest.Body))
            {
                string sText = await oReader.ReadToEndAsync();
                try
                {
                    return string.IsNullOrWhiteSpace(sText) ? null : JsonNode.Parse(sText);
                }
                catch (JsonException)
                {
                    return null;
                }
            }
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
