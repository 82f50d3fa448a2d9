using System.Windows;

namespace ZenveNix
{
    public partial class App : Application
    {
    }
}
