namespace Tekla.Technology.Proto.SimplifiedBimModel
{
    /// <summary>
    /// How a presentation shows an entity it filters.
    /// </summary>
    public enum Filtering
    {
        Hidden,
        Ghost
    }
}
