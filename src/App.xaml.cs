using System.Windows;

namespace Uniplayer_Launcher
{
    public partial class App : Application
    {
    }
}
