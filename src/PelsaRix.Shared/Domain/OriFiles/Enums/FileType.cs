namespace PelsaRix.Shared.Domain.OriFiles.Enums
{
    /// <summary>
    /// Kind of a stored file: an original read-out or a modified one. The name goes into the
    /// suggested download file name.
    /// </summary>
    public enum FileType
    {
        Ori = 0,
        Mod = 1
    }
}
