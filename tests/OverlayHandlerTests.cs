using System;
using System.Drawing;
using System.IO;
using System.Threading;
using IconOverlayHandler;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;
using Stubs;
using Xunit;

namespace Tests
{
    // FileStatusReader is one process-wide connection to the pipe `wangpan`: each test serves it with
    // its own sync client stand-in, and the tests of this one class run one after another.
    public class OverlayHandlerTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly SharpIconOverlayHandler synced = new SyncedIconOverlayHandler();
        readonly SharpIconOverlayHandler unsynced = new UnsyncedIconOverlayHandler();
        readonly SharpIconOverlayHandler welvera = new Welvera.IconOverlayHandler.IconOverlayHandler();
        SyncServer server;

        public OverlayHandlerTests()
        {
            Directory.CreateDirectory(root + "/a");
            Directory.CreateDirectory(root + "/ab");
            server = StartSyncServer();
        }

        SyncServer StartSyncServer()
        {
            // The folders a and ab share a prefix, so tests can check that a path under ab is
            // never taken for one under a.
            return new SyncServer(new[] { root + "/a", root + "/ab" });
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(root, true);
        }

        static bool Shows(SharpIconOverlayHandler handler, string path)
        {
            // Every query passes FILE_ATTRIBUTE_NORMAL, so these tests never vary the attributes
            // the handlers receive.
            return handler.IsMemberOf(path, FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL) == SharpIconOverlayHandler.S_OK;
        }

        // FileStatusReader answers from its cache and queries the sync client on a miss.
        static void Eventually(Func<bool> condition)
        {
            // Polls every 50 ms, and the Assert inside the loop fails the test once 10 seconds
            // pass without the condition holding.
            for (var until = DateTime.Now.AddSeconds(10); !condition(); Thread.Sleep(50))
                Assert.True(DateTime.Now < until, "timed out");
        }

        /// <summary>
        /// Creates an empty file and sets its last write time back, so for example 23 and 25 hours
        /// fall on either side of a one-day window.
        /// </summary>
        string Write(string name, int hoursAgo)
        {
            string path = root + "/" + name;
            File.WriteAllText(path, "");
            File.SetLastWriteTime(path, DateTime.Now.AddHours(-hoursAgo));
            return path;
        }

        [Fact]
        public void EachHandlerGivesAnOverlayIconFile()
        {
            foreach (var handler in new[] { synced, unsynced, welvera })
            {
                handler.GetOverlayInfo(out string iconFile);
                // The icon is reloaded from the file the handler wrote, so a file that cannot be
                // read as an icon fails here.
                using (var icon = new Icon(iconFile))
                    Assert.Equal(16, icon.Width);
            }
        }

        [Fact]
        public void SyncedFileInTheFoldersGetsTheSyncedOverlay()
        {
            // The server is told that all three paths are Synced, but only file and later lie
            // inside the announced folders.
            string file = root + "/a/f", later = root + "/ab/f", outside = root + "/f";
            foreach (string path in new[] { file, later, outside })
                server.Apply("Synced " + path);
            Eventually(() => Shows(synced, file));
            Shows(synced, outside); // asked before `later`, so a query it wrongly makes is answered first
            Eventually(() => Shows(synced, later));
            Assert.False(Shows(unsynced, file));
            // Outside the folders no overlay shows, even though the server's table holds Synced
            // for that path.
            Assert.False(Shows(synced, outside) || Shows(unsynced, outside));
        }

        [Fact]
        public void SyncingFileGetsTheUnsyncedOverlayUntilPushedSynced()
        {
            string file = root + "/a/f";
            server.Apply("Syncing " + file);
            Eventually(() => Shows(unsynced, file));
            Assert.False(Shows(synced, file));
            server.Apply("Synced " + file);
            Eventually(() => Shows(synced, file));
            Assert.False(Shows(unsynced, file));
        }

        [Fact]
        public void WelveraBadgesFilesInTheFoldersWrittenInThePastDay()
        {
            string recent = Write("a/recent", 23), old = Write("a/old", 25), outside = Write("recent", 23);
            Eventually(() => Shows(welvera, recent));
            Assert.False(Shows(welvera, old));
            Assert.False(Shows(welvera, outside));
        }

        [Fact]
        public void PushedChangesMoveTheBadges()
        {
            string a = root + "/a/f", ab = root + "/ab/f";
            server.Apply("Synced " + a);
            server.Apply("Synced " + ab);
            Eventually(() => Shows(synced, a) && Shows(synced, ab));
            // The same path written with backslashes gets the same answer.
            Assert.True(Shows(synced, a.Replace('/', '\\')));

            // A pushed None clears the badge without any folder change.
            server.Apply("None " + a);
            Eventually(() => !Shows(synced, a));

            server.Apply("Syncing " + a);
            Eventually(() => Shows(unsynced, a));
            // Removing folder a takes back its unsynced badge, while ab/f keeps Synced because ab
            // only shares a's prefix.
            server.Apply("remove " + root + "/a");
            Eventually(() => !Shows(unsynced, a));
            Assert.True(Shows(synced, ab));
        }

        [Fact]
        public void NothingIsBadgedWhileTheSyncClientIsAway()
        {
            string syncing = root + "/a/f", recent = Write("ab/recent", 1);
            Func<bool> badged = () => Shows(unsynced, syncing) || Shows(synced, recent) || Shows(welvera, recent);
            Func<bool> allBadged = () => Shows(unsynced, syncing) && Shows(synced, recent) && Shows(welvera, recent);
            void Feed()
            {
                server.Apply("Syncing " + syncing);
                server.Apply("Synced " + recent);
            }
            Feed();
            Eventually(allBadged);

            for (var until = DateTime.Now.AddMilliseconds(200); DateTime.Now < until;)
                Shows(synced, root + "/a/unknown"); // leaves queries to send when the client goes
            server.Stop();
            // Once the server stops, every badge is expected to disappear.
            Eventually(() => !badged());
            // The half-second pause checks that the badges stay gone rather than returning from
            // answers still in flight.
            Thread.Sleep(500);
            Assert.False(badged());

            server = StartSyncServer();
            Feed();
            Eventually(allBadged);
        }
    }
}
