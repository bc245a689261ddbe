/*
 * Id and display name pair for one external output type.
 */
namespace ConfiguratorBKU3200D.Models {
    interface IExternalOuputTypeInfo
    {
        int Id { get; }
        string Name { get; }
    }
}
