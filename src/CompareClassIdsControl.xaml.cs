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
}
