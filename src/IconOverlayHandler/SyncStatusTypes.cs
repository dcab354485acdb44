/*
 * Sync states received as integers over the pipe (0 None through 3 Blocked), plus a path, state
 * and time record.
 */
using System.IO.Pipes;
using System.Collections.Concurrent;

namespace IconOverlayHandler
{
    public enum SyncStatus
    {
        None,
        Syncing,
        Synced,
        Blocked
    }

    public class FileStatus
    {
        public string FilePath;
        public SyncStatus Status;
        public long Time;
    }
}
