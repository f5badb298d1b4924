// The remote rooms service (no cloud rooms server here): devices create a room, find it by its PIN
// or id, share state commands and gazes through it, and put the room's model files in it. Rooms
// and their files live in the running server's memory, as long as it runs.
//
// A room: {roomId, roomPin (6 digits), roomName, roomOwner, modelData {Data, Preview, Metadata:
// fileId}, roomState {command key: value}, roomStateCommands {clientId: [commands]}, roomGazes
// {serverId: gaze JSON text}}. A state command sent by one client is merged into roomState and
// queued for every other client the room knows (its owner and each client that has sent an
// update); a client's update reply carries, and empties, its own queue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Services
{
    public static class RemoteRoomsApi
    {
        static readonly string[] s_aModelTypes = { "Data", "Preview", "Metadata" };

        public static void Map(WebApplication oApp, string sDataDir)
        {
            var oRooms = new Dictionary<string, JsonObject>();
            var oFiles = new Dictionary<string, byte[]>();
            object oLock = new object();

            // Create: {name, ownerId} -> the new room.
            oApp.MapPost("/room/remote", async (HttpRequest oRequest) =>
            {
                JsonObject oBody = await _ReadJson(oRequest);
                string sName = oBody == null ? null : (string)oBody["name"];
                string sOwner = oBody == null ? null : (string)oBody["ownerId"];
                if (string.IsNullOrEmpty(sName) || string.IsNullOrEmpty(sOwner))
                {
                    return _Error(400, "name and ownerId are required");
                }
                lock (oLock)
                {
                    var oRoom = new JsonObject
                    {
                        ["roomId"] = Guid.NewGuid().ToString(),
                        ["roomPin"] = _NewPin(oRooms),
                        ["roomName"] = sName,
                        ["roomOwner"] = sOwner,
                        ["modelData"] = new JsonObject(),
                        ["roomState"] = new JsonObject(),
                        ["roomStateCommands"] = new JsonObject { [sOwner] = new JsonArray() },
                        ["roomGazes"] = new JsonObject(),
                    };
                    oRooms[(string)oRoom["roomId"]] = oRoom;
                    return _Reply(oRoom, null);
                }
            });

            // Find: ?roompin=P or ?roomid=ID -> the room, or {error}.
            oApp.MapGet("/room/remote", (HttpRequest oRequest) =>
            {
                string sPin = oRequest.Query["roompin"];
                string sId = oRequest.Query["roomid"];
                lock (oLock)
                {
                    JsonObject oRoom = null;
                    if (!string.IsNullOrEmpty(sId))
                    {
                        oRooms.TryGetValue(sId, out oRoom);
                    }
                    else if (!string.IsNullOrEmpty(sPin))
                    {
                        oRoom = oRooms.Values.FirstOrDefault(r => (string)r["roomPin"] == sPin);
                    }
                    return oRoom == null ? _Error(404, "Room not found") : _Reply(oRoom, null);
                }
            });

            // Update: {roomId, clientId, stateCommands: [{key: value}], gazes: {serverId: text|null}}
            // -> the room with the client's queued commands.
            oApp.MapPut("/room/remote", async (HttpRequest oRequest) =>
            {
                JsonObject oBody = await _ReadJson(oRequest);
                string sId = oBody == null ? null : (string)oBody["roomId"];
                string sClient = oBody == null ? null : (string)oBody["clientId"];
                if (string.IsNullOrEmpty(sId) || string.IsNullOrEmpty(sClient))
                {
                    return _Error(400, "roomId and clientId are required");
                }
                lock (oLock)
                {
                    JsonObject oRoom;
                    if (!oRooms.TryGetValue(sId, out oRoom))
                    {
                        return _Error(404, "Room not found");
                    }
                    JsonObject oState = oRoom["roomState"].AsObject();
                    JsonObject oQueues = oRoom["roomStateCommands"].AsObject();
                    if (!oQueues.ContainsKey(sClient))
                    {
                        oQueues[sClient] = new JsonArray();
                    }
                    if (oBody["stateCommands"] is JsonArray oCommands)
                    {
                        foreach (JsonObject oCommand in oCommands.OfType<JsonObject>())
                        {
                            foreach (var oPair in oCommand)
                            {
                                oState[oPair.Key] = oPair.Value?.DeepClone();
                            }
                            foreach (var oQueue in oQueues.Where(q => q.Key != sClient).ToList())
                            {
                                oQueue.Value.AsArray().Add(oCommand.DeepClone());
                            }
                        }
                    }
                    if (oBody["gazes"] is JsonObject oGazes)
                    {
                        JsonObject oRoomGazes = oRoom["roomGazes"].AsObject();
                        foreach (var oPair in oGazes)
                        {
                            if (oPair.Value == null)
                            {
                                oRoomGazes.Remove(oPair.Key);
                            }
                            else
                            {
                                oRoomGazes[oPair.Key] = oPair.Value.DeepClone();
                            }
                        }
                    }
                    JsonArray oMine = oQueues[sClient].AsArray();
                    oQueues[sClient] = new JsonArray();
                    return _Reply(oRoom, new JsonObject { [sClient] = oMine });
                }
            });

            // Upload a model file: ?roomid&modeltype=Data|Preview|Metadata, body = the file.
            oApp.MapPost("/room/model", async (HttpRequest oRequest) =>
            {
                string sId = oRequest.Query["roomid"];
                string sType = oRequest.Query["modeltype"];
                if (!s_aModelTypes.Contains(sType))
                {
                    return _Error(400, "Unknown modeltype");
                }
                var oData = new MemoryStream();
                await oRequest.Body.CopyToAsync(oData);
                lock (oLock)
                {
                    JsonObject oRoom;
                    if (sId == null || !oRooms.TryGetValue(sId, out oRoom))
                    {
                        return _Error(404, "Room not found");
                    }
                    string sFileId = Guid.NewGuid().ToString();
                    oFiles[sFileId] = oData.ToArray();
                    oRoom["modelData"][sType] = sFileId;
                    return Results.Json(new JsonObject { ["fileId"] = sFileId });
                }
            });

            // Download a model file: ?modelid=<fileId>&modeltype.
            oApp.MapGet("/room/model", (HttpRequest oRequest) =>
            {
                string sFileId = oRequest.Query["modelid"];
                byte[] rgData = null;
                lock (oLock)
                {
                    if (sFileId == null || !oFiles.TryGetValue(sFileId, out rgData))
                    {
                        return _Error(404, "Model not found");
                    }
                }
                return Results.File(rgData, "application/octet-stream");
            });
        }

        static async Task<JsonObject> _ReadJson(HttpRequest oRequest)
        {
            try
            {
                using var oReader = new StreamReader(oRequest.Body);
                return JsonNode.Parse(await oReader.ReadToEndAsync()) as JsonObject;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The room as clients see it, with only the given command queues.</summary>
        static IResult _Reply(JsonObject oRoom, JsonObject oCommands)
        {
            var oView = oRoom.DeepClone().AsObject();
            oView["roomStateCommands"] = oCommands ?? new JsonObject();
            return Results.Json(oView);
        }

        static IResult _Error(int nStatus, string sMessage)
        {
            return Results.Json(new JsonObject { ["error"] = sMessage }, statusCode: nStatus);
        }

        static string _NewPin(Dictionary<string, JsonObject> oRooms)
        {
            var oUsed = oRooms.Values.Select(r => (string)r["roomPin"]).ToHashSet();
            string sPin;
            do
            {
                sPin = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            }
            while (oUsed.Contains(sPin));
            return sPin;
        }
    }
}
