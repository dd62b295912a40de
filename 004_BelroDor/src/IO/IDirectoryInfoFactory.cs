/*
 * Creates directory entries from a path.
 */
namespace BelroDor.IO
{
    public interface IDirectoryInfoFactory
    {
        IDirectoryInfo New(string path);
    }
}
