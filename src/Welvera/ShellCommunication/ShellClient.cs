/*
 * Reports the sync connection state and sync-folder membership from FileStatusReader's single
 * shared instance, converting backslashes to forward slashes before the folder check.
 */
using IconOverlayHandler;

namespace Welvera.ShellCommunication
{
    /// <summary>The local client's connection, as FileStatusReader holds it.</summary>
    public class ShellClient
    {
        public bool isConnected()
        {
            return FileStatusReader.Instance.serverIsOk;
        }

        public bool isWelveraFolder(string path)
        {
            return FileStatusReader.Instance.isInSyncDir(path.Replace('\\', '/'));
        }
    }
}
