/*
 * Two enums: user's choice about a running app, and download outcomes.
 */
namespace Updater
{
    public enum AppRunningChoice
    {
        CloseAndRestart,
        RunAnother,
        Cancel
    }

    public enum DownloadResult
    {
        Success,
        FileNotFound,
        Failed
    }
}
