namespace MelsaRa.DiskImage.EAL.Lib
{
    /// <summary>
    /// A node of a tree whose nodes are all of type T.
    /// </summary>
    public class TreeNode<T> where T : TreeNode<T>
    {
        public T? Parent { get; set; }

        public List<T> Children { get; } = new();
    }
}
