// Stand-in for Explorer: creates the three overlay handlers, asks each for its priority and overlay
// icon, then asks each, in a few rounds a second apart, whether the files on the command line get
// its overlay, and prints which overlays show.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;

namespace Stubs
{
    static class Explorer
    {
        static void Main(string[] paths)
        {
            var handlers = new SharpIconOverlayHandler[]
            {
                new IconOverlayHandler.SyncedIconOverlayHandler(),
                new IconOverlayHandler.UnsyncedIconOverlayHandler(),
                new Welvera.IconOverlayHandler.IconOverlayHandler()
            };
            foreach (var handler in handlers)
            {
                handler.GetPriority(out int priority);
                handler.GetOverlayInfo(out string iconFile);
                Console.WriteLine($"{handler.GetType().FullName}: priority {priority}, icon {iconFile}");
            }
            for (int round = 1; round <= 5; round++)
            {
                Thread.Sleep(1000);
                Console.WriteLine("Round " + round);
                foreach (string path in paths)
                {
                    var attributes = File.Exists(path) || Directory.Exists(path)
                        ? (FILE_ATTRIBUTE)File.GetAttributes(path) : FILE_ATTRIBUTE.FILE_ATTRIBUTE_NORMAL;
                    var shown = handlers.Where(h => h.IsMemberOf(path, attributes) == SharpIconOverlayHandler.S_OK).ToList();
                    Console.WriteLine(path + ": " + (shown.Any() ? string.Join(", ", shown.Select(h => h.GetType().FullName)) : "no overlay"));
                }
            }
            // The sync client's reader and sender are foreground threads.
            Environment.Exit(0);
        }
    }
}
