using System;
using System.Data;
using System.Web;
using System.Data.Odbc;
using System.Threading;

namespace PrizmAnnotServer
{
	/// <summary>
	/// Keeps one row per image path, file and page number; column index 3 holds the annotation XML.
	/// </summary>
	public class DatabaseStore : PersistentStore
	{
		// The tables we'll need for accessing the data
		private const string		c_Table = "Table";
		private const string		c_AnnTableName = "Annotations";
		private const int			RetryConnectionLimit = 5;
		/// <summary>
		/// Shared by the recursive retries of both methods; each retry increments it and its
		/// finally decrements it, so it is back to zero after a call.
		/// </summary>
		private int					RetryConnectionCount = 0;

		// Which row (and column) we're editing
		string                  	imagePath = null;
		string						imageFile = null;

		// An odbc database instance
		OdbcConnection			 	oConnection = null;

		// Administrative objects associated with the database
		OdbcDataAdapter			 	da = null;
		DataSet						ds = null;

		public DatabaseStore(TraceContext traceInst, string path, int page, HttpApplicationState httpAppStateInst):base(traceInst, path, page, httpAppStateInst)
		{
			// Split once here; SelectRecord uses imagePath and imageFile as query keys.
			SeparatePath(srcImagePath);
		}

		public void Dispose()
		{
			Close();
		}

		public override string GetAnnotData()
		{
			string value = "";
			bExistingAnnotations = true;

			if (Trace.IsEnabled)
			{
				string message = String.Format("Retrieving annotations for \"{0}\", Page {1} from database", srcImagePath, pageNum);
				Trace.Write(Config.AppName, message);
			}

			try
			{
				SelectRecord();

				if (ds.Tables[c_Table].Rows.Count > 0) 
				{
					// Get the annotation data
					value = (string)ds.Tables[c_Table].Rows[0].ItemArray[3];
				}
				else
				{
					value = GetEmptyAnnotData();
				}
			}
			catch (OdbcException)
			{
				// try again, this exception will be thrown if the MDB file is locked by another process

				try
				{
					// increment the retry counter
					if (RetryConnectionCount++ > RetryConnectionLimit)
					{
						throw;
					}

					// Close our connection and hibernate for a while before recalling ourselves
					Close();
					Thread.Sleep(Config.ShareRetryWaitTime);

					value = GetAnnotData();
				}
				catch 
				{
					throw;
				}
				finally 
				{
					// decrement the retry counter
					RetryConnectionCount--;
				}
			}
			catch
			{
				throw;
			}

			return value;
		}

		public override void SaveAnnotData(string data)
		{
			try
			{
				// Retrieve any existing data
				SelectRecord();

				// update/add the annotation data
				try 
				{
					if (ds.Tables[c_Table].Rows.Count > 0) 
					{
						// Update the annotation data in the annotation column
						ds.Tables[c_Table].Rows[0][3] = data;
						ds.Tables[c_Table].Rows[0].EndEdit();
					}
					else
					{
						// Insert a row into the table
						object[] o = new object[4]; 
						o[0] = imagePath;
						o[1] = imageFile;
						o[2] = pageNum;
						o[3] = data;

						ds.Tables[c_Table].Rows.Add(o);
					}
					// Uses the insert and update commands generated by the command builder made in
					// SelectRecord.
					da.Update(ds);
				}
				catch (System.Data.DBConcurrencyException)
				{
					// Drops the pending change so Close does not try to write it again through
					// da.Update.
					ds.RejectChanges();
					throw new AnnotException(Errors.Values.SharingError, "DBConcurrencyException thrown while updating table row");
				}
				catch (OdbcException)
				{
					// try again, this exception will be thrown if the MDB file is locked by another process
					ds.RejectChanges();

					try
					{
						// increment the retry counter
						if (RetryConnectionCount++ > RetryConnectionLimit)
							throw;
							
						// Close our connection and hibernate for a while before recalling ourselves
						Close();
						Thread.Sleep(Config.ShareRetryWaitTime);

						SaveAnnotData(data);
					}
					catch 
					{
						throw;
					}
					finally 
					{
						// decrement the retry counter
						RetryConnectionCount--;
					}
				}
			}
			catch
			{
				throw;
			}
		}

		private void SeparatePath(string inPath)
		{
			string workPath;

			// Remove the protocol, domain, and port specification from the URL if any (http://www.drarivan.com:80/path/file.ext -> /path/file.ext)
			int pos = inPath.IndexOf("://");

			// We have an URL
			if (pos >= 0)
			{
				pos = inPath.IndexOf("/", pos+3);

				if (pos > 0)
				{
					// If we have a port number then look for the beginning of the URL
					workPath = inPath.Substring(pos);
				}
				else throw new AnnotException(Errors.Values.BadParameterURL, "The image URL does not appear to be a properly formed");
			}
			else workPath = inPath;

			// Find the last slash => between the path and file
			pos = workPath.LastIndexOf('/');

			// We have a path
			if (pos > 0)
			{
				imagePath		= workPath.Substring(0, pos);
				imageFile		= workPath.Substring(pos+1);
			}
			else // Everyting is the file name => I realize this is a huge assumption
			{
				imagePath		= "_empty_";
				imageFile		= workPath;
			}
		}

		private void SelectRecord()
		{
			// Runs once per connection; later calls reuse the filled DataSet until Close nulls
			// oConnection.
			if (oConnection == null)
			{
				oConnection = new OdbcConnection(Config.DatabaseConnection);
				oConnection.Open();

				// ODBC parameters are positional, so the three AddWithValue calls must stay in the
				// order of the ? markers.
				string selectSql = "select * from Annotations where ImagePath = ? and ImageFile = ? and PageNumber = ?";
				OdbcCommand selectCommand = new OdbcCommand(selectSql, oConnection);
				selectCommand.Parameters.AddWithValue("@ImagePath", imagePath);
				selectCommand.Parameters.AddWithValue("@ImageFile", imageFile);
				selectCommand.Parameters.AddWithValue("@PageNumber", pageNum);
				da		= new OdbcDataAdapter(selectCommand);
				ds		= new DataSet();

				OdbcCommandBuilder	ocb;
				// Creating the builder attaches it to da, which lets da.Update generate insert and
				// update commands.
				ocb		= new OdbcCommandBuilder(da);
			
				// get the annotation data
				da.Fill(ds);
			
				// do we need to edit the code here
				if (bOpenEdit)
				{
					// set as editable
					if (ds.Tables[c_Table].Rows.Count > 0)
						ds.Tables[c_Table].Rows[0].BeginEdit();
				}
			}
		}

		/// <summary>
		/// Writes any pending DataSet changes before disposing, so an edit not yet saved is flushed
		/// here.
		/// </summary>
		public void Close()
		{
			if ((da != null) && (ds != null))
			{
				// Only update if we changed something
				if (ds.HasChanges())
					da.Update(ds);
			}
			
			if (ds != null)
			{
				ds.Dispose();
			}
			
			ds = null;
		
			if (da != null)
				da.Dispose();
	
			da = null;

			if (oConnection != null)
				oConnection.Close();

			oConnection = null;
		}
	}
}
