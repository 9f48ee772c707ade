/*
 * One row of the mail list, holding subject, date, sender and recipients, plus an id the converter
 * uses to find the message again.
 */
using System;


namespace MailFormatConverter
{
  public class MailViewItem
  {
    public string   subject { get; set; }
    public DateTime date { get; set; }
    public string   from { get; set; }
    public string   to { get; set; }

    public string id;


    public MailViewItem() {}


    /// <summary>
    /// Make MailViewItem from Outlook MailItem.
    /// </summary>
    /// <param name="mailItem"></param>
    public MailViewItem( NetOffice.OutlookApi.MailItem mailItem )
    {
      // A null subject becomes "", so the list always gets a string.
      subject = string.IsNullOrEmpty( mailItem.Subject ) ? "" : mailItem.Subject;
      date = mailItem.CreationTime;
      to = mailItem.To;
      from = mailItem.SenderName;
      id = mailItem.EntryID;
    }
  }
}
