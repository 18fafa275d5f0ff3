namespace Selvano.Utils;

/// <summary>
///     A stream on a new file in the temporary folder, deleted when the stream is closed.
/// </summary>
public class TemporaryFileStream : FileStream
{
    public TemporaryFileStream(string namePrefix = "TemporaryFileStream")
        : base(ImprovedTempFileName(namePrefix, "tmp"), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 4096,
            FileOptions.DeleteOnClose)
    {
    }

    /// <summary>
    ///     A path for a new file in the temporary folder: the prefix, a unique part and the extension.
    /// </summary>
    public static string ImprovedTempFileName(string namePrefix, string extension)
    {
        return Path.Combine(Path.GetTempPath(), namePrefix + "_" + Guid.NewGuid().ToString("N") + "." + extension);
    }
}
