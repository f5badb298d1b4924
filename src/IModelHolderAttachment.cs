/// <summary>
/// A menu or tool that works on the model holder it is given.
/// </summary>
public interface IModelHolderAttachment
{
    void Attach(BrunoModelHolder modelHolder);
}
