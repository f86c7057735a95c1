/*
 * Adapts an ErrorFixBase for display: names are resource keys looked up on each read, the state
 * becomes its ToString text, and the level picks a color.
 */
using LantaDor.ErrorFix;
using System.Windows;

namespace LantaDor.Models
{
    public class ErrorFixModel
    {
        /// <summary>
        /// Holds one color string per level, so (int)Level must be 0, 1 or 2 or the array index
        /// throws.
        /// </summary>
        private static readonly string[] errorLevelColor = { "#3D9970", "#FF851B", "#FF4136" };

        private readonly string name;
        private readonly string fixName;

        public string Name => ResourceService.GetString(name);

        public string Status { get; }

        public string FixName => ResourceService.GetString(fixName);

        public string Color { get; }

        public string Description { get; }

        public Visibility ButtonVisible
        {
            get
            {
                // The fix button shows only when the resource lookup for the fix name yields a
                // non-null string.
                if (FixName == null)
                    return Visibility.Hidden;
                else
                    return Visibility.Visible;
            }
        }

        public ErrorFixModel(ErrorFixBase errorFix)
            : this(errorFix.Name, errorFix.State.ToString(), errorFix.FixName, errorLevelColor[(int)errorFix.Level]) { }

        public ErrorFixModel(string errorName, string errorStatus, string fixErrorName, string errorColor)
        {
            this.name = errorName;
            this.Status = errorStatus;
            this.fixName = fixErrorName;
            this.Color = errorColor;
        }
    }
}
