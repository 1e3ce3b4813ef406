using System.Windows;

namespace TorraNix
{
    public partial class App : Application
    {
    }
}
