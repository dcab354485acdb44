/*
 * Keeps an in-process cache of sync states for paths, filled by a background client that talks to
 * a local named pipe server. A reconnect loop clears all shared state and connects. It then runs a
 * sender thread that writes queued query lines and a receiver thread that parses server lines into
 * the watched-folder list and the status cache. Shell queries normalize the path, check that it
 * lies under a watched folder and read the cache; a miss queues a FILE_STATUS request and answers
 * None until the reply arrives. The shared serverIsOk flag tells both threads and the queries
 * whether the connection is live.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;

namespace IconOverlayHandler
{
    public class FileStatusReader
    {
        static FileStatusReader()
        {
        }

        /// <summary>
        /// Status per '/'-separated path as last reported by the server; paths reported as None are
        /// removed rather than stored.
        /// </summary>
        ConcurrentDictionary<string, SyncStatus> fileStatusCollect;
        /// <summary>
        /// Folder roots announced by NEW_FOLDERS lines; only paths at or under one of these get a
        /// status.
        /// </summary>
        ConcurrentBag<string> listenFolders;
        /// <summary>
        /// Outgoing lines for the sender thread; an empty string is the signal that makes the
        /// sender stop.
        /// </summary>
        BlockingCollection<string> queryQueue;
        /// <summary>
        /// Set after connecting and cleared when either thread ends or the connection fails;
        /// queries report nothing while it is false.
        /// </summary>
        internal bool serverIsOk = false;

        private static FileStatusReader instance;
        private static readonly object instanceLock = new object();

        private static void Log(string s)
        {
            Console.WriteLine(s);
        }

        /// <summary>
        /// Started once from the Instance getter; the task loops forever, making one connection per
        /// pass and waiting 2 seconds after it ends before trying again.
        /// </summary>
        static void StartClient()
        {
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    try
                    {
                        // Each new connection starts from empty state, so folders, statuses and
                        // queries from an earlier connection are not carried over.
                        instance.serverIsOk = false;
                        instance.fileStatusCollect.Clear();
                        string s;
                        while (instance.listenFolders.TryTake(out s));
                        while (instance.queryQueue.TryTake(out s));

                        NamedPipeClientStream client = new NamedPipeClientStream(".", "wangpan", PipeDirection.InOut, PipeOptions.Asynchronous);
                        // Connect without a timeout blocks until the server pipe is available.
                        client.Connect();
                        StreamReader reader = new StreamReader(client);
                        StreamWriter writer = new StreamWriter(client);
                        instance.serverIsOk = true;

                        Thread send = new Thread(() =>
                        {
                            while (instance.serverIsOk)
                            {
                                try
                                {
                                    // Take blocks until a line is queued; the empty string posted
                                    // by the receiver when it exits wakes it so it can stop.
                                    string x = instance.queryQueue.Take();
                                    if (x.Length == 0)
                                        break;
                                    writer.WriteLine(x);
                                    writer.Flush();
                                }
                                catch (Exception e)
                                {
                                    Log(e.Message);
                                    break;
                                }
                            }
                            try
                            {
                                writer.Close();
                            }
                            catch (Exception e)
                            {
                                Log(e.Message);
                            }
                            instance.serverIsOk = false;
                            Log("Sender exist");
                        });
                        send.Start();
                        Thread reciever = new Thread(() =>
                        {
                            while (instance.serverIsOk)
                            {
                                try
                                {
                                    // At end of stream ReadLine returns null, so StartsWith throws
                                    // and the catch ends the loop.
                                    string str = reader.ReadLine();
                                    Log("RawResponse: " + str);
                                    if (str.StartsWith("NEW_FOLDERS:")) //新文件夹
                                    {
                                        // The rest is a comma-separated folder list; empty items
                                        // from doubled or trailing commas are skipped.
                                        str = str.Trim().Substring("NEW_FOLDERS:".Length);
                                        foreach (string f in str.Split(','))
                                        {
                                            if (f.Length > 0)
                                            {
                                                instance.listenFolders.Add(f);
                                            }
                                        }
                                    }
                                    else if (str.StartsWith("FILE_STATUS:")) //刷新文件状态
                                    {
                                        str = str.Trim().Substring("FILE_STATUS:".Length);
                                        // The status follows the last colon, so a drive-letter
                                        // colon stays in the path: "C:/a/b.txt:2" gives path
                                        // "C:/a/b.txt" and status 2, which is Synced.
                                        int sp = str.LastIndexOf(':');
                                        string path = str.Substring(0, sp);
                                        string status = str.Substring(sp + 1);
                                        try
                                        {
                                            int s =  int.Parse(status);
                                            SyncStatus fs = (SyncStatus)s;
                                            // A reported None drops the entry, so a later query
                                            // misses the cache and asks the server again.
                                            if (fs == SyncStatus.None)
                                            {
                                                instance.fileStatusCollect.TryRemove(path, out fs);
                                            }
                                            else
                                            {
                                                instance.fileStatusCollect.AddOrUpdate(path, fs, (key, oldV) => { return fs; });
                                                Log("FILE_STATUS:" + path + ":" + status);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Log(e.Message);
                                        }
                                    }
                                    else if (str.StartsWith("REMOVE_FOLDER"))
                                    {
                                        LinkedList<string> rmIt = new LinkedList<string>();
                                        string file = str.Trim().Substring("REMOVE_FOLDER:".Length);
                                        string folder;
                                        // A drive root such as "C:/" already ends in a separator;
                                        // any other folder gets "/" appended, so "C:/data" removes
                                        // "C:/data" and "C:/data/x" but not "C:/database".
                                        if (file.EndsWith(":/"))
                                            folder = file;
                                        else
                                            folder = file + "/";
                                        // Matching keys are gathered first and removed in a second
                                        // pass.
                                        foreach (var p in instance.fileStatusCollect)
                                        {
                                            if (p.Key == file || p.Key.StartsWith(folder))
                                            {
                                                rmIt.AddLast(p.Key);
                                            }
                                        }
                                        SyncStatus v;
                                        foreach (var rm in rmIt)
                                        {
                                            instance.fileStatusCollect.TryRemove(rm, out v);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log(e.Message);
                                    break;
                                }
                            }
                            try
                            {
                                reader.Close();
                            }
                            catch (Exception e)
                            {
                                Log(e.Message);
                            }
                            instance.serverIsOk = false;
                            // Wakes a sender blocked in Take so both threads finish and the Join
                            // calls return.
                            instance.queryQueue.TryAdd("");
                            Log("Reader exist");
                        });
                        reciever.Start();
                        // Both threads must end before the outer loop clears state and reconnects.
                        send.Join();
                        reciever.Join();
                    }
                    catch (Exception e)
                    {
                        Log(e.Message);
                    }
                    instance.serverIsOk = false;
                    Thread.Sleep(2000);
                }
            });
        }



        /// <summary>
        /// Creates the single instance under a lock; the collections are set before StartClient
        /// because the background task reads them through the static field.
        /// </summary>
        public static FileStatusReader Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new FileStatusReader();
                        instance.listenFolders = new ConcurrentBag<string>();
                        instance.fileStatusCollect = new ConcurrentDictionary<string, SyncStatus>();
                        instance.queryQueue = new BlockingCollection<string>();
                        StartClient();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// True only while connected, when the path lies under a watched folder and the cache holds
        /// Synced.
        /// </summary>
        public bool IsSyncedFile(string path)
        {
            // Shell paths use backslashes; converting them to '/' lets them match the watched
            // folders and cached keys.
            path = path.Replace('\\', '/');
            if (!isInSyncDir(path))
                return false;
            return getFileStatus(path) == SyncStatus.Synced;
        }

        public bool IsSynceingFile(string path)
        {
            path = path.Replace('\\', '/');
            if (!isInSyncDir(path))
                return false;
            return getFileStatus(path) == SyncStatus.Syncing;
        }

        /// <summary>
        /// True when p1 equals p2 or is an ancestor of it: the characters must match, and the next
        /// character of p2 must be '/' unless p1 already ends with '/'. For p1 "C:/data", p2
        /// "C:/data/x" gives true and "C:/database" gives false; an empty p1 always gives false.
        /// </summary>
        private bool isSelfOrParentPath(string p1, string p2)
        {
            if (p1.Length == 0) return false;
            if (p1.Length > p2.Length)
                return false;
            for (int i = 0; i < p1.Length; i++)
            {
                if (p1[i] != p2[i])
                    return false;
            }
            return p1.Length == p2.Length || p2[p1.Length] == '/' || p1[p1.Length - 1] == '/';
        }

        internal bool isInSyncDir(string path)
        {
            // With no live connection, no path counts as synced or syncing.
            if (!instance.serverIsOk)
                return false;
            foreach (string f in listenFolders)
            {
                if (isSelfOrParentPath(f, path))
                    return true;
            }
            return false;
        }

        private SyncStatus getFileStatus(string path)
        {
            SyncStatus s;
            // A miss returns None at once and queues a query; the receiver stores the answer so a
            // later call for the same path finds it.
            if (fileStatusCollect.TryGetValue(path, out s))
            {
                return s;
            }
            else
            {
                try
                {
                    queryQueue.TryAdd("FILE_STATUS:" + path);
                }
                catch (Exception e) 
                {
                    Log(e.Message);
                }
                return SyncStatus.None;
            }
        }
    }
}
