using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Interrogator
{
    /// <summary>
    /// The different ways to compare target details
    /// </summary>
    public enum CompareToItem
    {
        /// <summary>
        /// To compare ClassID's against the platform
        /// </summary>
        Platform,
        /// <summary>
        /// To compare ClassID's against another target
        /// </summary>
        Target,
        /// <summary>
        /// To compare ClassID's against the API level
        /// </summary>
        APILevel
    }

    /// <summary>
    /// Compares the selected target's class IDs with its platform, another target or an API level.
    /// </summary>
    public partial class CompareClassIdsControl : UserControl
    {
        /// <summary>
        /// The class IDs of the selected target's platform build; they also name the rows.
        /// </summary>
        public ClassIdDataBase ClassId_DataBase = new ClassIdDataBase();
        public Target SelectedTarget;
        public SortedDictionary<string, Target> Targets;

        /// <summary>
        /// True once a comparison is shown.
        /// </summary>
        public bool _comparison;
        /// <summary>
        /// Leaves out the rows present on both sides.
        /// </summary>
        public bool _differencesOnly;
        /// <summary>
        /// Compares the target's creatable class IDs instead of its registered ones.
        /// </summary>
        public bool _advanceInterrogation;

        private Dictionary<string, string> _rows = new Dictionary<string, string>();

        public CompareClassIdsControl()
        {
            InitializeComponent();
            _compareToComboBox.ItemsSource = new[] { CompareToItem.Platform, CompareToItem.Target, CompareToItem.APILevel };
            _compareToComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Shows the rows of a comparison: key the class ID and name, value the side it is on.
        /// </summary>
        public void LoadData(Dictionary<string, string> rows)
        {
            _rows = rows;
            _resultListView.ItemsSource = rows.Where(row => !_differencesOnly || row.Value != ClassIdDataBase.Both).ToList();
        }

        private void CompareTo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _compareWithComboBox.IsEnabled = (CompareToItem)_compareToComboBox.SelectedItem != CompareToItem.Platform;
            FillCompareWith();
            _compareWithComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Lists the other targets or the API levels; the targets change while the program runs, so
        /// the list is filled again each time it opens.
        /// </summary>
        private void FillCompareWith()
        {
            object selected = _compareWithComboBox.SelectedItem;
            CompareToItem compareTo = (CompareToItem)_compareToComboBox.SelectedItem;
            _compareWithComboBox.ItemsSource = null;
            if (compareTo == CompareToItem.Target && Targets != null && SelectedTarget != null)
            {
                _compareWithComboBox.ItemsSource = Targets.Keys.Where(name => name != SelectedTarget.Name).ToList();
            }
            else if (compareTo == CompareToItem.APILevel)
            {
                _compareWithComboBox.ItemsSource = Directory.GetFiles(Path.Combine(ClassIdDataBase.IdFolder, "APILevels"), "*.bid")
                    .Select(Path.GetFileNameWithoutExtension).ToList();
            }
            _compareWithComboBox.SelectedItem = selected;
        }

        private void CompareWith_DropDownOpened(object sender, EventArgs e)
        {
            FillCompareWith();
        }

        private void Compare_Click(object sender, RoutedEventArgs e)
        {
            string compareWith = _compareWithComboBox.SelectedItem as string;
            if (SelectedTarget == null)
            {
                return;
            }
            switch ((CompareToItem)_compareToComboBox.SelectedItem)
            {
                case CompareToItem.Platform:
                    LoadData(ClassId_DataBase.Compare(SelectedTarget, _advanceInterrogation, ClassId_DataBase.ClassIds.Keys, "Platform"));
                    break;
                case CompareToItem.Target:
                    Target other;
                    string output;
                    if (compareWith == null || !Targets.TryGetValue(compareWith, out other))
                    {
                        return;
                    }
                    // The target list is rebuilt every two seconds, so the other target is
                    // interrogated before its class IDs are read.
                    if (!other.InterrogateTargetDetails(out output))
                    {
                        new MessageBoxWindow("Interrogator", output, MessageBoxButton.OK).ShowDialog();
                        return;
                    }
                    LoadData(ClassId_DataBase.Compare(SelectedTarget, _advanceInterrogation, ClassIdDataBase.TargetClassIds(other, _advanceInterrogation), other.Name));
                    break;
                case CompareToItem.APILevel:
                    if (compareWith == null)
                    {
                        return;
                    }
                    ClassIdDataBase apiLevel = new ClassIdDataBase("APILevels/" + compareWith);
                    LoadData(apiLevel.Compare(SelectedTarget, _advanceInterrogation, apiLevel.ClassIds.Keys, "API level " + compareWith));
                    break;
            }
            _comparison = true;
            _showOnlyDiffsButton.IsEnabled = true;
        }

        private void ShowOnlyDiffs_Click(object sender, RoutedEventArgs e)
        {
            _differencesListView.ItemsSource = _rows.Where(row => row.Value != ClassIdDataBase.Both).ToList();
            _differencesPopup.IsOpen = true;
        }
    }
}
