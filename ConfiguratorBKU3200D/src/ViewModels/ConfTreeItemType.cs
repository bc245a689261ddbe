/*
 * Kinds of configuration tree nodes; most item kinds pair a HEAD value for a group node with a
 * value for its entries.
 */
namespace ConfiguratorBKU3200D.ViewModels {
    enum ConfTreeItemType {
        CONFIGURATION,
        DEVICE_HEAD,
        MAIN_BKU,
        BKU_HEAD,
        BKU,
        KL_HEAD,
        KL,
        SENSOR_HEAD,
        SENSOR,
        AREA_HEAD,
        AREA,
        ZONE_HEAD,
        ZONE,
        DELUGE_VEIL_HEAD,
        DELUGE_VEIL
    }
}
