/*
 * Dialog for the demo version. Continue closes it, Buy opens the order page with the shell, and
 * Exit sets DialogResult to true.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MailFormatConverter
{
  /// <summary>
  /// Interaction logic for WindowDemo.xaml
  /// </summary>
  public partial class WindowDemo : Window
  {
    public WindowDemo()
    {
      InitializeComponent();
    }


    private void ButtonContinue_Click( object sender, RoutedEventArgs e )
    {
      this.Close();
    }


    private void ButtonBuy_Click( object sender, RoutedEventArgs e )
    {
      string url = "http://shop.example/order.html";
      Process.Start( new ProcessStartInfo( url ) { UseShellExecute = true } );
    }


    private void ButtonExit_Click( object sender, RoutedEventArgs e )
    {
      // Under ShowDialog, setting DialogResult closes the window, which lets the caller tell Exit
      // (true) from Continue (false).
      this.DialogResult = true;
    }
  }
}
