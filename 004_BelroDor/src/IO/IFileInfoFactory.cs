/*
 * Creates file entries from a path.
 */
namespace BelroDor.IO
{
    public interface IFileInfoFactory
    {
        IFileInfo New(string path);
    }
}
