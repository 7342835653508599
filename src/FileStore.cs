using System;
using System.IO;
using System.Text;
using System.Web;

namespace PrizmAnnotServer
{
	/// <summary>
	/// Keeps one file per image and page under Config.RootAnnotPath; the file is closed after every
	/// save.
	/// </summary>
	public class FileStore : PersistentStore
	{
		private string localFilename;
		private FileStream annFile = null;

		public FileStore(TraceContext traceInst, string path, int page):base(traceInst, path, page)
		{
			localFilename = MapUrlToLocalFile();
		}

		public void Close()
		{
			CloseAnnFile();
		}

		public void Dispose()
		{
			CloseAnnFile();
		}

		public override string GetAnnotData()
		{
			bExistingAnnotations = true;

			if (Trace.IsEnabled)
			{
				string message = String.Format("Retrieving annotations for \"{0}\", Page {1} from local file \"{2}\"", srcImagePath, pageNum, localFilename);
				Trace.Write(Config.AppName, message);
			}

			String data = "";
			bool bNeedDefaultAnnotStream = false;
			try
			{
				OpenAnnFile();

				if (annFile != null)
				{
					// Byte order mark detection lets it read the UTF-16 files SaveAnnotData
					// writes.
					StreamReader sr = new StreamReader(annFile, true);
					data = sr.ReadToEnd();
				}
				else bNeedDefaultAnnotStream = true;
			}
			catch
			{
				CloseAnnFile();
				throw;
			}

			// A missing file, or an empty one opened for edit, returns the empty template and
			// clears AnnotationsExisted.
			if (bNeedDefaultAnnotStream || (bOpenEdit && (data.Length == 0)))
			{
				if (Trace.IsEnabled)
				{
					string message = String.Format("The local file \"{0}\" which would contain the annotation data for image \"{1}\" does not exist, returning empty annotation content.", localFilename, srcImagePath);
					Trace.Write(Config.AppName, message);
				}

				data = GetEmptyAnnotData();
			}
			// Silly people to make a string pass by value, have to do this to insure it passes by value 
			data = data.Substring(0, data.Length);

			return data;
		}

		public override void SaveAnnotData(string data)
		{
			if (Trace.IsEnabled)
			{
				string message = String.Format("Saving annotations for \"{0}\", Page {1} to local file \"{2}\"", srcImagePath, pageNum, localFilename);
				Trace.Write(Config.AppName, message);
			}

			try
			{
				OpenAnnFile();

				if (annFile != null)
				{
					// Rewind and truncate first, so a shorter document leaves no tail of the
					// previous one.
					annFile.Seek(0, SeekOrigin.Begin);
					annFile.SetLength(0);
					// Writes UTF-16 with a byte order mark, which GetAnnotData depends on to
					// detect the encoding.
					StreamWriter sw = new StreamWriter(annFile, Encoding.Unicode);
					sw.Write(data);
					sw.Flush();
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				CloseAnnFile();

				bOpenEdit =	false; // only used in Edit case, but always wrong in GetStream except here
			}
		}

		private string MapUrlToLocalFile()
		{
			string LocalFileName;

			// Remove the protocol, domain, and port specification from the URL if any (http://www.drarivan.com:80/path/file.ext -> /path/file.ext)
			int pos = srcImagePath.IndexOf("://");

			// We have an URL
			if (pos >= 0)
			{
				pos = srcImagePath.IndexOf("/", pos + 3);

				// Rejects a URL with no path or with nothing after the slash following the host.
				if (pos > 0 && pos + 1 < srcImagePath.Length)
				{
					LocalFileName = srcImagePath.Substring(pos + 1);
				}
				else throw new AnnotException(Errors.Values.BadParameterURL, "The image URL does not appear to be a properly formed");
			}
			else LocalFileName = srcImagePath;

			// Get rid of the leading path/file separator
			if ((LocalFileName.Substring(0, 1) == "/") ||
				(LocalFileName.Substring(0, 1) == "\\"))
				LocalFileName = LocalFileName.Substring(1);

			// Substitute for unfriendly characters (ASP.nets, IIS allows URL paths with these characters in them).
			LocalFileName = LocalFileName.Replace('?', '_');
			LocalFileName = LocalFileName.Replace('=', '_');

			// Convert the path to the local separators
			LocalFileName = LocalFileName.Replace('/', '\\');

			// Create a virtual path in the filename by appending ".ad" - which stands for AnnotationData in this context.  Client comes to us directly, and we bypass the MIME types entirely.
			LocalFileName = LocalFileName.Replace("\\", ".ad\\");
			LocalFileName = LocalFileName.Replace('\\', Path.DirectorySeparatorChar);

			// Set up the root location
			string rootedFileName = Config.RootAnnotPath + LocalFileName + "." + pageNum.ToString() + Config.AnnotFileExt;

			return rootedFileName;

		}

		private void OpenAnnFile()
		{
			bool bFileExisted;
		
			if (annFile == null)
			{
				// Checked before opening, because an edit open creates the file and the
				// IOException handler needs the earlier state.
				bFileExisted = System.IO.File.Exists(localFilename);

				try
				{
					// We don't have write access and this is read-only (nothing to do really)
					if (bOpenEdit)
					{
						// Be sure the directory path exists (if there is no annotation, then there will be no directories at all)
						Directory.CreateDirectory(Path.GetDirectoryName(localFilename));
						// First to open this file gets exclusive access
						annFile = new FileStream(localFilename, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
					}
					else
					{
						// Maxinum sharing
						annFile = new FileStream(localFilename, FileMode.Open, FileAccess.Read, FileShare.Read);
					}
				}
				catch (DirectoryNotFoundException)
				{
					if (Trace.IsEnabled)
					{
						string message = String.Format("The directory where the local file \"{0}\" which would contain the annotations for \"{1}\" does not exist.", localFilename, srcImagePath);
						Trace.Write(Config.AppName, message);
					}
				}
				catch (FileNotFoundException)
				{
					if (Trace.IsEnabled)
					{
						string message = String.Format("The local file \"{0}\" which would contain the annotations for \"{1}\" does not exist.", localFilename, srcImagePath);
						Trace.Write(Config.AppName, message);
					}
				}
				catch (System.IO.IOException e)
				{
					// Okay, if that file exists and we got an error, then our sharing model isn't correct (file sharing violation)
					if (bFileExisted)
					{
						// Note that this is bad as the client cannot get the data or set the data immediately after setting it, until Config.ShareRetryWaitTime has expired
						if (Trace.IsEnabled)
						{
							string message = String.Format("OpenAnnFile: The local annotation storage file \"{0}\" can not be opened, probably due to a sharing violation", localFilename);
							Trace.Write(Config.AppName, message);
						}

						throw new AnnotException(Errors.Values.SharingError, "IOException thrown while trying to open the local file");
					}
					else throw e;
				}
			}
		}

		private void CloseAnnFile()
		{
			bool bWasNewLocalFile;

			if (annFile != null)
			{
				bWasNewLocalFile = false;

				// A zero-length file here was created by this open and never written.
				if (annFile.Handle.ToInt32() != -1) //was flushed or newly created
				{
					if (annFile.Length == 0)
						bWasNewLocalFile = true;
				}

				try
				{
					annFile.Close ();
				}
				catch (System.Exception eClose)
				{
					// This is ultra-mondo bad!
					string msg = String.Format("CloseAnnFile - Exception occurred attempting to close the annotation file: {0}", eClose.Message);
					// A failed close is only traced, never rethrown, so annFile is still reset
					// below.
					Trace.Write(msg);
				}

				// Deleting it keeps an edit open without a save from leaving an empty file behind.
				if (bWasNewLocalFile)
				{
					File.Delete (localFilename);
				}
			}	

			annFile = null;
		}
	}
}
