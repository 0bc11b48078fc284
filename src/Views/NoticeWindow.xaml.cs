using System.Windows;

namespace SydeRel.Views
{
    /// <summary>Kleiner modaler Hinweis mit Titel, Text, optionalem Zusatz und einem Knopf.</summary>
    public partial class NoticeWindow : Window
    {
        public NoticeWindow(string title, string text, string okText)
        {
            InitializeComponent();
            Title = title;
            Body.Text = text;
            OkButton.Content = okText;
        }

        /// <summary>Zusatztext unter dem Text; nur sichtbar, wenn gesetzt.</summary>
        public string Hint
        {
            get { return HintText.Text; }
            set
            {
                HintText.Text = value;
                HintText.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
