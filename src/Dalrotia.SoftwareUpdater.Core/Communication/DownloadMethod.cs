namespace Dalrotia.SoftwareUpdater.Core.Communication
{
    /// <summary>
    /// How a patch's installer is fetched; the values are the patch catalogue's download-method
    /// codes (1, the engine's fallback, is the automated download).
    /// </summary>
    public enum DownloadMethod
    {
        Unknown = 0,
        AutomatedDownload = 1
    }
}
