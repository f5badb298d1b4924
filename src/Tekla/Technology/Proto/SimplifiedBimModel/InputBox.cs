namespace Tekla.Technology.Proto.SimplifiedBimModel
{
    /// <summary>
    /// A box handed to the box tree with the number the tree's queries answer with.
    /// </summary>
    public class InputBox
    {
        public Aabb Aabb;

        public int Data;
    }
}
