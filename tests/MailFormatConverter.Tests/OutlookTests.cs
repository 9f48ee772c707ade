using MimeKit;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;


namespace MailFormatConverter.Tests
{
  /// <summary>
  /// The jobs that go through Outlook, here the stand-in in stubs/NetOffice.
  /// </summary>
  public class OutlookTests
  {
    [Fact]
    public void SaveAsPstFilesEveryMailUnderConverted()
    {
      string folder = Mails.NewFolder( "Inbox" );
      Mails.Write( folder, "a.eml", "Hello" );
      Mails.Write( folder, "b.eml", "World" );
      string pst = Path.Combine( Mails.NewFolder( "out" ), "mails.pst" );
      ConvertEML converter = new ConvertEML( folder );
      converter.fileNameOutput = pst;
      converter.folderNameOutput = Path.GetDirectoryName( pst );
      converter.flagConvert = MailConverter.FlagTypeConvert.PST;

      converter.Convert( p => {}, CancellationToken.None );

      string[] listing = File.ReadAllLines( pst );
      Assert.Equal( "Inbox", listing[0] );
      Assert.Equal( "Inbox/Converted", listing[1] );
      Assert.Equal( new[] {
          "  Hello | alice@example.com | bob@example.com, carol@example.com | report.txt",
          "  World | alice@example.com | bob@example.com, carol@example.com | report.txt" },
        listing.Skip( 2 ).OrderBy( l => l ) );
    }


    [Fact]
    public void EmlFileBecomesMsgThroughOutlook()
    {
      string eml = Mails.Write( Mails.NewFolder( "in" ), "hello.eml", "Hello" );

      MailConverter.ConvertEmlFileToMsg( eml );

      Mails.CheckMsg( Path.ChangeExtension( eml, "msg" ) );
    }


    [Fact]
    public void MsgFileBecomesEmlThroughOutlook()
    {
      string folder = Mails.NewFolder( "Inbox" );
      Mails.Write( folder, "a.eml", "Hello" );
      string output = Mails.NewFolder( "out" );
      EmlFolderTests.Run( new ConvertEML( folder ), MailConverter.FlagTypeConvert.MSG, output, CancellationToken.None );
      string msg = Directory.GetFiles( output ).Single();

      MailConverter.ConvertMsgFileToElm( msg );

      MimeMessage eml = MimeMessage.Load( Path.ChangeExtension( msg, "eml" ) );
      Assert.Equal( "Hello", eml.Subject );
      Assert.Equal( "alice@example.com", eml.From.Mailboxes.Single().Address );
      Assert.Equal( new[] { "bob@example.com" }, eml.To.Mailboxes.Select( m => m.Address ) );
      Assert.Equal( new[] { "carol@example.com" }, eml.Cc.Mailboxes.Select( m => m.Address ) );
      Assert.Equal( "Body of Hello", eml.TextBody.Trim() );
      MimePart attachment = Assert.Single( eml.Attachments.OfType<MimePart>() );
      Assert.Equal( "report.txt", attachment.FileName );
      MemoryStream data = new MemoryStream();
      attachment.Content.DecodeTo( data );
      Assert.Equal( "attached to Hello", Encoding.ASCII.GetString( data.ToArray() ) );
    }
  }
}
