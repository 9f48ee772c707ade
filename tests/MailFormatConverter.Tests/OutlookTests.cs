using MimeKit;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;


namespace MailFormatConverter.Tests
{
  /// <summary>
  /// The conversions that go through Outlook, here the stand-in in stubs/NetOffice.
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
      // A PST run is given both the store file and its folder.
      converter.flagConvert = MailConverter.FlagTypeConvert.PST;

      converter.Convert( p => {}, CancellationToken.None );

      string[] listing = File.ReadAllLines( pst );
      Assert.Equal( "Inbox", listing[0] );
      Assert.Equal( "Inbox/Converted", listing[1] );
      // The item lines are sorted because the two mails may be moved in either order.
      Assert.Equal( new[] {
          "  Hello | alice@example.com | bob@example.com, carol@example.com | report.txt",
          "  World | alice@example.com | bob@example.com, carol@example.com | report.txt" },
        listing.Skip( 2 ).OrderBy( l => l ) );
    }


    [Fact]
    public void EmlFileBecomesMsgThroughOutlook()
    {
      string folder = Mails.NewFolder( "in" );
      string eml = Mails.Write( folder, "hello.eml", "Hello" );

      MailConverter.ConvertEmlFileToMsg( eml );

      Mails.CheckMsg( Path.ChangeExtension( eml, "msg" ) );

      // In a batch a broken file is skipped, and an inline image leaves no temp file behind.
      string broken = Path.Combine( folder, "broken.eml" );
      File.WriteAllText( broken, "" );
      BodyBuilder html = new BodyBuilder { HtmlBody = "<img src=\"cid:logo@example\">" };
      html.LinkedResources.Add( "logo.png", new byte[] { 1, 2, 3 } ).ContentId = "logo@example";
      string logo = Mails.Write( folder, "logo.eml", "Logo", html );
      string temp = Environment.GetEnvironmentVariable( "TMPDIR" );
      // On Unix, Path.GetTempPath follows TMPDIR, so the batch gets a fresh empty temp folder. The
      // check below then proves that nothing was left in it. The finally block restores the old
      // value.
      Environment.SetEnvironmentVariable( "TMPDIR", Mails.NewFolder( "temp" ) );
      try {
        MailConverter.ConvertEmlFilesToMsg( new[] { broken, logo } );
        Assert.Empty( Directory.GetFiles( Path.GetTempPath() ) );
      }
      finally {
        Environment.SetEnvironmentVariable( "TMPDIR", temp );
      }
      // The broken file comes first in the batch, yet the mail after it is still converted.
      Assert.True( File.Exists( Path.ChangeExtension( logo, "msg" ) ) );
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

      // A draft saved by Outlook has no transport headers: subject and Cc come from the item.
      string draft = Mails.Write( Mails.NewFolder( "drafts" ), "draft.eml", "Draft" );
      MailConverter.ConvertEmlFileToMsg( draft );
      // Deleting the .eml means the file loaded next can only be the one ConvertMsgFileToElm
      // writes.
      File.Delete( draft );
      MailConverter.ConvertMsgFileToElm( Path.ChangeExtension( draft, "msg" ) );
      eml = MimeMessage.Load( draft );
      Assert.Equal( "Draft", eml.Subject );
      Assert.Equal( new[] { "carol@example.com" }, eml.Cc.Mailboxes.Select( m => m.Address ) );
    }
  }
}
