using System;
using System.IO;
using UnityEngine;

/// <summary>
/// An item a preview list or carousel shows: its id and name and its preview, an image stream
/// (fetched first with DownloadPreview) or a 3D object.
/// </summary>
public interface IPreviewProvider
{
    string ID { get; }
    string DisplayName { get; }
    /// <summary>
    /// The preview image, or null; the caller closes it.
    /// </summary>
    Stream PreviewStream { get; }
    GameObject PreviewGameObject { get; }
    /// <summary>
    /// Makes the preview available and calls onDone with true when it is.
    /// </summary>
    void DownloadPreview(Action<bool> onDone);
}
