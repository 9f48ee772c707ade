using NetOffice.OutlookApi;
using System;


namespace MailFormatConverter
{
  /// <summary>
  /// Wraps an Outlook instance and its MAPI session; Dispose logs off and quits it.
  /// </summary>
  public class COutlook : IDisposable
  {
    public NetOffice.OutlookApi.Application app;
    public NetOffice.OutlookApi.NameSpace ns;
    private bool disposed = false;


    public COutlook()
    {
      try {
        app = new NetOffice.OutlookApi.Application();
        ns = app.GetNamespace( "MAPI" ) as NetOffice.OutlookApi.NameSpace;
        // Logs on to the profile named "outlook" without a dialog, in a new session.
        ns.Session.Logon( "outlook", "", false, true );
        Globals.report.Println( "Version: " + app.Version );
      }
      catch( Exception e ) {
        Globals.report.Println( "Create Outlook fail. Exception: " + e.ToString() );
        // An application already created is quit, and the exception is rethrown so the caller's
        // conversion fails instead of using a half-built object.
        if( app != null ) {
          app.Quit();
          app.Dispose();
        }
        throw;
      }
    }


    /// <summary>
    /// Dispose
    /// </summary>
    public void Dispose()
    {
      if( disposed == false ) {
        if( app != null ) {
          ns.Logoff();
          app.Quit();
          app.Dispose();
        }
        disposed = true;
      }
    }
  }
}
