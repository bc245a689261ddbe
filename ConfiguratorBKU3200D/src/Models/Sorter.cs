/*
 * Comparers that order configuration items for lists and trees. Each is offered both as a typed
 * IComparer<T> and as a non-generic IComparer, so the same ordering serves APIs of either kind.
 * The non-generic overload casts both arguments with as and delegates to the typed one. An
 * argument of another type therefore becomes null, and the typed comparison throws
 * NullReferenceException when it reads a member. Items are ranked by Address or Number. The
 * builder comparers first put visible items ahead of hidden ones, and the tree comparer prefers
 * Address when both items have one.
 */
using ConfiguratorBKU3200D.ViewModels;
using System.Collections;
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models
{
    class ConfTreeItemSorter : IComparer<IConfTreeItem>, IComparer
    {
        public int Compare(IConfTreeItem x, IConfTreeItem y)
        { 
            // Address is used only when both items carry one. If either Address is null, the pair
            // is ranked by Number, so an item with an Address and one without are compared by
            // Number.
            if (x.Id.Address != null && y.Id.Address != null)
            {
                return x.Id.Address.CompareTo(y.Id.Address);
            }

            return x.Id.Number.CompareTo(y.Id.Number);  
        }

        public int Compare(object x, object y)
        {
            return Compare(x as IConfTreeItem, y as IConfTreeItem);
        }
    }

    class BuilderItemSorter : IComparer<IBuilderItem>, IComparer
    {      
        public int Compare(IBuilderItem x, IBuilderItem y)
        {
            // Visible items sort before hidden ones. Two hidden items compare as equal, so the
            // sort alone decides their relative order, and every remaining case is ranked by
            // Number. For example, a visible item 5 against a hidden item 1 gives -1, so item 5
            // comes first.
            if (x.IsVisible == false && y.IsVisible == false)
            {
                return 0;
            }
            else if (x.IsVisible == true && y.IsVisible == false)
            {
                return -1;
            }
            else if (x.IsVisible == false && y.IsVisible == true)
            {
                return 1;
            }

            return x.Number.CompareTo(y.Number);
        }

        public int Compare(object x, object y)
        {
            return Compare(x as IBuilderItem, y as IBuilderItem);
        }
    }

    class BuilderZoneSorter : IComparer<IBuilderZoneItem>, IComparer
    {
        public int Compare(IBuilderZoneItem x, IBuilderZoneItem y)
        {
            // Same visibility-first rule as the builder item comparer, applied to zone items and
            // ranked by Number.
            if (x.IsVisible == false && y.IsVisible == false)
            {
                return 0;
            }
            else if (x.IsVisible == true && y.IsVisible == false)
            {
                return -1;
            }
            else if (x.IsVisible == false && y.IsVisible == true)
            {
                return 1;
            }

            return x.Number.CompareTo(y.Number);
        }

        public int Compare(object x, object y)
        {
            return Compare(x as IBuilderZoneItem, y as IBuilderZoneItem);
        }
    }

    class BuilderDeviceSorter : IComparer<IBuilderDeviceItem>, IComparer
    {
        public int Compare(IBuilderDeviceItem x, IBuilderDeviceItem y)
        {
            // Same visibility-first rule, but two visible devices are ranked by Address instead of
            // Number.
            if (x.IsVisible == false && y.IsVisible == false)
            {
                return 0;
            }
            else if (x.IsVisible == true && y.IsVisible == false)
            {
                return -1;
            }
            else if (x.IsVisible == false && y.IsVisible == true)
            {
                return 1;
            }

            return x.Address.CompareTo(y.Address);
        }

        public int Compare(object x, object y)
        {
            return Compare(x as IBuilderDeviceItem, y as IBuilderDeviceItem);
        }
    }

    class SelectableIntegerSorter : IComparer<SelectionItem<int>>, IComparer
    {
        public int Compare(SelectionItem<int> x, SelectionItem<int> y)
        {
            // Integer choices are ranked by their own value.
            return x.Value.CompareTo(y.Value);
        }

        public int Compare(object x, object y)
        {
            return Compare(x as SelectionItem<int>, y as SelectionItem<int>);
        }
    }

    class SelectableAreaSorter : IComparer<SelectionItem<IArea>>, IComparer
    {
        public int Compare(SelectionItem<IArea> x, SelectionItem<IArea> y)
        {
            // Area choices are ranked by the wrapped area's Number, so Value must not be null.
            return x.Value.Number.CompareTo(y.Value.Number);
        }

        public int Compare(object x, object y)
        {
            return Compare(x as SelectionItem<IArea>, y as SelectionItem<IArea>);
        }
    }

    class SelectableZoneSorter : IComparer<SelectionItem<IZone>>, IComparer
    {
        public int Compare(SelectionItem<IZone> x, SelectionItem<IZone> y)
        {
            // Zone choices are ranked by the wrapped zone's Number.
            return x.Value.Number.CompareTo(y.Value.Number);
        }

        public int Compare(object x, object y)
        {
            return Compare(x as SelectionItem<IZone>, y as SelectionItem<IZone>);
        }
    }

    class SelectableDelugeVeilSorter : IComparer<SelectionItem<IDelugeVeil>>, IComparer
    {
        public int Compare(SelectionItem<IDelugeVeil> x, SelectionItem<IDelugeVeil> y)
        {
            // Deluge veil choices are ranked by the wrapped item's Number.
            return x.Value.Number.CompareTo(y.Value.Number);
        }

        public int Compare(object x, object y)
        {
            return Compare(x as SelectionItem<IDelugeVeil>, y as SelectionItem<IDelugeVeil>);
        }
    }

    class SelectableBKUSorter : IComparer<SelectionItem<IBKU>>, IComparer
    {
        public int Compare(SelectionItem<IBKU> x, SelectionItem<IBKU> y)
        {
            // BKU choices are ranked by the wrapped device's Address; the KL and sensor comparers
            // below do the same.
            return x.Value.Address.CompareTo(y.Value.Address);
        }

        public int Compare(object x, object y)
        {
            return Compare(x as SelectionItem<IBKU>, y as SelectionItem<IBKU>);
        }
    }

    class SelectableKLSorter : IComparer<SelectionItem<IKL>>, IComparer
    {
        public int Compare(SelectionItem<IKL> x, SelectionItem<IKL> y)
        {
            return x.Value.Address.CompareTo(y.Value.Address);
        }

        public int Compare(object x, object y)
        {
            return Compare(x as SelectionItem<IKL>, y as SelectionItem<IKL>);
        }
    }

    class SelectableSensorSorter : IComparer<SelectionItem<ISensor>>, IComparer
    {
        public int Compare(SelectionItem<ISensor> x, SelectionItem<ISensor> y)
        {
            return x.Value.Address.CompareTo(y.Value.Address);
        }

        public int Compare(object x, object y)
        {
            return Compare(x as SelectionItem<ISensor>, y as SelectionItem<ISensor>);
        }
    }

    class ConfigurableDeviceSorter : IComparer<IConfigurableDevice>, IComparer
    {
        public int Compare(IConfigurableDevice x, IConfigurableDevice y)
        {
            // Devices are ranked by Address alone, with no visibility rule.
            return x.Address.CompareTo(y.Address);
        }

        public int Compare(object x, object y)
        {
            return Compare(x as IConfigurableDevice, y as IConfigurableDevice);
        }
    }

    class StartupItemSorter : IComparer<IStartupItem>, IComparer
    {
        public int Compare(IStartupItem x, IStartupItem y)
        {
            // Startup items are ranked by Address alone.
            return x.Address.CompareTo(y.Address);
        }

        public int Compare(object x, object y)
        {
            return Compare(x as IStartupItem, y as IStartupItem);
        }
    }
}
