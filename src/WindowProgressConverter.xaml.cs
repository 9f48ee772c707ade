/*
 * Modal window that runs MailConverter.Convert on a background task once it loads. It passes
 * ChangeProgressBar for percentages and a token that the Cancel button trips. Start awaits the
 * task, logs any exception and shows a message, sets DialogResult, then clears flagClose and
 * closes. Until then, the Closing handler turns a user close into a cancel request and keeps the
 * window open.
 */
using MimeKit;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;


namespace MailFormatConverter
{
  /// <summary>
  /// Interaction logic for WindowProgressConverter.xaml
  /// </summary>
  public partial class WindowProgress : Window
  {
    public MailConverter mailConverter;
    bool flagClose = true;
    CancellationTokenSource cCancel = new CancellationTokenSource();

    Stopwatch sp = new Stopwatch();

    public WindowProgress()
    {
      InitializeComponent();
    }


    // Start convert
    async private void Start()
    {
      bool failed = false;
      try {
        sp.Reset();
        sp.Start();
        progressBar.Value = 0;

        TaskFactory tf = new TaskFactory();
        // An exception thrown inside the task comes back at this await and is caught below on the
        // UI thread.
        await tf.StartNew( () => this.mailConverter.Convert( ChangeProgressBar, cCancel.Token ) );
      }
      catch( Exception e ) {
        failed = true;
        Globals.report.Println( "Exception in WindowProgressConverter: " + e.ToString() );
        MessageBox.Show( "Error. Send the report to developer" );
      }

      // True only when the run neither failed nor was cancelled.
      this.DialogResult = !failed && !cCancel.Token.IsCancellationRequested;
      flagClose = false;
      sp.Stop();
      this.Close();
    }


    private void windowsProgress_Loaded( object sender, RoutedEventArgs e )
    {
      Start();
    }


    public void ChangeProgressBar( int val )
    {
      // Convert calls this from the worker thread. BeginInvoke queues the update on the UI thread
      // without blocking the worker.
      this.Dispatcher.BeginInvoke(
        new Action( () => {
          progressBar.Value = val;
        }
      ) );
    }


    private void ButtonCancel_Click( object sender, RoutedEventArgs e )
    {
      cCancel.Cancel();
    }


    private void windowsProgress_Closing( object sender, System.ComponentModel.CancelEventArgs e )
    {
      if( flagClose ) {
        cCancel.Cancel();
        e.Cancel = true;
      }
    }
  }
}
