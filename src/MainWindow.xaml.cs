/*
 * Acts as a first-start installer and launcher. On construction it reads a recorded executable
 * path, and if that file exists it starts it and shuts the application down without initialising
 * the window. Otherwise the user clicks one shared button twice: the first click reveals the
 * folder picker, and the second validates the folder and installs. Installation locks window
 * closing, moves a progress bar through the Unpacker steps, records the installed executable path,
 * and then launches through the same RunGame check used at startup.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace NotRokatuschLoader
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IWin32Window
    {
        private static readonly Encoding appEncoding = Encoding.UTF8;

        private const string exeFilename = "NotRokatusch.exe";
        /// <summary>
        /// Climbs from the Local application data folder to its sibling LocalLow, so
        /// ...\AppData\Local becomes
        /// ...\AppData\LocalLow\&lt;company&gt;\&lt;product&gt;\install.txt. The two names are
        /// constants, so declaring them below this line is fine.
        /// </summary>
        private static readonly string installInfoFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..", "LocalLow", companyName, productFolderName, "install.txt");
        private const string companyName = "RendatroStudios";
        private const string productFolderName = "NotRokatusch";

        /// <summary>
        /// Supplies the native handle that the IWin32Window implementation hands to Windows Forms
        /// dialogs.
        /// </summary>
        private readonly WindowInteropHelper windowHelper;

        public MainWindow()
        {
            // When a previous install is recorded and still present, RunGame ends the application
            // and the window is never initialised.
            if (IsInstalled(out string exeFilePath))
            {
                RunGame(exeFilePath);
                return;
            }

            this.windowHelper = new WindowInteropHelper(this);

            InitializeComponent();
            this.nextButton.Focus();
        }

        private static bool IsInstalled(out string exeFilePath)
        {
            exeFilePath = null;
            if (!File.Exists(installInfoFilePath))
            {
                return false;
            }

            try
            {
                // A failed read is swallowed and leaves exeFilePath null, so the check below
                // returns false.
                exeFilePath = File.ReadAllText(installInfoFilePath, appEncoding);
            }
            catch { }

            // An empty file, or a path whose target was deleted, counts as not installed and leads
            // to a fresh install.
            return !string.IsNullOrEmpty(exeFilePath) && File.Exists(exeFilePath);
        }

        private static void RunGame(string exeFilePath)
        {
            // Exit code 1 means the executable is missing or fails the hash check; exit code 0
            // below means it was launched.
            if (string.IsNullOrEmpty(exeFilePath) || !File.Exists(exeFilePath))
            {
                Application.Current.Shutdown(1);
                return;
            }

            if (!IsExeValid(exeFilePath))
            {
                Application.Current.Shutdown(1);
                return;
            }

            // The loader exits right after starting the process and does not wait for it.
            Process.Start(exeFilePath);
            Application.Current.Shutdown(0);
        }

        /// <summary>
        /// Records which of the two steps the shared Next button is on; it only ever changes from
        /// false to true.
        /// </summary>
        private bool welcomeDone = false;

        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (!welcomeDone)
            {
                this.welcomeDone = true;
                this.nextButton.Content = "Install";
                this.statusLabel.Content = "Select target install folder, please (~72MB):";
                this.targetFolderTextBox.Visibility = Visibility.Visible;
                this.selectFolderButton.Visibility = Visibility.Visible;
                this.targetFolderTextBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyName, productFolderName);
                this.targetFolderTextBox.Focus();
            }
            else if (GetValidTargetPath(this.targetFolderTextBox.Text, out string validTargetPath))
            {
                await InstallAppAsync(validTargetPath);
            }
            else
            {
                MessageBox.Show("Folder is invalid (not empty/no access/invalid path/not enough free space).", "Not Rokatusch", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private async Task InstallAppAsync(string targetPath)
        {
            // Blocks Window_Closing during the install, and hides the button so a second install
            // cannot be started.
            this.closeLock = true;
            this.targetFolderTextBox.Visibility = Visibility.Hidden;
            this.selectFolderButton.Visibility = Visibility.Hidden;
            this.nextButton.Visibility = Visibility.Hidden;
            // Shortens long paths to 25 characters, so a 40-character path shows only its first 25
            // before the ellipsis.
            this.statusLabel.Content = "Installing files to " + (targetPath.Length < 25 ? targetPath : targetPath.Substring(0, 25)) + "...";
            this.loadGrid.Visibility = Visibility.Visible;

            this.UpdateBarProgress(10.0);
            // Copying and unpacking run one after the other, and the bar moves 10, 50, 90 as each
            // await completes.
            using (Unpacker unpacker = new Unpacker(targetPath))
            {
                await unpacker.CopyFilesAsync();
                this.UpdateBarProgress(50.0);

                await unpacker.UnpackFilesAsync();
                this.UpdateBarProgress(90.0);
            }

            // The file write runs off the UI thread, and execution resumes on the UI thread for
            // the bar updates after it.
            await Task.Run(() =>
            {
                this.SetupInstallInfo(targetPath);
            });

            this.UpdateBarProgress(100.0);
            // Keeps the full bar visible for one second before launching.
            await Task.Delay(1000);

            this.closeLock = false;
            // The launch uses the same hash check as startup, so a bad unpack exits with code 1
            // and nothing is run.
            RunGame(Path.Combine(targetPath, exeFilename));
        }

        private void SetupInstallInfo(string targetPath)
        {
            // Creates the LocalLow folders on the first install; a reinstall overwrites the file
            // with the new path.
            string dirPath = Path.GetDirectoryName(installInfoFilePath);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            File.WriteAllText(installInfoFilePath, Path.Combine(targetPath, exeFilename), appEncoding);
        }

        private void UpdateBarProgress(double percentage)
        {
            // 399 is the full bar width in device-independent units, so 50 percent gives 199.5.
            loadBar.Width = 399 * percentage / 100.0;
        }

        /// <summary>
        /// Accepts either a folder that did not exist and could be created, or an existing folder
        /// with no files and no subfolders. Both cases must also pass the write check.
        /// </summary>
        private static bool GetValidTargetPath(string targetPath, out string validTargetPath)
        {
            validTargetPath = null;
            if (string.IsNullOrEmpty(targetPath))
            {
                return false;
            }

            if (!Directory.Exists(targetPath))
            {
                try
                {
                    // Any exception from creating the folder or from the check, such as a
                    // malformed path or denied access, gives false.
                    Directory.CreateDirectory(targetPath);
                    if (WriteCheckValid(targetPath))
                    {
                        validTargetPath = targetPath;
                        return true;
                    }
                }
                catch { }

                return false;
            }

            try
            {
                // A folder whose contents can't be listed is reported as invalid.
                DirectoryInfo dirInfo = new DirectoryInfo(targetPath);

                FileInfo[] fileInfoSubItems = dirInfo.GetFiles();
                long subItemCountFiles = fileInfoSubItems != null ? fileInfoSubItems.Length : 0;

                DirectoryInfo[] dirInfoSubItems = dirInfo.GetDirectories();
                long subItemCountDirectories = dirInfoSubItems != null ? dirInfoSubItems.Length : 0;

                // The write check runs only after the emptiness test, so an occupied folder never
                // gets a probe file.
                if (subItemCountFiles == 0 && subItemCountDirectories == 0 && WriteCheckValid(targetPath))
                {
                    validTargetPath = targetPath;
                    return true;
                }
            }
            catch { }

            return false;
        }

        private static bool WriteCheckValid(string targetPath)
        {
            // Tests whether the folder is writable by creating a zero-byte file. The finally block
            // deletes it whether or not the write succeeded, and ignores any failure of the
            // delete.
            string checkFile = Path.Combine(targetPath, "write.check.temp");
            try
            {
                File.WriteAllBytes(checkFile, new byte[] { });
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                try
                {
                    File.Delete(checkFile);
                }
                catch { }
            }
        }

        /// <summary>
        /// ShowDialog(this) in StartFolderBrowser uses this handle to make the folder dialog a
        /// child of this window.
        /// </summary>
        public IntPtr Handle => this.windowHelper.Handle;

        private bool closeLock = false;
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Refuses every close request while an install is running.
            e.Cancel = this.closeLock;
        }

        private static bool IsExeValid(string exeFilePath)
        {
            if (!File.Exists(exeFilePath))
            {
                return false;
            }

            // Opens the file read-only with read sharing, so other readers of the file do not
            // block the check.
            using (FileStream fileStream = new FileStream(exeFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (var sha256 = new SHA256CryptoServiceProvider())
                {
                    byte[] checksum = sha256.ComputeHash(fileStream);
                    // BitConverter gives dash-separated hex pairs. Removing the dashes and
                    // uppercasing produces the constant's format, and == compares the two strings
                    // ordinally.
                    return BitConverter.ToString(checksum).Replace("-", string.Empty).ToUpper() == "EF1F3209A1C18492E9B3491D100CD4A93EEE45F80F302CE29014DE7B5E340AE6";
                }
            }
        }

        private void TargetFolderTextBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            StartFolderBrowser();
        }

        private void SelectFolderButton_Click(object sender, RoutedEventArgs e)
        {
            StartFolderBrowser();
        }

        /// <summary>
        /// Both the button and a double-click on the text box open this dialog; cancelling it
        /// leaves the text box unchanged.
        /// </summary>
        private void StartFolderBrowser()
        {
            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.Description = "Install folder for Not Rokatusch binaries";
                folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
                
                if (folderBrowserDialog.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                {
                    this.targetFolderTextBox.Text = folderBrowserDialog.SelectedPath;
                }
            }
        }
    }
}
