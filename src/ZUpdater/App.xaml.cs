using System.Windows;

namespace ZUpdater
{
    public partial class App : Application
    {
    }
}
