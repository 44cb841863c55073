/*
 * Modal information window: OK closes it, a button opens a forum page through Process.Start, and a
 * mouse handler selects all text in textBox1.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace IDM_resumer
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.forum.example/board/topic/resumer");
        }

        private void copyEmail(object sender, MouseEventArgs e)
        {
            textBox1.SelectAll();
        }
    }
}
