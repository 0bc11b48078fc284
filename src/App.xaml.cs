using System.Windows;

namespace SydeRel
{
    public partial class App : Application
    {
    }
}
