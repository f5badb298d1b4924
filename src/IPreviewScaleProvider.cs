/// <summary>
/// A model that chooses its own tabletop scale, as scale text such as "1:100".
/// </summary>
public interface IPreviewScaleProvider
{
    string PreviewScale { get; set; }
}
