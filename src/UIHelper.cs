using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Interrogator
{
    /// <summary>
    /// Helpers that find parents in the visual tree and add rows to the properties list.
    /// </summary>
    public static class UIHelper
    {
        private const string Indent = "     ";

        /// <summary>
        /// Returns the nearest parent of type T, or null when there is none.
        /// </summary>
        public static T TryFindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parent = child is Visual ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);
            if (parent == null)
            {
                return null;
            }
            return parent as T ?? TryFindParent<T>(parent);
        }

        public static void AddBlankLine(ItemsControl list)
        {
            list.Items.Add(string.Empty);
        }

        public static void AddGroupTitle(ItemsControl list, string title)
        {
            list.Items.Add(new TextBlock { Text = title, FontWeight = FontWeights.Bold });
        }

        /// <summary>
        /// Adds "label: value" for the value whose key ends in "/name"; nothing when there is none.
        /// </summary>
        public static void AddSubItem(ItemsControl list, Dictionary<string, string> properties, string label, string name)
        {
            string value = FindValue(properties, name);
            if (value != null)
            {
                list.Items.Add(string.Format("{0}{1}: {2}", Indent, label, value));
            }
        }

        /// <summary>
        /// Adds a size given in bytes, shown in MB from 1 MB up, else in KB.
        /// </summary>
        public static void AddMemoryInfo(ItemsControl list, Dictionary<string, string> properties, string label, string name)
        {
            string value = FindValue(properties, name);
            long bytes;
            if (value != null && long.TryParse(value, out bytes))
            {
                string size = bytes >= 1024 * 1024
                    ? string.Format("{0:0.##} MB", bytes / (1024.0 * 1024.0))
                    : string.Format("{0:0.##} KB", bytes / 1024.0);
                list.Items.Add(string.Format("{0}{1}: {2}", Indent, label, size));
            }
        }

        /// <summary>
        /// Adds the label, then one line for each value of a comma-separated list.
        /// </summary>
        public static void AddGroupItem(ItemsControl list, Dictionary<string, string> properties, string label, string name)
        {
            string value = FindValue(properties, name);
            if (value != null)
            {
                list.Items.Add(string.Format("{0}{1}:", Indent, label));
                foreach (string item in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    list.Items.Add(Indent + Indent + item.Trim());
                }
            }
        }

        private static string FindValue(Dictionary<string, string> properties, string name)
        {
            return properties.Where(p => p.Key.EndsWith("/" + name)).Select(p => p.Value).FirstOrDefault();
        }
    }
}
