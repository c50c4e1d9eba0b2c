namespace Obvavia.LinLab3.ViewModels
{
    /// <summary>
    /// This <see cref="SelectableViewModelBase"/> adds support to <see cref="ViewModelBase"/> for adding selection,
    /// fallback priority and fallback string properties
    /// </summary>
    public abstract class SelectableViewModelBase : ViewModelBase
    {
        /// <summary>
        /// If the connection that this <see cref="DeviceSelectionViewModel"/> represents should be connected to
        /// </summary>
        public abstract bool Selected { get; set; }
        
        /// <summary>
        /// The default priority in the fallback list (before the user has modified the order)
        /// </summary>
        public abstract int DefaultPriority { get; }

        /// <summary>
        /// The string used to look up the result in the fallback list (the device serial number or the rack ID for the
        /// <see cref="RackConnectionViewModel"/>
        /// </summary>
        public abstract string FallbackOrderString { get; }
    }
}
