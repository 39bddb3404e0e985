/*
 * Backs up chosen files and folders from a data folder into a single zip archive. Main reads five
 * named arguments into the static fields and validates each one, recording problems in _logError.
 * Only when that list stays empty does it call ReadConfig, which loads the XML settings named in
 * the application config and stores the entry for the installer in _backupInfo. Backup then uses
 * that field, collects a run log in _logInfo, writes the log to the info log path and adds it to
 * the archive. When the run fails, the collected errors are appended to the error log file and
 * printed, and the exit code is 1.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Ionic.Zip;
using Ionic.Zlib;
using Iris.IfxLite;

namespace BRIROTECBackupUtility
{
  class Program
  {
    #region Global variables
    /// <summary>
    /// Only Backup uses _logInfo, writing it to the info log file and into the archive. _logError
    /// decides the exit code and is written to the error log when the run fails.
    /// </summary>
    static List<string> _logInfo = new List<string>();
    static List<string> _logError = new List<string>();

    static string _installerName = string.Empty;
    static string _dataFolder = string.Empty;
    static string _backupFileName = string.Empty;
    static string _errorLogFile = string.Empty;
    static string _infoLogFile = string.Empty;

    /// <summary>
    /// Set by ReadConfig to the settings entry whose InstallerName matches. Backup dereferences it,
    /// so Backup must run only after ReadConfig has succeeded.
    /// </summary>
    static BackupSetting _backupInfo;

    #region Enums

    //  The enum below defines the VALID order of the command line arguments.
    enum CommandLineArguments { InstallerName = 0, DataFolder, BackupFileName, ErrorLogFileName };

    enum ExitCode { Success = 0, Fail = 1 }

    #endregion

    #endregion

    static int Main(string[] args)
    {
      // Starts as Fail, so validation errors, a config exception and any path that skips Backup
      // all report failure.
      ExitCode returnValue = ExitCode.Fail;

      CommandLineArgs clArgs = new CommandLineArgs(args);

      string installername = "InstallerName";
      string dataFolder = "DataFolder";
      string backupPath = "BackupPath";
      string errorlogPath = "ErrorlogPath";
      string infologPath = "InfologPath";

      try
      {
        // The value is lower-cased before comparing, so CT, ct and Ct are all accepted. An invalid
        // value is still stored, but the logged error stops the backup.
        if (clArgs.ContainsKey(installername))
        {
          _installerName = clArgs[installername];
          if (!_installerName.ToLower().Equals("platform") && !_installerName.ToLower().Equals("ct") && !_installerName.ToLower().Equals("te"))
          {
            LogMessage(string.Format("Invalid '{0}' argument [{1}]", installername, _installerName));
          }
        }
        else
          MissingArgumentMessage(installername);

        if (clArgs.ContainsKey(dataFolder))
        {
          _dataFolder = clArgs[dataFolder];
          if (!Directory.Exists(_dataFolder))
          {
            LogMessage(string.Format("Data folder does not exist - [{0}]", _dataFolder));
          }
        }
        else
          MissingArgumentMessage(dataFolder);

        if (clArgs.ContainsKey(backupPath))
        {
          _backupFileName = clArgs[backupPath];
          // An unusable path makes FileInfo or CreateDirectory throw, and the exception is logged
          // as an error instead of ending Main. Creating a missing directory is only an
          // informational message, so it does not block the backup.
          try
          {
            FileInfo fileInfo = new FileInfo(_backupFileName);
            if (!Directory.Exists(fileInfo.DirectoryName))
            {
              LogMessage(string.Format("Backup file directory '{0}' does not exist, creating now!", fileInfo.DirectoryName), isError: false);
              Directory.CreateDirectory(fileInfo.DirectoryName);
            }
          }
          catch (Exception ex)
          {
            StringBuilder logMessage = new StringBuilder();
            logMessage
              .AppendFormat("Invalid '{0}' argument [{1}].", backupPath, _backupFileName)
              .AppendLine()
              .AppendFormat("Exception Raised: {0}", ExceptionToDetailsHelper.ExceptionToDetailsString(ex, true));
            LogMessage(logMessage.ToString());
          }
        }
        else
          MissingArgumentMessage(backupPath);

        if (clArgs.ContainsKey(errorlogPath))
        {
          _errorLogFile = clArgs[errorlogPath];
          CheckPathIsValidForFile(_errorLogFile, errorlogPath);
        }
        else
          MissingArgumentMessage(errorlogPath);

        if (clArgs.ContainsKey(infologPath))
        {
          _infoLogFile = clArgs[infologPath];
          CheckPathIsValidForFile(_infoLogFile, infologPath);
        }
        else
          MissingArgumentMessage(infologPath);

        // Only messages logged with isError set count here, so the directory-creation notes do not
        // block the backup.
        if (!_logError.Any())
        {
          LogMessage("Passed parameter validation checks",isError: false);

          // ReadConfig either returns true or throws, so a config problem ends in the outer catch
          // with the exit code still Fail.
          if (ReadConfig(_installerName))
          {
            returnValue = Backup(_dataFolder, _backupFileName, _errorLogFile, _infoLogFile);
          }
        }
        else
        {
          StringBuilder logMessage = new StringBuilder();
          logMessage
            .AppendLine()
            .AppendLine("Syntax:")
            .AppendFormat("BRIROTECBackupUtility.exe -{0}=[\"Platform\"|\"CT\"|\"TE\"] ", installername)
            .AppendFormat("-{0}=\"<datafolder>\" ", dataFolder)
            .AppendFormat("-{0}=\"<dbackupfilename>\" ", backupPath)
            .AppendFormat("-{0}=\"<logfolder>\" ", infologPath)
            .AppendFormat("-{0}=\"<errorlogfolder>\" ", errorlogPath)
            .AppendLine()
            .AppendLine();

          LogMessage(logMessage.ToString());
        }
      }
      catch (Exception ex)
      {
        LogMessage("Exception raised : " + ex.Message);
      }

      if (returnValue == ExitCode.Fail)
      {
        // If the ErrorlogPath argument was missing, _errorLogFile is empty and AppendAllText
        // throws, so the errors reach only the console.
        string logMessage = string.Join("\r\n", _logError.ToArray());
        try
        {
          File.AppendAllText(_errorLogFile, logMessage);
        }
        catch (Exception ex)
        {
          Console.WriteLine("Unable to write to a log file {0} for this reason - {1}\n\n ", _errorLogFile, ex.Message);
        }
        finally
        {
          Console.WriteLine("\n\nThe following error(s) found during the backup process \n\n{0} \n\n", logMessage);          
        }
      }

      return (int)returnValue;
    }

    static void MissingArgumentMessage(string arg)
    {
      LogMessage(string.Format("'{0}' argument missing", arg));
    }

    /// <summary>
    /// With the default arguments, a call is both recorded as an error and printed. Passing
    /// isError: false gives a console-only note that does not affect the exit code. Nothing here
    /// writes to _logInfo.
    /// </summary>
    static void LogMessage(string msg, bool printToConsole = true, bool isError = true)
    {
      if (isError)
        _logError.Add(msg);

      if (printToConsole)
        Console.WriteLine(msg);
    }

    /// <summary>
    /// Path.GetDirectoryName of a bare file name such as info.log returns an empty string.
    /// Directory.Exists is false for that and CreateDirectory throws, so such a path is logged as
    /// an invalid argument.
    /// </summary>
    static void CheckPathIsValidForFile(string path, string fileTypeChecking)
    {
      try
      {
        string directoryPath = Path.GetDirectoryName(path);
        if (!Directory.Exists(directoryPath))
        {
          LogMessage(string.Format("{0} directory '{1}' does not exist, creating now!", fileTypeChecking, directoryPath), isError: false);
          Directory.CreateDirectory(directoryPath);
        }
      }
      catch (Exception ex)
      {
        StringBuilder logMessage = new StringBuilder();
        logMessage
          .AppendFormat("Invalid '{0}' argument [{1}].", fileTypeChecking, path)
          .AppendLine()
          .AppendFormat("Exception Raised: {0}", ExceptionToDetailsHelper.ExceptionToDetailsString(ex, true));
        LogMessage(logMessage.ToString());
      }
    }

    /// <summary>
    /// Runs one search per pattern and joins the results. For example, the filter *.dat|*.idx
    /// searches twice, and a file matching both patterns appears twice. The folder must exist, and
    /// every caller checks this first.
    /// </summary>
    static string[] GetFiles(string sourceFolder, string filters, SearchOption searchOption)
    {
      return filters.Split('|').SelectMany(filter => System.IO.Directory.GetFiles(sourceFolder, filter, searchOption)).ToArray();
    }

    static ExitCode Backup(string dataFolder, string backupZipFileName, string errorLogFileName, string logPath)
    {
      DateTime dateTimeNow = DateTime.Now;
      try
      {
        // Removing an earlier archive means the new archive is built from nothing.
        if (File.Exists(backupZipFileName))
          File.Delete(backupZipFileName);

        _logInfo.Add(string.Format("Starting a copy backup job for backup at {0:dd/MM/yyyy HH:mm:ss}", dateTimeNow));
        _logInfo.Add(string.Format("Installer Name: [{0}]", _installerName));
        _logInfo.Add(string.Format("Data Folder:    [{0}]", _dataFolder));
        _logInfo.Add(string.Format("Backup File:    [{0}]", _backupFileName));
        _logInfo.Add(string.Format("This Log:       [{0}]", logPath));
        _logInfo.Add(string.Format("Error Log Name: [{0}]", _errorLogFile));
        _logInfo.Add("Creating zip file...");

        using (ZipFile zip = new ZipFile(backupZipFileName))
        {
          zip.ZipError += new System.EventHandler<ZipErrorEventArgs>(ErrorLog);
          // With InvokeErrorEvent, a failure on an entry during save raises ZipError. ErrorLog
          // records it in _logError, which turns the result into Fail.
          zip.ZipErrorAction = Ionic.Zip.ZipErrorAction.InvokeErrorEvent;
          zip.SaveProgress += new EventHandler<Ionic.Zip.SaveProgressEventArgs>(SaveProgress);
          zip.CompressionLevel = CompressionLevel.BestSpeed;

          Console.WriteLine("Please wait while the database backup is in progress.\n\r\nCreating a backup file - {0}\n", backupZipFileName);

          // Processing the files based on the xml settings
          if (_backupInfo.FilesSelection != null && _backupInfo.FilesSelection.Any())
          {
            foreach (var fileInfo in _backupInfo.FilesSelection)
            {
              // Path.Combine joins the two parts, so C:\Data and Ledgers give C:\Data\Ledgers. A
              // rooted subfolder path replaces the data folder. A missing folder here is skipped
              // with no log line.
              string sourceFolder = Path.Combine(dataFolder, fileInfo.SubFolderPath);
              if (Directory.Exists(sourceFolder))
              {
                string[] files = GetFiles(sourceFolder, fileInfo.NameOrPattern, SearchOption.TopDirectoryOnly);
                if (files != null)
                {
                  // Matching files go into the archive under the setting's relative subfolder
                  // path, mirroring their place under the data folder.
                  zip.AddFiles(files, fileInfo.SubFolderPath);

                  _logInfo.AddRange(files);
                  _logInfo.Add(string.Format("Processing - '{0}' - SUCCESS.", sourceFolder));
                }
              }
            }
          }
          else
          {
            LogMessage("No files selection to back up", isError: false);
          }

          // Processing the folders based on the xml settings
          if (_backupInfo.FolderSelection != null && _backupInfo.FolderSelection.Any())
          {
            foreach (var folderInfo in _backupInfo.FolderSelection)
            {
              string sourceFolder = Path.Combine(dataFolder, folderInfo.Name);
              if (Directory.Exists(sourceFolder))
              {
                // With SubFolders set, AddDirectory adds the whole tree, and the log lists every
                // file and subfolder path. Otherwise only files directly in the folder are added.
                if (folderInfo.SubFolders)
                {
                  _logInfo.AddRange(GetDirectoryFileList(sourceFolder));
                  _logInfo.Add(string.Format("Processing - '{0} and its sub folders' - SUCCESS.", folderInfo.Name));
                  zip.AddDirectory(sourceFolder, folderInfo.Name);
                }
                else
                {
                  string[] files = GetFiles(sourceFolder, "*.*", SearchOption.TopDirectoryOnly);
                  if (files != null)
                  {
                    _logInfo.AddRange(files);
                    _logInfo.Add(string.Format("Processing - '{0}' - SUCCESS.", folderInfo.Name));
                    zip.AddFiles(files, folderInfo.Name);
                  }
                }
              }
              else
              {
                // Unlike a missing file-selection folder, this case is recorded, but only in the
                // info log, so it does not fail the run.
                _logInfo.Add(string.Format("Processing - '{0}' - Failed. Folder doesn't exist.", folderInfo.Name));
              }
            }
          }
          else
          {
            LogMessage("No folder selection to back up", isError: false);
          }

          // The log is written before Save, so it cannot include zip errors from the save itself.
          // Any existing file at logPath is overwritten.
          File.WriteAllLines(logPath, _logInfo);

          // Setting FileName stores the log at the archive root under its bare name instead of its
          // full directory path.
          zip.AddFile(logPath).FileName = Path.GetFileName(logPath);
          // A threshold of -1 turns off parallel deflate, so entries are compressed on one thread.
          zip.ParallelDeflateThreshold = -1;
          // The comment records the start time as day, abbreviated month and year, then 24-hour
          // time followed by the AM or PM designator.
          zip.Comment = string.Format("{0:dd-MMM-yyyy} at {0:HH:mm tt}", dateTimeNow);
          zip.Save();

          Console.WriteLine("\n\nBackup is complete.");

          Thread.Sleep(500);
        }
      }
      catch (Exception ex)
      {
        // Only the message is kept. The exception does not escape Backup, and the recorded message
        // makes the result Fail.
        _logError.Add(ex.Message);
      }

      return (_logError.Count > 0 ? ExitCode.Fail : ExitCode.Success);
    }

    /// <summary>
    /// Lists files depth-first for the log: a folder's files come first, then each subfolder path
    /// followed by its own contents. Any exception, such as denied access, is swallowed at that
    /// level, so the list holds whatever was gathered before it.
    /// </summary>
    static List<string> GetDirectoryFileList(string folder)
    {
      List<string> fileList = new List<string>();
      try
      {
        fileList.AddRange(Directory.GetFiles(folder));
        foreach (string subFolder in Directory.GetDirectories(folder)) 
        { 
          fileList.Add(subFolder); 
          fileList.AddRange(GetDirectoryFileList(subFolder)); 
        }
      }
      catch { }
      return fileList;
    }

    static bool ReadConfig(string installerName)
    {
      string configFilePath = string.Empty;
      // ConfigurationFile is the application's .config path, and its ConfigFileName setting names
      // the XML settings file. A relative name resolves against the working directory. A missing
      // key makes ToString throw, which Main catches.
      if (File.Exists(System.AppDomain.CurrentDomain.SetupInformation.ConfigurationFile))
      {
        configFilePath = ConfigurationManager.AppSettings["ConfigFileName"].ToString();
      }
      else
      {
        throw new Exception("Application configuration file could not be located in expected folder.");
      }

      bool returnValue = false;

      if(!File.Exists(configFilePath))
        throw new Exception(string.Format("The config file could not be found - {0}", configFilePath));

      try
      {
        XmlDocument doc = new XmlDocument();
        doc.Load(configFilePath);

        XmlSerializer ser = new XmlSerializer(typeof(List<BackupSetting>));
        TextReader reader = new StringReader(doc.OuterXml);
        List<BackupSetting> objects = (List<BackupSetting>)ser.Deserialize(reader);

        // Names are compared upper-cased, so platform matches an entry named Platform. The first
        // matching entry wins.
        _backupInfo = objects.FirstOrDefault(i => i.InstallerName.ToUpper() == installerName.ToUpper());

        if (_backupInfo == null)
          throw new Exception(string.Format("No backup settings found for - {0} \n Please check the config file.", installerName));
         
        returnValue = true;
      }
      catch (Exception ex)
      {
        // Every failure inside, including the no-match case, is rethrown with the file path and
        // the original message only.
        throw new Exception(string.Format("Error while reading the config file - {0} \n\r {1}", configFilePath, ex.Message));
      }

      return returnValue;
    }

    private static void SaveProgress(object sender, Ionic.Zip.SaveProgressEventArgs e)
    {
      // Skipped when output is redirected, because the bar moves the cursor. The percentage is
      // taken before each entry is written and uses integer division, so with 3 entries it reads
      // 33, 66 and 100.
      if (e.EventType == Ionic.Zip.ZipProgressEventType.Saving_BeforeWriteEntry && !Console.IsOutputRedirected)
      {
        int progressValue = (e.EntriesSaved + 1) * 100 / e.EntriesTotal;
        ProgressBar(progressValue);
      }
    }

    private static void ErrorLog(object sender, ZipErrorEventArgs e)
    {
      // Zip errors are recorded but not printed at once. Main prints them with the rest when the
      // run fails.
      _logError.Add(string.Format("Processing failed for {0} Error ={1}", e.FileName, e.Exception.Message));
    }

    private static void ProgressBar(int progress)
    {
      Console.CursorLeft = 0;
      Console.CursorLeft = 32;
      Console.CursorLeft = 1;
      // Draws cells from column 1 to 31, about 0.3 green cell per percent, then fills the rest
      // with white. The percentage is written at column 35 on a black background, and each call
      // redraws the same row.
      float onechunk = 30.0f / 100;
      int temp = 1;
      for (int i = 0; i < (onechunk * progress); i++)
      {
        Console.BackgroundColor = ConsoleColor.Green;
        Console.CursorLeft = temp++;
        Console.Write(" ");
      }

      for (int j = temp; j <= 31; j++)
      {
        Console.BackgroundColor = ConsoleColor.White;
        Console.CursorLeft = temp++;
        Console.Write(" ");
      }

      Console.CursorLeft = 35;
      Console.BackgroundColor = ConsoleColor.Black;
      Console.Write(progress.ToString() + "%");
    }

  }
}
