// The model store (a cloud storage bucket; none here): the collaboration host puts a shared model's
// files (<id>.data, <id>.preview, <id>.json) and registration images (<id>.raw) by object name,
// and the other participants get them. Objects are files under <data folder>/models.
using System.IO;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Services
{
    public static class ModelStoreApi
    {
        public static void Map(WebApplication oApp, string sDataDir)
        {
            string sFolder = Path.Combine(sDataDir, "models");

            // Put: the body is the object.
            oApp.MapPut("/models/{name}", async (string name, HttpRequest oRequest) =>
            {
                string sPath = _PathOf(sFolder, name);
                if (sPath == null)
                {
                    return Results.BadRequest();
                }
                Directory.CreateDirectory(sFolder);
                using (var oFile = File.Create(sPath))
                {
                    await oRequest.Body.CopyToAsync(oFile);
                }
                return Results.Ok();
            });

            // Get: the object, or 404.
            oApp.MapGet("/models/{name}", (string name) =>
            {
                string sPath = _PathOf(sFolder, name);
                if (sPath == null || !File.Exists(sPath))
                {
                    return Results.NotFound();
                }
                return Results.File(File.ReadAllBytes(sPath), "application/octet-stream");
            });
        }

        /// <summary>The file of an object name; null for a name that is not a plain file name.</summary>
        static string _PathOf(string sFolder, string sName)
        {
            if (string.IsNullOrEmpty(sName) || sName != Path.GetFileName(sName) || sName.StartsWith("."))
            {
                return null;
            }
            return Path.Combine(sFolder, sName);
        }
    }
}
