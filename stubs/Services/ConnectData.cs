// The Connect stand-in's data folder (no Connect service here):
//   regions.json                 optional [{location, isMaster}]; by default one region, "Local"
//   users.json                   the accounts (Accounts.cs)
//   projects/<project id>/
//     project.json               {name, description, startDate, endDate, createdOn, createdBy,
//                                 modifiedOn, modifiedBy, lastVisitedOn, users: [user ids]}
//     thumbnail.png              the project's picture (optional)
//     files/                     the project's root folder: folders and files as they are
//       X.bsq, X.thumb.png,      beside a file X: its BSQ conversion, its thumbnail and its
//       X.alignment.json         alignment {locationX/Y/Z, axisX/Y/Z, refDirectionX/Y/Z (mm), scale}
//     todos.json                 the project's tasks (written by the service)
//     views.json                 [{id, name, description, files: [paths], createdBy, createdOn,
//                                 assignees: [user ids], backgroundColor {r,g,b,a}, camera {...},
//                                 markups: [...]}]; views/<view id>.png its thumbnail
//     properties.json            {"<object id>": [{psetName, pName, val, magnitude, rank}]}
// Folder and file ids are the base64url of "<project id>/<path under files/>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Services
{
    public class ConnectData
    {
        private static readonly string[] SidecarSuffixes = { ".bsq", ".thumb.png", ".alignment.json" };
        private readonly object m_oWriteLock = new object();

        public ConnectData(string sDataDir)
        {
            DataDir = Path.GetFullPath(sDataDir);
        }

        public string DataDir { get; private set; }

        private string ProjectsDir
        {
            get { return Path.Combine(DataDir, "projects"); }
        }

        public IEnumerable<string> ProjectIds()
        {
            return Directory.Exists(ProjectsDir)
                ? Directory.GetDirectories(ProjectsDir).Select(Path.GetFileName).Where(s => !s.StartsWith(".")).OrderBy(s => s, StringComparer.Ordinal)
                : Enumerable.Empty<string>();
        }

        public string ProjectDir(string sProjectId)
        {
            if (string.IsNullOrEmpty(sProjectId) || sProjectId != Path.GetFileName(sProjectId) || sProjectId.StartsWith("."))
            {
                return null;
            }
            string sDir = Path.Combine(ProjectsDir, sProjectId);
            return Directory.Exists(sDir) ? sDir : null;
        }

        public JsonObject ProjectConfig(string sProjectId)
        {
            return ReadJson(Path.Combine(ProjectDir(sProjectId), "project.json")) as JsonObject ?? new JsonObject();
        }

        /// <summary>The project's member ids; every user when project.json lists none.</summary>
        public List<string> Members(string sProjectId)
        {
            JsonArray oUsers = ProjectConfig(sProjectId)["users"] as JsonArray;
            IEnumerable<JsonNode> oIds = oUsers ?? new JsonArray(Accounts.All(DataDir).Select(u => (JsonNode)JsonValue.Create((string)u["id"])).ToArray());
            return oIds.Select(n => (string)n).ToList();
        }

        public bool IsMember(string sProjectId, string sUserId)
        {
            return ProjectDir(sProjectId) != null && Members(sProjectId).Contains(sUserId);
        }

        // ---- folders and files ----

        public static string ItemId(string sProjectId, string sRelPath)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sProjectId + "/" + sRelPath)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// The project and path (under files/, '/'-separated) an item id names, and the item's
        /// full path; false for an id that is not one of this folder's items.
        /// </summary>
        public bool ResolveItem(string sId, out string sProjectId, out string sRelPath, out string sFullPath)
        {
            sProjectId = sRelPath = sFullPath = null;
            string sDecoded;
            try
            {
                string sBase64 = (sId ?? string.Empty).Replace('-', '+').Replace('_', '/');
                sDecoded = Encoding.UTF8.GetString(Convert.FromBase64String(sBase64.PadRight(sBase64.Length + (4 - sBase64.Length % 4) % 4, '=')));
            }
            catch (FormatException)
            {
                return false;
            }
            int nSlash = sDecoded.IndexOf('/');
            if (nSlash < 0)
            {
                return false;
            }
            sProjectId = sDecoded.Substring(0, nSlash);
            sRelPath = sDecoded.Substring(nSlash + 1);
            string sProjectDir = ProjectDir(sProjectId);
            if (sProjectDir == null)
            {
                return false;
            }
            string sRoot = Path.GetFullPath(Path.Combine(sProjectDir, "files"));
            sFullPath = Path.GetFullPath(Path.Combine(sRoot, sRelPath));
            bool bInside = sFullPath == sRoot || sFullPath.StartsWith(sRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal);
            return bInside && (Directory.Exists(sFullPath) || (File.Exists(sFullPath) && !IsHidden(sFullPath)));
        }

        /// <summary>Dot files and the sidecars that sit beside the file they belong to.</summary>
        public static bool IsHidden(string sPath)
        {
            string sName = Path.GetFileName(sPath);
            if (sName.StartsWith("."))
            {
                return true;
            }
            foreach (string sSuffix in SidecarSuffixes)
            {
                if (sName.EndsWith(sSuffix, StringComparison.OrdinalIgnoreCase) && sName.Length > sSuffix.Length &&
                    File.Exists(sPath.Substring(0, sPath.Length - sSuffix.Length)))
                {
                    return true;
                }
            }
            return false;
        }

        public static string Sidecar(string sFilePath, string sSuffix)
        {
            string sPath = sFilePath + sSuffix;
            return File.Exists(sPath) ? sPath : null;
        }

        /// <summary>The BSQ form of a model: a .bsq file itself, or the X.bsq beside X.</summary>
        public static string BsqOf(string sFilePath)
        {
            if (sFilePath.EndsWith(".bsq", StringComparison.OrdinalIgnoreCase))
            {
                return sFilePath;
            }
            return Sidecar(sFilePath, ".bsq");
        }

        public IEnumerable<string> FolderItems(string sFolder)
        {
            IEnumerable<string> oFolders = Directory.GetDirectories(sFolder).Where(s => !Path.GetFileName(s).StartsWith("."));
            IEnumerable<string> oFiles = Directory.GetFiles(sFolder).Where(s => !IsHidden(s));
            return oFolders.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).Concat(oFiles.OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
        }

        public static string RelPath(string sProjectDir, string sFullPath)
        {
            string sRel = Path.GetRelativePath(Path.Combine(sProjectDir, "files"), sFullPath).Replace(Path.DirectorySeparatorChar, '/');
            return sRel == "." ? string.Empty : sRel;
        }

        // ---- stored lists (tasks, views) ----

        public JsonArray ReadList(string sProjectId, string sName)
        {
            return ReadJson(Path.Combine(ProjectDir(sProjectId), sName)) as JsonArray ?? new JsonArray();
        }

        /// <summary>Reads, changes and writes back a stored list, one change at a time.</summary>
        public T UpdateList<T>(string sProjectId, string sName, Func<JsonArray, T> fnChange)
        {
            lock (m_oWriteLock)
            {
                JsonArray oList = ReadList(sProjectId, sName);
                T oResult = fnChange(oList);
                File.WriteAllText(Path.Combine(ProjectDir(sProjectId), sName), oList.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
                return oResult;
            }
        }

        /// <summary>The project holding the stored entry with this id in the list sName, or null.</summary>
        public string FindInLists(string sName, string sId, out JsonObject oEntry)
        {
            foreach (string sProjectId in ProjectIds())
            {
                oEntry = ReadList(sProjectId, sName).OfType<JsonObject>().FirstOrDefault(o => (string)o["id"] == sId);
                if (oEntry != null)
                {
                    return sProjectId;
                }
            }
            oEntry = null;
            return null;
        }

        public static JsonNode ReadJson(string sPath)
        {
            return File.Exists(sPath) ? JsonNode.Parse(File.ReadAllText(sPath)) : null;
        }

        public static string Date(DateTime oTime)
        {
            return oTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss") + "Z";
        }
    }
}
