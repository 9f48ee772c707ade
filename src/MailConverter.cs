/*
 * Converts mail between Outlook items reached through the NetOffice Outlook automation layer,
 * MimeKit messages and MsgKit emails, and defines the abstract base that concrete converters
 * extend. The static helpers form two chains. MSG files are opened in Outlook, turned into
 * MimeMessage and written as EML. EML files are parsed by MimeKit, copied into a new Outlook
 * MailItem and saved as MSG. A separate path builds a MsgKit Email straight from a MimeMessage.
 * ToFileName sanitizes every subject or attachment name that becomes a path, and GenerateSenderId
 * packs the binary sender identifier stored on Outlook items.
 */
using MailFormatConverter;
using MimeKit;
using MsgKit;
using MsgKit.Enums;
using NetOffice.OutlookApi;
using NetOffice.OutlookApi.Enums;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Attachment = NetOffice.OutlookApi.Attachment;
using Outlook = NetOffice.OutlookApi;
using Recipient = NetOffice.OutlookApi.Recipient;

namespace MailFormatConverter
{
    /// <summary>
    /// Base for format-specific converters; subclasses supply the folder tree, per-folder mail
    /// lists, body text and the conversion itself, while sharing the progress, cancellation and
    /// path fields below.
    /// </summary>
    public abstract class MailConverter : IDisposable
    {
        /// <summary>
        /// Output or input format selector held in flagConvert; only the four listed values exist.
        /// </summary>
        public enum FlagTypeConvert
        {
            MSG,
            EML,
            MBOX,
            PST
        }

        /// <summary>
        /// MAPI property identifiers in the URL form that Outlook's PropertyAccessor.GetProperty
        /// and SetProperty accept; the attachment ones are read per attachment in
        /// ConvertMailItemToMimeMessage and the content id is also written in
        /// ConvertMimeMessageToMailItemOutlook.
        /// </summary>
        internal const string PR_ATTACH_DATA_BIN = @"http://schemas.microsoft.com/mapi/proptag/0x37010102";
        internal const string PR_ATTACH_CONTENT_ID = @"http://schemas.microsoft.com/mapi/proptag/0x3712001F";
        internal const string PR_ATTACH_MIME_TAG = @"http://schemas.microsoft.com/mapi/proptag/0x370E001F";
        internal const string PR_ATTACH_FLAGS = @"http://schemas.microsoft.com/mapi/proptag/0x37140003";
        internal const string PR_ATTACH_CONTENT_LOCATION = @"http://schemas.microsoft.com/mapi/proptag/0x3713001F";
        internal const string PR_TRANSPORT_MESSAGE_HEADERS = @"http://schemas.microsoft.com/mapi/proptag/0x007D001F";

        //! Информация о процессе для вывода пользователю 
        //! Кол-во конвертируемых объектов
        internal int currentItem;
        internal int totalItems;
        //! Отображение процесса на ProgressBar
        internal Action<int> progress;

        /// <summary>
        /// Cancellation token and stop flag kept on the instance so the long-running Convert and
        /// FillDictionaryMails implementations can check them between items.
        /// </summary>
        internal CancellationToken ctoken;
        internal bool flagStop;

        /// <summary>
        /// Starts as MSG until a caller chooses another target format.
        /// </summary>
        public FlagTypeConvert flagConvert = FlagTypeConvert.MSG;

        /// <summary>
        /// Empty strings rather than null, so string checks on them do not need a null test.
        /// </summary>
        public string fileNameInput = "";
        public string fileNameOutput = "";
        public string folderNameInput = "";
        public string folderNameOutput = "";

        /// <summary>
        /// Key of the folder currently being processed, matching the keys used in mails.
        /// </summary>
        internal string currentFolder = "";
        //! Каждая папка со своим списком почт
        public Dictionary<string, List<MailViewItem>> mails = new Dictionary<string, List<MailViewItem>>();

        /// <summary>
        /// Open output stream for MBOX writing; owned by the instance and released through Dispose.
        /// </summary>
        internal FileStream mboxStream;


        /// <summary>
        /// Receives the progress callback and token per call, which an implementation can store in
        /// the progress and ctoken fields.
        /// </summary>
        public abstract void Convert(Action<int> progress, CancellationToken ctoken);
        public abstract void FillTreeFolders(TreeView tree);
        public abstract void FillDictionaryMails(CancellationToken ctoken);

        /// <summary>
        /// Returns the mails recorded for one folder key, as filled into the mails dictionary by
        /// FillDictionaryMails.
        /// </summary>
        public abstract List<MailViewItem> GetMails(string folderId);

        public abstract string GetBody(MailViewItem item);

        /// <summary>
        /// Abstract so each converter releases its own Outlook, store or stream resources.
        /// </summary>
        public abstract void Dispose();

        
        /// <summary>
        /// Преобразование сообщения Outlook в формат MimeMessage
        /// </summary>
        /// <param name="mailItem"></param>
        /// <returns></returns>
        public static MimeMessage ConvertMailItemToMimeMessage(MailItem mailItem)
        {
            // The empty message is kept only if header parsing fails; otherwise it is replaced by
            // the parsed one.
            MimeMessage message = new MimeMessage();
            // The raw transport headers are read as a string; the cast yields null when the
            // property value is not a string.
            string headers = mailItem.PropertyAccessor.GetProperty(PR_TRANSPORT_MESSAGE_HEADERS) as string;
            var options = new MimeKit.ParserOptions();
            // Content-Length headers in the stored header block are ignored while parsing, so a
            // length that does not match the body cannot cut parsing short.
            options.RespectContentLength = false;
            try
            {
                // When the header property is null, GetBytes throws. The catch then builds the
                // date, subject, sender and recipients from the item instead.
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(headers)))
                {
                    message = MimeMessage.Load(options, stream);
                }
            }
            catch
            {
                // Fallback header data comes from the Outlook item itself; a null sender name or
                // address becomes an empty string so MailboxAddress gets non-null arguments.
                message.Date = mailItem.CreationTime;
                if (mailItem.Subject != null)
                    message.Subject = mailItem.Subject;
                message.From.Add(new MailboxAddress(mailItem.SenderName == null ? "" : mailItem.SenderName,
                    mailItem.SenderEmailAddress == null ? "" : mailItem.SenderEmailAddress));
                foreach (Recipient reception in mailItem.Recipients)
                {
                    // Cc and Bcc recipients keep their kind; every other recipient goes to To.
                    var list = reception.Type == (int)OlMailRecipientType.olCC ? message.Cc
                        : reception.Type == (int)OlMailRecipientType.olBCC ? message.Bcc : message.To;
                    list.Add(new MailboxAddress(reception.Name, reception.Address));
                }
            }

            // Whatever body the parsed headers described is discarded, because message.Body is
            // replaced from this builder at the end.
            BodyBuilder bodyBuilder = new BodyBuilder();
            bodyBuilder.TextBody = mailItem.Body;
            bodyBuilder.HtmlBody = mailItem.HTMLBody;
            // Each attachment is processed in its own try, so one failing attachment is logged and
            // the rest are still copied.
            if (mailItem.Attachments.Count > 0)
            {
                foreach (Attachment attachment in mailItem.Attachments)
                {
                    try
                    {
                        // Only attachments stored by value are copied; other attachment types are
                        // passed over without a log entry.
                        if (attachment.Type == OlAttachmentType.olByValue)
                        {
                            byte[] data = null;
                            // When the application version string starts with "12", the bytes are
                            // obtained by saving the attachment to a temporary file, reading it
                            // back and deleting it, instead of reading the binary data property.
                            if (mailItem.Application.Version.StartsWith("12"))
                            {
                                // The attachment name goes through ToFileName so that characters
                                // not allowed in paths cannot break the temporary path.
                                string tempPath = Path.Combine(System.IO.Path.GetTempPath(), ToFileName(attachment.FileName));
                                attachment.SaveAsFile(tempPath);
                                data = System.IO.File.ReadAllBytes(tempPath);
                                System.IO.File.Delete(tempPath);
                            }
                            else
                            {
                                data = attachment.PropertyAccessor.GetProperty(PR_ATTACH_DATA_BIN) as byte[];
                            }

                            MimeEntity mimeEntity = null;

                            // The flags property is read as a nullable int; a missing or non-int
                            // value gives null, which never equals 4 and so takes the
                            // regular-attachment branch.
                            int? flags = attachment.PropertyAccessor.GetProperty(PR_ATTACH_FLAGS) as int?;
                            // With flags equal to 4 the part becomes a linked resource only if it
                            // has a content id; with flags 4 and no content id it is not added at
                            // all.
                            if (flags == 4)
                            {
                                string contentId = attachment.PropertyAccessor.GetProperty(PR_ATTACH_CONTENT_ID) as string;
                                if (!string.IsNullOrEmpty(contentId))
                                {
                                    mimeEntity = bodyBuilder.LinkedResources.Add(attachment.FileName, data);
                                    // The Outlook content id is kept, so cid: references in the
                                    // HTML body still point at this resource.
                                    mimeEntity.ContentId = contentId;
                                }
                            }
                            else
                            {
                                mimeEntity = bodyBuilder.Attachments.Add(attachment.FileName, data);
                            }


                        }
                    }
                    catch (Exception ex)
                    {
                        Globals.report.Println("Exception in ConvertMailItemToMimeMessage");
                        Globals.report.Println(ex.ToString());
                    }
                }
            }


            // ToMessageBody combines the text, HTML, linked resources and attachments into one
            // body that replaces any parsed content.
            message.Body = bodyBuilder.ToMessageBody();
            return message;
        }

        /// <summary>
        /// Single-file wrapper that reuses the batch method, so it also starts and disposes its own
        /// COutlook instance.
        /// </summary>
        public static void ConvertMsgFileToElm(string fnameMSG)
        {
            ConvertMsgFilesToElm(new[] { fnameMSG });
        }

        public static void ConvertMsgFilesToElm(string[] fnamesMSG)
        {
            // One COutlook instance serves the whole batch and is disposed when the loop ends or
            // an exception escapes.
            using (COutlook app = new COutlook())
            {
                MailItem mailItem = null;
                foreach (var msg in fnamesMSG)
                {
                    try
                    {
                        // Any file is opened before the extension test; a file whose name does not
                        // end in .msg is opened but never written.
                        mailItem = app.ns.Session.OpenSharedItem(msg) as MailItem;

                        if (msg.EndsWith(".msg", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The last three characters are swapped, so "C:\a\mail.msg" is written
                            // as "C:\a\mail.eml" next to the source and overwrites any existing
                            // file of that name.
                            string file = msg.Substring(0, msg.Length - 3) + "eml";
                            var mimeMessage = ConvertMailItemToMimeMessage(mailItem);
                            mimeMessage.WriteTo(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged per file and the loop moves on to the next name.
                        Globals.report.Print("Exception in ConvertMsgFilesToElm\r\n{0}", ex.ToString());
                    }
                    
                }
            }
        }

        /// <summary>
        /// Copies a parsed message into an existing Outlook MailItem in place; the caller creates
        /// the item beforehand and saves it afterwards.
        /// </summary>
        public static void ConvertMimeMessageToMailItemOutlook(MimeMessage mimeMessage, MailItem mailItem)
        {
            //take the HtmlBody if there is one, otherwise take the Text(Only) body
            if (mimeMessage.HtmlBody != null)
            {
                mailItem.HTMLBody = mimeMessage.HtmlBody;
                mailItem.BodyFormat = OlBodyFormat.olFormatHTML;
            }

            if (mimeMessage.TextBody != null)
            {
                // Text body is assigned after the HTML body when both exist, so both properties
                // are set from the MIME parts.
                mailItem.Body = mimeMessage.TextBody;
            }

            if (mimeMessage.Subject != null)
            {
                mailItem.Subject = mimeMessage.Subject;
            }

            // To entries are either single mailboxes, which are added by address and resolved, or
            // groups, which are added by group name only and not resolved.
            foreach (var recepient in mimeMessage.To)
            {
                var address = recepient as MailboxAddress;

                if (address == null)
                {
                    var group = recepient as GroupAddress;
                    if (group != null)
                    {
                        var groupAddress = mailItem.Recipients.Add(group.Name);
                        groupAddress.Type = (int)OlMailRecipientType.olTo;
                    }
                }
                else
                {
                    var recip = mailItem.Recipients.Add(address.Address);
                    // A display name replaces the address entry name only when it has visible
                    // characters.
                    if (!String.IsNullOrWhiteSpace(address.Name))
                        recip.AddressEntry.Name = address.Name;
                    recip.Type = (int)OlMailRecipientType.olTo;
                    recip.Resolve();
                }
            }

            //Add the Cc recipients.
            foreach (var recepient in mimeMessage.Cc)
            {
                // Cc entries that are groups are skipped rather than expanded.
                var address = recepient as MailboxAddress;
                if (address == null) continue;
                var recip = mailItem.Recipients.Add(address.Address);
                if (!String.IsNullOrWhiteSpace(address.Name))
                    recip.AddressEntry.Name = address.Name;
                recip.Type = (int)OlMailRecipientType.olCC; //Cc
                recip.Resolve();
            }

            //Add the Bcc recipients.
            foreach (var recepient in mimeMessage.Bcc)
            {
                // Bcc entries follow the same rule: groups are skipped and only single mailboxes
                // are added.
                var address = recepient as MailboxAddress;
                if (address == null) continue;
                var recip = mailItem.Recipients.Add(address.Address);
                if (!String.IsNullOrWhiteSpace(address.Name))
                    recip.AddressEntry.Name = address.Name;
                recip.Type = (int)OlMailRecipientType.olBCC; //Bcc
                recip.Resolve();
            }

            // All sender, date and flag properties sit in one try, so an empty From list or a
            // group in From[0] stops the rest of this block, and the failure is logged while
            // recipients and attachments are still copied.
            try
            {
                var emailaddress = mimeMessage.From[0] as MailboxAddress;

                // The message date is stored as UTC on the item through a raw property tag.
                mailItem.PropertyAccessor.SetProperty(@"http://schemas.microsoft.com/mapi/proptag/0x00390040", mimeMessage.Date.UtcDateTime);

                //setting sender
                Recipient recipient = mailItem.Session.CreateRecipient(emailaddress.Address);
                if (!String.IsNullOrWhiteSpace(emailaddress.Name))
                    recipient.AddressEntry.Name = emailaddress.Name;
                recipient.Type = (int)OlMailRecipientType.olOriginator;
                recipient.Resolve();

                mailItem.PropertyAccessor.SetProperty(@"http://schemas.microsoft.com/mapi/proptag/0x0C1F001F",
                    emailaddress.Address);

                // When the sender has no display name, the address is stored as the name, so the
                // name property is never left empty.
                if (!String.IsNullOrWhiteSpace(emailaddress.Name))
                    mailItem.PropertyAccessor.SetProperty(@"http://schemas.microsoft.com/mapi/proptag/0x0C1A001F",
                        emailaddress.Name); // PR_SENDER_NAME
                else
                    mailItem.PropertyAccessor.SetProperty(@"http://schemas.microsoft.com/mapi/proptag/0x0C1A001F",
                        emailaddress.Address); // PR_SENDER_NAME
                mailItem.PropertyAccessor.SetProperty(@"http://schemas.microsoft.com/mapi/proptag/0x0C1E001F",
                    "SMTP"); // PR_SENDER_ADDRTYPE
                mailItem.PropertyAccessor.SetProperty(@"http://schemas.microsoft.com/mapi/proptag/0x4023001F",
                    emailaddress.Address); // PR_SENT_REPRESENTING_EMAIL_ADDRESS


                if (!String.IsNullOrWhiteSpace(emailaddress.Name))
                    mailItem.PropertyAccessor.SetProperty(@"http://schemas.microsoft.com/mapi/proptag/0x4038001F",
                        emailaddress.Name); // PR_SENT_REPRESENTING_NAME
                else
                    mailItem.PropertyAccessor.SetProperty(@"http://schemas.microsoft.com/mapi/proptag/0x4038001F",
                        emailaddress.Address); // PR_SENT_REPRESENTING_NAME

                mailItem.PropertyAccessor.SetProperty(@"http://schemas.microsoft.com/mapi/proptag/0x4022001F",
                    "SMTP"); // PR_SENT_REPRESENTING_ADDRTYPE
                // The packed binary identifier built from the sender name and address is stored as
                // the sender entry id.
                var senderid = GenerateSenderId(emailaddress.Name, emailaddress.Address);
                mailItem.PropertyAccessor.SetProperty(@"http://schemas.microsoft.com/mapi/proptag/0x0C190102",
                    senderid); // PR_SENDER_ENTRYID

                // Clears one bit of the message flags and leaves the others as they are; for
                // example 0x9 becomes 0x1, and a value without that bit is unchanged.
                var MSGFLAG_UNSENT = 0x8;
                // The direct cast expects the property to come back as an int; any other value
                // throws and is caught below.
                int messageFlags = (int)(mailItem.PropertyAccessor.GetProperty(@"http://schemas.microsoft.com/mapi/proptag/0x0E070003"));
                messageFlags &= ~MSGFLAG_UNSENT;
                mailItem.PropertyAccessor.SetProperty(@"http://schemas.microsoft.com/mapi/proptag/0x0E070003", messageFlags); // PR_MESSAGE_FLAGS
            }
            catch (Exception ex)
            {
                Globals.report.Println("Exception in ConvertMimeMessageToMailItemOutlook");
                Globals.report.Println(ex.ToString());
            }

            // Any follow-up flag on the new item is removed.
            mailItem.FlagIcon = OlFlagIcon.olNoFlagIcon;


            //loop through the attachments in the mimeMessage an add them to the newly created MailItem
            foreach (MimeKit.MimePart attachment in mimeMessage.Attachments.OfType<MimeKit.MimePart>())
            {
                // With no file name, GetTempFileName creates an empty temp file and returns its
                // full path; Combine keeps a rooted second path as it is, so the content is
                // decoded into that file.
                var fileName = attachment.FileName != null ? ToFileName(attachment.FileName) : Path.GetTempFileName();
                var tempFile = Path.Combine(Path.GetTempPath(), fileName);

                // Each attachment is decoded to disk, added to the item by value and deleted,
                // because Attachments.Add takes a path rather than bytes.
                using (var stream = File.Create(tempFile))
                    attachment.Content.DecodeTo(stream);
                mailItem.Attachments.Add(tempFile, OlAttachmentType.olByValue);
                File.Delete(tempFile);
            }

            //iterate through the bodyParts property of the message to strip out any
            //inline attachments, since these were not in the Attachments collection
            //Start at 1 since the 0th bodyPart is the text body of the email
            bool firstTime = true;
            // The first leaf part is skipped as the body text; every later non-attachment part
            // whose media type is not "text" is added as a separate attachment.
            foreach (MimeKit.MimePart mimePart in mimeMessage.BodyParts.OfType<MimeKit.MimePart>())
            {
                if (firstTime)
                {
                    firstTime = false;
                    continue;
                }
                // Outlook itself will embed certain images used in the HTML body as
                // MimeParts, so if the attachment is a known embedded image
                // format, extract it even though Outlook would not consider it an
                // attachment.
                var strip =
                    !mimePart.IsAttachment //it's not being considered an attachment
                    && mimePart.ContentType.MediaType != "text"; //it's not the text body
                if (strip)
                {
                    //extract the file extension from the mimepart media subtype, use this to build the temp filename
                    var subType = mimePart.ContentType.MediaSubtype;
                    // A random name, which creates no file, with the media subtype as its
                    // extension. For example, a part of type image/png gets "<random>.png" in the
                    // temp folder.
                    var fileName = Path.GetRandomFileName() + "." + subType;
                    // The random name plus the subtype extension keeps parts from colliding with
                    // each other in the temp folder.
                    var tempFile = Path.Combine(Path.GetTempPath(), fileName);

                    //save it to temporary file
                    using (var stream = File.Create(tempFile))
                        mimePart.Content.DecodeTo(stream);

                    //add the temporary attachment to our MailItem
                    var itemAttachment = mailItem.Attachments.Add(tempFile, OlAttachmentType.olByValue);
                    // Parts without a content id are still attached, but nothing links them to the
                    // HTML.
                    if (mimePart.ContentId != null)
                    {
                        // Setting this property will keep Outlook from treating the
                        // attachment as a regular attachment and also cause the
                        // image to display if the HtmlBody is displayed in Outlook's
                        // reading pane.
                        itemAttachment.PropertyAccessor.SetProperty(PR_ATTACH_CONTENT_ID, mimePart.ContentId);
                    }

                    //delete temporary file
                    File.Delete(tempFile);
                }
            }
        }

        /// <summary>
        /// Преобразование письма EML в формат MsgKit.Email 
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>

        public static Email ConvertMimeMessageToMailItem(MimeMessage message)
        {
            //reading sender
            Sender sender = new Sender(string.Empty, string.Empty, AddressType.Smtp);
            // From[0] is cast directly, so a group in the first From slot throws
            // InvalidCastException; an empty From list keeps the sender with empty strings.
            if (message.From.Count > 0)
            {
                var person = (MailboxAddress)message.From[0];
                sender = new Sender(person.Address, person.Name, AddressType.Smtp);
            }

            //reading from
            Representing from = new Representing(string.Empty, string.Empty, AddressType.Smtp);
            // The representing party comes from Resent-Sender when present, otherwise it is left
            // with empty strings.
            if (message.ResentSender != null)
            {
                from = new Representing(message.ResentSender.Address, message.ResentSender.Name, AddressType.Smtp);
            }

            Email email = new Email(sender, from, message.Subject)
            {
                SentOn = message.Date.Year < 1980 ? DateTimeOffset.Now.UtcDateTime : message.Date.UtcDateTime,
                InternetMessageId = message.MessageId
            };

            using (MemoryStream stream = new MemoryStream())
            {
                // The full header block is serialized and decoded as ASCII for the transport
                // headers property.
                message.Headers.WriteTo(stream);
                email.TransportMessageHeadersText = Encoding.ASCII.GetString(stream.ToArray());
            }

            // Priority and importance values not matched by a case leave the Email's own defaults
            // in place.
            switch (message.Priority)
            {
                case MimeKit.MessagePriority.NonUrgent:
                    email.Priority = MsgKit.Enums.MessagePriority.PRIO_NONURGENT;
                    break;
                case MimeKit.MessagePriority.Normal:
                    email.Priority = MsgKit.Enums.MessagePriority.PRIO_NORMAL;
                    break;
                case MimeKit.MessagePriority.Urgent:
                    email.Priority = MsgKit.Enums.MessagePriority.PRIO_URGENT;
                    break;
            }

            switch (message.Importance)
            {
                case MimeKit.MessageImportance.Low:
                    email.Importance = MsgKit.Enums.MessageImportance.IMPORTANCE_LOW;
                    break;
                case MimeKit.MessageImportance.Normal:
                    email.Importance = MsgKit.Enums.MessageImportance.IMPORTANCE_NORMAL;
                    break;
                case MimeKit.MessageImportance.High:
                    email.Importance = MsgKit.Enums.MessageImportance.IMPORTANCE_HIGH;
                    break;
            }


            //reading To
            foreach (var recepient in message.To)
            {
                var address = recepient as MailboxAddress;

                if (address == null)
                {
                    var group = recepient as GroupAddress;
                    if (group != null)
                    {
                        // A To group is added under its group name with a null address, while its
                        // members are not listed one by one.
                        email.Recipients.AddTo(null, group.Name, AddressType.Smtp, MapiObjectType.MAPI_MAILUSER);
                    }
                }
                else
                {
                    email.Recipients.AddTo(address.Address, address.Name, AddressType.Smtp, MapiObjectType.MAPI_MAILUSER);
                }
            }

            //reading Cc; a group gives its members
            foreach (var address in message.Cc.Mailboxes)
            {
                email.Recipients.AddCc(address.Address, address.Name, AddressType.Smtp, MapiObjectType.MAPI_MAILUSER);
            }

            //reading Bcc; a group gives its members
            foreach (var address in message.Bcc.Mailboxes)
            {
                email.Recipients.AddBcc(address.Address, address.Name, AddressType.Smtp, MapiObjectType.MAPI_MAILUSER);
            }

            using (MemoryStream stream = new MemoryStream())
            {
                message.Headers.WriteTo(stream);
                stream.Position = 0;
                email.TransportMessageHeadersText = Encoding.ASCII.GetString(stream.ToArray());
            }

            email.BodyHtml = message.HtmlBody;
            email.BodyText = message.TextBody;


            bool firstTime = true;
            int i = 0;
            // BodyParts yields leaf parts only; the first one is taken as the body and skipped,
            // and i counts the later parts from 1 to give fallback names and suffixes.
            foreach (var mimeEntity in message.BodyParts)
            {
                if (firstTime)
                {
                    firstTime = false;
                    continue;
                }

                i++;
                var ms = new MemoryStream();
                var fileName = mimeEntity.ContentType.Name;
                string extencion = string.Empty;
                // Embedded messages are written out whole and named after their subject with
                // ".eml" appended; for example subject "Invoice" gives "Invoice.eml".
                if (mimeEntity is MessagePart)
                {
                    //reading attachments, nested emails
                    var rfc822 = (MessagePart)mimeEntity;

                    rfc822.Message.WriteTo(ms);

                    if (rfc822.Message != null)
                        fileName = rfc822.Message.Subject;

                    extencion = ".eml";
                }
                else if (mimeEntity is MessageDispositionNotification)
                {
                    var dispo = (MessageDispositionNotification)mimeEntity;
                    fileName = dispo.FileName;
                }
                else if (mimeEntity is MessageDeliveryStatus)
                {
                    var status = (MessageDeliveryStatus)mimeEntity;
                    // Delivery status parts get a generated name, so the third part gives
                    // "details3.txt".
                    fileName = "details" + i;
                    extencion = ".txt";
                    status.WriteTo(FormatOptions.Default, ms, true);
                }
                else
                {
                    //reading regular attachments and inline images
                    var attachment = (MimePart)mimeEntity;
                    attachment.Content.DecodeTo(ms);
                    fileName = attachment.FileName;
                }

                // A part counts as inline only when its disposition is "inline", compared without
                // case, and it carries a content id.
                bool isRecordInline = mimeEntity.ContentDisposition != null &&
                                      mimeEntity.ContentDisposition.Disposition.Equals("inline",
                                          StringComparison.InvariantCultureIgnoreCase) &&
                                      mimeEntity.ContentId != null;

                // Parts with neither an inline marking nor a non-blank name are dropped; an inline
                // part without a name is called "Nameless" plus i, for example "Nameless2".
                if (isRecordInline || !String.IsNullOrWhiteSpace(fileName))
                {
                    fileName = String.IsNullOrWhiteSpace(fileName) ? "Nameless" + i : fileName;
                    if (!string.IsNullOrEmpty(extencion))
                        fileName += extencion;
                    // The stream is rewound because the decoding above left the position at its
                    // end.
                    ms.Position = 0;

                    try
                    {
                        email.Attachments.Add(ms, fileName, -1, isRecordInline, mimeEntity.ContentId);
                    }
                    catch (MsgKit.Exceptions.MKAttachmentExists)
                    {
                        // A name that already exists is retried once with "_" and the counter
                        // appended, so a second "a.png" at i 4 becomes "a.png_4".
                        email.Attachments.Add(ms, fileName + "_" + i, -1, isRecordInline, mimeEntity.ContentId);
                    }
                }

            }

            return email;
        }

        /// <summary>
        /// Формат EML конвертируется в формат MSG
        /// </summary>
        /// <param name="fnamesEML"></param>
        public static void ConvertEmlFilesToMsg(string[] fnamesEML)
        {
            // One Outlook instance is shared by every file in the batch and disposed at the end.
            using (COutlook app = new COutlook())
            {
                foreach (string elm in fnamesEML)
                {
                    // Names not ending in .eml, in any letter case, are skipped without a log
                    // entry.
                    if (elm.EndsWith(".eml", StringComparison.InvariantCultureIgnoreCase))
                    {
                        using (FileStream stream = File.OpenRead(elm))
                        {
                            try
                            {
                                // A file that does not parse is logged and skipped like any other
                                // failure, so the rest of the batch is still converted.
                                MimeMessage message = MimeMessage.Load(stream);

                                // The extension is swapped in place, so "C:\a\mail.eml" is saved
                                // as "C:\a\mail.msg" next to the source.
                                string file = elm.Substring(0, elm.Length - 3) + "msg";
                                // A fresh, unsaved mail item is created for each file, filled from
                                // the parsed message and saved as Unicode MSG.
                                MailItem mailItem = app.app.CreateItem(OlItemType.olMailItem) as MailItem;
                                MailConverter.ConvertMimeMessageToMailItemOutlook(message, mailItem);
                                mailItem.SaveAs(file, OlSaveAsType.olMSGUnicode);
                            }
                            catch(Exception ex)
                            {
                                Globals.report.Println("ConvertEmlFilesToMsg: ");
                                Globals.report.Println(ex.ToString());
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Single-file wrapper that reuses the batch method and its Outlook lifetime.
        /// </summary>
        public static void ConvertEmlFileToMsg(string fnameEML)
        {
            ConvertEmlFilesToMsg(new[] { fnameEML });
        }

        /// <summary>
        /// The date is written as four-digit year, two-digit month and two-digit day, and the
        /// result ends with a dot so that an extension can follow; id 7 with subject "Report" gives
        /// "YYYYMMDD_Report_7.".
        /// </summary>
        public string GenerateFileName(int id, string subject, DateTime date)
        {
            string strDate = string.Format("{0:D4}{1:D2}{2:D2}", date.Year, date.Month, date.Day);
            return string.Format("{0}_{1}_{2}.", strDate, subject, id);
        }

        public string GenerateFileName(int id, MailItem mailItem)
        {
            // An empty or null subject becomes "_"; any other subject is sanitized first, so its
            // invalid characters cannot reach the path.
            string subStr = string.IsNullOrEmpty(mailItem.Subject) ? "_" : ToFileName(mailItem.Subject);
            // Outlook items are dated by their last modification time and not by a sent or
            // received time.
            return GenerateFileName(id, subStr, mailItem.LastModificationTime);
        }

        public string GenerateFileName(int id, MimeMessage mimeMessage)
        {
            string subStr = string.IsNullOrEmpty(mimeMessage.Subject) ? "_" : ToFileName(mimeMessage.Subject);
            // MIME messages use the UTC form of their Date header.
            return GenerateFileName(id, subStr, mimeMessage.Date.UtcDateTime);
        }

        /// <summary>
        /// Sanitzes a filename.
        /// </summary>
        public static string ToFileName(string fileName)
        {
            // Uses the default formats "_{0}_" for reserved names and "_x{0}_" for invalid
            // characters.
            return ToFileName(fileName, null, null);
        }

        // Reserved file names used by Windows
        private static readonly string[] ReservedFileNames = new[] { "con", "prn", "aux", "nul", "com0", "com1", "com2", "com3", "com4", "com5", "com6", "com7", "com8", "com9", "lpt0", "lpt1", "lpt2", "lpt3", "lpt4", "lpt5", "lpt6", "lpt7", "lpt8", "lpt9" };

        /// <summary>
        /// Replaces invalid characters in a file name.
        /// </summary>
        /// <param name="fileName">The filename or directory name.</param>
        /// <param name="reservedNameFormat">The format for reserved file names.</param>
        /// <param name="reservedCharFormat">The format for invalid characters.</param>
        /// <exception cref="ArgumentNullException">
        ///   <para>The <paramref name="fileName"/> cannot be <c>null</c>.</para>
        /// </exception>
        public static string ToFileName(string fileName, string reservedNameFormat, string reservedCharFormat)
        {
            if (fileName == null)
                throw new ArgumentNullException("fileName");

            if (String.IsNullOrEmpty(reservedNameFormat))
                reservedNameFormat = "_{0}_";
            if (String.IsNullOrEmpty(reservedCharFormat))
                reservedCharFormat = "_x{0}_";
            // Reserved device names, matched without case, and names made only of dots are wrapped
            // whole; "CON" becomes "_CON_" and "..." becomes "_..._". An empty string also counts
            // as all dots and gives "__".
            if ((Array.IndexOf(ReservedFileNames, fileName.ToLowerInvariant()) >= 0) || IsAllDots(fileName))
                return String.Format(reservedNameFormat, fileName);

            char[] invalidChars = Path.GetInvalidFileNameChars();
            var builder = new StringBuilder(fileName.Length);
            foreach (char c in fileName)
            {
                // Each invalid character is replaced by its numeric code in the character format,
                // so "a:b" becomes "a_x58_b".
                if (Array.IndexOf(invalidChars, c) >= 0)
                    builder.AppendFormat(reservedCharFormat, (short)c);
                else
                    builder.Append(c);
            }
            string res = builder.ToString();
            int MaxLength = 100;
            // Results are cut to 100 characters, which can split a replacement sequence such as
            // "_x58_" at the end.
            if (res.Length > MaxLength)
            {
                res = res.Substring(0, MaxLength);
            }
            if (string.Equals(res, fileName, StringComparison.Ordinal))
                res = fileName;
            return res;
        }

        /// <summary>
        /// Returns true for an empty string as well, since the loop then finds no character other
        /// than '.'.
        /// </summary>
        static bool IsAllDots(string fileName)
        {
            foreach (char c in fileName)
            {
                if (c != '.')
                    return false;
            }
            return true;

        }

        /// <summary>
        /// Packs a sender identifier as 4 zero bytes, a fixed 16-byte block, 2 zero bytes, 2 flag
        /// bytes, then display name, address type and address, each as UTF-16 little-endian text
        /// followed by two zero bytes.
        /// </summary>
        public static byte[] GenerateSenderId(string DisplayName, string Email, string AddressTypeString = "SMTP", bool _canLookupEmailAddress = true, int _messageFormat = 2)
        {
            byte[] result;
            using (MemoryStream stream = new MemoryStream())
            {
                var writer = new BinaryWriter(stream);
                writer.Write(new byte[4] { 0x00, 0x00, 0x00, 0x00 });
                writer.Write(new byte[16] { 0x81, 0x2b, 0x1f, 0xa4, 0xbe, 0xa3, 0x10, 0x19, 0x9d, 0x6e, 0x00, 0xdd, 0x01, 0x0f, 0x54, 0x02 });
                writer.Write(new byte[2] { 0x00, 0x00 });
                BitArray bitArray = new BitArray(16);
                bitArray.Set(0, false);
                bitArray.Set(1, false);
                bitArray.Set(2, false);
                // A message format outside 0 to 2 leaves bits 3 to 6 clear.
                switch (_messageFormat)
                {
                    case 0:
                        bitArray.Set(3, false);
                        bitArray.Set(4, false);
                        bitArray.Set(5, true);
                        bitArray.Set(6, true);
                        break;
                    case 1:
                        bitArray.Set(3, false);
                        bitArray.Set(4, true);
                        bitArray.Set(5, true);
                        bitArray.Set(6, true);
                        break;
                    case 2:
                        bitArray.Set(3, true);
                        bitArray.Set(4, false);
                        bitArray.Set(5, true);
                        bitArray.Set(6, true);
                        break;
                }
                bitArray.Set(7, true);
                bitArray.Set(8, true);
                bitArray.Set(9, false);
                bitArray.Set(10, false);
                bitArray.Set(11, _canLookupEmailAddress);
                bitArray.Set(12, false);
                bitArray.Set(13, false);
                bitArray.Set(14, false);
                bitArray.Set(15, false);
                var senderFlags = new byte[2];
                // CopyTo places bit 0 in the lowest bit of the first byte; with format 2 and
                // lookup allowed, bits 3, 5, 6, 7, 8 and 11 are set, which gives bytes 0xE8 and
                // 0x09.
                bitArray.CopyTo(senderFlags, 0);
                // On little-endian machines the two bytes are swapped, so the example above is
                // written as 0x09 followed by 0xE8.
                if (BitConverter.IsLittleEndian)
                {
                    senderFlags = senderFlags.Reverse().ToArray();
                    writer.Write(senderFlags);
                }
                else
                    writer.Write(senderFlags);
                // The three strings are written in a fixed order: display name, then address type,
                // then address.
                WriteNullTerminatedUnicodeString(writer, DisplayName);
                WriteNullTerminatedUnicodeString(writer, AddressTypeString);
                WriteNullTerminatedUnicodeString(writer, Email);
                result = stream.ToArray();
            }
            return result;
        }


        /// <summary>
        /// Encoding.Unicode produces UTF-16 little-endian bytes with no byte-order mark, and the
        /// two zero bytes end the string; a null argument throws from GetBytes.
        /// </summary>
        private static void WriteNullTerminatedUnicodeString(BinaryWriter binaryWriter, string str)
        {
            binaryWriter.Write(Encoding.Unicode.GetBytes(str));
            binaryWriter.Write(new byte[2] { 0x00, 0x00 });
        }


    }
}
