/*
 * Accepts a posted project thumbnail, stores it and records its location against the user project,
 * answering every request with a result-code XML body. Page_Load first runs IsValidPostFormat,
 * which fills the shared fields (client, project, installation, owner, token, file type, sc flag).
 * It then settles the owner, saves the posted fileChunk to a local cache path from
 * GetUploadFilename, and hashes it. When S3 is enabled, the file is pushed to a bucket with
 * retries and the local copy is deleted. The database is updated only if the computed MD5 matches
 * the posted hash, and the finally block always writes whatever resultXML holds.
 */
namespace Server
{
	using System;
	using System.IO;
	using System.ComponentModel;
	using System.Data.SqlClient;
	using System.Drawing.Imaging;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using System.Web.UI.HtmlControls;
	using System.Diagnostics;
	using System.Runtime.InteropServices;
	using System.Linq;

	using VellevanX.Core;
	using VellevanX.Core.Objects;
	using VellevanX.Core.DataAccessServices;
	using VellevanX.Core.Logger;
	using VellevanX.Core.Utility;
	using Affirma.ThreeSharp.Wrapper;

	/// <summary>
	///		Receives a project thumbnail upload.
	/// </summary>
	public class UserProjectThumbnailUpload : System.Web.UI.Page
	{
		//--------------------------------------------------------------------------------


		//--------------------------------------------------------------------------------
		/*Access to the QueryPerformanceCounter function in kernel32.dll*/
		[DllImport("Kernel32.dll")]
		public static extern void QueryPerformanceCounter(ref long ticks);

		//--------------------------------------------------------------------------------
		//	Event handlers.
		//--------------------------------------------------------------------------------
		#region Event Handlers


		//--------------------------------------------------------------------------------
		//	Page_Load
		//--------------------------------------------------------------------------------
		/// <summary> 
		///		Page Load event handler.
		/// </summary>
		///	<param name="sender"></param>
		///	<param name="e"></param>
		/// <returns>
		///		void
		/// </returns>
		//--------------------------------------------------------------------------------
		protected void Page_Load(object sender, System.EventArgs e)
		{
			// start and end are raw performance-counter ticks; their difference is reported as
			// response time only on the success path.
			long start = 0;
			long end = 0;
			Response.ContentType = @"text/xml";

			// Every early return below still passes through finally, which writes resultXML, so
			// setting resultXML before returning is how each failure reaches the client.
			try
			{
				QueryPerformanceCounter(ref start);
				
				// Monitoring..
				MonitoringClass mc = new MonitoringClass();
				mc.ProjectThumbnailUploadCall();

				// IsValidPostFormat fills the private fields this method relies on; any more
				// specific code it sets itself is replaced here by the invalid-post-format code.
				if (!this.IsValidPostFormat())
				{
					this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnCodeInvalidPostFormat);
					return;
				}
				
				// Either a clientID was passed in from the SC upload or there was an accountToken (Editor)
				// We need to find a real ownerID (SC client other wise the tempAccountID is passed in that
				// needs to be deleted on merge; a numeric project must be that owner's too.
				DALUserProject dalUserProject = new DALUserProject();
				// _ownerID is non-empty here only when IsValidPostFormat accepted a tempAccountID
				// because the token did not decrypt; otherwise the token is present and its
				// accountID becomes the owner. The owner must be settled before GetUploadFilename,
				// which uses it in the cache path.
				_ownerID = (_ownerID == string.Empty) ? accountTokenUnEncrypted.token.accountID : _ownerID;

				// _projectID is above zero only when the projectID parameter parsed as a number; a
				// GUID projectID leaves it at -1, skips this ownership lookup and is used as
				// given.
				if (_projectID > 0)
				{
					String projectGUID = String.Empty;
					// GetUserProjectOwner receives the current owner and may overwrite _ownerID
					// and projectGUID through its ref parameters; a false result ends the request
					// with the unknown code.
					if (!dalUserProject.GetUserProjectOwner(_projectID, _ownerID, ref _ownerID, ref projectGUID))
					{
						this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnCodeUnknown);
						return;
					}
					// The Guid constructor throws on a malformed string, which the outer catch
					// turns into the unknown code.
					_projectGUID = new Guid(projectGUID);
				}

				// Get the file from the message.	
				string fileName = this.GetUploadFilename();
				// The upload must arrive as a posted file named fileChunk; without it the request
				// ends with the unknown code.
				HttpPostedFile fileChunk = Request.Files["fileChunk"];
				if (fileChunk != null)
				{
					// Saved before hashing because the hash is computed from the file on disk.
					fileChunk.SaveAs(fileName);

					HashHelper hashHelper = new HashHelper();
					byte[] hash = hashHelper.GetMD5HashFromFile(fileName);
					// Both sides are upper-cased so a lower-case hex hash from the client still
					// matches.
					string cHash = hashHelper.ConvertMD5ToString(hash).ToUpper();
					// When no fileHash is posted, the computed hash is used, so the comparison
					// further down always succeeds.
					this._fileHash = string.IsNullOrEmpty(Request["fileHash"]) ? cHash : Request["fileHash"].ToUpper();

					if (bool.Parse(Pilot.Access["useS3"]))
					{
						// clientID in format N is 32 hex digits without hyphens. The project GUID
						// is empty here only when projectID parsed as a number not above zero; in
						// that case a fresh GUID is generated for the path on each upload.
						string path = DALUserProject.GetProjectPageThumbnailPath(this._clientID.ToString("N"), (_projectGUID == System.Guid.Empty) ? Guid.NewGuid() : _projectGUID, _ownerID, _isSC);
						
						int retryWriteCount = 0;
						const int MaxRetryWriteCount = 5;
						bool complete = false;
										
						// Up to five attempts; only a ThreeSharpException is retried, with a 100
						// ms pause between attempts, and the fifth failure is rethrown wrapped to
						// the outer catch.
						while(retryWriteCount < MaxRetryWriteCount && !complete)
						{
							string accessKeyID = "";
							string accessSecretKey = "";
							string bucketName = "";

							try
							{
								// Single throws unless exactly one cached bucket matches both the
								// organization and the flags. That exception is not a
								// ThreeSharpException, so it skips the retries and goes straight
								// to the outer catch.
								var bucket = Core.Helpers.ServerDataCache.Instance.VellevanS3Bucket.Single(x => x.Value.organization == "YB" && x.Value.flags == Core.Helpers.VellevanS3BucketFlags.GlobalDirectoryRead);
								accessKeyID = bucket.Value.accessKeyID;
								accessSecretKey = bucket.Value.accessSecretKey;
								bucketName = bucket.Value.name;
							
								ThreeSharpWrapper s3Wrapper = new ThreeSharpWrapper(accessKeyID, accessSecretKey);
								// The MD5 computed above is passed to the upload along with the
								// local file.
								s3Wrapper.AddFileObject(bucketName, path, fileName, false, hash, 1);

								complete = true;
							}
							catch (Affirma.ThreeSharp.ThreeSharpException ex)
							{
								retryWriteCount++;

								if (retryWriteCount < MaxRetryWriteCount)
								{
									System.Threading.Thread.Sleep(100);
								}
								else
								{
									throw new Exception("Unable to upload project thumbnail. Filename=[" + fileName + "] Bucket=[" + bucketName + "] Access Key=[" + accessKeyID + "]", ex);
								}
							}
						}

						// Removed uploaded local file..
						File.Delete(fileName);

						// The local file is deleted only after a successful upload, because a
						// final failure throws out of the loop. From here on, fileName holds the
						// bucket key path, and that is what gets stored after the public images
						// bucket prefix.
						fileName = path;
					}

					// Check MD5 hashes
					if (cHash == this._fileHash)
					{
						// The comparison runs after any S3 upload, so a mismatch only skips this
						// database update. Without S3, the stored value is the bucket prefix
						// joined to the full local cache path.
						dalUserProject.UpdateUserProjectThumbnail(this._projectID, Pilot.Access["publicImagesBucket"] + "/" + fileName, this._isSC);

						// Monitoring..
						mc.ProjectThumbnailUploadSuccessCall();
						QueryPerformanceCounter(ref end);
						// Measured from the first counter read, so it covers validation, saving,
						// hashing and any upload.
						mc.ProjectThumbnailUploadResponseTime(end - start);

						this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnCodeSuccess);
					}
					else
					{
						VellevanX.Core.Logger.Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "UserProjectThumbnailUpload: Hash file mismatch. Calculated: <" + cHash + "> Received: <" + this._fileHash + ">", EventLogEntryType.Warning, (int)VellevanX.Core.Logger.Events.AttentionRequired, (short)Category.None);
						this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnCodeMD5ValidationFailure);
					}
				}
				else
				{
					this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnCodeUnknown);
				}
			}
			catch (Exception ex)
			{
				// Logging failures are swallowed so the finally block can still write a response;
				// if logging throws, resultXML keeps whatever it held before.
				try
				{
					VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)VellevanX.Core.Logger.Events.AttentionRequired, (short)Category.None);
					this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnCodeUnknown);
				}
				catch
				{
				}
			}
			finally
			{
				// Clear discards any page output already buffered, so the body is exactly
				// resultXML; an empty resultXML gives an empty body.
				Response.Clear();
				Response.ContentType = @"text/xml";
				Response.Write(resultXML);
				Response.End();
			}
		} //Page_Load


		#endregion

		//--------------------------------------------------------------------------------
		//	Private methods.
		//--------------------------------------------------------------------------------
		#region Private Methods


		//--------------------------------------------------------------------------------
		//	IsValidPostFormat
		//--------------------------------------------------------------------------------
		/// <summary> 
		///		Checks message format.
		/// </summary>
		/// <returns>
		///		bool
		/// </returns>
		//--------------------------------------------------------------------------------
		private bool IsValidPostFormat()
		{
			// Returns false on the first missing or malformed parameter; a malformed GUID throws
			// into the catch below, which logs and returns false without setting resultXML.
			try
			{
				string param = string.Empty;

				// clientID
				param = Request.Params["clientID"];
				if (param == null || param == string.Empty)
				{
					this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnCodeBadRequestClientID);
					return false;
				}
				this._clientID = new Guid(Request.Params["clientID"]);

				// Project ID
				param = Request.Params["projectID"];
				if (param == null || param == string.Empty)
				{
					this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnCodeProjectNumberMissing);
					return false;
				}

				try
				{
					// A numeric projectID such as 42 sets _projectID; anything long.Parse rejects
					// is retried as a GUID, and if that also fails the outer catch returns false.
					this._projectID = long.Parse(Request.Params["projectID"]);
				}
				catch (Exception)
				{
					this._projectGUID = new Guid(Request.Params["projectID"]);
				}

				param = Request.Params["installationID"];
				if (param == null || param == string.Empty)
				{
					this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnCodeInstallationIDMissing);
					return false;
				}

				try
				{
					// An installationID that is present but not a GUID falls back to the
					// configured installation ID instead of failing.
					this._installationID = new Guid(Request.Params["installationID"]);
				}
				catch
				{
					this._installationID = new Guid(Pilot.Access["vellevanInstallationID"]);
				}

				// Account token, for checking validity of ownerID and for setting user path in S3 of the page thumbnail
				string accountToken = null;
				// token takes precedence over tokenData.
				if (!string.IsNullOrEmpty(Request["token"]))
				{
					accountToken = Request["token"];
				}
				else
				{
					accountToken = Request["tokenData"];
				}
				this.accountTokenUnEncrypted = Account.GetDecryptedToken(accountToken);

				if (this.accountTokenUnEncrypted == null)
				{
					// Without a decrypted token, the request may still proceed under
					// tempAccountID, but only when it is non-empty and GetAccountByID returns
					// false for it; the accepted value becomes the owner directly.
					if (!string.IsNullOrEmpty(Request["tempAccountID"]) && !new Account().GetAccountByID(Request["tempAccountID"]))
					{
						_ownerID = Request["tempAccountID"];
					}
					else
					{
						this.resultXML = ReturnCodesHelper.BuildResultXML(ReturnCodes.ReturnCodeInvalidToken);
						return false;
					}
				}

				if (!string.IsNullOrEmpty(Request["filetype"]))
				{
					int fileType;
					// TryParse leaves 0 on failure, so a non-numeric filetype becomes
					// (FileTypes)0, the same as when the parameter is absent.
					int.TryParse(Request["filetype"], out fileType);
					this._fileType = (FileTypes)fileType;
				}

				// A missing or non-boolean sc value leaves _isSC false.
				if (!bool.TryParse(Request.Params["sc"], out this._isSC))
				{
					this._isSC = false;
				}

				return true;
			}
			catch (Exception ex)
			{
				try
				{
					VellevanX.Core.Logger.Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)VellevanX.Core.Logger.Events.AttentionRequired, (short)Category.None);
				}
				catch
				{
				}
				return false;
			}
		} //IsValidPostFormat


		//--------------------------------------------------------------------------------
		//	GetUploadFilename
		//--------------------------------------------------------------------------------
		/// <summary> 
		///		Builds the filename to save the file to.
		/// </summary>
		/// <returns>
		///		string
		/// </returns>
		//--------------------------------------------------------------------------------
		private string GetUploadFilename()
		{
			string globalCacheDirectory = Pilot.Access["globalCacheDirectory"];
			string fullPath = string.Empty;
			string filePath = string.Empty;
			// GetFilePath returns both the directory and the full file path. It depends on client
			// ID, file type, installation ID and owner, so this must run after IsValidPostFormat
			// and the owner resolution in Page_Load.
			FilesHelper.GetFilePath(globalCacheDirectory, this._clientID.ToString("N"), this._fileType, this._installationID, this._ownerID, out filePath, out fullPath);
			if (!Directory.Exists(filePath))
			{
				// Created on demand so SaveAs has a directory to write into.
				Directory.CreateDirectory(filePath);
			}

			return fullPath;
		} //GetUploadFilename


		//--------------------------------------------------------------------------------
		//	GetS3Path
		//--------------------------------------------------------------------------------
		/// <summary> 
		///		Builds the S3 path for the upload.
		/// </summary>
		/// <returns>
		///		string
		/// </returns>
		//--------------------------------------------------------------------------------
		private string GetS3Path()
		{
			string directory = string.Empty;
			// Always uses FileTypes.Project regardless of _fileType, and dereferences the token,
			// so it needs a decrypted token rather than the tempAccountID route.
			return FilesHelper.GetS3Path(Pilot.Access["uploadPrefix"], this._clientID.ToString("N"), FileTypes.Project, this._installationID, this.accountTokenUnEncrypted.token.accountID);
		}


		#endregion


		#region Web Form Designer generated code

		#endregion

		//--------------------------------------------------------------------------------
		//	OnInit
		//--------------------------------------------------------------------------------
		/// <summary> 
		///		Init event handler.
		/// </summary>
		///	<param name="e"></param>
		/// <returns>
		///		void
		/// </returns>
		//--------------------------------------------------------------------------------
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			this.InitializeComponent();
			base.OnInit(e);
		}
		
		//--------------------------------------------------------------------------------
		//	InitializeComponent
		//--------------------------------------------------------------------------------
		/// <summary> 
		///		Designer support.  
		/// </summary>
		/// <returns>
		///		void
		/// </returns>
		//--------------------------------------------------------------------------------
		private void InitializeComponent()
		{    

		}
		
		//--------------------------------------------------------------------------------
		//	Private Members
		//--------------------------------------------------------------------------------
		#region Private Members

		private AccountToken accountTokenUnEncrypted;
		private bool _isSC;
		private FileTypes _fileType;
		/// <summary>
		/// -1 means no numeric project ID; Page_Load does the ownership lookup only when this is
		/// above zero.
		/// </summary>
		private long _projectID = -1;
		/// <summary>
		/// Empty until set from tempAccountID, the token or the ownership lookup; Page_Load treats
		/// empty as "use the token's account".
		/// </summary>
		private string _ownerID = string.Empty;
		/// <summary>
		/// Empty unless projectID was a GUID or the ownership lookup supplied one.
		/// </summary>
		private System.Guid _projectGUID = Guid.Empty;

		private System.Guid _clientID = Guid.Empty;
		/// <summary>
		/// Upper-case hex MD5 to compare against; defaults to the computed hash when none is
		/// posted.
		/// </summary>
		private string _fileHash = string.Empty;
		private System.Guid _installationID = Guid.Empty;
		/// <summary>
		/// Body written by Page_Load's finally block.
		/// </summary>
		private string resultXML = string.Empty;
		#endregion
	}
}
