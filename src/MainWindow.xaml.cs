/*
 * Lists unfinished downloads and moves one to another Windows machine. In save mode, rows come
 * from the download manager's per-user data folder and the registry. A chosen download's folder is
 * copied under the current directory on a worker thread, and its registry key is exported into
 * that copy as "<name>\<name>.reg". In resume mode, rows come from folders under the current
 * directory that hold such a .reg file and a .log file. Resuming imports the .reg file only after
 * regFileKeysWithin accepts it, then rewrites the imported path values to point at the copied
 * folder. The two Checked handlers set which list the grid shows and which button is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace IDM_resumer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// dList holds the save-mode rows and rList the resume-mode rows; once a list is filled,
        /// the grid is handed an array copy of it and refreshed.
        /// </summary>
        List<Download> dList = new List<Download>();
        List<Download> rList = new List<Download>();
        
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The check looks for the download manager's executable in the ProgramFiles folder;
            // the same path is started at the end of resumeButton_Click.
            if (!File.Exists(Environment.GetEnvironmentVariable("ProgramFiles") + @"\Internet Download Manager\IDMan.exe"))
            {
                MessageBox.Show(@"Please install ""Internet Download Manager"" first.", @"Error");
                this.Close();
            }

            dataGrid1.ItemsSource = dList.ToArray();
        }

        /// <summary>
        /// Each subfolder here is one download whose name ends with "_" followed by the id of its
        /// registry subkey (see getID).
        /// </summary>
        public string dwnlDataDir
        {
            get { return Environment.GetEnvironmentVariable("appdata") + @"\idm\dwnldata\" + Environment.GetEnvironmentVariable("username"); }
        }
        private void saveButton_Click(object sender, RoutedEventArgs e)
        {
            String downloadName = null;
            
            // The selected row's Name is used both as the folder name in dwnlDataDir and as the
            // folder name under the current directory.
            if (dataGrid1.SelectedItem is Download)
            {
                downloadName = ((Download)dataGrid1.SelectedItem).Name;
            }
            else
            {
                statusBar1.Items.Clear();
                statusBar1.Items.Add("Please select a download first.");
                return;
            }

            // An existing folder with this name counts as an earlier save; directoryCopyOrganizer
            // deletes a partial copy on failure so that only a finished copy stops a new save
            // here.
            if (Directory.Exists(Environment.CurrentDirectory + @"\" + downloadName))
            {
                statusBar1.Items.Clear();
                statusBar1.Items.Add(@"Already been saved. just take the current folder to other Windows. Remember to have .NET 4.0 + IDM installed.");
                return;
            }

            string fullPath = System.IO.Path.Combine(dwnlDataDir, downloadName);
            DirectoryInfo dirInfo = new DirectoryInfo(fullPath);

            // Free space is checked on the current directory's drive, which is where the copy
            // goes. Example: 3 GB to copy with 1 GB free asks the user to free getSizeFormated(2
            // GB) = "2.00 GB".
            DriveInfo dri = new DriveInfo(Environment.CurrentDirectory);

            long copySize = dirSize(dirInfo);

            if (dri.AvailableFreeSpace < copySize)
            {
                MessageBox.Show(@"Free " + getSizeFormated(copySize - dri.AvailableFreeSpace) + " from " + dri.Name + @" , then retry.", "Not enough space !");
                statusBar1.Items.Clear();
                return;
            }

            // Create a new thread to do heavy work (ex. dir copy).
            statusBar1.Items.Clear();
            statusBar1.Items.Add("Saving...");
            // The button stays disabled until the worker reports back; both the success and
            // failure paths in directoryCopyOrganizer enable it again.
            saveButton.IsEnabled = false;
            var t1 = new Thread(() => directoryCopyOrganizer(fullPath, Environment.CurrentDirectory + @"\" + downloadName, downloadName));
            t1.Start();
        }
        /// <summary>
        /// Runs on the worker thread, so every status bar and button change goes through
        /// Dispatcher.Invoke, which blocks until the UI thread runs it at ApplicationIdle priority.
        /// After a successful copy it starts the registry export.
        /// </summary>
        void directoryCopyOrganizer(String fullPath, String to, String downloadName)
        {
            try
            {
                directoryCopy(fullPath, to);
            }
            catch (Exception ex)
            {
                // Remove the partial copy, so that the download is not taken as saved.
                if (Directory.Exists(to))
                {
                    Directory.Delete(to, true);
                }
                // The three lambdas form one multicast delegate, so a single Invoke runs them in
                // order on the UI thread.
                Action failed = () => { statusBar1.Items.Clear(); };
                failed += () => { statusBar1.Items.Add("Saving failed: " + ex.Message); };
                failed += () => { saveButton.IsEnabled = true; };
                this.Dispatcher.Invoke(failed, DispatcherPriority.ApplicationIdle);
                return;
            }
            Action action = () => { statusBar1.Items.Clear(); };
            action += () => { statusBar1.Items.Add("Successfully saved, now take the current folder to other Windows. Remember to have .NET 4.0 + IDM installed."); };
            action += () => { saveButton.IsEnabled = true; };
            // Need to use this to update the UI, after directoryCopy()
            this.Dispatcher.Invoke(action, DispatcherPriority.ApplicationIdle);

            // reg.exe exports HKCU\Software\DownloadManager\<id> to the relative path
            // "<name>\<name>.reg", inside the folder just copied under the current directory. This
            // is the file that resume_Checked and resumeButton_Click look for. The export is not
            // awaited, so the success message can appear before the file exists.
            Process.Start("reg.exe", " export \"HKCU" + @"\Software\DownloadManager\" + getID(downloadName) + "\" \"" + downloadName + @"\" + downloadName + ".reg\"");
        }


        /// <summary>
        /// Reads the subfolder list, creates the destination if needed, copies the top-level files
        /// with overwrite, then recurses into each subfolder depth-first. Exceptions propagate to
        /// directoryCopyOrganizer.
        /// </summary>
        private void directoryCopy(string sourceDirName, string destDirName)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dirInfo.GetDirectories();

            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dirInfo.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = destDirName + @"\" +  file.Name;
                file.CopyTo(temppath, true);
            }

            foreach (DirectoryInfo dir in dirs)
            {
                string temppath = destDirName + @"\" + dir.Name;
                directoryCopy(dir.FullName, temppath);
            }
        }

        private void resumeButton_Click(object sender, RoutedEventArgs e)
        {
            String downloadName = null;

            if (dataGrid1.SelectedItem is Download)
            {
                downloadName = ((Download)dataGrid1.SelectedItem).Name;
            }
            else
            {
                statusBar1.Items.Clear();
                statusBar1.Items.Add("Please select a download first.");
                return;
            }

            // Example: "movie_42" gives id "42"; a name without "_" is used whole.
            string id = getID(downloadName);

            string targetDir = Environment.CurrentDirectory + @"\" + downloadName;
            // Registry.GetValue needs the full key name including the HKEY_CURRENT_USER root.
            string copyToPath = @"HKEY_CURRENT_USER\Software\DownloadManager\" + id;

            //Check if already resumed
            object checkIfAlreadyResumed = Registry.GetValue(copyToPath, 
                "LocalPath", "");

            // GetValue returns null when the key does not exist, and the "" default when the key
            // exists but has no LocalPath. Example: LocalPath "D:\saves\movie_42" ends in
            // "movie_42", which matches the selected name, so the resume stops here.
            if (checkIfAlreadyResumed != null)
            {
                string[] _tempLocalPathValue = checkIfAlreadyResumed.ToString().Split('\\');
                string currentDownloadName = _tempLocalPathValue[_tempLocalPathValue.Length-1];

                if (currentDownloadName == downloadName)
                {
                    statusBar1.Items.Clear();
                    statusBar1.Items.Add("This download already been resumed. just use IDM to complete resuming.");
                    return;
                }
            }

            
            // This path is relative to the current directory and matches the one written by the
            // export in directoryCopyOrganizer.
            string regFile = downloadName + @"\" + downloadName + ".reg";
            // The import goes ahead only if every key header in the file is this download's own
            // key or one of its subkeys; a missing file also stops here.
            if (!regFileKeysWithin(regFile, copyToPath))
            {
                statusBar1.Items.Clear();
                statusBar1.Items.Add("The saved settings of this download do not belong to it and were not imported.");
                return;
            }

            Process pro = Process.Start("reg.exe", " import \"" + regFile + "\"");
            // Waiting for reg.exe ensures the values read next are the imported ones.
            pro.WaitForExit();

         
            // Only the last path segment of LocalFileName is kept, and the folder part is
            // replaced. Example: "C:\old\file.zip" becomes targetDir + "\file.zip".
            object _valueFileName = Registry.GetValue(copyToPath
                , "LocalFileName", "");

            String _strFileName = _valueFileName.ToString();
            String[] temp = _strFileName.Split('\\');
            String _fileName = temp[temp.Length-1];

            Registry.SetValue(copyToPath,
                "LocalFileName", targetDir + @"\" + _fileName);
            Registry.SetValue(copyToPath,
                "LocalPath", targetDir);
            
            // Uses the first *.log file at the top level of the copied folder; resume_Checked
            // lists only folders that have at least one.
            DirectoryInfo dInfo = new DirectoryInfo(targetDir);
            FileInfo[] files = dInfo.GetFiles("*.log", SearchOption.TopDirectoryOnly);
            string _fileNameLog = files[0].ToString();

            Registry.SetValue(copyToPath, 
                "LogFileName", targetDir + @"\" + _fileNameLog);

            //Kill IDMan to allow making changes
            if (Process.GetProcessesByName("IDMan").Length > 0)
            {
                MessageBoxResult messageBoxResult = MessageBox.Show("Do you want to close Internet Download Manager now ?", "IDM restart required", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                statusBar1.Items.Clear();
                if (messageBoxResult == MessageBoxResult.Yes)
                {
                    Process pro2 = Process.Start("taskkill.exe", " /f /im IDMan.exe");
                    pro2.WaitForExit();
                }
                
            }
            Process.Start(Environment.GetEnvironmentVariable("ProgramFiles") + @"\Internet Download Manager\IDMan.exe");
            

        }

        //Check that every key in the reg file is the download's own key or below it
        private static bool regFileKeysWithin(string regFile, string keyPath)
        {
            // A missing file returns false, so resumeButton_Click reports that the settings do not
            // belong to the download.
            if (!File.Exists(regFile))
            {
                return false;
            }
            // Only trimmed lines that start with "[" are treated as key headers; value lines are
            // skipped. A file with no headers returns true.
            foreach (string rawLine in File.ReadAllLines(regFile, Encoding.GetEncoding(0)))
            {
                string line = rawLine.Trim();
                if (!line.StartsWith("["))
                {
                    continue;
                }
                // A header without a closing bracket cannot be checked, so the whole file is
                // rejected.
                if (!line.EndsWith("]"))
                {
                    return false;
                }
                string key = line.Substring(1, line.Length - 2);
                // The comparison ignores case. The added "\" stops a sibling key from passing:
                // with keyPath ending in "\42", a header ending in "\420" fails both tests. A
                // header that starts with "-" also fails both tests.
                if (!key.Equals(keyPath, StringComparison.OrdinalIgnoreCase)
                    && !key.StartsWith(keyPath + @"\", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        //return folder size
        private Int64 dirSize(DirectoryInfo Dir)
        {
            // Adds the lengths of all files in the folder and recursively in every subfolder;
            // saveButton_Click compares this total with the drive's free space.
            Int64 size = 0;
            // Add file sizes.
            FileInfo[] fileInfos = Dir.GetFiles();
            foreach (FileInfo f in fileInfos)
            {
                size += f.Length;
            }
            // Add subdirectory sizes.
            DirectoryInfo[] dInfos = Dir.GetDirectories();
            foreach (DirectoryInfo d in dInfos)
            {
                size += dirSize(d);
            }
            return size;
        }

        private void save_Checked(object sender, RoutedEventArgs e)
        {
            // The null check lets this handler run even when dataGrid1 has not been assigned yet.
            if (dataGrid1 != null)
            {
                // The grid is pointed at the live list before the list is cleared, so the old rows
                // disappear; the filled list is handed over later as an array.
                dataGrid1.ItemsSource = dList; //Clear datagrid
                dList.Clear();
            }

            statusBar1.Items.Clear();

            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(dwnlDataDir);
                DirectoryInfo[] dirs = dirInfo.GetDirectories();

                foreach (DirectoryInfo dir in dirs)
                {
                    // The pattern "<subfolder>\*.log" makes this call search the top level of the
                    // subfolder. GetValue with the default value name returns null only if the
                    // download's key is missing, so a folder is listed only when it has a log file
                    // and a registry key.
                    FileInfo[] files = dirInfo.GetFiles(dir + @"\*.log", SearchOption.TopDirectoryOnly);
                    String id = getID(dir.ToString());

                    //Check file log
                    object check = Registry.GetValue(@"HKEY_CURRENT_USER\Software\DownloadManager\" + id, "", "");
                    if (files.Length != 0 && check != null)
                    {
                        dList.Add(new Download()
                        {
                            Name = dir.ToString(),
                            Size = getSizeFormated(getSize("FileSize", id)),
                            Completed = getSizeFormated(getSize("Downloaded", id)),
                            Percent = String.Format("{0:N2}%", (getSize("Downloaded", id) / getSize("FileSize", id) * 100))
                        });
                    }
                    //Initial
                    saveButton.IsEnabled = true;
                    resumeButton.IsEnabled = false;

                    if (dataGrid1 != null)
                    {
                        dataGrid1.ItemsSource = dList.ToArray();
                        dataGrid1.Items.Refresh();
                    }
                }
                statusBar1.Items.Add("Make sure the download is paused before save.");
            }
            catch (DirectoryNotFoundException ex)
            {
                // This message is shown when GetDirectories cannot find dwnlDataDir.
                MessageBox.Show("Make sure the path: \"" + dwnlDataDir + "\" exists.\nor\nTry installing IDM for the current user.", ex.GetType().Name);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n\nYou can press Ctrl + C, to copy this message.", ex.GetType().Name);
            }
        }

        private void resume_Checked(object sender, RoutedEventArgs e)
        {
            dataGrid1.ItemsSource = rList;
            rList.Clear();
            statusBar1.Items.Clear();

            // Resume mode works relative to the current directory, the same place saves are
            // written.
            DirectoryInfo dirInfo = new DirectoryInfo(".");
            DirectoryInfo[] dirs = dirInfo.GetDirectories();

            foreach (DirectoryInfo dir in dirs)
            {
                string regFile = dir + @"\" + dir + ".reg";
                FileInfo[] files = null;
                try
                {
                    files = dir.GetFiles("*.log", SearchOption.TopDirectoryOnly);
                }
                catch (UnauthorizedAccessException ex)
                {
                    MessageBox.Show(ex.Message, ex.GetType().Name);
                }

                if (File.Exists(regFile) && files != null && files.Length != 0)
                {
                    Byte[] fileSizeByteA;
                    Byte[] dwnlByteA;
                    readRegFile(regFile, out fileSizeByteA, out dwnlByteA);
                    
                    // The 8-byte arrays are read as little-endian Int64 and then stored as double,
                    // so the percentage is computed in floating point.
                    double fsize = BitConverter.ToInt64(fileSizeByteA, 0);
                    double dwnl = BitConverter.ToInt64(dwnlByteA, 0);
                    rList.Add(new Download()
                    {
                        Name = dir.ToString(),
                        Size = getSizeFormated(fsize),
                        Completed = getSizeFormated(dwnl),
                        Percent = String.Format("{0:N2}%", (dwnl / fsize * 100))
                    });
                }
            }

            DriveInfo dri = new DriveInfo(Environment.CurrentDirectory);
            statusBar1.Items.Add("Drive " + dri.Name + " free space = " + getSizeFormated(dri.AvailableFreeSpace) + ".");

            saveButton.IsEnabled = false;
            resumeButton.IsEnabled = true;
            dataGrid1.ItemsSource = rList.ToArray();
            dataGrid1.Items.Refresh();
        }

        private static string getID(String downloadName)
        {
            // Splits on "_" and keeps the last part, so an underscore inside the name itself does
            // not change the id.
            String[] temp = downloadName.Split('_');
            return temp[temp.Length - 1];
        }

        private double getSize(string keyName, string id)
        {
            double _temp = 0;
            // Whether the key has a FileSize value decides the method: if it does, or if
            // Downloaded is asked for, the requested binary value is read directly as an Int64.
            object check = Registry.GetValue(@"HKEY_CURRENT_USER\Software\DownloadManager\" + id, "FileSize", null);

            if (check != null || keyName == "Downloaded")
            {   
                Byte[] _array = (Byte[])Registry.GetValue(@"HKEY_CURRENT_USER\Software\DownloadManager\" + id, keyName, "");
                _temp = BitConverter.ToInt64(_array, 0);
            }
            else
            {
                Byte[] durA = (Byte[])Registry.GetValue(@"HKEY_CURRENT_USER\Software\DownloadManager\" + id, "Duration", 0);
                Byte[] dwnlDuraA = (Byte[])Registry.GetValue(@"HKEY_CURRENT_USER\Software\DownloadManager\" + id, "dwnlDuration", 0);
                double duration = BitConverter.ToDouble(durA, 0);
                double dwnlDuration = BitConverter.ToDouble(dwnlDuraA, 0);
                // Without FileSize, the total is estimated as Downloaded divided by the
                // dwnlDuration/Duration ratio. Example: Downloaded 300 MB, dwnlDuration 30,
                // Duration 100 gives a ratio of 0.3 and a total of 1000 MB.
                double speed = dwnlDuration / duration;

                double dwnlSize = 0;
                Byte[] dwnlSizeByte = (Byte[])Registry.GetValue(@"HKEY_CURRENT_USER\Software\DownloadManager\"
                   + id, "Downloaded", 0);
                dwnlSize = BitConverter.ToInt64(dwnlSizeByte, 0);

                _temp = dwnlSize / speed;
            }

            return _temp;
        }
  
        //Search reg file for hex value to byte array
        private static void readRegFile(String regFileName, out byte[] fileSizeByteA, out byte[] dwnlByteA)
        {
            // Each search returns the bytes from the first line that contains the text. When
            // FileSize is missing, the total is estimated the same way as in getSize; the cast to
            // Int64 drops the fraction.
            dwnlByteA = getSearch(regFileName, "Downloaded\"=");
            fileSizeByteA = getSearch(regFileName, "\"FileSize\"=");
            
            if (fileSizeByteA.Length == 0)
            {
                Byte[] dwnlDuration = getSearch(regFileName, "dwnlDuration\"=");
                Byte[] Duration = getSearch(regFileName, "\"Duration\"=");
                double dspeed = (BitConverter.ToDouble(dwnlDuration, 0) / BitConverter.ToDouble(Duration, 0));
                Int64 _fsize = (Int64)(BitConverter.ToInt64(dwnlByteA, 0) / dspeed);
                fileSizeByteA = BitConverter.GetBytes(_fsize);
            }
        }

        private static byte[] getSearch(string regFileName, string searchString)
        {
            // Reads lines until one contains searchString. If no line matches, line is null and an
            // empty array is returned, which readRegFile checks for.
            StreamReader SR = new StreamReader(regFileName, Encoding.GetEncoding(0));
            String line;
                while ((line = SR.ReadLine()) != null)
                {  
                    if (line.Contains(searchString))
                    {
                        break;
                    }
                }
            SR.Close();

            if (line == null)
            {
                return new byte[0];
            }
            
            // The hex list after the last ':' is split on commas, and each part is parsed as a
            // base-16 byte. Example: "hex:00,00,10,00,00,00,00,00" yields bytes that BitConverter
            // reads as 1048576.
            String[] parts = line.Split(':');
            parts = parts[parts.Length - 1].Split(',');
            byte[] bytes = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                int part = Convert.ToInt32(parts[i], 16);
                bytes[i] = (byte)part;
            }
            return bytes;
        }

        private string getSizeFormated(double byteN)
        {
            // The value is turned into KB first and then scaled. Example: 1572864 bytes is 1536
            // KB, which is at least 1024, so the result is "1.50 MB"; under 1024 KB the result is
            // whole KB.
            byteN = byteN / 1024;
            string result;

            if (byteN < 1024)
            {
                result = String.Format("{0:f0} KB", byteN);
            }
            else if (byteN < 1024 * 1024)
            {
                result = String.Format("{0:f2} MB", byteN / 1024);
            }
            else
            {
                result = String.Format("{0:f2} GB", byteN / 1024 / 1024);
            }
            return result;
        }

        //Double click app name to open about
        private void label1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            About about = new About();
            // ShowDialog keeps the main window blocked until About is closed.
            about.ShowDialog();
        }
    }
    /// <summary>
    /// Row type for the grid; every field is an already formatted string.
    /// </summary>
    public class Download
    {
        public string Name { get; set; }
        public string Size { get; set; }
        public string Completed { get; set; }
        public string Percent { get; set; }
    }
}
