/*
 * Lets the user browse mails in a chosen folder and convert them to another mail format. Picking
 * an input folder replaces the shared `converter` field with a `ConvertEML` over that folder. The
 * Show Mails button fills the folder tree and loads mails in a modal progress window. Selecting a
 * tree node binds that folder's mails, and selecting a mail renders its body in the browser
 * control. A Convert menu item sets `flagConvert`, asks for an output folder or PST file, then
 * `Convert` copies paths and format into the converter and runs it in a modal progress window.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;


namespace MailFormatConverter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Describes one mail format: its display text, file extension, and whether it can be read
        /// and written.
        /// </summary>
        public class ConvertType
        {
            public string extension;
            public string description;
            public bool canRead;
            public bool canWrite;
            public ConvertType(string desc, string ext, bool canRead, bool canWrite)
            {
                this.description = desc;
                this.extension = ext;
                this.canRead = canRead;
                this.canWrite = canWrite;
            }

            /// <summary>
            /// Builds a wildcard pattern from the extension, e.g. "mbox" gives "*.mbox".
            /// </summary>
            public string GetExtension()
            {
                return "*." + extension;
            }
        }


        /// <summary>
        /// Output format picked by the last Convert menu click; `Convert` copies it into the
        /// converter.
        /// </summary>
        MailConverter.FlagTypeConvert flagConvert;
        /// <summary>
        /// Stays null until a folder is picked in `ButtonOpenFolder_Click`; `Convert_Click`,
        /// `Convert`, `ButtonShowMails_Click` and `mainWindow_Closed` check for null first.
        /// </summary>
        MailConverter converter = null;
        /// <summary>
        /// Registers MBOX as the only format, readable and writable, in `convertTypes`.
        /// </summary>
        private void FillConvertTypes()
        {
            ConvertType cType;

            cType = new ConvertType("MBOX", "mbox", true, true);
            convertTypes.Add(cType);
        }

        /// <summary>
        /// Path state filled by the dialogs and copied into the converter by `Convert`; choosing
        /// one kind of path resets related ones so stale values are not passed on.
        /// </summary>
        string fileNameInput = "";
        string fileNameOutput = "";
        string folderNameInput = "";
        string folderNameOutput = "";
        List<ConvertType> convertTypes = new List<ConvertType>();  

        public MainWindow()
        {
            InitializeComponent();
            FillConvertTypes();
 
            // The demo flag is set to true here, so the full title set below is always replaced by
            // the demo title.
            Globals.Demo.flagDemo        = true;
            Globals.Demo.titleMainWindowsDemo       = "Demo version Mailsmith For EML to PST, MBOX, MSG 1.0";
            Globals.Demo.titleMainWindowsFull       = "Full version Mailsmith For EML to PST, MBOX, MSG 1.0"; ;

            this.Title = Globals.Demo.titleMainWindowsFull;
            if (Globals.Demo.flagDemo)
            {
                this.Title = Globals.Demo.titleMainWindowsDemo;
            }
        }

        private void mainWindow_Closing(object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// The menu item's name selects the format; MSG, MBOX and EML write into a folder, while
        /// PST writes a single file.
        /// </summary>
        private void Convert_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menu = sender as MenuItem;

            if (menu == null || converter == null)
                return;

            // In demo mode `WindowDemo` is shown modally; a true result closes the main window
            // without converting, and any other result goes on to convert.
            if (Globals.Demo.flagDemo)
            {
                var w = new WindowDemo();
                var r = w.ShowDialog();
                if (r == true)
                {
                    this.Close();
                    return;
                }
            }


            // A menu name not listed here does nothing.
            switch (menu.Name)
            {
                case "menuSaveMSG":
                    flagConvert = MailConverter.FlagTypeConvert.MSG;
                    SelectFolderAndConvert();
                    break;
                case "menuSaveMBOX":
                    flagConvert = MailConverter.FlagTypeConvert.MBOX;
                    SelectFolderAndConvert();
                    break;
                case "menuSaveEML":
                    flagConvert = MailConverter.FlagTypeConvert.EML;
                    SelectFolderAndConvert();
                    break;
                case "menuSavePST":
                    flagConvert = MailConverter.FlagTypeConvert.PST;
                    SelectFileAndConvert();
                    break;
                default:
                    break;

            }
        }


        /// <summary>
        /// Cancel or an empty path leaves all state unchanged and skips conversion; otherwise the
        /// output file name is cleared so only the folder is used.
        /// </summary>
        private void SelectFolderAndConvert()
        {
            var fb = new System.Windows.Forms.FolderBrowserDialog();
            System.Windows.Forms.DialogResult result = fb.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                string selectedPath = fb.SelectedPath;
                if (!String.IsNullOrEmpty(selectedPath))
                {
                    folderNameOutput = selectedPath;
                    fileNameOutput = string.Empty;
                    Convert();
                }
            }
        }

        /// <summary>
        /// Any existing file at the chosen path is deleted first; errors from the delete are
        /// swallowed and conversion still runs.
        /// </summary>
        private void SelectFileAndConvert()
        {
            var dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "PST file (*.pst)|*.pst";            
            dlg.AddExtension = true;
            var result = dlg.ShowDialog();
            if (result == true)
            {
                fileNameOutput = dlg.FileName;
                // The output folder comes from the file path, e.g. C:\out\mail.pst gives C:\out.
                folderNameOutput = Path.GetDirectoryName(fileNameOutput);
                try
                {
                    File.Delete(fileNameOutput);
                }
                catch
                {
                }
                Convert();
            }
        }

        /// <summary>
        /// The button named buttonBasket opens the order page and any other button opens the home
        /// page; `UseShellExecute` lets the shell open the URL in the default browser.
        /// </summary>
        void ButtonOpenUrl_Click(object sender, RoutedEventArgs e)
        {
            string url = "http://mailsmith.example/";
            Button button = (Button)sender;
            if (button.Name == "buttonBasket")
                url = "http://mailsmith.example/order.html";
            var info = new ProcessStartInfo(url, "")
            { UseShellExecute = true };
            Process.Start(info);
        }

        /// <summary>
        /// Copies the five path and format values into the converter and hands it to
        /// `WindowProgress`; `ShowDialog` blocks until that window closes, so the report is sent
        /// only after it ends.
        /// </summary>
        private void Convert()
        {
            if (converter == null)
                return;
 
            var convertProgress = new WindowProgress();
            // Progress values are on a 0 to 100 scale.
            convertProgress.progressBar.Minimum = 0.0;
            convertProgress.progressBar.Maximum = 100.0;

            converter.fileNameInput = fileNameInput;
            converter.fileNameOutput = fileNameOutput;
            converter.folderNameInput = folderNameInput;
            converter.folderNameOutput = folderNameOutput;
            converter.flagConvert = flagConvert;

            convertProgress.mailConverter = converter;
            convertProgress.ShowDialog();

            // The report is skipped when the Windows user name equals one fixed value.
            string UserName = System.Environment.UserName;
            if (UserName != "devuser")
                Globals.report.Send();
            
        }

        private void mainWindow_Drop(object sender, DragEventArgs e)
        {}

        /// <summary>
        /// A new input folder clears the input file and output folder, shows the path in the status
        /// bar, and disposes the old converter before creating a `ConvertEML` for it.
        /// </summary>
        void ButtonOpenFolder_Click(object sender, RoutedEventArgs e)
        {
 
            var fb = new System.Windows.Forms.FolderBrowserDialog();
            var result = fb.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                string selectedPath = fb.SelectedPath;
                if (!string.IsNullOrEmpty(selectedPath))
                {
                    folderNameInput = selectedPath;
                    fileNameInput = string.Empty;
                    folderNameOutput = string.Empty;
                    statusFileName.Content = selectedPath;

                    // The previous converter is disposed before it is replaced.
                    if (converter != null)
                        converter.Dispose();
                    converter = new ConvertEML(folderNameInput);
                }
            }
        }


        private void buttonConvert_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Sends the report on every click, with no user-name check as in `Convert`.
        /// </summary>
        private void ButtonSendReport_Click(object sender, RoutedEventArgs e)
        {
            Globals.report.Send();

            MessageBox.Show("Report was sended");
        }
        /// <summary>
        /// Resets the viewer to an empty page, empties the tree and drops the binding.
        /// </summary>
        private void ClearData()
        {
            webMessage.NavigateToString("<html></html>");
            treeMessages.Items.Clear();
            DataContext = null;
        }

        /// <summary>
        /// A node's `Tag` holds the string key passed to `converter.GetMails`, and the result
        /// becomes the window's `DataContext`; nodes without a string tag are ignored.
        /// </summary>
        private void treeMessages_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeViewItem item = treeMessages.SelectedItem as TreeViewItem;
            if (item == null)
                return;
            string s = item.Tag as string;
            if (s == null)
                return;

            // The list's inner scroll viewer is moved to the top so the new mails are shown from
            // their start.
            ScrollViewer sw = GetVisualChild<ScrollViewer>(listMails);
            sw.ScrollToTop();

            DataContext = converter.GetMails(s);

        }

        /// <summary>
        /// The tree is filled before the modal `WindowProgressGetMails` loads the mails with the
        /// same converter.
        /// </summary>
        private void ButtonShowMails_Click(object sender, RoutedEventArgs e)
        {
            if (converter == null)
                return;
            converter.FillTreeFolders(treeMessages);

            var ls = new WindowProgressGetMails();
            ls.mailConverter = converter;
            ls.ShowDialog();
        }
        /// <summary>
        /// The body is written as UTF-8 after the bytes EF BB BF, so the browser control reads the
        /// stream as UTF-8.
        /// </summary>
        private void listMails_Selected(object sender, SelectionChangedEventArgs e)
        {
            MailViewItem mailItem = listMails.SelectedItem as MailViewItem;
            if (mailItem == null)
                return;

            string body = converter.GetBody(mailItem);
            var memStream = new MemoryStream();

            byte[] byteOrderMark = new byte[] { 0xEF, 0xBB, 0xBF };
            memStream.Write(byteOrderMark, 0, byteOrderMark.Length);

            byte[] arr = Encoding.UTF8.GetBytes(body);
            memStream.Write(arr, 0, arr.Length);
            // The stream is rewound to offset 0; otherwise navigation would start reading at its
            // end.
            memStream.Seek(0, SeekOrigin.Begin);
            webMessage.NavigateToStream(memStream);
        }

        /// <summary>
        /// Searches depth first: each child is tested and then searched recursively before its next
        /// sibling. The first match is returned, or null if none is found.
        /// </summary>
        private static T GetVisualChild<T>(DependencyObject parent) where T : System.Windows.Media.Visual
        {
            T child = default(T);
            int numVisuals = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < numVisuals; i++)
            {
                System.Windows.Media.Visual v = (System.Windows.Media.Visual)System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                child = v as T;
                if (child == null)
                {
                    child = GetVisualChild<T>(v);
                }
                if (child != null)
                {
                    break;
                }
            }
            return child;
        }


        /// <summary>
        /// Releases the converter when the window closes.
        /// </summary>
        void mainWindow_Closed(object sender, System.EventArgs e)
        {
            if (converter != null)
                converter.Dispose();
        }
    }
}
