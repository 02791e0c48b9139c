using System.IO;

namespace Galvaza.Shared.Files;

public static class FileHelper
{
    /// <summary>
    /// Gets the file at this path, creating its folder when it does not exist yet.
    /// </summary>
    /// <param name="path"> file path</param>
    /// <returns> the file information</returns>
    public static FileInfo GetFile(this string path)
    {
        var file = new FileInfo(path);
        // Create does nothing when the folder already exists; Directory is null only for a root
        // path.
        file.Directory?.Create();
        return file;
    }
}
