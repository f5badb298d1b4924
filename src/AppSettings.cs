using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Application-wide settings: where the app keeps its data, the addresses of the cloud services,
/// and which cloud file each downloaded model came from.
/// </summary>
public class AppSettings : Singleton<AppSettings>
{
    /// <summary>
    /// The Connect service's address. The environment variable BRIMETO_CONNECT_URL points it
    /// elsewhere (for example at the local replacement service, https://localhost:5443).
    /// </summary>
    public string ConnectServiceUrl
    {
        get { return _FromEnvironment("BRIMETO_CONNECT_URL", "https://connect.brimeto.com/"); }
    }

    /// <summary>
    /// The sign-in service that turns a user name and password into an identity token.
    /// BRIMETO_IDENTITY_URL points it elsewhere.
    /// </summary>
    public string IdentityServiceUrl
    {
        get { return _FromEnvironment("BRIMETO_IDENTITY_URL", "https://identity.brimeto.com/"); }
    }

    /// <summary>
    /// The model store where a collaboration host puts the shared model for the other participants.
    /// BRIMETO_MODELSTORE_URL points it elsewhere (for example at the local replacement service,
    /// https://localhost:5443/models/).
    /// </summary>
    public string ModelStoreUrl
    {
        get { return _FromEnvironment("BRIMETO_MODELSTORE_URL", "https://models.storage.example/"); }
    }

    /// <summary>
    /// The 3D Warehouse (search and downloads). BRIMETO_WAREHOUSE_URL points it elsewhere (for
    /// example at the local replacement service, https://localhost:5443/).
    /// </summary>
    public string WarehouseUrl
    {
        get { return _FromEnvironment("BRIMETO_WAREHOUSE_URL", "https://3dwarehouse.valnotec.com/"); }
    }

    /// <summary>
    /// The 3D Warehouse sign-in (the browser's login page and userinfo).
    /// BRIMETO_WAREHOUSE_LOGIN_URL points it elsewhere.
    /// </summary>
    public string WarehouseLoginUrl
    {
        get { return _FromEnvironment("BRIMETO_WAREHOUSE_LOGIN_URL", "https://login.valnotec.com/"); }
    }

    public string GetAppDataFolder()
    {
        return Application.persistentDataPath;
    }

    /// <summary>
    /// Records that the file at sFilePath was downloaded from the cloud file sModelID
    /// ("fileId:baseURL"), in modelids.json in the app data folder.
    /// </summary>
    public void SaveModelID(string sFilePath, string sModelID)
    {
        string sMapPath = Path.Combine(GetAppDataFolder(), "modelids.json");
        Dictionary<string, string> oMap = null;
        if (File.Exists(sMapPath))
        {
            oMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(sMapPath));
        }
        if (oMap == null)
        {
            oMap = new Dictionary<string, string>();
        }
        oMap[sFilePath] = sModelID;
        File.WriteAllText(sMapPath, JsonConvert.SerializeObject(oMap, Formatting.Indented));
    }

    private static string _FromEnvironment(string sVariable, string sDefault)
    {
        string sValue = Environment.GetEnvironmentVariable(sVariable);
        return string.IsNullOrEmpty(sValue) ? sDefault : sValue;
    }
}
