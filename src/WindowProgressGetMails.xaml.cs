/*
 * Modal window that loads the mail list off the UI thread. On load it runs FillDictionaryMails on
 * a task with a cancel token, then sets DialogResult and closes. A close request while loading
 * only cancels, and the close is refused until Start clears flagClose.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MailFormatConverter
{
  /// <summary>
  /// Interaction logic for WindowProgressGetMails.xaml
  /// </summary>
  public partial class WindowProgressGetMails : Window
  {
    public MailConverter mailConverter;
    bool flagClose = true;
    CancellationTokenSource cCancel = new CancellationTokenSource();


    public WindowProgressGetMails()
    {
      InitializeComponent();
    }


    ///Start FillMails
    async private void Start()
    {
      bool failed = false;
      try {
        TaskFactory tf = new TaskFactory();
        // An exception thrown in the task comes back at this await and is handled here on the UI
        // thread.
        await tf.StartNew( () => this.mailConverter.FillDictionaryMails( cCancel.Token ) );
      }
      catch( Exception e ) {
        failed = true;
        Globals.report.Println( "Exception in WindowProgressGetMails: " + e.ToString() );
        MessageBox.Show( "Error. Send the report to developer" );
      }

      // False if loading failed or cancel was requested, even though the list may already be
      // complete.
      this.DialogResult = !failed && !cCancel.Token.IsCancellationRequested;
      flagClose = false;
      this.Close();
    }
    #region Events


    private void windowsProgress_Loaded( object sender, RoutedEventArgs e )
    {
      Start();
    }


    private void ButtonCancel_Click( object sender, RoutedEventArgs e )
    {
      cCancel.Cancel();
    }

    private void windowsProgress_Closing( object sender, System.ComponentModel.CancelEventArgs e )
    {
      if( flagClose ) {
        cCancel.Cancel();
        // Keeps the window open. Start closes it once the task returns.
        e.Cancel = true;
      }
    }


    #endregion
  }
}
