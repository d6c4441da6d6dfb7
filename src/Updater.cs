using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Net;
using System.Security.Cryptography;
using ApplicationUpdater.Resources;
using Ionic.Zip;

namespace ApplicationUpdater
{
	/// <summary>
	/// Runs the check, download and install sequence and reports progress through events. Update
	/// reports UpdateException failures by returning Failed and setting ErrorString instead of
	/// throwing.
	/// </summary>
	internal sealed class Updater
	{
		private IDownloader downloader;
		private bool downloadStarted;
		private ServerManifest serverManifest;
		private ClientManifest clientManifest;
		private string _errorString;
		private string updateFilePath;

		public Updater(string updateFilePath)
		{
			this.updateFilePath = updateFilePath;
			if (String.IsNullOrEmpty(this.updateFilePath))
			{
				this.updateFilePath = Path.Combine(
					Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "update.xml");
			}
			else
			{
				// A relative argument is resolved against the executable's folder. A rooted
				// argument is kept as-is, because Path.Combine returns the rooted part.
				this.updateFilePath = Path.Combine(
					Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), this.updateFilePath);
			}
			serverManifest = new ServerManifest();
			clientManifest = new ClientManifest();
		}

		public string UpdateFilePath
		{
			get { return updateFilePath; }
		}

		public event EventHandler<FileDownloadStartEventArgs> FileDownloadStart;
		public event EventHandler<FileDownloadingEventArgs> FileDownloading;
		public event EventHandler<FileDownloadEndEventArgs> FileDownloadEnd;
		public event EventHandler<NewEventArgs> NewEvent;
		public event EventHandler GotServerPath;

		public string ErrorString
		{
			get { return _errorString; }
		}

		public UpdateResult Update()
		{
			UpdateResult result;
			bool updateRequired;

			try
			{
				OnNewEvent(new NewEventArgs("VERSIONCHECK", EventState.Working));
				clientManifest = Parser.ParseClientManifest(updateFilePath);
				// Raised only after the client manifest is parsed, so handlers can read
				// GetServerPath.
				OnGotServerPath();
				downloader = Helper.CreateDownloader(clientManifest.ServerAddress, this);
				serverManifest = Parser.ParseServerManifest(DownloadManifestFromServer());
				updateRequired = NeedUpdate();
				OnNewEvent(new NewEventArgs("VERSIONCHECK", EventState.OK));
			}
			catch (UpdateException e)
			{
				OnNewEvent(new NewEventArgs("VERSIONCHECK", EventState.Failed));
				OnNewEvent(new NewEventArgs("UPDATECOMPLETED", EventState.Failed));
				_errorString = e.Message;
				if (e.InnerException != null)
				{
					// The full inner exception text is appended so the displayed error keeps the
					// underlying cause.
					_errorString += Environment.NewLine + e.InnerException.ToString();
				}
				return UpdateResult.Failed;
			}

			if (updateRequired)
			{
				try
				{
					OnNewEvent(new NewEventArgs("UPDATINGPROGRAM", EventState.Working));
					string updFilePath = GetUpdateFilePath();
					string updatePathInServer;
					string hash;
					bool useZip;

					if (String.IsNullOrEmpty(serverManifest.ZipUpdateFile))
					{
						updatePathInServer = serverManifest.GZipUpdateFile;
						hash = serverManifest.GZipHash;
						useZip = false;
					}
					else
					{
						updatePathInServer = serverManifest.ZipUpdateFile;
						hash = serverManifest.ZipHash;
						useZip = true;
					}

					updatePathInServer = Path.Combine(clientManifest.ServerAddress, updatePathInServer);

					// A temp file left by an earlier run is reused when its MD5 matches, which
					// skips the download.
					if (!HasDownloadedUpdate(updFilePath, hash))
					{
						DownloadUpdate(updFilePath, updatePathInServer);
						// With a null hash, HasDownloadedUpdate is always false. Skipping the
						// check here keeps every unverified download from being deleted.
						if (hash != null && !HasDownloadedUpdate(updFilePath, hash))
						{
							DeleteUpdateFile(updFilePath);
							throw new UpdateException(Resources.Resources.FailedUpdateDownload,
								new InvalidDataException());
						}
					}

					// The temp file is deleted only after both installs succeed. On failure it
					// stays, and the next run can reuse it if its hash still matches.
					InstallUpdate(updFilePath, useZip);
					InstallAdditional();
					DeleteUpdateFile(updFilePath);
					OnNewEvent(new NewEventArgs("UPDATINGPROGRAM", EventState.OK));
				}
				catch (UpdateException e)
				{
					OnNewEvent(new NewEventArgs("UPDATINGPROGRAM", EventState.Failed));
					OnNewEvent(new NewEventArgs("UPDATECOMPLETED", EventState.Failed));
					_errorString = e.Message;
					if (e.InnerException != null)
					{
						_errorString += Environment.NewLine + e.InnerException.ToString();
					}
					return UpdateResult.Failed;
				}
				result = UpdateResult.Updated;
			}
			else
			{
				result = UpdateResult.Success;
			}
			OnNewEvent(new NewEventArgs("UPDATECOMPLETED", EventState.OK));
			return result;
		}

		public string GetServerPath()
		{
			return clientManifest.ServerAddress;
		}

		public void LaunchProgram()
		{
			Process.Start(new ProcessStartInfo(clientManifest.LaunchProgramPath));
		}

		public bool CanLaunchProgram()
		{
			// LaunchProgram should only be called when this returns true.
			return !String.IsNullOrEmpty(clientManifest.LaunchProgramPath);
		}

		/// <summary>
		/// Envía una notificación a los receptores de eventos de un evento
		/// <see cref="Updater.FileDownloadStart">FileDownloadStart</see>.
		/// </summary>
		/// <param name="e">
		/// Objeto <see cref="FileDownloadStartEventArgs"/> que contiene los datos del evento.
		/// </param>
		public void OnFileDownloadStart(FileDownloadStartEventArgs e)
		{
			// Tracked so the download error paths can send a closing FileDownloadEnd only when a
			// start was announced.
			downloadStarted = true;
			if (FileDownloadStart != null)
			{
				FileDownloadStart(this, e);
			}
		}

		/// <summary>
		/// Envía una notificación a los receptores de eventos de un evento
		/// <see cref="Updater.FileDownloading">FileDownloading</see>.
		/// </summary>
		/// <param name="e">
		/// Objeto <see cref="FileDownloadingEventArgs"/> que contiene los datos del evento.
		/// </param>
		public void OnFileDownloading(FileDownloadingEventArgs e)
		{
			if (FileDownloading != null)
			{
				FileDownloading(this, e);
			}
		}

		/// <summary>
		/// Envía una notificación a los receptores de eventos de un evento
		/// <see cref="Updater.FileDownloadEnd">FileDownloadEnd</see>.
		/// </summary>
		/// <param name="e">
		/// Objeto <see cref="FileDownloadEndEventArgs"/> que contiene los datos del evento.
		/// </param>
		public void OnFileDownloadEnd(FileDownloadEndEventArgs e)
		{
			downloadStarted = false;
			if (FileDownloadEnd != null)
			{
				FileDownloadEnd(this, e);
			}
		}

		/// <summary>
		/// Deletes the local update file if it exists.
		/// </summary>
		/// <param name="updFile">Local update file path.</param>
		private static void DeleteUpdateFile(string updFile)
		{
			try
			{
				if (File.Exists(updFile))
				{
					// An IOException is ignored, so the file may remain; the next run either
					// reuses it or downloads over it.
					File.Delete(updFile);
				}
			}
			catch (IOException)
			{
			}
		}

		/// <summary>
		/// Checks if the local file version matches the server file version.
		/// </summary>
		/// <param name="localUpdateFile">Local update file path.</param>
		/// <param name="serverHash">Server update file hash.</param>
		/// <returns>True if the local copy can be used, false otherwise.</returns>
		private static bool HasDownloadedUpdate(string localUpdateFile, string serverHash)
		{
			if (serverHash == null)
			{
				return false;
			}
			if (!File.Exists(localUpdateFile))
			{
				return false;
			}
			byte[] hash;
			using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
			{
				using (FileStream fileStream = new FileStream(localUpdateFile, FileMode.Open))
				{
					hash = md5.ComputeHash(fileStream);
				}
			}
			// The server hash must be the upper-cased Base64 of the MD5, compared
			// case-sensitively. A 16-byte MD5 gives 24 characters ending in "==".
			string localHash = Convert.ToBase64String(hash).ToUpperInvariant();
			return serverHash == localHash;
		}

		/// <summary>
		/// Creates and returns the necessary path on the %APPDATA% folder of the user to store
		/// all temporal information.
		/// </summary>
		/// <returns>Path for saving the update files..</returns>
		private string GetUpdateFilePath()
		{
			// The temp file is per user, named after the server manifest plus ".tmp"; for example
			// "update.xml" becomes "update.xml.tmp".
			string localFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"Application Updater");
			if (!Directory.Exists(localFolder))
			{
				Directory.CreateDirectory(localFolder);
			}
			return Path.Combine(localFolder, clientManifest.ServerManifestFileName + ".tmp");
		}

		/// <summary>
		/// Checks if an update is needed by checking the version.
		/// </summary>
		/// <returns>True if an update is needed, false otherwise.</returns>
		private bool NeedUpdate()
		{
			try
			{
				foreach (ClientManifestProgram clientProgram in clientManifest.Programs)
				{
					int[] clientVersion;
					string assemblyPath = clientProgram.AssemblyPath;
					if (File.Exists(assemblyPath))
					{
						AssemblyName name = AssemblyName.GetAssemblyName(assemblyPath);
						clientVersion = new[]
											{
												name.Version.Major,
												name.Version.Minor,
												name.Version.Build,
												name.Version.Revision
											};
					}
					else 
					{
						// A missing assembly counts as version 0.0.0.0.
						clientVersion = new int[4];
					}
					// Search for the program version on the server manifest
					ServerManifestProgram serverProgram = serverManifest.FindProgram(clientProgram.Name);
					// Programs absent from the server manifest are skipped. The first program that
					// needs updating ends the scan.
					if (serverProgram != null && Helper.CompareVersions(clientVersion, serverProgram.Version))
					{
						return true;
					}
				}
				return false;
			}
			catch (IOException e)
			{
				// Only IOException is wrapped; other exceptions from reading assembly names escape
				// Update unwrapped.
				throw new UpdateException(Resources.Resources.FileNotFound, e);
			}
		}

		/// <summary>
		/// Installs the update.
		/// </summary>
		/// <param name="updFile">Path to the local update file.</param>
		/// <param name="useZip">Flag indicating if the compressed file is a .zip file
		/// (If false it is assumed to be a .gzip file).</param>
		private void InstallUpdate(string updFile, bool useZip)
		{
			try
			{
				string path = clientManifest.ProgramFolder;
				// Only .tmp files directly in the program folder are removed before extraction;
				// all other files stay.
				ClearFolder(path);
				if (useZip)
				{
					ZipArchiver.Decompress(updFile, path);
				}
				else
				{
					GZipArchiver.DecompressFiles(updFile, path);
				}
			}
			catch (IOException e)
			{
				throw new UpdateException(Resources.Resources.FailedInstallingUpdate, e);
			}
		}

		/// <summary>
		/// If additional data was set on the client manifest and the file exists locally,
		/// it is extracted into the program folder.
		/// </summary>
		private void InstallAdditional()
		{
			try
			{
				if (String.IsNullOrEmpty(clientManifest.AdditionalData))
				{
					return;
				}
				// The additional archive path is relative to the executable's folder, not the
				// program folder.
				string additionalFilePath = Path.Combine(Path.GetDirectoryName(
					Assembly.GetEntryAssembly().Location), clientManifest.AdditionalData);
				if (!File.Exists(additionalFilePath))
				{
					return;
				}
				using(ZipFile zip = new ZipFile(additionalFilePath))
				{
					// Extracted after the main update, so its files overwrite same-named files
					// from it.
					zip.ExtractAll(clientManifest.ProgramFolder, ExtractExistingFileAction.OverwriteSilently);
				}
			}
			catch (IOException e)
			{
				throw new UpdateException(Resources.Resources.FailedInstallingUpdate, e);
			}
		}

		/// <summary>
		/// Downloads the specified file from the server.
		/// </summary>
		/// <param name="localPath">Path for the local file.</param>
		/// <param name="filePathInServer">File path in the server.</param>
		private void DownloadUpdate(string localPath, string filePathInServer)
		{
			try
			{
				downloader.DownloadFile(filePathInServer, localPath);
			}
			catch (WebException e)
			{
				// Sends the end event flagged true so listeners can close progress display when a
				// download fails midway.
				if(downloadStarted)
				{
					OnFileDownloadEnd(new FileDownloadEndEventArgs(true));
				}
				throw new UpdateException(Resources.Resources.FailedUpdateDownload, e);
			}
			catch (IOException e)
			{
				if (downloadStarted)
				{
					OnFileDownloadEnd(new FileDownloadEndEventArgs(true));
				}
				throw new UpdateException(Resources.Resources.FailedUpdateDownload, e);
			}
		}

		/// <summary>
		/// Downloads the server manifest file.
		/// </summary>
		/// <returns>The content of the manifest file.</returns>
		private string DownloadManifestFromServer()
		{
			byte[] rawManifest;
			// Use Path.Combine for remote URLs
			string pathToRemoteManifest = Path.Combine(clientManifest.ServerAddress,
				clientManifest.ServerManifestFileName);
			try
			{
				rawManifest = downloader.DownloadFile(pathToRemoteManifest);
			}
			catch (WebException e)
			{
				if (downloadStarted)
				{
					OnFileDownloadEnd(new FileDownloadEndEventArgs(true));
				}
				throw new UpdateException(Resources.Resources.FailedManifestDownload, e);
			}
			catch (IOException e)
			{
				if (downloadStarted)
				{
					OnFileDownloadEnd(new FileDownloadEndEventArgs(true));
				}
				throw new UpdateException(Resources.Resources.FailedManifestDownload, e);
			}
			// UTF8.GetString keeps a byte order mark as a leading U+FEFF character, which the trim
			// below removes.
			string manifest = Encoding.UTF8.GetString(rawManifest);
			Trace.WriteLine(">>>>>>>>>>>>>><<<<<<<<<<<<<<");
			Trace.WriteLine(manifest);
			Trace.WriteLine(">>>>>>>>>>>>>><<<<<<<<<<<<<<");
			// Get rid of any text before the xml. (Like a BOM)
			int pos = manifest.IndexOf("<", StringComparison.Ordinal);
			if (pos < 0)
			{
				// With no '<' the text is passed on unchanged, leaving the parser to reject it.
				return manifest;
			}
			return manifest.Substring(pos);
		}

		/// <summary>
		/// Envía una notificación a los receptores de eventos del evento <see cref="NewEvent"/>.
		/// </summary>
		/// <param name="e">Objeto <see cref="NewEventArgs"/> que contiene los datos del evento.</param>
		private void OnNewEvent(NewEventArgs e)
		{
			if (NewEvent != null)
			{
				NewEvent(this, e);
			}
		}

		/// <summary>
		/// Envía una notificación a los receptores de eventos del evento <see cref="GotServerPath"/>.
		/// </summary>
		private void OnGotServerPath()
		{
			if (GotServerPath != null)
			{
				GotServerPath(this, new EventArgs());
			}
		}

		private void ClearFolder(string folderName)
		{
			if (Directory.Exists(folderName))
			{
				DirectoryInfo folder = new DirectoryInfo(folderName);
				foreach (FileInfo fi in folder.GetFiles())
				{
					// The comparison is case-sensitive, so ".TMP" files are kept.
					if(fi.Extension.Equals(".tmp"))
					{
						fi.Delete();
					}
				}
			}
		}
	}
}
