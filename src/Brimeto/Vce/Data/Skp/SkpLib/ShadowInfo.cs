using System;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // class to manage ShadowInfo provider.
    // contains shadow on surface info for lights and time to be shown
    // also can indicate if to use sun and our time zone
    // in win SKP_PATH/Resources/{zh-CN,en-US,ja,th}
    // and in osx /{zh-Hans,zh-Hant,en,ja,th}/
    // ShadowInfo::UseSunForAll = false
    // ShadowInfo::SourceWeight = 0.1
    // ShadowInfo::Time = datetime
    // ShadowInfo::Dark=10
    // ShadowInfo::ShowGround=false
    // ShadowInfo::City=Tokyo
    // ShadowInfo::sunUpResolution = 15
    // ShadowInfo::shadowGroundWeight = 0.4
    // ShadowInfo::featureWireWeight = 0.5
    // ShadowInfo::terrainWireWeight = 0.1
    // After setting the above information. Generate ShadowTimeData with less time.
    // SUShadowInfoCalcShadowTimeData(...)
    internal class ShadowInfo : SKPObject
    {
        internal ShadowInfo(System.IntPtr handle)
        {
            m_Handle = handle;
        }

        // Daylight:boolean ->sunUp
        // DisplayGround:boolean->ShowGround
        // GroundBrightness: double-> shadowGroundWeight
        // IsDaylightSavingsTime: boolean -> isSummer
        // Light:double->SourceWeight
        // LightForFacesInShadow:double -> Dark
        // Location:string -> City
        // ShadowsOnFaces: boolean
        // ShadowsOnGround: boolean
        // ShowDateForever : boolean
        // SunOnlyForFacesInShadow:boolean-> UseSunforAll
        // Date: string
        // Time: string
        // TimeZone: string
        // TimeZoneNames: string
        // TimeZoneOffsets : string
        // TimeZoneSelection: double
        // featureWireWeight :double
        // lastState : double
        // lightDayWeight: double
        // lightForFacesInSun: double
        // lightNightWeight: double
        // previousStates
        // selectedTimeOfDay: Afternoon
        // selectedTimeOfYear:Autumn
        // shadowGroundWeight: double -> gorundWeight
        // showDifferentTimesOfDay: boolean
        // startAfternoon: double
        // startEvening: double
        // startMorning: double
        // startNight: double
        // terrainWireWeight; double
        public TypedValue this[string key]
        {
            get
            {
                // Same pattern as OptionsProvider: on failure the value is disposed and null is
                // returned.
                TypedValue val = new TypedValue();
                IntPtr valPtr = val.Handle;
                if (ShadowInfoAPI.GetValue(m_Handle, UTF8Marshaler.ToBytes(key), ref valPtr) != SkpResult.ERROR_NONE)
                {
                    val.Dispose();
                    return null;
                }

                return val;
            }
            set
            {
                ShadowInfoAPI.SetValue(m_Handle, UTF8Marshaler.ToBytes(key), value.Handle);
            }
        }

        // list of keys supported by shadowinfo
        public string[] Keys
        {
            get
            {
                uint num = 0;
                if (ShadowInfoAPI.GetNumKeys(m_Handle, out num) == SkpResult.ERROR_NONE)
                {
                    IntPtr[] nameRefs = new IntPtr[num];
                    // int loop counters compared with a uint count; the counts returned here fit
                    // in both types.
                    for (int i = 0; i < num; i++)
                    {
                        nameRefs[i] = IntPtr.Zero;
                    }

                    try
                    {
                        for (int i = 0; i < num; i++)
                        {
                            if (UtilAPI.CreateString(out nameRefs[i]) != SkpResult.ERROR_NONE)
                            {
                                return new string[] { };
                            }
                        }

                        // The count is rewritten to the number of keys returned, and cleanup in
                        // the finally block uses it.
                        if (ShadowInfoAPI.GetKeys(m_Handle, num, nameRefs, out num) == SkpResult.ERROR_NONE)
                        {
                            string[] names = new string[num];
                            for (uint i = 0; i < num; i++)
                            {
                                names[i] = GetString(nameRefs[i]);
                            }

                            return names;
                        }
                    }
                    finally
                    {
                        for (int i = 0; i < num; i++)
                        {
                            if (nameRefs[i] != IntPtr.Zero)
                            {
                                UtilAPI.ReleaseString(ref nameRefs[i]);
                            }
                        }
                    }
                }

                return new string[] { };
            }
        }

        #region IDisposable Members

        public override void Dispose()
        {
            m_Handle = IntPtr.Zero;
        }

        #endregion
    }
}
