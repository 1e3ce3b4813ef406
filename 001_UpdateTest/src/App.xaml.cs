using System.Windows;

namespace UpdateTest {
    public partial class App : Application {
    }
}
