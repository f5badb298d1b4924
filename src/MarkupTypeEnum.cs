/// <summary>
/// Kind of a view markup. MarkupEntity.GetMarkupType and GetMarkupString map it to and from the
/// server's type names.
/// </summary>
public enum MarkupTypeEnum
{
    kLine,
    kArrow,
    kText,
    kCloud,
    kRedline,
    kMeasure,
    kMeasureWithPick
}
