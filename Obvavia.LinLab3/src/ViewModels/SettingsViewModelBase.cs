namespace Obvavia.LinLab3.ViewModels
{
    /// <summary>
    /// class for base settings view models
    /// </summary>
    public abstract class SettingsViewModelBase : ViewModelBase
    {
        // There is no other data used here

        /// <summary>
        /// Apply button clicked
        /// </summary>
        public abstract void Apply();

        /// <summary>
        /// Default button clicked
        /// </summary>
        public abstract void Defaults();
    }
}
