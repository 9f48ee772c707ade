/*
 * Converts a folder of .eml files into one mbox file, separate .msg files or a new Outlook PST
 * store, and lists those files for preview. The constructor reads the *.eml list once. Convert
 * loads each file with MimeKit in that order, writes it in the chosen format, reports percent
 * progress through the callback and checks the token before each file. FillDictionaryMails stores
 * one entry per file under the folder's full path, GetMails returns the list by that key, and
 * GetBody reloads one file by its path to build HTML with its inline images embedded.
 */
using MimeKit;
using MimeKit.IO;
using MimeKit.IO.Filters;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Controls;


namespace MailFormatConverter
{
  public class ConvertEML : MailConverter
  {
    /// <summary>
    /// The file list is read once at construction, so files added to the folder later are not seen.
    /// </summary>
    DirectoryInfo directoryInfoEmlFiles;
    FileInfo[] emlFiles;
    int            mailCount;


    /// <summary>
    /// Read input folder with files eml.
    /// </summary>
    /// <param name="folderName"></param>
    public ConvertEML( string folderName )
    {
      directoryInfoEmlFiles = new DirectoryInfo( folderName );
      emlFiles = directoryInfoEmlFiles.GetFiles( "*.eml" );
      // This count is the divisor for progress. With no files the loop never runs, so nothing is
      // divided by zero.
      mailCount = emlFiles.Length;
    }


    /// <summary>
    /// Convert files eml to output format mbox or msg or pst.
    /// </summary>
    /// <param name="progress"></param>
    /// <param name="ctoken"></param>
    override public void Convert( Action<int> progress, CancellationToken ctoken )
    {
      COutlook outlook              = null;
      MAPIFolder folderTreePst               = null;
      MAPIFolder folderPst                   = null;

      // The setup for each format runs before the loop. EML and any other value return at once and
      // write nothing.
      switch( flagConvert ) {
        case FlagTypeConvert.PST:
          // Create outlook application
          outlook = new COutlook();
          // Adds the PST as a Unicode store, then finds its root folder by matching the file path.
          // First throws if no store has that path.
          outlook.ns.AddStoreEx( fileNameOutput, OlStoreType.olStoreUnicode );
          folderTreePst = ( from _Store s in outlook.ns.Stores
                            where s.FilePath == fileNameOutput
                            select s.GetRootFolder() ).First();
          // The root takes the source folder's name, and messages go into its "Converted"
          // subfolder.
          folderTreePst.Name = directoryInfoEmlFiles.Name;
          folderPst = folderTreePst.Folders.Add( "Converted" );
          break;

        case FlagTypeConvert.MBOX:
          // When no file name is given, a source folder named "Inbox" gives Inbox.mbox inside
          // folderNameOutput.
          if( string.IsNullOrWhiteSpace( fileNameOutput ) )
            fileNameOutput = Path.Combine( folderNameOutput, directoryInfoEmlFiles.Name + ".mbox" );
          mboxStream = File.Create( fileNameOutput );
          break;

        case FlagTypeConvert.MSG:
          Directory.CreateDirectory( folderNameOutput );
          break;

        case FlagTypeConvert.EML:
          return;

        default:
          return;
      }

      int i = 0;
      // A file that fails to load ends the run, but the mbox is still closed and the store removed.
      try {
        foreach( var fileEML in emlFiles ) {
          if( ctoken.IsCancellationRequested )
            break;

          MimeMessage mimeMessage = MimeMessage.Load( fileEML.FullName );

          switch( flagConvert ) {
            case FlagTypeConvert.MBOX:
              // Each message opens with a separator line that starts with "From ", which is how
              // mbox readers split messages.
              Byte[] byteArray = Encoding.ASCII.GetBytes( "From - MailFormatConverter\r\n" );
              mboxStream.Write( byteArray, 0, byteArray.Length );
              // EnsureNewLine ends each message with a newline, so the next separator starts on
              // its own line.
              FormatOptions formatOptions = new FormatOptions();
              formatOptions.EnsureNewLine = true;
              // Body lines that begin with "From " are written as ">From ", so they start no new
              // message.
              using( FilteredStream mboxFiltered = new FilteredStream( mboxStream ) ) {
                mboxFiltered.Add( new MboxFromFilter() );
                mimeMessage.WriteTo( formatOptions, mboxFiltered );
                // Pushes the filtered bytes into mboxStream before the wrapper is disposed.
                mboxFiltered.Flush();
              }
              break;

            case FlagTypeConvert.MSG:
              // "msg" is appended as is, with no dot added here. i is the running message index.
              string fname = GenerateFileName( i, mimeMessage ) + "msg";
              fname = Path.Combine( folderNameOutput, fname );
              var mailItem = ConvertMimeMessageToMailItem( mimeMessage );
              mailItem.Save( fname );
              mailItem.Dispose();
              break;

            case FlagTypeConvert.PST:
              // Outlook creates a new mail item, the item is filled from the MIME message, and
              // Move then places it in the Converted folder.
              MailItem m = outlook.app.CreateItem( OlItemType.olMailItem ) as MailItem;
              ConvertMimeMessageToMailItemOutlook( mimeMessage, m );
              m.Move( folderPst );
              break;
          }
          i++;
          // Integer percent after each file: 3 of 8 files gives 3 * 100 / 8 = 37, and the last
          // file gives 100.
          progress.Invoke( i * 100 / mailCount );

          // Break in a Demo
          if( Globals.Demo.maxMails <= i )
            break;
        }
      }
      finally {
        // In this method only the MBOX setup opens mboxStream.
        if( !( mboxStream is null ) )
          mboxStream.Dispose();

        if( !( outlook is null ) ) {
          try {
            // Detaches the PST from the session. A failure here is only logged, so Outlook is
            // still quit below.
            outlook.ns.RemoveStore( folderTreePst );
          }
          catch( Exception e ) {
            Globals.report.Println( "Exception in Convert ConvertEML, Remove Store" );
            Globals.report.Println( e.ToString() );
          }

          outlook.Dispose();
        }
      }
    }



    /// <summary>
    /// Shows one tree node for the folder. Its Tag is the full path, the same key
    /// FillDictionaryMails uses, so it can be passed to GetMails.
    /// </summary>
    override public void FillTreeFolders( TreeView tree )
    {
      TreeViewItem tItem = new TreeViewItem();
      tItem.Tag = directoryInfoEmlFiles.FullName;
      tItem.Header = directoryInfoEmlFiles.Name;
      tree.Items.Clear();
      tree.Items.Add( tItem );
      tItem.ExpandSubtree();
    }



    /// <summary>
    /// Fill Dictionary mails taking from the source file.
    /// </summary>
    /// <param name="ctoken"></param>
    override public void FillDictionaryMails( CancellationToken ctoken )
    {
      // Cleared first so that a repeated load does not add the same folder key twice.
      mails.Clear();

      List<MailViewItem> l = new List<MailViewItem>();
      foreach( FileInfo fileInfo in emlFiles ) {
        MimeMessage mm;
        try {
          mm = MimeMessage.Load( fileInfo.FullName );
        }
        catch( Exception e ) {
          // A file that does not parse is left out, and the other files are still listed.
          Globals.report.Println( "Exception in FillDictionaryMails, class ConvertEML" );
          Globals.report.Println( e.ToString() );
          continue;
        }
        MailViewItem mvi = new MailViewItem();
        // The full path is the id, so GetBody can reload the file later.
        mvi.id = fileInfo.FullName;
        mvi.subject = mm.Subject;
        mvi.to = mm.To.ToString();
        mvi.from = mm.From.ToString();
        mvi.date = mm.Date.LocalDateTime;
        l.Add( mvi );
      }
      mails.Add( directoryInfoEmlFiles.FullName, l );
    }


    /// <summary>
    /// return mails.
    /// </summary>
    /// <param name="folderId"></param>
    /// <returns></returns>
    override public List<MailViewItem> GetMails( string folderId )
    {
      // folderId is the folder's full path, as stored by FillDictionaryMails.
      return (List<MailViewItem>)mails[folderId];
    }


    /// <summary>
    /// Return mail body.
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    override public string GetBody( MailViewItem item )
    {
      string body = "";
      MimeMessage mimeMessage = MimeMessage.Load( item.id );
      // Without an HTML body, the plain text is HTML-encoded into one paragraph, so "a < b" shows
      // as "a &lt; b".
      if( string.IsNullOrEmpty( mimeMessage.HtmlBody ) ) {
        body = string.Format( "<html><body><p>{0}</p></body></html>", System.Net.WebUtility.HtmlEncode( mimeMessage.TextBody ) );
      } else {
        try {
          var inlineImages = new Dictionary<string, byte[]>();
          // Each body part that has a Content-Id is decoded into bytes stored under that id.
          foreach( MimePart part in mimeMessage.BodyParts.OfType<MimePart>() ) {
            using( MemoryStream memoryStream = new MemoryStream() ) {
              if( !( part.ContentId is null ) )
              {
                part.Content.DecodeTo( memoryStream );
                inlineImages[part.ContentId] = memoryStream.ToArray();
              }
            }
          }

          // Group 1 is =", group 2 is the content id and group 3 is the closing quote. With bytes
          // stored for img1, src="cid:img1" becomes src="data:image/jpg;base64,...". Ids with no
          // matching part stay unchanged.
          string pattern = "(=\")cid:(.*?)(\")";
          MatchEvaluator evaluator = delegate ( Match match )
          {
            if( inlineImages.TryGetValue( match.Groups[2].Value, out byte[] data ) ) {
              return match.Groups[1] + "data:image/jpg;base64," + System.Convert.ToBase64String( data ) + match.Groups[3];
            }
            return match.Value;
          };

          body = Regex.Replace( mimeMessage.HtmlBody, pattern, evaluator, RegexOptions.IgnoreCase | RegexOptions.Singleline );
        }
        catch( Exception e ) {
          // On failure the body stays empty, and the method returns an empty string.
          Globals.report.Println( "Exception in GetBody, class ConvertMBOX" );
          Globals.report.Println( e.ToString() );
        }
      }

      return body;
    }


    /// <summary>
    /// nothing to disopse.
    /// </summary>
    public override void Dispose()
    {

    }
  }
}
