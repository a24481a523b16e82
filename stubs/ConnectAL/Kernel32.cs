// Stand-in for the Windows loader call that loads the toolset's ConnectAL.dll. The CAL here is
// this managed assembly, so loading only checks that the named file is there.
using System;
using System.IO;

namespace ConnectAL.Interop
{
    public static class Kernel32
    {
        /// <summary>
        /// Returns a non-zero handle when the file exists as given or beside the program, else
        /// IntPtr.Zero.
        /// </summary>
        public static IntPtr LoadLibrary(string fileName)
        {
            bool found = File.Exists(fileName) || File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName));
            return found ? new IntPtr(1) : IntPtr.Zero;
        }
    }
}
