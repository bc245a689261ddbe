/*
 * View models for the builder viewers' slots: a base with number, visibility and selection, and
 * subclasses that add a device's address, image and name, a zone's two delays, a deluge veil's
 * slave flag or an area's start limit. Every setter calls OnPropertyChanged without comparing
 * against the old value, so bindings refresh even when a slot is refilled with the same data.
 */
using ConfiguratorBKU3200D.Models;
using System.Windows.Media;

namespace ConfiguratorBKU3200D.ViewModels
{
    /// <summary>
    /// Slot of a builder viewer. The viewers refill slots in place, so every setter notifies.
    /// </summary>
    class BuilderItemViewModel : NotifyPropertyChanged
    {
        protected int number;
        public int Number { get => number; set { number = value; OnPropertyChanged(); } }

        protected bool isVisible;
        public bool IsVisible { get => isVisible; set { isVisible = value; OnPropertyChanged(); } }

        protected bool isSelected;
        public bool IsSelected { get => isSelected; set { isSelected = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// A BKU, line or sensor tile: its image and name, such as "3.7".
    /// </summary>
    class DeviceControlViewModel : BuilderItemViewModel, IBuilderDeviceItem
    {
        /// <summary>
        /// Together with the inherited Number and IsVisible, this completes IBuilderDeviceItem.
        /// </summary>
        protected DeviceAddress address;
        public DeviceAddress Address { get => address; set { address = value; OnPropertyChanged(); } }

        protected ImageSource image;
        public ImageSource Image { get => image; set { image = value; OnPropertyChanged(); } }

        protected string name;
        public string Name { get => name; set { name = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Zone slot; neither delay is range-checked here.
    /// </summary>
    class BuilderZoneItemViewModel : BuilderItemViewModel, IBuilderZoneItem
    {
        protected int reductionDelay;
        public int ReductionDelay { get => reductionDelay; set { reductionDelay = value; OnPropertyChanged(); } }

        protected int extinguishmentDelay;
        public int ExtinguishmentDelay { get => extinguishmentDelay; set { extinguishmentDelay = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Deluge veil slot; IsSelectedAsSlave is a separate field from the inherited IsSelected, so
    /// both flags can be true at once.
    /// </summary>
    class BuilderDelugeVeilItemViewModel : BuilderItemViewModel, IBuilderDelugeVeilItem
    {
        protected bool isSelectedAsSlave;
        public bool IsSelectedAsSlave { get => isSelectedAsSlave; set { isSelectedAsSlave = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Area slot; MaxNumberStarts is stored as given, without bounds.
    /// </summary>
    class BuilderAreaItemViewModel : BuilderItemViewModel, IBuilderAreaItem
    {
        protected int maxNumberStarts;
        public int MaxNumberStarts { get => maxNumberStarts; set { maxNumberStarts = value; OnPropertyChanged(); } }
    }
}
