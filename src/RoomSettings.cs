/*
 * Holds the user's room and viewer settings as one JSON-serialized singleton. Load reads the
 * settings file from the app data folder into the instance, setters change values in memory, and
 * Save writes the whole object back and raises SettingsChanged. Recent searches and tour-guide
 * flags are kept in keyed dictionaries, and their helper methods save on every change.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Makes Json.NET fill the object returned by RoomSettings.Instance() instead of constructing a new
/// RoomSettings during deserialization.
/// </summary>
public class RoomSettingsConverter : CustomCreationConverter<RoomSettings>
{
    public RoomSettingsConverter()
    {

    }

    public override RoomSettings Create(Type objectType)
    {
        return RoomSettings.Instance();
    }
}

// declared NOT abstract so it can be made directly
[JsonObject]
public class RoomSettings : Singleton<RoomSettings>
{
    const string settingsFile = "settings.json";

    /// <summary>
    /// Values present in the JSON overwrite these defaults, and keys missing from the file keep the
    /// current values.
    /// </summary>
    public RoomSettings()
    {
        DimensionUnits = DimensionUtils.DisplayUnits.Meters;
        AutoSelectImmersiveOrTabletop = true;
        Avatar = "Avery";
        SceneTransitionTime = 2.0f;
		SceneDelayTime = 1.0f;
        ImmersiveEyeHeight = DimensionUtils.CombineFeetInchesToMeters(5, 4);
        ImmersiveEyeHeightOffset = 0;
        ImmersiveStepMultiplier = 1;
        ImmersiveWalkSpeedMPH = 3;
        FadeTransitionTime = 0.25f;
        RealWorldScaleAdjustment = 1.5f;
        LastWalkMode = 0;
        var doWalkStuff = true;
        ImmersiveWalkGravity = doWalkStuff;
        ImmersiveWalkCollision = doWalkStuff;
        FirstRun = true;
        RecentSearches = new Dictionary<string, string[]>();
        TourGuideState = new Dictionary<string, bool>();
        SceneLoopAnimation = false;
        EmbeddedTooltipResetTime = 0;
    }

    /// <summary>
    /// Stored in the JSON as the enum member's name rather than its number.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public DimensionUtils.DisplayUnits DimensionUnits { get; set; }

    public bool AutoSelectImmersiveOrTabletop { get; set; }
    public string Avatar { get; set; }
    public float SceneTransitionTime { get; set; }
    public float SceneDelayTime { get; set; }
    public float FadeTransitionTime { get; set; }
    public bool SceneLoopAnimation { get; set; }
    public string DefaultRoomName { get; set; }
    public string DefaultUserName { get; set; }
    public float ImmersiveEyeHeight { get; set; }
    public float ImmersiveEyeHeightOffset { get; set; }
    public float ImmersiveStepMultiplier { get; set; }
    public float ImmersiveWalkSpeedMPH { get; set; }
    public bool ImmersiveWalkCollision { get; set; }
    public bool ImmersiveWalkGravity { get; set; }
    public int LastWalkMode { get; set; }
    public bool FirstRun { get; set; }
    public bool DidShowCarousel { get; set; }
    public string TIDUser { get; set; }
    public string TIDPass { get; set; }
    public string WarehouseSID { get; set; }
    public string WarehouseUID { get; set; }
    public DateTime WarehouseSIDExp { get; set; }
    public Dictionary<string, string[]> RecentSearches { get; set; }
    public Dictionary<string, bool> TourGuideState { get; set; }
    public string LastBrowseFolder { get; set; }
    public float RealWorldScaleAdjustment { get; set; }
    public ulong EmbeddedTooltipResetTime { get; set; }

    public event Action SettingsChanged;

    string GetSettingsPath()
    {
        return Path.Combine(AppSettings.Instance().GetAppDataFolder(), settingsFile);
    }

    /// <summary>
    /// With the floor at zero, the height is relative to the camera: a camera y of 1.6 and an
    /// offset of 0.1 give 1.7. Otherwise the fixed ImmersiveEyeHeight is returned.
    /// </summary>
    public float GetEyeHeight()
    {
        if (InputManager.Instance().FloorIsZero)
            return UnifiedCamera.Instance().GetCameraPosition().y + ImmersiveEyeHeightOffset;
        else
            return ImmersiveEyeHeight;
    }

    /// <summary>
    /// Returns whichever value SetEyeHeightOrOffset would write in the current floor mode, so the
    /// two methods always edit the same setting.
    /// </summary>
    public float GetEyeHeightOrOffset()
    {
        if (InputManager.Instance().FloorIsZero)
            return ImmersiveEyeHeightOffset;
        else
            return ImmersiveEyeHeight;
    }

    public void SetEyeHeightOrOffset(float val)
    {
        if (InputManager.Instance().FloorIsZero)
            ImmersiveEyeHeightOffset = val;
        else
            ImmersiveEyeHeight = val;
    }

    /// <summary>
    /// The file is written before SettingsChanged fires, so listeners see the saved state. Every
    /// property goes into the file, since the whole object is serialized.
    /// </summary>
    public void Save()
    {
        // save out settings to file
        var filePath = GetSettingsPath();
        PlatformUtils.WriteAllText(filePath, ToJSONString());

        // emit change
        if (SettingsChanged != null)
            SettingsChanged();
    }
    
    string ToJSONString()
    {
        var result = JsonConvert.SerializeObject(this);
        return result;
    }

    void FromJSONString(string js)
    {
        // The converter makes deserialization fill the object returned by Instance(). The checks
        // below then read this object's two names and fall back to the host name when either is
        // empty.
        var result = JsonConvert.DeserializeObject<RoomSettings>(js, new RoomSettingsConverter());

        // for convenience, default these to OSX/windows
        if (string.IsNullOrEmpty(DefaultRoomName))
            DefaultRoomName = HTTPServer.Instance().HostName;

        if (string.IsNullOrEmpty(DefaultUserName))
            DefaultUserName = HTTPServer.Instance().HostName;
    }


    public void Load()
    {
        string js;
        // When reading fails, all current values are kept and only the two default names are set
        // to the host name.
        var error = PlatformUtils.ReadAllText(GetSettingsPath(), out js);

        if(!error.Failed())
        {
            FromJSONString(js);
        }
        else
        {
            // set default for user to OSX / windows name
            var name = HTTPServer.Instance().HostName;
            DefaultUserName = name;
            DefaultRoomName = name;
        }

    }

    /// <summary>
    /// Returns null when there is no dictionary or no entry for the key; otherwise returns a copy
    /// without null or empty entries.
    /// </summary>
    public string[] GetRecentSearches(string key)
    {
        string[] result = null;
        if (RecentSearches == null)
            return result;

        RecentSearches.TryGetValue(key, out result);
        if (result == null)
            return result;

        // filter-out empty so we never return bad entries
        return result.Where(s => !string.IsNullOrEmpty(s)).ToArray();
    }

    public void AddSearchItem(string key, string search)
    {
        // ignore empty strings
        if (string.IsNullOrEmpty(search))
            return;

        var oldArray = GetRecentSearches(key);
        if (oldArray == null)
            oldArray = new string[0];

        // The list starts from GetRecentSearches, so any stored empty entries are dropped when the
        // array is written back.
        var list = oldArray.ToList();

        // remove the old if it's there, then add it at the end
        list.Remove(search);
        // Moving a repeated search to the end keeps the newest last: ["a","b"] plus "a" becomes
        // ["b","a"].
        list.Add(search);

        // save it out
        RecentSearches[key] = list.ToArray();

        Save();
    }

    public bool GetTourGuideState(string val)
    {
        // Unknown keys and a missing dictionary both read as false.
        bool result = false;
        if (TourGuideState == null)
            return result;

        TourGuideState.TryGetValue(val, out result);
        return result;
    }

    public void SetTourGuideState(string val, bool state)
    {
        if (TourGuideState == null)
            TourGuideState = new Dictionary<string, bool>();

        TourGuideState[val] = state;
        Save();
    }

    public void ClearTourGuide()
    {
        // Replaces the dictionary, so every flag reads false afterwards, then saves.
        TourGuideState = new Dictionary<string, bool>();
        Save();
    }
}
