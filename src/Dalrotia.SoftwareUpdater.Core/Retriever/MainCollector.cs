/*
 * Gathers the updater's data, settings, cache and log files plus one registry key into a fresh
 * temp folder. It zips that folder to SwuData.zip in the given desktop folder and then deletes the
 * temp folder. FileCollector and RegistryCollector write into the same temp folder, so their
 * outputs sit side by side in one archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Dalrotia.SoftwareUpdater.Core.Retriever {
  public class MainCollector {

    /// <summary>
    /// Set by Collect before the archive is written, and read by CreateZipArchive.
    /// </summary>
    private string desktopFolder = "";

    /// <summary>
    /// Paths are relative to the system drive root. The leading markers are read by FileCollector.
    /// </summary>
    private static List<string> fileList = new List<string> {
      @"ProgramData\Dalrotia\SoftwareUpdater\Dalrotia.SoftwareUpdater.Diary.json",
      @"ProgramData\Dalrotia\SoftwareUpdater\DalrotiaSoftwareUpdater.Data.json",
      "*FromProgramFilesX86*DalrotiaSoftwareUpdater.Cache",
      @"ProgramData\Dalrotia\SoftwareUpdater\SwuConfig.json",
      @"ProgramData\Dalrotia\SoftwareUpdater\ShavlikData\WindowsPatchData.zip",
      @"ProgramData\Dalrotia\SoftwareUpdater\ShavlikData\dalrotia.manifest.xml",
      @"*CopyDirectoryContent*ProgramData\Dalrotia\SoftwareUpdater\LogFiles",
      @"*CopyDirectoryContent*ProgramData\Dalrotia\SoftwareUpdater\LogFilesUI",
      @"*CopyDirectoryContent*ProgramData\Dalrotia\Launcher\LogFiles",
    };

    /// <summary>
    /// RegistryCollector exports each key once per registry view.
    /// </summary>
    private static List<string> registryList = new List<string> {
      @"HKLM\SOFTWARE\WOW6432Node\Dalrotia\SoftwareUpdater",
    };

    /// <summary>
    /// Runs in this order: temp folder, files, registry, archive, cleanup.
    /// </summary>
    public void Collect(string desktopFolder) {
      var tempFolderName = this.CreateTempFolder();

      this.desktopFolder = desktopFolder;

      // CreateTempFolder returns null when the folder did not appear, and nothing is collected
      // then.
      if (tempFolderName != null) {
        try {
          if (fileList != null && fileList.Count > 0) {
            var fileCollector = new FileCollector(fileList, tempFolderName);
            fileCollector.Collect();
          }

          if (registryList != null && registryList.Count > 0) {
            var registryCollector = new RegistryCollector(registryList, tempFolderName);
            registryCollector.Collect();
          }

          this.CreateZipArchive(tempFolderName);
        } finally {
          // The temp folder is removed also when collecting or zipping throws.
          this.CleanupTempFolder(tempFolderName);
        }
      }
    }
    
    /// <summary>
    /// Rethrows with only the message. When this runs in Collect's finally after another exception,
    /// this exception replaces the first one.
    /// </summary>
    private void CleanupTempFolder(string tempFolderName) {
      try {
        if (Directory.Exists(tempFolderName)) {
          Directory.Delete(tempFolderName, true);
        }
      } catch (Exception ex) {
        throw new Exception(ex.Message);
      }
    }
    
    /// <summary>
    /// A random name under the user's temp path keeps separate runs from sharing a staging folder.
    /// </summary>
    private string CreateTempFolder() {
      try {
        var tempFolderName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(tempFolderName);

        return Directory.Exists(tempFolderName) ? tempFolderName : null;
      } catch (Exception ex) {
        throw new Exception(ex.Message);
      }
    }
    
    private void CreateZipArchive(string folder)
    {
      var destinationFileName = desktopFolder + @"\SwuData.zip";

      // An existing archive is deleted first, because CreateFromDirectory throws if the
      // destination exists.
      if (System.IO.File.Exists(destinationFileName))
      {
        System.IO.File.Delete(destinationFileName);
      }

      ZipFile.CreateFromDirectory(folder, destinationFileName);
    }
  }
}
