/*
 * Defines the tree node view-model types for the configurator tree. ConfTreeItemId is a key made
 * of an item type, a device address and a number. ConfTreeItem is a node that raises
 * property-change notifications and takes its identity, equality and hash code from that key.
 * Nodes link through Parent and an observable Childs list, which callers fill in; nothing here
 * keeps the two in step.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;

using ConfiguratorBKU3200D.Models;

namespace ConfiguratorBKU3200D.ViewModels
{
    internal class ConfTreeItemId :
        IConfTreeItemId
    {
        public ConfTreeItemType Type { get; set; }

        public DeviceAddress Address { get; set; }

        public int Number { get; set; }

        /// <summary>
        /// Two ids are equal only when the other object is also a ConfTreeItemId and all three
        /// parts match; null or any other type gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var id = obj as ConfTreeItemId;

            return id != null && Type == id.Type && Address == id.Address && Number == id.Number;
        }

        public override int GetHashCode()
        {
            return Type.GetHashCode() ^ Address?.GetHashCode() ?? 0 ^ Number.GetHashCode();
        }
    }

    internal class ConfTreeItem :
        NotifyPropertyChanged,
        IConfTreeItem
    {
        #region Data
        /// <summary>
        /// Each setter below stores the value and raises a change notification on every assignment,
        /// even when the value is unchanged.
        /// </summary>
        protected bool isSelected;

        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;

                OnPropertyChanged(nameof(IsSelected));
            }
        }

        protected bool isExpanded;

        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                isExpanded = value;

                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        protected string name;

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;

                OnPropertyChanged(nameof(Name));
            }
        }

        protected string description;

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;

                OnPropertyChanged(nameof(Description));
            }
        }

        public ObservableCollection<IConfTreeItem> Childs { get; protected set; } = new ObservableCollection<IConfTreeItem>();

        public IConfTreeItem Parent { get; set; }

        public IConfTreeItemId Id { get; set; }
        #endregion

        #region Equals
        /// <summary>
        /// Nodes compare equal when their Ids are equal, so two separate node objects with the same
        /// key count as the same item.
        /// </summary>
        public override bool Equals(object obj)
        {
            var o = obj as IConfTreeItem;

            return o != null && o.Id.Equals(Id);
        }

        /// <summary>
        /// The hash comes from Id, so Id must not be replaced while the node sits in a hashed
        /// collection.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
        #endregion
    }
}
