// Stand-in for the local sync client: serves the named pipe `wangpan` as FileStatusReader reads it.
// Its arguments are the synced folders, announced on each connection. Each line on its stdin changes
// its table and is pushed to the connected client: "<status> <path>" with a SyncStatus name, or
// "remove <folder>". It answers each FILE_STATUS query from that table, None for an unknown path.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using IconOverlayHandler;

namespace Stubs
{
    public class SyncServer
    {
        readonly List<string> folders;
        readonly Dictionary<string, SyncStatus> table = new Dictionary<string, SyncStatus>();
        readonly object gate = new object();
        NamedPipeServerStream pipe;
        StreamWriter writer;
        volatile bool running = true;

        public SyncServer(IEnumerable<string> folders)
        {
            this.folders = folders.ToList();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (running)
            {
                try
                {
                    using (pipe = new NamedPipeServerStream("wangpan", PipeDirection.InOut, 1))
                    {
                        pipe.WaitForConnection();
                        var reader = new StreamReader(pipe);
                        lock (gate)
                        {
                            writer = new StreamWriter(pipe);
                            Send("NEW_FOLDERS:" + string.Join(",", folders));
                        }
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            lock (gate)
                                if (line.StartsWith("FILE_STATUS:"))
                                {
                                    table.TryGetValue(line.Substring("FILE_STATUS:".Length), out SyncStatus status);
                                    Send(line + ":" + (int)status);
                                }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
                lock (gate)
                    writer = null;
            }
        }

        void Send(string line)
        {
            try
            {
                writer?.WriteLine(line);
                writer?.Flush();
            }
            catch (IOException e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public void Apply(string line)
        {
            string word = line.Substring(0, line.IndexOf(' ')), path = line.Substring(word.Length + 1);
            lock (gate)
            {
                if (word == "remove")
                {
                    folders.Remove(path);
                    foreach (var key in table.Keys.Where(k => k == path || k.StartsWith(path + "/")).ToList())
                        table.Remove(key);
                    Send("REMOVE_FOLDER:" + path);
                    return;
                }
                table[path] = (SyncStatus)Enum.Parse(typeof(SyncStatus), word);
                Send("FILE_STATUS:" + path + ":" + (int)table[path]);
            }
        }

        public void Stop()
        {
            running = false;
            pipe?.Dispose();
        }

        static void Main(string[] args)
        {
            var server = new SyncServer(args);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    server.Apply(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Give <None|Syncing|Synced|Blocked> <path> or remove <folder>: " + e.Message);
                }
            }
            server.Stop();
        }
    }
}
