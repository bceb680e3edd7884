/*
 * Works out which office component an installed product entry refers to from its display name,
 * then fills that entry's missing install path, icons, version and publisher from the component's
 * executable. The executable is looked up in the App Paths registry key, per user first and
 * machine-wide second. If both are empty, the lookup falls back to executables found by a
 * background scan of the office folders under Program Files. The constructor starts that scan,
 * fills the component-to-executable map, waits at most one second, then classifies and extracts.
 * Scan results pass between threads through a list guarded by a lock on itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalrotia.SoftwareUpdater.Core.Extensions;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Microsoft.Win32;

namespace Dalrotia.SoftwareUpdater.Core.Products
{
	public class Office : Product
	{
		/// <summary>
		/// Maps each component except None to its executable file name; it is filled once in the
		/// constructor and read by both lookups.
		/// </summary>
		private readonly Dictionary<OfficeComponent, string> officeExeMap;
		/// <summary>
		/// Executables found by the background scan; the scan callback adds to it and the fallback
		/// lookup reads it, both under a lock on this list.
		/// </summary>
		private readonly List<FileSystemObject> fileSystemObjects = new List<FileSystemObject>();

		public Office(Product product)
		{
			officeExeMap = new Dictionary<OfficeComponent, string>();
			// This must run before extraction, because it starts the scan and fills the map that
			// both lookups read.
			InitializeOfficeProductDictionary();
			IdentifyCurrentOfficeProduct(product);

			if (CurrentOfficeComponent != OfficeComponent.None)
			{
				ExtractInformation(product);
			}
		}

		/// <summary>
		/// Set by IdentifyCurrentOfficeProduct; None leaves the product entry untouched.
		/// </summary>
		public OfficeComponent CurrentOfficeComponent { get; private set; }

		/// <summary>
		/// Returns the default value of the component's App Paths key, or an empty string when the
		/// component has no map entry (such as None) or no key or value is found.
		/// </summary>
		internal string GetComponentPath(OfficeComponent component)
		{
			string registryPath = string.Empty;
			string componentExe;
			if (officeExeMap.ContainsKey(component))
			{
				componentExe = officeExeMap[component];
			}
			else
			{
				return string.Empty;
			}

			var componentLocator = Registry.CurrentUser;

			try
			{
				// OpenSubKey returns null for a missing key. A key without a default value makes
				// ToString throw, and the bare catch absorbs that.
				componentLocator = componentLocator.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\App Paths\{componentExe}");

				if (componentLocator != null)
				{
					registryPath = componentLocator.GetValue(string.Empty).ToString();
				}
			}
			catch { }

			// The per-user key is closed before the variable is reused for the machine hive.
			componentLocator?.Close();
			componentLocator = Registry.LocalMachine;

			// The machine-wide lookup runs only when the per-user key gave nothing.
			if (string.IsNullOrEmpty(registryPath))
			{
				try
				{
					componentLocator = componentLocator.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\App Paths\{componentExe}");

					if (componentLocator != null)
					{
						registryPath = componentLocator.GetValue(string.Empty).ToString();
					}
				}
				catch { }
			}

			componentLocator?.Close();
			return registryPath;
		}

		/// <summary>
		/// Matches substrings of the lowercased display name in a fixed order, and the first match
		/// wins. A name containing both "word" and "office" therefore maps to Word, and the generic
		/// "office" test comes last.
		/// </summary>
		internal void IdentifyCurrentOfficeProduct(Product product)
		{
			if (product.DisplayName.ToLower().Contains("word"))
			{
				CurrentOfficeComponent = OfficeComponent.Word;
				return;
			}

			if (product.DisplayName.ToLower().Contains("excel"))
			{
				CurrentOfficeComponent = OfficeComponent.Excel;
				return;
			}

			if (product.DisplayName.ToLower().Contains("powerpoint"))
			{
				CurrentOfficeComponent = OfficeComponent.PowerPoint;
				return;
			}

			if (product.DisplayName.ToLower().Contains("access"))
			{
				CurrentOfficeComponent = OfficeComponent.Access;
				return;
			}

			if (product.DisplayName.ToLower().Contains("outlook"))
			{
				CurrentOfficeComponent = OfficeComponent.Outlook;
				return;
			}

			if (product.DisplayName.ToLower().Contains("infopath"))
			{
				CurrentOfficeComponent = OfficeComponent.InfoPath;
				return;
			}

			if (product.DisplayName.ToLower().Contains("onenote"))
			{
				CurrentOfficeComponent = OfficeComponent.OneNote;
				return;
			}

			if (product.DisplayName.ToLower().Contains("powerpoint"))
			{
				CurrentOfficeComponent = OfficeComponent.PowerPoint;
				return;
			}

			if (product.DisplayName.ToLower().Contains("publisher"))
			{
				CurrentOfficeComponent = OfficeComponent.Publisher;
				return;
			}

			if (product.DisplayName.ToLower().Contains("groove") || product.DisplayName.ToLower().Contains("onedrive"))
			{
				CurrentOfficeComponent = OfficeComponent.Groove;
				return;
			}

            if (product.DisplayName.ToLower().Contains("lync") || product.DisplayName.ToLower().Contains("skype business"))
            {
                CurrentOfficeComponent = OfficeComponent.Lync;
                return;
            }

			if (product.DisplayName.ToLower().Contains("office"))
			{
				CurrentOfficeComponent = OfficeComponent.Office;
				return;
			}

			CurrentOfficeComponent = OfficeComponent.None;
		}

		/// <summary>
		/// The scan starts first so it overlaps with filling the map. The one-second wait does not
		/// cancel it, so executables found later are still added to the shared list but may come
		/// too late for this instance's lookup.
		/// </summary>
		internal void InitializeOfficeProductDictionary()
		{
		  // start a new task to get information from file system
		  var fileSearch = Task.Run(ReadFilesystemApps);

		  officeExeMap.Add(OfficeComponent.Word, "winword.exe");
			officeExeMap.Add(OfficeComponent.Excel, "excel.exe");
			officeExeMap.Add(OfficeComponent.PowerPoint, "powerpnt.exe");
			officeExeMap.Add(OfficeComponent.Outlook, "outlook.exe");
			officeExeMap.Add(OfficeComponent.InfoPath, "infopath.exe");
			officeExeMap.Add(OfficeComponent.Groove, "groove.exe");
			officeExeMap.Add(OfficeComponent.Access, "msaccess.exe");
			officeExeMap.Add(OfficeComponent.Publisher, "mspub.exe");
			officeExeMap.Add(OfficeComponent.SharePoint, "sharepoint.exe");
			officeExeMap.Add(OfficeComponent.OneNote, "onenote.exe");
			officeExeMap.Add(OfficeComponent.Office, "protocolhandler.exe");
			officeExeMap.Add(OfficeComponent.Lync, "lync.exe");

      // wait up to a second for the file system search
      fileSearch.Wait(TimeSpan.FromSeconds(1));
    }

		/// <summary>
		/// Called for each file the scan finds. Only .exe files with readable version info are
		/// recorded, as product name, product version and path, and the list is changed only under
		/// its lock.
		/// </summary>
		internal void SearcherOnFileFound(object sender, FindFile.FileFoundEventArgs fileFoundEventArgs)
		{
			if (Path.GetExtension(fileFoundEventArgs.FullPath).IsEqualTo(".exe"))
			{
				FileVersionInfo versionInfo = null;
				var path = fileFoundEventArgs.FullPath;

				try
				{
					// Files whose version info cannot be read are skipped silently.
					versionInfo = FileVersionInfo.GetVersionInfo(path);
				}
				catch (Exception) { }

				if (versionInfo != null)
				{
					var fso = new FileSystemObject
					{
						ProgramName = versionInfo.ProductName,
						ProgramVersion = versionInfo.ProductVersion,
						ProgramIcon = path
					};

					lock (fileSystemObjects)
						if (!fileSystemObjects.Contains(fso))
						{
							fileSystemObjects.Add(fso);
						}
				}
			}
		}

		/// <summary>
		/// Walks the recorded executables in order and sets fullPath to the first one whose file
		/// name occurs within the component's mapped name, e.g. a found "excel.exe" for Excel.
		/// fullPath is left unchanged when nothing matches, and the walk stops at an entry whose
		/// path yields no file name.
		/// </summary>
		internal void TryGetFileFromFileSystem(OfficeComponent component, ref string fullPath)
		{
			lock (fileSystemObjects)
				foreach (var fileSystemObject in fileSystemObjects)
				{
					var exeName = Path.GetFileName(fileSystemObject.ProgramIcon);

					if (exeName == null)
					{
						return;
					}

					if (officeExeMap[component].Contains(exeName.ToLower()))
					{
						fullPath = fileSystemObject.ProgramIcon;
						return;
					}
				}
		}

		/// <summary>
		/// Fills only the empty fields, so values already on the entry take priority. Version falls
		/// back to DisplayVersion after that field has been settled. The download link is
		/// overwritten whenever a path was found.
		/// </summary>
		private void ExtractInformation(Product product)
		{
			var fullPath = GetComponentPath(CurrentOfficeComponent);

			if (string.IsNullOrEmpty(fullPath))
			{
				TryGetFileFromFileSystem(CurrentOfficeComponent, ref fullPath);
			}

			if (!string.IsNullOrEmpty(fullPath))
			{
				product.InstallPath = product.InstallPath.IsEmpty() ? Path.GetDirectoryName(fullPath) : product.InstallPath;
				product.DisplayIcon = product.DisplayIcon.IsEmpty() ? fullPath : product.DisplayIcon;
				product.ProductIcon = product.ProductIcon.IsEmpty() ? fullPath : product.ProductIcon;
				product.DisplayVersion = product.DisplayVersion.IsEmpty() ? BinaryFileManager.GetVersionInformation(fullPath) : product.DisplayVersion;
				product.Publisher = product.Publisher.IsEmpty() ? BinaryFileManager.GetPublisher(fullPath) : product.Publisher;
				product.Version = product.Version.IsEmpty() ? product.DisplayVersion : product.Version;
				product.ProductDefaultUrl = "https://www.microsoft.com/download";
			}
		}

		private void ReadFilesystemApps()
		{
			var officePaths = new[]
			{
				@"C:\Program Files (x86)\Microsoft Office",
				@"C:\Program Files\Microsoft Office"
			};

			// Returns at once when neither folder exists; otherwise both are passed to
			// FindFile.AllFilesIn, even if only one exists.
			if (!Directory.Exists(officePaths[0]) && !Directory.Exists(officePaths[1]))
			{
				return;
			}

			foreach (var path in officePaths)
			{
				FindFile.AllFilesIn(path, arguments => SearcherOnFileFound(this, arguments));
			}
		}

		/// <summary>
		/// None marks an entry that matched no component; it has no map entry.
		/// </summary>
		public enum OfficeComponent
		{
			Word,
			Excel,
			PowerPoint,
			Outlook,
			InfoPath,
			Access,
			Publisher,
			Groove,
			SharePoint,
			OneNote,
			Office,
			Lync,
			None
		}
	}

	/// <summary>
	/// One scanned executable: product name, product version and file path, and the path also
	/// serves as the icon source.
	/// </summary>
	public class FileSystemObject
	{
		public string ProgramName { get; set; }
		public string ProgramVersion { get; set; }
		public string ProgramIcon { get; set; }

		public FileSystemObject() { }
	}
}
