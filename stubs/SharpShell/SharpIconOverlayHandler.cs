// Stand-in for SharpShell, which this machine's registry does not serve: only the members that the
// handlers use, and the three calls that Explorer makes on an icon overlay identifier.
using System;
using System.Drawing;
using System.IO;
using SharpShell.Interop;

namespace SharpShell
{
    /// <summary>The base of every shell extension server.</summary>
    public abstract class SharpShellServer
    {
    }
}

namespace SharpShell.Attributes
{
    /// <summary>The name under which a server is registered with the shell.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RegistrationNameAttribute : Attribute
    {
        public RegistrationNameAttribute(string registrationName)
        {
        }
    }
}

namespace SharpShell.Interop
{
    /// <summary>The Win32 file attribute flags that Explorer passes.</summary>
    [Flags]
    public enum FILE_ATTRIBUTE : uint
    {
        FILE_ATTRIBUTE_READONLY = 0x1,
        FILE_ATTRIBUTE_HIDDEN = 0x2,
        FILE_ATTRIBUTE_SYSTEM = 0x4,
        FILE_ATTRIBUTE_DIRECTORY = 0x10,
        FILE_ATTRIBUTE_ARCHIVE = 0x20,
        FILE_ATTRIBUTE_NORMAL = 0x80,
        FILE_ATTRIBUTE_TEMPORARY = 0x100
    }
}

namespace SharpShell.SharpIconOverlayHandler
{
    /// <summary>An icon overlay handler: Explorer asks it whether a file gets its overlay.</summary>
    public abstract class SharpIconOverlayHandler : SharpShellServer
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;

        protected abstract int GetPriority();

        protected abstract bool CanShowOverlay(string path, FILE_ATTRIBUTE attributes);

        protected abstract Icon GetOverlayIcon();

        /// <summary>Explorer's question: S_OK when the file gets the overlay, S_FALSE otherwise.</summary>
        public int IsMemberOf(string path, FILE_ATTRIBUTE attributes)
        {
            return CanShowOverlay(path, attributes) ? S_OK : S_FALSE;
        }

        /// <summary>Writes the overlay icon to an .ico file and gives its path.</summary>
        public int GetOverlayInfo(out string iconFile)
        {
            iconFile = Path.Combine(Path.GetTempPath(), GetType().FullName + ".ico");
            using (var stream = File.Create(iconFile))
                GetOverlayIcon().Save(stream);
            return S_OK;
        }

        public int GetPriority(out int priority)
        {
            priority = GetPriority();
            return S_OK;
        }
    }
}
