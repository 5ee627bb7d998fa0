using System.Windows;

namespace B2B.DesktopLogin
{
    public partial class App : Application
    {
    }

}
