/// <summary>
/// What a download hands to a loader: at least the local file the model was written to.
/// </summary>
public interface IDownloadData
{
    string m_sModelFilename { get; set; }
}
