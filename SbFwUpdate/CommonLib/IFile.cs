namespace CommonLib
{
    /// <summary>
    /// A file that a wizard has loaded and checked.
    /// </summary>
    public interface IFile
    {
    }
}
