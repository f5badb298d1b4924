/*
 * Plain data record for one model's identity, file locations and texture list, holding no logic of
 * its own.
 */
using System.Collections.Generic;
using UnityEngine;

public class ModelData
{
    public string ModelID;
    public string ModelName;
    public string ModelPath;
    public string RelativePath;
    public string ThumbnailPath;
    public string TexturesDirectory;
    public bool IsBundledModel;

    public ModelData()
    {
    }

    /// <summary>
    /// Leaves ModelID, RelativePath, IsBundledModel and Textures at their defaults.
    /// </summary>
    public ModelData(string path, string name, string thumbnailPath, string texturesDirPath)
    {
        ModelPath = path;
        ModelName = name;
        ThumbnailPath = thumbnailPath;
        TexturesDirectory = texturesDirPath;
    }

    public List<string> Textures { get; set; }
}
