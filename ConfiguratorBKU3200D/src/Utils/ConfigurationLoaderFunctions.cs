/*
 * Selects the loader mode: LOAD is 0 and VERIFY is 1.
 */
namespace ConfiguratorBKU3200D.Utils {
    internal enum ConfigurationLoaderFunctions {
        LOAD = 0,
        VERIFY = 1,
    }
}
