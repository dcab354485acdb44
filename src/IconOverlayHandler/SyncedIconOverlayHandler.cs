/*
 * Two shell icon overlay handlers, one showing an icon for paths the shared cache marks Synced and
 * one for paths marked Syncing; either shows nothing if the lookup throws.
 */
using IconOverlayHandler.Properties;
using SharpShell.Attributes;
using SharpShell.Interop;
using SharpShell.SharpIconOverlayHandler;
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace IconOverlayHandler
{
	/// <summary>
	/// Windows loads a limited number of overlay handlers in name order, so the leading spaces
	/// place these names early.
	/// </summary>
	[ComVisible(true)]
	[RegistrationName("  SyncedIconOverlayHandler")]
	public class SyncedIconOverlayHandler: SharpIconOverlayHandler
	{
		/// <summary>
		/// 0 is the highest overlay priority; the Syncing handler uses 1.
		/// </summary>
		protected override int GetPriority()
		{
			return 0;
		}

		protected override bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes)
		{
			// Any exception means no overlay instead of an error reaching the shell.
			try
			{
				return FileStatusReader.Instance.IsSyncedFile(path);
			}
			catch (System.Exception)
			{
				return false;
			}
		}

		protected override Icon GetOverlayIcon()
		{
			return Resources.synced;
		}
	}

	[ComVisible(true)]
	[RegistrationName("  UnsyncedIconOverlayHandler")]
	public class UnsyncedIconOverlayHandler : SharpIconOverlayHandler
	{
		protected override int GetPriority()
		{
			return 1;
		}

		protected override bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes)
		{
			try
			{
				// Checks the Syncing state, so the "unsynced" icon marks paths that are still
				// being synced.
				return FileStatusReader.Instance.IsSynceingFile(path);
			}
			catch (System.Exception)
			{
				return false;
			}
		}

		protected override Icon GetOverlayIcon()
		{
			return Resources.unsynced;
		}
	}
}
