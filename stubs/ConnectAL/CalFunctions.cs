// Stand-in for the device toolset's CAL (ConnectAL) library and the phone targets behind it.
// The targets are folders: the one named by the environment variable CAL_TARGETS, else "targets"
// beside this assembly. Each subfolder is a configured target, described by its target.xml; every
// other file in it is the target's file system. Results are 0 for success.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace ConnectAL.Interop
{
    public static class CalFunctions
    {
        private const UInt32 Success = 0;
        private const UInt32 NotInitialized = 1;
        private const UInt32 UnknownTarget = 2;
        private const UInt32 AppletNotInstalled = 3;
        private const UInt32 FileNotFound = 4;

        private class TargetEntry
        {
            public string Folder;
            public XElement Description;

            public string Attribute(string name)
            {
                return (string)Description.Attribute(name) ?? string.Empty;
            }
        }

        private static List<TargetEntry> _targets;

        public static UInt32 Initialize()
        {
            string folder = Environment.GetEnvironmentVariable("CAL_TARGETS");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "targets");
            }
            if (!Directory.Exists(folder))
            {
                return FileNotFound;
            }
            _targets = Directory.GetDirectories(folder)
                .OrderBy(d => d, StringComparer.Ordinal)
                .Select(d => new TargetEntry { Folder = d, Description = XDocument.Load(Path.Combine(d, "target.xml")).Root })
                .ToList();
            return Success;
        }

        public static UInt32 Uninitialize()
        {
            _targets = null;
            return Success;
        }

        public static UInt32 GetTargets(ref IntPtr buffer, ref UInt32 count)
        {
            return WriteHandles(_targets, ref buffer, ref count);
        }

        public static UInt32 GetConnectedTargets(ref IntPtr buffer, ref UInt32 count)
        {
            return WriteHandles(_targets?.Where(t => t.Attribute("Connected") == "true").ToList(), ref buffer, ref count);
        }

        public static UInt32 GetTargetName(UInt32 handle, IntPtr buffer, ref UInt32 length)
        {
            return WriteText(handle, "Name", buffer, ref length);
        }

        public static UInt32 GetTargetUniqueIdentifier(UInt32 handle, IntPtr buffer, ref UInt32 length)
        {
            return WriteText(handle, "UniqueId", buffer, ref length);
        }

        public static UInt32 IsTargetDesEnabled(UInt32 handle, ref bool enabled)
        {
            UInt32 result = Find(handle, out TargetEntry target);
            if (result == Success)
            {
                enabled = target.Attribute("DesEnabled") == "true";
            }
            return result;
        }

        /// <summary>
        /// Starts an applet installed on the target; applets here end at once.
        /// </summary>
        public static UInt32 StartApplet(UInt32 handle, UInt32 classId)
        {
            UInt32 result = Find(handle, out TargetEntry target);
            if (result == Success && !InstalledApplets(target).Contains(classId))
            {
                result = AppletNotInstalled;
            }
            return result;
        }

        public static UInt32 IsAppletRunning(UInt32 handle, UInt32 classId, ref bool running)
        {
            UInt32 result = Find(handle, out TargetEntry target);
            if (result == Success)
            {
                running = false;
            }
            return result;
        }

        /// <summary>
        /// Copies the file at targetPath ('/'-separated, relative to the target's root) to hostPath.
        /// </summary>
        public static UInt32 GetFile(UInt32 handle, string targetPath, string hostPath)
        {
            UInt32 result = Find(handle, out TargetEntry target);
            if (result == Success)
            {
                string source = Path.Combine(target.Folder, Path.Combine(targetPath.Split('/')));
                if (!File.Exists(source))
                {
                    return FileNotFound;
                }
                File.Copy(source, hostPath, true);
            }
            return result;
        }

        private static HashSet<UInt32> InstalledApplets(TargetEntry target)
        {
            return new HashSet<UInt32>(target.Attribute("Applets")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => Convert.ToUInt32(id, 16)));
        }

        /// <summary>
        /// A handle is 1 + the target's index among the configured targets.
        /// </summary>
        private static UInt32 Find(UInt32 handle, out TargetEntry target)
        {
            target = null;
            if (_targets == null)
            {
                return NotInitialized;
            }
            if (handle == 0 || handle > _targets.Count)
            {
                return UnknownTarget;
            }
            target = _targets[(int)handle - 1];
            return Success;
        }

        /// <summary>
        /// Two-call pattern: with no buffer, or one too small, only the count is set.
        /// </summary>
        private static UInt32 WriteHandles(List<TargetEntry> targets, ref IntPtr buffer, ref UInt32 count)
        {
            if (targets == null)
            {
                return NotInitialized;
            }
            if (buffer != IntPtr.Zero && count >= targets.Count)
            {
                for (int i = 0; i < targets.Count; i++)
                {
                    Marshal.WriteIntPtr(buffer, i * IntPtr.Size, new IntPtr(_targets.IndexOf(targets[i]) + 1));
                }
            }
            count = (UInt32)targets.Count;
            return Success;
        }

        /// <summary>
        /// Two-call pattern: with no buffer, or a length smaller than the text, only the length
        /// (in characters, without the NUL) is set; else the ANSI text and a NUL are written.
        /// </summary>
        private static UInt32 WriteText(UInt32 handle, string attribute, IntPtr buffer, ref UInt32 length)
        {
            UInt32 result = Find(handle, out TargetEntry target);
            if (result == Success)
            {
                string text = target.Attribute(attribute);
                if (buffer != IntPtr.Zero && length >= text.Length)
                {
                    byte[] bytes = System.Text.Encoding.Default.GetBytes(text + "\0");
                    Marshal.Copy(bytes, 0, buffer, bytes.Length);
                }
                length = (UInt32)text.Length;
            }
            return result;
        }
    }
}
