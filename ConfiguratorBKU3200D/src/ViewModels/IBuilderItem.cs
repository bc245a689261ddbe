using ConfiguratorBKU3200D.Models;

namespace ConfiguratorBKU3200D.ViewModels
{
    /// <summary>
    /// Items of the builder's viewers. They are slots that stay in their lists and are shown or
    /// hidden through IsVisible.
    /// </summary>
    interface IBuilderItem
    {
        bool IsVisible { get; }
        int Number { get; }
    }

    interface IBuilderDeviceItem
    {
        bool IsVisible { get; }
        DeviceAddress Address { get; }
        int Number { get; }
    }

    interface IBuilderZoneItem
    {
        bool IsVisible { get; }
        int Number { get; }
    }

    interface IBuilderAreaItem : IBuilderItem
    {
    }

    interface IBuilderDelugeVeilItem : IBuilderItem
    {
    }
}
