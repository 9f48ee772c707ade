/*
 * Sends the shared Globals.report to a local HttpListener through the default proxy and decodes
 * the upload with ReportServer.Receive. It then checks that the received text matches what ToFile
 * writes.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;


namespace MailFormatConverter.Tests
{
  public class ReportTests
  {
    [Fact]
    public async Task SendReachesTheReportServerAndToFileKeepsTheReport()
    {
      // Port 0 lets the system pick a free port, which is released again so that the HttpListener
      // can take it.
      TcpListener probe = new TcpListener( IPAddress.Loopback, 0 );
      probe.Start();
      int port = ( (IPEndPoint)probe.LocalEndpoint ).Port;
      probe.Stop();
      HttpListener server = new HttpListener();
      server.Prefixes.Add( "http://*:" + port + "/" );
      server.Start();
      // The report's fixed address reaches this machine through the proxy.
      WebRequest.DefaultWebProxy = new WebProxy( "http://127.0.0.1:" + port );
      string line = "report test " + Guid.NewGuid();
      string received = Path.Combine( Mails.NewFolder( "server" ), "reports.txt" );
      string kept = Path.Combine( Mails.NewFolder( "report" ), "report.txt" );

      Globals.report.Println( line );
      Globals.report.Send();
      Task<HttpListenerContext> upload = server.GetContextAsync();
      // The test fails if no upload arrives within 30 seconds, instead of waiting forever.
      Assert.Same( upload, await Task.WhenAny( upload, Task.Delay( TimeSpan.FromSeconds( 30 ) ) ) );
      string report = ReportServer.Program.Receive( await upload, received );
      server.Stop();
      Globals.report.ToFile( kept );

      Assert.StartsWith( "Windows: ", report );
      Assert.Contains( line, report );
      Assert.Equal( report, File.ReadAllText( received ) );
      Assert.Equal( report, File.ReadAllText( kept ) );
    }
  }
}
