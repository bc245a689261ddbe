/*
 * Id and display name pair for one external input type.
 */
namespace ConfiguratorBKU3200D.Models {
    interface IExternalInputTypeInfo
    {
        int Id { get; }
        string Name { get; }
    }
}
