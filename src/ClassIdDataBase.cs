using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Interrogator
{
    /// <summary>
    /// Class IDs and their names, read from a BMPIds file, and the comparison of a target's class
    /// IDs with another set.
    /// </summary>
    public class ClassIdDataBase
    {
        /// <summary>
        /// The value of a comparison row whose class ID is on both sides.
        /// </summary>
        public const string Both = "Both";

        private static readonly Regex DefineLine = new Regex(@"^\s*#define\s+(\S+)\s+0x([0-9A-Fa-f]+)");

        /// <summary>
        /// Class ID to name.
        /// </summary>
        public Dictionary<UInt32, string> ClassIds { get; private set; }

        public ClassIdDataBase()
        {
            ClassIds = new Dictionary<UInt32, string>();
        }

        /// <summary>
        /// Reads BMPIds/idFileName.bid, lines "#define NAME 0xHEX".
        /// </summary>
        public ClassIdDataBase(string idFileName) : this()
        {
            foreach (string line in File.ReadAllLines(IdFilePath(idFileName)))
            {
                Match match = DefineLine.Match(line);
                if (match.Success)
                {
                    ClassIds[Convert.ToUInt32(match.Groups[2].Value, 16)] = match.Groups[1].Value;
                }
            }
        }

        /// <summary>
        /// The BMPIds folder beside the program.
        /// </summary>
        public static readonly string IdFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BMPIds");

        public static string IdFilePath(string idFileName)
        {
            return Path.Combine(IdFolder, idFileName + ".bid");
        }

        /// <summary>
        /// The target's class IDs: ClassIds/Registered, or ClassIds/Creatable when creatable.
        /// </summary>
        public static List<UInt32> TargetClassIds(Target target, bool creatable)
        {
            string ids;
            target.InterrogationData.TryGetValue(creatable ? "/InterrogatorNew/ClassIds/Creatable" : "/InterrogatorNew/ClassIds/Registered", out ids);
            return (ids ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => Convert.ToUInt32(id, 16)).ToList();
        }

        /// <summary>
        /// Compares the target's class IDs with otherIds. Key "0x........ NAME", named from this
        /// data base; value "Both", "target only" or "other only" with the names given.
        /// </summary>
        public Dictionary<string, string> Compare(Target target, bool creatable, ICollection<UInt32> otherIds, string otherName)
        {
            List<UInt32> ids = TargetClassIds(target, creatable);
            Dictionary<string, string> rows = new Dictionary<string, string>();
            foreach (UInt32 id in ids.Union(otherIds).OrderBy(id => id))
            {
                string name;
                ClassIds.TryGetValue(id, out name);
                string key = string.Format("0x{0:X8} {1}", id, name).TrimEnd();
                bool onTarget = ids.Contains(id);
                bool onOther = otherIds.Contains(id);
                rows[key] = onTarget && onOther ? Both : (onTarget ? target.Name : otherName) + " only";
            }
            return rows;
        }
    }
}
