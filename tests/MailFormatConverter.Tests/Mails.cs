using MimeKit;
using MsgReader.Outlook;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Globals.report is one shared report; the tests take turns with it.
[assembly: CollectionBehavior( DisableTestParallelization = true )]


namespace MailFormatConverter.Tests
{
  /// <summary>
  /// Writes the tests' own .eml input into new temp folders.
  /// </summary>
  static class Mails
  {
    public static string NewFolder( string name )
    {
      return Directory.CreateDirectory( Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString( "N" ), name ) ).FullName;
    }


    /// <summary>
    /// A mail from Alice to Bob with Carol in Cc; the body is plain text with report.txt attached
    /// unless the caller builds its own.
    /// </summary>
    public static string Write( string folder, string fileName, string subject, BodyBuilder body = null )
    {
      MimeMessage message = new MimeMessage();
      message.From.Add( new MailboxAddress( "Alice", "alice@example.com" ) );
      message.To.Add( new MailboxAddress( "Bob", "bob@example.com" ) );
      message.Cc.Add( new MailboxAddress( "Carol", "carol@example.com" ) );
      message.Subject = subject;
      message.Date = new DateTimeOffset( 2020, 6, 1, 10, 0, 0, TimeSpan.Zero );
      if( body == null ) {
        body = new BodyBuilder { TextBody = "Body of " + subject };
        body.Attachments.Add( "report.txt", Encoding.ASCII.GetBytes( "attached to " + subject ) );
      }
      message.Body = body.ToMessageBody();
      string path = Path.Combine( folder, fileName );
      message.WriteTo( path );
      return path;
    }


    /// <summary>
    /// Reads back, as an Outlook .msg file, the mail that Write makes for "Hello".
    /// </summary>
    public static void CheckMsg( string file )
    {
      using( Storage.Message msg = new Storage.Message( file ) ) {
        Assert.Equal( "Hello", msg.Subject );
        Assert.Equal( "alice@example.com", msg.Sender.Email );
        Assert.Equal( "Alice", msg.Sender.DisplayName );
        Assert.Equal( new[] { "bob@example.com", "carol@example.com" }, msg.Recipients.Select( r => r.Email ) );
        Assert.Equal( RecipientType.Cc, msg.Recipients[1].Type );
        Storage.Attachment attachment = Assert.Single( msg.Attachments.OfType<Storage.Attachment>() );
        Assert.Equal( "report.txt", attachment.FileName );
        Assert.Equal( "attached to Hello", Encoding.ASCII.GetString( attachment.Data ) );
      }
    }
  }
}
