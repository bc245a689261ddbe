/*
 * Number and description shared by zones, deluge veils and other numbered locations.
 */
namespace ConfiguratorBKU3200D.Models {
    interface ILocation
    {
        int Number { get; }
        string Description { get; }
    }
}
