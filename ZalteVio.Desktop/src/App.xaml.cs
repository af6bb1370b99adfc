using System.Windows;

namespace ZalteVio.Desktop {

    public partial class App : Application {
    }
}
