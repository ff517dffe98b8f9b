/*
 * Idle is zero, so it is the default value of the enum.
 */
namespace PelsaRix.Client.Shared.Services
{
    public enum UploadStatus
    {
        Idle,
        Uploading,
        Completed,
        Failed,
        Cancelled
    }
}
