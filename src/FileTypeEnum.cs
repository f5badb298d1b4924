/// <summary>
/// Kind of a Connect folder item: a folder, a model or image file (by extension), or any other file.
/// </summary>
public enum FileTypeEnum
{
    kTypeFolder,
    kTypeModelFile,
    kTypeImageFile,
    kTypeFile
}
