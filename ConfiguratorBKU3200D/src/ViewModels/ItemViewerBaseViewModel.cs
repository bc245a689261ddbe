using ConfiguratorBKU3200D.Models;
using System.Windows.Input;

namespace ConfiguratorBKU3200D.ViewModels
{
    /// <summary>
    /// Base of the builder's viewers: each shows one kind of item of the configuration and opens
    /// their editors through Editors.
    /// </summary>
    abstract class ItemViewerBaseViewModel : BusyViewModel
    {
        public abstract IConfiguration Configuration { get; set; }

        public ConfigurationItemEditors Editors { get; set; }

        public ICommand AddCommand { get; protected set; }
        public ICommand EditCommand { get; protected set; }
        public ICommand RemoveCommand { get; protected set; }
        public ICommand SetDescriptionCommand { get; protected set; }
        public ICommand SetCurrent { get; protected set; }
    }
}
