using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace WebDedip_vASP
{
	/// <summary>
	/// Stores file rows in the database and file contents in XML data files under
	/// Global.DedipServerPath.
	/// </summary>
	public sealed class DedipFileManager
	{
		private static readonly DedipFileManager instance = new DedipFileManager();

		// Explicit static constructor to tell C# compiler
		// not to mark type as beforefieldinit
		static DedipFileManager(){}
		private DedipFileManager(){}
		public static DedipFileManager GetInstance() { return instance; }

		/// <summary>
		/// Adds the file's row to the database (InsertFile, under the app's or proc's id) and its content to
		/// the data file's DataSet ds. False when the file already exists (then nothing is added).
		/// </summary>
		public static bool SaveFile(int id, DataSet ds, string fileName, string contentType, string fileType, byte[] fileContent)
		{
			int newFileId = -1;

			using (SqlConnection con = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
			{
				using (SqlCommand cmd = new SqlCommand("InsertFile", con))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
					cmd.Parameters.Add("@fileName", SqlDbType.VarChar, 50).Value = fileName;
					cmd.Parameters.Add("@contentType", SqlDbType.VarChar, 30).Value = contentType;
					cmd.Parameters.Add("@fileType", SqlDbType.VarChar, 10).Value = fileType;
					// The size is the content's length in bytes.
					cmd.Parameters.Add("@fileSize", SqlDbType.Int).Value = fileContent.Length;
					cmd.Parameters.Add("@insertedFileId", SqlDbType.Int).Direction = ParameterDirection.Output;

					con.Open();
					cmd.ExecuteNonQuery();
					// The procedure must always set this output. -1 means a file with that name
					// already exists.
					newFileId = (int)cmd.Parameters["@insertedFileId"].Value;
				}
			}

			if (newFileId == -1)
				return false;

			// The DataSet's first table must have File_Id and FileContent columns. Writing the
			// DataSet back to disk is left to the caller.
			DataRow newRow = ds.Tables[0].NewRow();
			newRow["File_Id"] = newFileId;
			newRow["FileContent"] = fileContent;
			ds.Tables[0].Rows.Add(newRow);
			return true;
		}

		/// <summary>
		/// The content of file fileId, read from its data file dsName (e.g. InputFiles.data), or null
		/// when that data file does not hold it.
		/// </summary>
		public static byte[] DownloadFile(int ownerId, int appId, int procId, string dsName, int fileId)
		{
			DataSet ds = new DataSet();
			// Reads the whole data file on every call. A missing file throws rather than returning
			// null.
			ds.ReadXml(GetDataFilePath(ownerId, appId, procId, dsName), XmlReadMode.ReadSchema);
			// The filter is built from an int, so no quoting is needed.
			DataRow[] rows = ds.Tables[0].Select("File_Id = " + fileId);
			return (rows.Length == 0) ? null : (byte[]) rows[0]["FileContent"];
		}

		/// <summary>
		/// Removes file fileId from the database and from its data file dsName. False when that data
		/// file does not hold it (then nothing is removed).
		/// </summary>
		public static bool DeleteFile(int ownerId, int appId, int procId, string dsName, int fileId)
		{
			string pathFile = GetDataFilePath(ownerId, appId, procId, dsName);
			DataSet ds = new DataSet();
			ds.ReadXml(pathFile, XmlReadMode.ReadSchema);
			DataRow[] rows = ds.Tables[0].Select("File_Id = " + fileId);
			if (rows.Length == 0)
				return false;

			using (SqlConnection con = new SqlConnection(ConfigurationSettings.AppSettings["DedipDbCon"]))
			{
				using (SqlCommand cmd = new SqlCommand("DelFile", con))
				{
					cmd.CommandType = CommandType.StoredProcedure;

					cmd.Parameters.Add("@fileId", SqlDbType.Int).Value = fileId;

					con.Open();
					// The database row is removed before the data file is rewritten. A failure
					// when writing leaves the content in the file with no database row.
					cmd.ExecuteNonQuery();
				}
			}

			rows[0].Delete();
			// AcceptChanges drops the deleted row, so WriteXml writes only the rows that remain.
			ds.Tables[0].AcceptChanges();
			// The schema is written with the data so later ReadSchema loads keep FileContent as a
			// byte array.
			ds.WriteXml(pathFile, XmlWriteMode.WriteSchema);
			return true;
		}

		// An app's own (input) files are in its folder (procId -1), a proc's in its Processes folder
		private static string GetDataFilePath(int ownerId, int appId, int procId, string dsName)
		{
			// E.g. owner 3, app 12, proc -1 and "InputFiles.data" give
			// <server>\3\12\InputFiles.data. Proc 7 gives
			// <server>\3\12\Processes\7\InputFiles.data.
			return Global.DedipServerPath + "\\" + ownerId + "\\" + appId +
				((procId == -1) ? "" : "\\Processes\\" + procId) + "\\" + dsName;
		}
	}
}
