// Stand-in for the usage-report server (upload.php) that Report.Send posts to; that server can't be
// had here. Usage: ReportServer PORT FILE. It listens on PORT, takes each POST, inflates its
// multipart field "data" (raw deflate, as WebClientComperss makes it), appends the report text to
// FILE, prints it and answers 200. Point the program's proxy at it to bring the reports here.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;


namespace ReportServer
{
  public static class Program
  {
    public static void Main( string[] args )
    {
      HttpListener listener = new HttpListener();
      listener.Prefixes.Add( "http://*:" + args[0] + "/" );
      listener.Start();
      while( true )
        Console.WriteLine( Receive( listener.GetContext(), args[1] ) );
    }


    /// <summary>
    /// Reads one upload, keeps its report in fileName, answers 200 and returns the report text.
    /// </summary>
    public static string Receive( HttpListenerContext context, string fileName )
    {
      MemoryStream body = new MemoryStream();
      context.Request.InputStream.CopyTo( body );
      // Latin-1 keeps one char per byte, so the deflated bytes come back unchanged.
      string form = Encoding.Latin1.GetString( body.ToArray() );
      string boundary = context.Request.ContentType.Split( "boundary=" )[1];
      int start = form.IndexOf( "\r\n\r\n", form.IndexOf( "name=\"data\"" ) ) + 4;
      int end = form.LastIndexOf( "\r\n\r\n--" + boundary + "--" );

      MemoryStream report = new MemoryStream();
      using( DeflateStream stream = new DeflateStream( new MemoryStream( Encoding.Latin1.GetBytes( form.Substring( start, end - start ) ) ), CompressionMode.Decompress ) )
        stream.CopyTo( report );
      string text = Encoding.UTF8.GetString( report.ToArray() );
      File.AppendAllText( fileName, text );

      context.Response.StatusCode = 200;
      context.Response.Close();
      return text;
    }
  }
}
