// PLACEHOLDER (issue 7)
using System.Windows;

namespace SydeRel.Views
{
    public class NoticeWindow : Window
    {
        public NoticeWindow(string title, string text, string okText) { }
        public string Hint { get; set; }
    }
    public class MainWindow : Window
    {
        public MainWindow(LaunchOptions opt) { }
    }
}
