/*
 * Holds the single Report that classes log to, plus static settings for the demo version.
 */
namespace MailFormatConverter
{
  public static class Globals
  {
    public static Report report = new Report();

    #region Demo version
    public struct Demo
    {
      public static bool flagDemo = false;
      /// <summary>
      /// ConvertEML stops once this many messages are done, for example after the 20th.
      /// </summary>
      public static int maxMails = 20;
      public static string titleMainWindowsDemo = "Demo version NorreTo For PST to EML, MBOX, MSG 1.0";
      public static string titleMainWindowsFull = "Full version NorreTo For PST to EML, MBOX, MSG 1.0";
    }
    #endregion
  }
}
