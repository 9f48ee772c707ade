// Stand-in for NetOffice.OutlookApi, the NetOffice wrapper around Microsoft Outlook, which no
// package registry serves and whose host program these machines lack. It holds only the types and
// members that MailFormatConverter calls. Items live in memory; SaveAs writes a real Outlook .msg
// through MsgKit and OpenSharedItem reads one through MsgReader. A store opened by AddStoreEx is not
// a PST: its file holds a plain-text listing of its folders and of the items moved into each.
using NetOffice.OutlookApi.Enums;
using MsgReader.Outlook;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace NetOffice.OutlookApi.Enums
{
  public enum OlStoreType { olStoreUnicode = 2 }
  public enum OlItemType { olMailItem = 0 }
  public enum OlAttachmentType { olByValue = 1 }
  public enum OlBodyFormat { olFormatHTML = 2 }
  public enum OlMailRecipientType { olOriginator = 0, olTo = 1, olCC = 2, olBCC = 3 }
  public enum OlFlagIcon { olNoFlagIcon = 0 }
  public enum OlSaveAsType { olMSGUnicode = 9 }
}


namespace NetOffice.OutlookApi
{
  static class PropTag
  {
    const string Tag = "http://schemas.microsoft.com/mapi/proptag/0x";
    public const string PR_CLIENT_SUBMIT_TIME = Tag + "00390040";
    public const string PR_TRANSPORT_MESSAGE_HEADERS = Tag + "007D001F";
    public const string PR_SENDER_NAME = Tag + "0C1A001F";
    public const string PR_SENDER_EMAIL_ADDRESS = Tag + "0C1F001F";
    public const string PR_MESSAGE_FLAGS = Tag + "0E070003";
    public const string PR_ATTACH_DATA_BIN = Tag + "37010102";
    public const string PR_ATTACH_CONTENT_ID = Tag + "3712001F";
    public const string PR_ATTACH_FLAGS = Tag + "37140003";
  }


  public class Application : IDisposable
  {
    NameSpace session;

    public Application()
    {
      session = new NameSpace( this );
    }

    /// <summary>
    /// This stub returns fixed text, whereas Outlook's Version returns the installed program's
    /// version number.
    /// </summary>
    public string Version { get { return "1.0 stand-in"; } }

    /// <summary>
    /// The type argument is ignored and the single session is always returned, whereas Outlook
    /// accepts only "MAPI" here.
    /// </summary>
    public object GetNamespace( string type )
    {
      return session;
    }

    /// <summary>
    /// itemType is ignored and a mail item is always made, whereas Outlook creates an item of the
    /// requested type.
    /// </summary>
    public object CreateItem( OlItemType itemType )
    {
      MailItem item = new MailItem( this );
      // A new item is unsent: MSGFLAG_UNSENT.
      item.PropertyAccessor.SetProperty( PropTag.PR_MESSAGE_FLAGS, 0x8 );
      return item;
    }

    public void Quit()
    {
      session.Stores.Clear();
    }

    public void Dispose()
    {
      session = null;
    }
  }


  public class NameSpace
  {
    Application app;

    public NameSpace( Application app )
    {
      this.app = app;
    }

    public NameSpace Session { get { return this; } }
    public List<_Store> Stores { get; } = new List<_Store>();

    /// <summary>
    /// Both bodies are empty here, whereas Outlook logs on to and off a MAPI profile.
    /// </summary>
    public void Logon( string profile, string password, bool showDialog, bool newSession ) {}
    public void Logoff() {}

    public Recipient CreateRecipient( string address )
    {
      return new Recipient( address );
    }

    public void AddStoreEx( string path, OlStoreType type )
    {
      Stores.Add( new _Store( path ) );
    }

    public void RemoveStore( MAPIFolder folder )
    {
      Stores.RemoveAll( s => s.GetRootFolder() == folder );
    }

    /// <summary>
    /// Reads an Outlook .msg file into a new item.
    /// </summary>
    public object OpenSharedItem( string path )
    {
      using( Storage.Message msg = new Storage.Message( path ) ) {
        MailItem item = new MailItem( app );
        item.Subject = msg.Subject;
        item.Body = msg.BodyText;
        item.HTMLBody = msg.BodyHtml;
        item.CreationTime = msg.CreationTime?.LocalDateTime ?? DateTime.Now;
        item.PropertyAccessor.SetProperty( PropTag.PR_SENDER_NAME, msg.Sender?.DisplayName );
        item.PropertyAccessor.SetProperty( PropTag.PR_SENDER_EMAIL_ADDRESS, msg.Sender?.Email );
        item.PropertyAccessor.SetProperty( PropTag.PR_TRANSPORT_MESSAGE_HEADERS, msg.TransportMessageHeaders );
        foreach( Storage.Recipient r in msg.Recipients ) {
          Recipient recipient = item.Recipients.Add( r.Email );
          recipient.AddressEntry.Name = r.DisplayName;
          // MsgReader numbers To, Cc and Bcc as OlMailRecipientType does.
          recipient.Type = (int)r.Type.GetValueOrDefault();
        }
        foreach( Storage.Attachment a in msg.Attachments.OfType<Storage.Attachment>() ) {
          Attachment attachment = new Attachment( a.FileName, a.Data );
          if( a.IsInline )
            attachment.PropertyAccessor.SetProperty( PropTag.PR_ATTACH_FLAGS, 4 );
          attachment.PropertyAccessor.SetProperty( PropTag.PR_ATTACH_CONTENT_ID, a.ContentId );
          item.Attachments.Add( attachment );
        }
        return item;
      }
    }
  }


  public class _Store
  {
    MAPIFolder root;

    public _Store( string path )
    {
      FilePath = path;
      root = new MAPIFolder( this, null, Path.GetFileNameWithoutExtension( path ) );
      Write();
    }

    public string FilePath { get; }

    public MAPIFolder GetRootFolder()
    {
      return root;
    }

    internal void Write()
    {
      File.WriteAllLines( FilePath, root.Listing() );
    }
  }


  public class MAPIFolder
  {
    internal _Store store;
    MAPIFolder parent;
    List<MailItem> items = new List<MailItem>();

    internal MAPIFolder( _Store store, MAPIFolder parent, string name )
    {
      this.store = store;
      this.parent = parent;
      Name = name;
      Folders = new Folders( this );
    }

    public string Name { get; set; }
    public Folders Folders { get; }
    internal string FolderPath { get { return parent == null ? Name : parent.FolderPath + "/" + Name; } }

    internal void Add( MailItem item )
    {
      items.Add( item );
      store.Write();
    }

    /// <summary>
    /// The folder's path, then a line for each of its items, then its subfolders.
    /// </summary>
    internal IEnumerable<string> Listing()
    {
      return new[] { FolderPath }
        .Concat( items.Select( m => "  " + string.Join( " | ", m.Subject, m.SenderEmailAddress,
          string.Join( ", ", m.Recipients.Select( r => r.Address ) ),
          string.Join( ", ", m.Attachments.Select( a => a.FileName ) ) ) ) )
        .Concat( Folders.SelectMany( f => f.Listing() ) );
    }
  }


  public class Folders : List<MAPIFolder>
  {
    MAPIFolder parent;

    internal Folders( MAPIFolder parent )
    {
      this.parent = parent;
    }

    public MAPIFolder Add( string name )
    {
      MAPIFolder folder = new MAPIFolder( parent.store, parent, name );
      Add( folder );
      return folder;
    }
  }


  public class MailItem
  {
    internal MailItem( Application app )
    {
      Application = app;
      Session = (NameSpace)app.GetNamespace( "MAPI" );
    }

    public Application Application { get; }
    public NameSpace Session { get; }
    public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
    public Recipients Recipients { get; } = new Recipients();
    public Attachments Attachments { get; } = new Attachments();

    public string Subject { get; set; }
    public string Body { get; set; }
    public string HTMLBody { get; set; }
    public OlBodyFormat BodyFormat { get; set; }
    public OlFlagIcon FlagIcon { get; set; }
    public DateTime CreationTime { get; set; } = DateTime.Now;
    /// <summary>
    /// This always equals CreationTime in the stub, whereas in Outlook it changes each time the
    /// item is modified.
    /// </summary>
    public DateTime LastModificationTime { get { return CreationTime; } }
    public string EntryID { get; } = Guid.NewGuid().ToString( "N" );
    public string SenderName { get { return PropertyAccessor.GetProperty( PropTag.PR_SENDER_NAME ) as string; } }
    public string SenderEmailAddress { get { return PropertyAccessor.GetProperty( PropTag.PR_SENDER_EMAIL_ADDRESS ) as string; } }

    public string To
    {
      get {
        return string.Join( "; ", Recipients.Where( r => r.Type == (int)OlMailRecipientType.olTo ).Select( r => r.Name ) );
      }
    }

    public object Move( MAPIFolder folder )
    {
      folder.Add( this );
      return this;
    }

    /// <summary>
    /// Writes the item as an Outlook .msg file.
    /// </summary>
    public void SaveAs( string path, OlSaveAsType type )
    {
      // The type argument of SaveAs is ignored and MsgKit always writes a .msg, whereas Outlook
      // chooses the file format from it.
      MsgKit.Sender sender = new MsgKit.Sender( SenderEmailAddress ?? "", SenderName ?? "" );
      using( MsgKit.Email email = new MsgKit.Email( sender, Subject ?? "" ) ) {
        email.SentOn = PropertyAccessor.GetProperty( PropTag.PR_CLIENT_SUBMIT_TIME ) as DateTime?;
        email.BodyText = Body;
        email.BodyHtml = HTMLBody;
        foreach( Recipient r in Recipients ) {
          if( r.Type == (int)OlMailRecipientType.olTo )
            email.Recipients.AddTo( r.Address, r.Name );
          else if( r.Type == (int)OlMailRecipientType.olCC )
            email.Recipients.AddCc( r.Address, r.Name );
          else if( r.Type == (int)OlMailRecipientType.olBCC )
            email.Recipients.AddBcc( r.Address, r.Name );
        }
        foreach( Attachment a in Attachments ) {
          string contentId = a.PropertyAccessor.GetProperty( PropTag.PR_ATTACH_CONTENT_ID ) as string;
          email.Attachments.Add( new MemoryStream( a.Data ), a.FileName, -1, contentId != null, contentId );
        }
        email.Save( path );
      }
    }
  }


  public class Recipients : List<Recipient>
  {
    public Recipient Add( string address )
    {
      Recipient recipient = new Recipient( address );
      Add( recipient );
      return recipient;
    }
  }


  public class Recipient
  {
    internal Recipient( string address )
    {
      Address = address;
      AddressEntry.Name = address;
    }

    public string Address { get; }
    public string Name { get { return AddressEntry.Name; } }
    public int Type { get; set; }
    public AddressEntry AddressEntry { get; } = new AddressEntry();

    /// <summary>
    /// This always returns true, whereas Outlook checks the address book and returns false when the
    /// name does not resolve.
    /// </summary>
    public bool Resolve()
    {
      return true;
    }
  }


  public class AddressEntry
  {
    public string Name { get; set; }
  }


  public class Attachments : List<Attachment>
  {
    /// <summary>
    /// Reads the file at once, so the caller may delete it right after.
    /// </summary>
    public Attachment Add( string path, OlAttachmentType type )
    {
      Attachment attachment = new Attachment( Path.GetFileName( path ), File.ReadAllBytes( path ) );
      Add( attachment );
      return attachment;
    }
  }


  public class Attachment
  {
    internal Attachment( string fileName, byte[] data )
    {
      FileName = fileName;
      PropertyAccessor.SetProperty( PropTag.PR_ATTACH_DATA_BIN, data );
    }

    public OlAttachmentType Type { get { return OlAttachmentType.olByValue; } }
    public string FileName { get; }
    public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();
    internal byte[] Data { get { return (byte[])PropertyAccessor.GetProperty( PropTag.PR_ATTACH_DATA_BIN ); } }

    public void SaveAsFile( string path )
    {
      File.WriteAllBytes( path, Data );
    }
  }


  /// <summary>
  /// MAPI properties by their proptag schema name; an unset property reads as null.
  /// </summary>
  public class PropertyAccessor
  {
    Dictionary<string, object> values = new Dictionary<string, object>( StringComparer.OrdinalIgnoreCase );

    /// <summary>
    /// Outlook raises an error when the property is not set, where this stub returns null.
    /// </summary>
    public object GetProperty( string schemaName )
    {
      values.TryGetValue( schemaName, out object value );
      return value;
    }

    public void SetProperty( string schemaName, object value )
    {
      values[schemaName] = value;
    }
  }
}
