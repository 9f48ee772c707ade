/*
 * A WebClient that accepts gzip or deflate responses and sends a text as one deflate-compressed
 * multipart form field named "data". Both upload methods build the same body: the UTF-8 text is
 * compressed in memory, then framed by a part header and a closing boundary. UploadDataCompress
 * blocks and returns the response decoded as UTF-8. UploadDataCompressAsync returns void, so
 * callers get neither the result nor its errors.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

public class WebClientComperss : WebClient
{
  /// <summary>
  /// The same boundary is used in the Content-Type header and to frame the part.
  /// </summary>
  private string boundary = "AZ786GTYkkj8sgTTdJJKCmkla";

  protected override WebRequest GetWebRequest( Uri address )
  {
    HttpWebRequest request = base.GetWebRequest( address ) as HttpWebRequest;
    request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
    return request;
  }


  public string UploadDataCompress( Uri adress, string txt )
  {
    this.Headers.Add( "Content-Type", "multipart/form-data; boundary=" + boundary );
    byte[] data = null;
    MemoryStream ms = new MemoryStream();

    data = Encoding.UTF8.GetBytes( txt );
    // The DeflateStream must be disposed before ms.ToArray so that its final compressed block is
    // written. Reading earlier gives truncated data.
    using( DeflateStream stream = new DeflateStream( ms, CompressionLevel.Optimal ) ) {
      stream.Write( data, 0, data.Length );
    }

    data = Encoding.ASCII.GetBytes(
          "--" + boundary + "\r\nContent-Disposition: form-data; name=\"data\"\r\n\r\n"
    );

    MemoryStream ms2 = new MemoryStream();
    ms2.Write( data, 0, data.Length );
    data = ms.ToArray();
    ms2.Write( data, 0, data.Length );
    data = Encoding.ASCII.GetBytes( "\r\n\r\n--" + boundary + "--\r\n" );
    ms2.Write( data, 0, data.Length );

    return Encoding.UTF8.GetString( this.UploadData( adress, "POST", ms2.ToArray() ) );
  }


  /// <summary>
  /// Compress and upload Data.
  /// </summary>
  /// <param name="adress"></param>
  /// <param name="txt"></param>
  /// <returns></returns>
  public async void UploadDataCompressAsync( Uri adress, string txt )
  {
    this.Headers.Add( "Content-Type", "multipart/form-data; boundary=" + boundary );
    byte[] data = null;
    MemoryStream ms = new MemoryStream();

    data = Encoding.UTF8.GetBytes( txt );
    using( DeflateStream stream = new DeflateStream( ms, CompressionLevel.Optimal ) ) {
      await stream.WriteAsync( data, 0, data.Length );
    }

    data = Encoding.ASCII.GetBytes(
          "--" + boundary + "\r\nContent-Disposition: form-data; name=\"data\"\r\n\r\n"
    );

    MemoryStream ms2 = new MemoryStream();
    ms2.Write( data, 0, data.Length );
    data = ms.ToArray();
    ms2.Write( data, 0, data.Length );
    data = Encoding.ASCII.GetBytes( "\r\n\r\n--" + boundary + "--\r\n" );
    ms2.Write( data, 0, data.Length );

    // The upload finishes in the background, and its result is reported only through WebClient's
    // completion event.
    this.UploadDataAsync( adress, "POST", ms2.ToArray() );
  }
}
