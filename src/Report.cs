using System;
using System.IO;
using System.Text;


namespace MailFormatConverter
{
  public class Report
  {
    StringBuilder sb = new StringBuilder();

    public Report()
    {
      sb.AppendLine( "Windows: " + Environment.OSVersion );
    }


    /// <summary>
    /// Add to report.
    /// </summary>
    /// <param name="txt"></param>
    public void Println( string txt )
    {
      // Each line is prefixed with the local time.
      sb.AppendLine( DateTime.Now + " - " + txt );
    }


    /// <summary>
    /// Add to report.
    /// </summary>
    /// <param name="txt"></param>
    /// <param name="args"></param>
    public void Print( string txt, params object[] args )
    {
      // No newline is added here, unlike Println.
      sb.AppendFormat( DateTime.Now + " - " + txt, args );
    }


    /// <summary>
    /// Sent error report to server.
    /// </summary>
    public void Send()
    {
      // The upload is fired without waiting, and the client is disposed as the method returns;
      // errors are dropped.
      using( WebClientComperss client = new WebClientComperss() ) {
        try {
          client.UploadDataCompressAsync(new Uri("http://reports.example/upload/upload.php?name=MailFormatConverter"), sb.ToString());
        }
        catch {}
      }
    }


    /// <summary>
    /// Save to file
    /// </summary>
    /// <param name="fname"></param>
    public void ToFile( string fname )
    {
      // Write errors are ignored, so a missing report file raises nothing.
      try {
        File.WriteAllText( fname, sb.ToString() );
      }
      catch {}
    }
  }
}
