namespace PRIROVEX.Collaboration
{
    /// <summary>
    /// Marks an object whose state is shared over the network.
    /// </summary>
    public interface INetworkEntity
    {
    }
}
