/*
 * Copies a list of diagnostic files into a staging folder. Each entry is a path relative to the
 * system drive root, optionally prefixed by a marker that picks how it is handled: zip a whole
 * folder, copy each file of a folder, or take a single file from the updater's folder under
 * Program Files (x86). Destination names are formed by turning backslashes into dots, which keeps
 * the staging folder flat. A failure on one entry is mostly written as a small text file instead
 * of stopping the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Dalrotia.SoftwareUpdater.Core.Retriever {
  public class FileCollector {
    /// <summary>
    /// Ends with a backslash, which the constructor appends, so file names can be joined directly.
    /// </summary>
    private readonly string destinationDirectory;
    private readonly List<string> fileList;
    /// <summary>
    /// Root of the Windows drive, e.g. "C:\", which list entries are appended to.
    /// </summary>
    private readonly string systemDrive;

    public FileCollector(List<string> fileList, string destinationDirectory) {
      this.fileList = fileList;
      this.destinationDirectory = destinationDirectory + "\\";
      this.systemDrive = Path.GetPathRoot(Environment.SystemDirectory);
    }

    /// <summary>
    /// Entries are handled in list order, and the leading marker picks the handler. Anything that
    /// escapes a handler is rethrown with only its message, which ends the whole collection.
    /// </summary>
    public void Collect() {
      try {
        foreach (var fileName in this.fileList) {
          if (fileName.StartsWith("*ZipFolder*")) {
            this.ZipDirectory(fileName);
          } else if (fileName.StartsWith("*CopyDirectoryContent*")) {
            this.CopyOneByOne(fileName);
          } else if (fileName.StartsWith("*FromProgramFilesX86*")) {
            // The marker is cut off here, while the other handlers strip their own.
            this.CopySingleFile(fileName.Remove(0, "*FromProgramFilesX86*".Length), true);
          } else {
            this.CopySingleFile(fileName);
          }
        }
      }
      catch (Exception ex)
      {
        throw new Exception(ex.Message);
      }
    }

    private void CopyOneByOne(string fileName) {
      // For example, "*CopyDirectoryContent*ProgramData\X\Logs" on "C:\" lists
      // "C:\ProgramData\X\Logs", and a file "a.log" there is saved as "ProgramData.X.Logs.a.log".
      var fullPath = this.systemDrive + fileName.Replace("*CopyDirectoryContent*", string.Empty);

      try {
        foreach (var file in Directory.GetFiles(fullPath)) {
          var destinationFileName = file.Replace(this.systemDrive, string.Empty);
          destinationFileName = destinationFileName.Replace("\\", ".");
          try {
            // File.Copy does not overwrite, so an existing destination name also ends in the
            // failure note.
            File.Copy(file, this.destinationDirectory + destinationFileName);
          } catch (Exception ex) {
            // A file that cannot be copied leaves a text file named after it, and the loop goes on.
            File.WriteAllText(this.destinationDirectory + destinationFileName + ".txt", $"Failure copying file by file ... {ex}");
          }
        }
      } catch (Exception ex) {
        // A folder that cannot be listed leaves a text file named after it that records the
        // exception, so the archive still shows what was missed.
        File.WriteAllText(this.destinationDirectory + fileName.Replace("*CopyDirectoryContent*", string.Empty).Replace("\\", ".") + ".txt", $"Failure copying file by file ... {ex}");
      }
    }

    /// <summary>
    /// Copies one file, relative either to the system drive or, when fromProgramFiles is set, to
    /// the updater folder under Program Files (x86). A missing file or a failed copy is replaced by
    /// a text placeholder that uses the destination name itself.
    /// </summary>
    private void CopySingleFile(string fileName, bool fromProgramFiles = false) {
      var destinationFileName = fileName.Replace("\\", ".");

      if (fromProgramFiles) {
        try {
          // The dotted name is also appended to the source folder, so only an entry without
          // backslashes is read unchanged.
          var fullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Dalrotia\SoftwareUpdater\") + destinationFileName;

          if (File.Exists(fullPath)) {
            File.Copy(fullPath, this.destinationDirectory + destinationFileName);
          } else {
            File.WriteAllText(this.destinationDirectory + destinationFileName, "File not found");
          }
        } catch (Exception) {
          File.WriteAllText(this.destinationDirectory + destinationFileName, "Error collecting this file");
        }
      } else {
        try {
          if (File.Exists(this.systemDrive + fileName)) {
            File.Copy(this.systemDrive + fileName, this.destinationDirectory + destinationFileName);
          } else {
            File.WriteAllText(this.destinationDirectory + destinationFileName, "File not found");
          }
        } catch (Exception) {
          File.WriteAllText(this.destinationDirectory + destinationFileName, "Error collecting this file");
        }
      }
    }

    /// <summary>
    /// Zips a folder under the system drive into "Zipped." plus its dotted name plus ".zip", e.g.
    /// "ProgramData\A" gives "Zipped.ProgramData.A.zip". The failure note is named without the
    /// "Zipped." prefix.
    /// </summary>
    private void ZipDirectory(string fileName) {
      var fullPath = fileName.Replace("*ZipFolder*", string.Empty);
      var destinationFileName = fullPath.Replace("\\", ".") + ".zip";

      try {
        ZipFile.CreateFromDirectory(this.systemDrive + fullPath, this.destinationDirectory + "Zipped." + destinationFileName);
      } catch (Exception ex) {
        File.WriteAllText(this.destinationDirectory + destinationFileName + ".txt", $"Archive creation failed, maybe a file is in use ... {ex}");
      }
    }
  }
}
