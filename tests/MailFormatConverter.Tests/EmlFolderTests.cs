/*
 * Tests ConvertEML against temp folders of .eml files written by Mails, which all share one
 * sender, one set of recipients and one date. Open fills the converter's mail dictionary and then
 * lists the folder. Run sets the output fields and then converts, in that order, and collects
 * every progress value. The tests check listing, previews, mbox and .msg output, the cap of twenty
 * mails, progress and cancelling, and file-name escaping. OutlookTests uses Run to make its .msg
 * input.
 */
using MimeKit;
using MsgReader.Outlook;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;


namespace MailFormatConverter.Tests
{
  /// <summary>
  /// An opened folder of .eml files, driven as MainWindow drives its converter.
  /// </summary>
  public class EmlFolderTests
  {
    /// <summary>
    /// As MainWindow.Convert: the output folder and the format are copied on just before the run.
    /// </summary>
    internal static List<int> Run( MailConverter converter, MailConverter.FlagTypeConvert flag, string output, CancellationToken token )
    {
      List<int> progress = new List<int>();
      converter.fileNameOutput = "";
      converter.folderNameOutput = output;
      converter.flagConvert = flag;
      // Each progress value the converter reports is appended in the order it is reported, so a
      // test can compare the whole sequence.
      converter.Convert( progress.Add, token );
      return progress;
    }


    static List<MimeMessage> ReadMbox( string path )
    {
      List<MimeMessage> messages = new List<MimeMessage>();
      using( FileStream stream = File.OpenRead( path ) ) {
        // With MimeFormat.Mbox the parser splits the stream at its "From " separator lines, so
        // each call returns the next message until the stream ends.
        MimeParser parser = new MimeParser( stream, MimeFormat.Mbox );
        while( !parser.IsEndOfStream )
          messages.Add( parser.ParseMessage() );
      }
      return messages;
    }


    static List<MailViewItem> Open( string folder )
    {
      MailConverter converter = new ConvertEML( folder );
      converter.FillDictionaryMails( CancellationToken.None );
      // Mails.Write returns full paths, and the tests match listed ids against them, so the folder
      // is passed as a full path too.
      return converter.GetMails( new DirectoryInfo( folder ).FullName );
    }


    [Fact]
    public void OpenFolderListsEachEmlFile()
    {
      string folder = Mails.NewFolder( "Inbox" );
      string hello = Mails.Write( folder, "a.eml", "Hello" );
      Mails.Write( folder, "b.eml", "World" );
      File.WriteAllText( Path.Combine( folder, "notes.txt" ), "not a mail" );
      // A file that does not parse is left out, and the others are still listed.
      File.WriteAllText( Path.Combine( folder, "broken.eml" ), "" );

      List<MailViewItem> mails = Open( folder );

      // Only the two valid mails are listed: notes.txt and the empty broken.eml are left out. The
      // subjects are sorted because the listing order is not fixed.
      Assert.Equal( new[] { "Hello", "World" }, mails.Select( m => m.subject ).OrderBy( s => s ) );
      MailViewItem item = mails.Single( m => m.id == hello );
      Assert.Equal( "Hello", item.subject );
      Assert.Contains( "alice@example.com", item.from );
      Assert.Contains( "bob@example.com", item.to );
      // Mails.Write dates every mail 10:00 UTC on 1 June 2020, and the listing is expected to show
      // that moment in local time.
      Assert.Equal( new DateTime( 2020, 6, 1, 10, 0, 0, DateTimeKind.Utc ).ToLocalTime(), item.date );
    }


    [Fact]
    public void PreviewEncodesTextAndInlinesCidImages()
    {
      string folder = Mails.NewFolder( "Inbox" );
      Mails.Write( folder, "text.eml", "Text", new BodyBuilder { TextBody = "1 < 2 & 3" } );
      byte[] image = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
      BodyBuilder html = new BodyBuilder { HtmlBody = "<img src=\"cid:logo@example\"><img src=\"cid:missing\">" };
      // Only "logo@example" has a linked resource, so "cid:missing" has nothing to replace it
      // with.
      html.LinkedResources.Add( "logo.png", image ).ContentId = "logo@example";
      Mails.Write( folder, "html.eml", "Html", html );
      // A forwarded mail is a message/rfc822 part, not a MimePart.
      BodyBuilder forward = new BodyBuilder { HtmlBody = "<p>See the attached mail</p>" };
      // The forwarded mail is another Mails.Write mail, loaded from its own folder and wrapped as
      // a MessagePart.
      forward.Attachments.Add( new MessagePart { Message = MimeMessage.Load( Mails.Write( Mails.NewFolder( "plan" ), "plan.eml", "Plan" ) ) } );
      Mails.Write( folder, "forward.eml", "Forward", forward );
      MailConverter converter = new ConvertEML( folder );
      converter.FillDictionaryMails( CancellationToken.None );
      List<MailViewItem> mails = converter.GetMails( folder );

      string text = converter.GetBody( mails.Single( m => m.subject == "Text" ) );
      string body = converter.GetBody( mails.Single( m => m.subject == "Html" ) );

      // Plain text is expected HTML-escaped ("<" becomes "&lt;", "&" becomes "&amp;") and inside a
      // paragraph.
      Assert.Contains( "<p>1 &lt; 2 &amp; 3", text );
      // The cid image is expected inlined as a base64 data URI of the resource bytes, while the
      // unmatched cid stays as written.
      Assert.Contains( "<img src=\"data:image/jpg;base64," + System.Convert.ToBase64String( image ) + "\">", body );
      Assert.Contains( "<img src=\"cid:missing\">", body );
      Assert.Contains( "<p>See the attached mail</p>", converter.GetBody( mails.Single( m => m.subject == "Forward" ) ) );
    }


    [Fact]
    public void SaveAsMboxWritesEveryMailBehindAFromLine()
    {
      string folder = Mails.NewFolder( "Inbox" );
      Mails.Write( folder, "a.eml", "Hello" );
      // A body line that begins with "From " starts no message of its own.
      Mails.Write( folder, "b.eml", "World", new BodyBuilder { TextBody = "Hi\nFrom here on\n" } );
      string output = Mails.NewFolder( "out" );
      string mbox = Path.Combine( output, "Inbox.mbox" );
      // An older, longer file at the same path leaves nothing behind.
      File.WriteAllText( mbox, new string( 'x', 100000 ) );

      Run( new ConvertEML( folder ), MailConverter.FlagTypeConvert.MBOX, output, CancellationToken.None );

      Assert.StartsWith( "From ", File.ReadAllText( mbox ) );
      Assert.DoesNotContain( "xxx", File.ReadAllText( mbox ) );
      Assert.Equal( new[] { "Hello", "World" }, ReadMbox( mbox ).Select( m => m.Subject ).OrderBy( s => s ) );

      // A broken file ends the run, and the mbox is closed all the same.
      File.WriteAllText( Path.Combine( folder, "c.eml" ), "" );
      // The empty c.eml makes the run throw a FormatException. The File.Open that follows takes
      // the mbox with FileShare.None, which fails if the converter still holds the file open.
      Assert.Throws<FormatException>( () => Run( new ConvertEML( folder ), MailConverter.FlagTypeConvert.MBOX, output, CancellationToken.None ) );
      File.Open( mbox, FileMode.Open, FileAccess.ReadWrite, FileShare.None ).Dispose();
    }


    [Fact]
    public void SaveAsMsgWritesAnOutlookMessagePerMail()
    {
      string folder = Mails.NewFolder( "Inbox" );
      Mails.Write( folder, "a.eml", "Hello" );
      // A group in Cc gives its members.
      MimeMessage team = MimeMessage.Load( Mails.Write( folder, "b.eml", "Team" ) );
      team.Cc.Add( new GroupAddress( "Team", new[] { new MailboxAddress( "Dan", "dan@example.com" ) } ) );
      team.WriteTo( Path.Combine( folder, "b.eml" ) );
      string output = Mails.NewFolder( "out" );

      Run( new ConvertEML( folder ), MailConverter.FlagTypeConvert.MSG, output, CancellationToken.None );

      // The file name is the mail's date as yyyyMMdd, then the subject, then one more character,
      // which "?" matches.
      Mails.CheckMsg( Assert.Single( Directory.GetFiles( output, "20200601_Hello_?.msg" ) ) );
      // The Cc group "Team" adds Dan after Carol, so the last recipient in the .msg shows that the
      // group was expanded to its member.
      using( Storage.Message msg = new Storage.Message( Assert.Single( Directory.GetFiles( output, "20200601_Team_?.msg" ) ) ) )
        Assert.Equal( "dan@example.com", msg.Recipients.Last().Email );
    }


    [Fact]
    public void TrialWritesTwentyMailsAtMost()
    {
      string folder = Mails.NewFolder( "Inbox" );
      for( int i = 0; i < 22; i++ )
        Mails.Write( folder, i + ".eml", "Mail " + i );
      string output = Mails.NewFolder( "out" );

      Run( new ConvertEML( folder ), MailConverter.FlagTypeConvert.MBOX, output, CancellationToken.None );

      // Twenty-two mails are in the folder, but only twenty reach the mbox.
      Assert.Equal( 20, ReadMbox( Path.Combine( output, "Inbox.mbox" ) ).Count );
    }


    [Fact]
    public void ProgressEndsAtHundredAndCancelWritesNoMail()
    {
      string folder = Mails.NewFolder( "Inbox" );
      for( int i = 0; i < 3; i++ )
        Mails.Write( folder, i + ".eml", "Mail " + i );
      ConvertEML converter = new ConvertEML( folder );
      CancellationTokenSource cancel = new CancellationTokenSource();
      cancel.Cancel();
      string cancelled = Mails.NewFolder( "cancelled" );

      // With three mails, 33 and 66 are one and two thirds of 100 rounded down, and the last value
      // is exactly 100.
      Assert.Equal( new[] { 33, 66, 100 }, Run( converter, MailConverter.FlagTypeConvert.MBOX, Mails.NewFolder( "out" ), CancellationToken.None ) );
      // The token is cancelled before the run, so no progress is reported and the mbox is created
      // but left empty.
      Assert.Empty( Run( converter, MailConverter.FlagTypeConvert.MBOX, cancelled, cancel.Token ) );
      Assert.Equal( 0, new FileInfo( Path.Combine( cancelled, "Inbox.mbox" ) ).Length );
    }


    [Fact]
    public void ToFileNameEscapesInvalidCharactersAndReservedNames()
    {
      // "/" has character code 47, so it becomes "_x47_".
      Assert.Equal( "a_x47_b", MailConverter.ToFileName( "a/b" ) );
      // A bare reserved device name is wrapped in underscores, and so is "...". A reserved name
      // with an extension, "con.txt", is expected unchanged.
      Assert.Equal( "_CON_", MailConverter.ToFileName( "CON" ) );
      Assert.Equal( "_..._", MailConverter.ToFileName( "..." ) );
      Assert.Equal( "con.txt", MailConverter.ToFileName( "con.txt" ) );
      // Names longer than 100 characters are cut to their first 100.
      Assert.Equal( new string( 'a', 100 ), MailConverter.ToFileName( new string( 'a', 150 ) ) );
    }
  }
}
