using System.Windows;

namespace ConfiguratorBKU3200D
{
    public partial class App : Application
    {
    }
}
