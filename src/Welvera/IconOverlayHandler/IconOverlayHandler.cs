/*
 * Shows a shell icon overlay on files that a local client reports as inside the service folder and
 * whose last write time falls within the past 24 hours. One client is created per handler and
 * queried on every overlay check. A lost connection or any exception is logged to the event log
 * and means no badge.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using SharpShell.Attributes;
using SharpShell.SharpIconOverlayHandler;
using SharpShell;
using SharpShell.Interop;
using Welvera.ShellCommunication;

namespace Welvera.IconOverlayHandler
{
    [ComVisible(true)]
    public class IconOverlayHandler : SharpIconOverlayHandler
    {
        ShellClient client;

        public IconOverlayHandler()
        {
            client = new ShellClient();
        }

        protected override int GetPriority()
        {
            return 0;
        }

        protected override bool CanShowOverlay(string path, SharpShell.Interop.FILE_ATTRIBUTE attributes){
          try{
            bool connected = client.isConnected();
            if(!connected){
                logEvent("CanShowOverlay: client not connected.");
                return false;
            }
            bool isFilyFolder = client.isWelveraFolder(path);
            if(!isFilyFolder){ return false; }
            System.IO.FileInfo file = new System.IO.FileInfo(path);
            DateTime lastModified = file.LastWriteTime;
            // Both sides are local times: a file written 23 hours ago is later than now minus 24
            // hours and gets the badge, one written 25 hours ago does not.
            DateTime dt = DateTime.Now;
            dt = dt.AddHours(-24);
            return lastModified > dt;
          }catch(Exception e){
            logEvent(e.Message);
            return false;
          }
        }

        public void logEvent(string message){
            string sSource = "Welvera";
            // The event source is registered under the Application log on first use; later calls
            // write straight to it. Where the source can't be registered the entry is dropped, as
            // the shell must not get the exception.
            try{
              if ( !EventLog.SourceExists(sSource) )
                   EventLog.CreateEventSource(sSource, "Application");

              EventLog.WriteEntry(sSource, message, EventLogEntryType.Error);
            }catch(Exception){
            }
        }

        protected override Icon GetOverlayIcon()
        {
            return global::IconOverlayHandler.Properties.Resources.newFile;
        }
    }
}
