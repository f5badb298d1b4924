/*
 * Bundles one download's model container, its layer list, a JSON entity-info object and the model
 * file name.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

public class ValnotecDownloadData : IDownloadData
{
    public ValnotecModelDataContainer m_oValnotecModel;

    public List<ValnotecLayer> m_oValnotecLayers;

    public JObject m_oEntityInfo;

    public string m_sModelFilename { get; set; }
}
