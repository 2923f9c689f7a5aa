using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartScheduler.App.ViewModels
{
    /// <summary>
    /// View model for a single copy-target DB row inside
    /// CopyScheduleWindow. Holds the user's check state plus pre-computed
    /// display text so the XAML can bind without conditional converters.
    /// </summary>
    public partial class CopyTargetRowViewModel : ObservableObject
    {
        /// <summary>
        /// The toolkit generates the public IsSelected property with change notification, so the
        /// class must stay partial.
        /// </summary>
        [ObservableProperty]
        private bool isSelected;

        /// <summary>DB name as shown to the user.</summary>
        public string DatabaseName { get; }

        /// <summary>Current schedule count in the target database.</summary>
        public int ExistingScheduleCount { get; }

        /// <summary>The name the copied schedule will get in the target database.</summary>
        public string PreviewName { get; }

        /// <summary>Display hint shown under the database name in the picker. When
        /// the target already has schedules we surface that count plainly.</summary>
        public string Hint { get; }
        /// <summary>
        /// Hint is never null here, since the constructor always assigns it a string.
        /// </summary>
        public bool HasHint => Hint.Length > 0;

        public CopyTargetRowViewModel(string databaseName, int existingScheduleCount, string previewName)
        {
            DatabaseName = databaseName;
            ExistingScheduleCount = existingScheduleCount;
            PreviewName = previewName;
            // Zero gives an empty string so HasHint hides the hint; one uses the singular, any
            // other count the plural, e.g. 3 gives "already has 3 schedules".
            Hint = existingScheduleCount == 0
                ? ""
                : existingScheduleCount == 1
                    ? "already has 1 schedule"
                    : "already has " + existingScheduleCount + " schedules";
        }
    }
}
