/*
 * Saves a model as one main file plus one file per layer, and loads either kind back. Save writes
 * each layer complete, then nulls its definitions and components so that the main file omits them.
 * A finally block restores them even when saving fails. Both loaders return a Result and set the
 * out value to null on any exception. ParseFloats and ParseInts turn space-separated numbers into
 * raw byte arrays.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using Brimeto.Core;

public static class ValnotecModelIO
{
    public static Result Save(ValnotecModelDataContainer oValnotecModel, string sExportPath)
    {
        Action restoreLayers = null;
        try
        {
            foreach (ValnotecLayer oValnotecLayer in oValnotecModel.m_oLayers)
            {
                // Computed per layer, although it depends only on the export path.
                string sDirPath = Path.GetDirectoryName(sExportPath);

                // Layer files go into a folder named after the export file, so "out/model.vt" with
                // layer 3 "Walls" gives "out/model/3_Walls.l".
                using (Stream oStreamLayer = PlatformUtils.CreateFile(Path.Combine(Path.Combine(sDirPath, Path.GetFileNameWithoutExtension(sExportPath)),
                    oValnotecLayer.m_nEntityID + "_" + oValnotecLayer.m_sEntityName + ".l")))
                {
                    ValnoTecSerializer.Serialize<ValnotecLayer>(oStreamLayer, oValnotecLayer);

                    // definitions and components were serialized separately
                    var oDefinitions = oValnotecLayer.m_oDefinitions;
                    // Copies the references now so that the restore action can put them back after
                    // they are nulled for the main file.
                    var oComponents = oValnotecLayer.m_oComponents;
                    restoreLayers += () => { oValnotecLayer.m_oDefinitions = oDefinitions; oValnotecLayer.m_oComponents = oComponents; };
                    // Nulled only after this layer's own file is written, so that file keeps its
                    // definitions and components.
                    oValnotecLayer.m_oDefinitions = null;
                    oValnotecLayer.m_oComponents = null;
                }
            }
            using (Stream oStreamMain = PlatformUtils.CreateFile(sExportPath))
            {
                ValnoTecSerializer.Serialize<ValnotecModelDataContainer>(oStreamMain, oValnotecModel);
            }

            return Result.Success;
        }
        catch (Exception e)
        {
            return Result.FromException(e);
        }
        finally
        {
            // Runs on both success and failure. If an exception occurs mid-loop, only the layers
            // already processed have anything to restore.
            if (restoreLayers != null)
                restoreLayers();
        }
    }

    public static Result LoadModel(string sExportPath, out ValnotecModelDataContainer oValnotecModel)
    {
        try
        {
            using (Stream oStreamMain = PlatformUtils.OpenFile(sExportPath))
            {
                oValnotecModel = ValnoTecSerializer.Deserialize<ValnotecModelDataContainer>(oStreamMain);
            }
            return Result.Success;
        }
        catch (Exception e)
        {
            // The out parameter must be assigned on every path, so a failure leaves it null
            // alongside the error result.
            oValnotecModel = null;
            return Result.FromException(e);
        }
    }
    public static Result LoadLayer(string sExportPath, out ValnotecLayer oValnotecLayer)
    {
        try
        {
            using (Stream oStreamMain = PlatformUtils.OpenFile(sExportPath))
            {
                oValnotecLayer = ValnoTecSerializer.Deserialize<ValnotecLayer>(oStreamMain);
            }
            return Result.Success;
        }
        catch (Exception e)
        {
            oValnotecLayer = null;
            return Result.FromException(e);
        }
    }

    /// <summary>
    /// Only the space character separates values, so tabs or newlines inside the text reach the
    /// parser and make it throw.
    /// </summary>
    public static char[] ValueDelim = new [] { ' ' };

    public static byte[] ParseFloats(string str)
    {
        // Empty entries are removed, so repeated spaces are harmless. The parse uses invariant
        // culture, so the decimal separator is always '.'.
        string[] floatStrArr = str.Split(ValueDelim, StringSplitOptions.RemoveEmptyEntries);
        return ParseFloats(floatStrArr.Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray());
    }

    public static byte[] ParseFloats(float[] floatArr)
    {
        // Four bytes per float, so three values give a 12-byte array in the platform's native byte
        // order.
        byte[] byteArr = new byte[floatArr.Length * sizeof(float)];
        Buffer.BlockCopy(floatArr, 0, byteArr, 0, byteArr.Length);

        return byteArr;
    }

    public static byte[] ParseInts(string str)
    {
        string[] intStrArr = str.Split(ValueDelim, StringSplitOptions.RemoveEmptyEntries);
        // uint.Parse uses the current culture and throws on negative or non-numeric values.
        return ParseInts(intStrArr.Select(uint.Parse).ToArray());
    }
    public static byte[] ParseInts(uint[] intArr)
    {
        // Four bytes per value, copied in native byte order like the float version.
        byte[] byteArr = new byte[intArr.Length * sizeof(uint)];
        Buffer.BlockCopy(intArr, 0, byteArr, 0, byteArr.Length);

        return byteArr;
    }
}
