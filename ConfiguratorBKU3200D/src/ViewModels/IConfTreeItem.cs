/*
 * A configuration tree node with expand and select state, name, description, parent, identity and
 * observable children for binding.
 */
using System.Collections.ObjectModel;

namespace ConfiguratorBKU3200D.ViewModels {
    interface IConfTreeItem
    {
        bool IsExpanded { get; set; }
        bool IsSelected { get; set; }

        string Name { get; }
        string Description { get; }

        IConfTreeItem Parent { get; }
        IConfTreeItemId Id { get; }

        ObservableCollection<IConfTreeItem> Childs { get; }
    }
}
