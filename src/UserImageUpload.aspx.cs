#define DO_TIMINGS

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Threading.Tasks;

using ExifReader;
using VellevanX.Core;
using VellevanX.Core.Logger;
using VellevanX.Core.Objects;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.DBContext;
using VellevanX.Core.Utility;
using VellevanX.Core.Helpers;
using ImageUtil = Core.Helpers.ImageUtil;


/// <summary>
/// This pages serves as a generic file receiver for all upload routines
/// </summary>
public class UserImageUpload : System.Web.UI.Page
{
	private string _token = "";
	private string _originalClientID = string.Empty;
	private Guid _clientID = Guid.Empty;
	private long _projectID = -1;
	private string _fileHash = string.Empty;
	private string _thirdPartyUploadEmailAddress;
	private long? _thirdPartyUploadProjectPK;
	private FileTypes _fileType = FileTypes.JPEG;
	private int _fileQuality = 0;
	private int _fileSize = 0;
	private int _imageType = 0;
	private AccountToken accountTokenUnEncrypted;
	private bool _isPublic = false;
	private bool _doCreateCopies = false;
	private string _ownerID;
	private Guid _installationID = Guid.Empty;
	private bool _sendChangesets = false;
	private string resultXML = string.Empty;
	private string resultJSON = string.Empty;
	private string _portraitID;
	private string _portraitImageID;
	private string sectionID;
	private string nodeID;
	private string _tags;
	private string _csDateTaken;
	private string _csDateLastModified;
	private string _csFilename;
	private bool isYBUpload = true;

	private ReturnCodes _returnCode = ReturnCodes.UNKNOWN_ERROR;

	// Images larger than this will be restricted in size.
	private const int MAX_IMAGE_DIMENSION = 3600;

	// Image dimensions larger than this will be resized.
	private const int MAX_IMAGE_DIMENSIONS = 7200;

	// Image dimensions larger than this will be resized.
	private const int MAX_IMAGE_PIXELS = 7200;

	private ArrayList filesToDelete = new ArrayList();

	[DllImport("Kernel32.dll", EntryPoint = "QueryPerformanceCounter")]
	public static extern void QueryPerformanceCounter(ref long ticks);

	[System.Runtime.InteropServices.DllImport("kernel32.dll")]
	public static extern int GetTickCount();


	protected void Page_Load(object sender, System.EventArgs e)
	{
		this.RegisterAsyncTask(AsyncPageTask.Create(this.ProcessUploadAsync));
	}

	private async Task ProcessUploadAsync()
	{
		long start = 0, stop = 0;
		string exifJson = string.Empty;
		string exif = string.Empty;
		Response.ContentType = "text/xml";
		string qaTest = Request.Params["qaTest"] != null ?
		  Request.Params["qaTest"] : "0";

		try
		{
			QueryPerformanceCounter(ref start);
			var monitor = new MonitoringClass();
			monitor.ImageUploadCall();

#if DO_TIMINGS
			int T0 = GetTickCount();
#endif
			if (IsValidPostFormat())
			{
				DALUserProject dalUserProject = new DALUserProject();

				_ownerID = _ownerID ?? accountTokenUnEncrypted.token.accountID;

				//This is a child photo uploaded from the web interface
				if (_projectID > 0)
				{
					string projectGUID = string.Empty;
					if (!dalUserProject.GetUserProjectOwner(_projectID, _ownerID, ref _ownerID, ref projectGUID))
					{
						SetResult(ReturnCodes.UNKNOWN_ERROR);
						return;
					}
				}

				//Get the posted file
				HttpPostedFile postedFile = Request.Files["fileChunk"];
				if (postedFile == null)
				{
					SetResult(ReturnCodes.FILE_EMPTY);
					return;
				}

				string fullFilePath = GetUploadFilename();

				UploadedObject? thumbUploadedObject = null;
				string thumbnailPath = null;
				UploadedObject? uploadedObject = null;
				Nullable<int> thumbFilesize = null;

				string mSizeImagePath = null;
				UploadedObject? mSizeUploadedObject = null;
				Nullable<int> mSizeFilesize = null;

				string largeImagePath = null;
				UploadedObject? largeUploadedObject = null;
				Nullable<int> largeFilesize = null;

				string xlImageExif = "";

				bool isJPEG = (_fileType == FileTypes.JPEG);
				// Picasa Web Albums sends everything as a jpg, but doesn't change the extension.
				//  Discard the extension and replace it with the file format.
				if (_fileType == FileTypes.TIFF)
				{
					try
					{
						// save the tif and then convert to jpg
						postedFile.SaveAs(fullFilePath);
						filesToDelete.Add(fullFilePath);
						using (ImageMagick.MagickImage tifImg = new ImageMagick.MagickImage(fullFilePath))
						{
							tifImg.Format = ImageMagick.MagickFormat.Jpeg;
							fullFilePath = Path.Combine(Path.GetDirectoryName(fullFilePath), Path.GetFileNameWithoutExtension(fullFilePath) + ".jpg");
							tifImg.Write(fullFilePath);
						}
						using (System.Drawing.Image img = System.Drawing.Image.FromFile(fullFilePath))
						{
							System.Drawing.Size sizeBeforeImageResize = new System.Drawing.Size(img.Width, img.Height);
						}
						FileInfo tiffFileInfo = new FileInfo(fullFilePath);
						_fileSize = (int)tiffFileInfo.Length;
						_fileType = FileTypes.JPEG;
						isJPEG = true;
					}
					catch (Exception te)
					{
						_returnCode = ReturnCodes.IMAGE_PROCESSING_FAILED;
						throw te;
					}
				}
				else
				{
					//Retrieve image from memory, file size, and type
					using (System.Drawing.Image img = System.Drawing.Image.FromStream(postedFile.InputStream))
					{
						bool isPngFormat = img.RawFormat.Guid.Equals(System.Drawing.Imaging.ImageFormat.Png.Guid);
						string currentFileExtension = Path.GetExtension(fullFilePath).ToLower();
						if (isPngFormat && currentFileExtension != ".png")
						{
							fullFilePath = fullFilePath.Replace(currentFileExtension, ".png");
							_fileType = FileTypes.PNG;
							isJPEG = false;
						}

						if (isJPEG && ImageUtil.IsTiff(postedFile.InputStream))
						{
							using (System.Drawing.Image fromTiffImage = ImageUtil.ResizeImage(img, new Size(img.Width, img.Height), true, false))
							{
								fullFilePath = fullFilePath.Replace(currentFileExtension, "_fromTiff" + currentFileExtension);
								fromTiffImage.Save(fullFilePath);
							}
						}

						System.Drawing.Size sizeBeforeImageResize = new System.Drawing.Size(img.Width, img.Height);
					}
					_fileSize = postedFile.ContentLength;
				}

				if (!File.Exists(fullFilePath))
				{
					postedFile.SaveAs(fullFilePath);
				}
				filesToDelete.Add(fullFilePath);

				if (bool.Parse(Pilot.Access["ApplyIMColorProfile"]))
				{
					if (isJPEG)
					{
						try
						{
							using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(fullFilePath))
							{
								var propItems = bmp.PropertyItems;
							}
							using (Aurigma.GraphicsMill.Bitmap largeInputImage = new Aurigma.GraphicsMill.Bitmap(fullFilePath))
							{
								if (largeInputImage != null)
								{
									// Check the AG color profile instead
									if (largeInputImage.ColorProfile == null ||
									   largeInputImage.ColorProfile.Description == null ||
									   !largeInputImage.ColorProfile.Description.Contains("sRGB"))
									{
										// save as sRGB colors
										String sRGBFilename = fullFilePath.Replace(".jpg", "_sRGB.jpg");

										if (largeInputImage.ColorProfile != null)
										{
											if (largeInputImage.ColorProfile.ColorSpace == Aurigma.GraphicsMill.ColorSpace.Rgb)
												largeInputImage.ColorProfile = Aurigma.GraphicsMill.ColorProfile.FromSrgb();
										}

										largeInputImage.ColorManagement.DestinationProfile = Aurigma.GraphicsMill.ColorProfile.FromSrgb();
										largeInputImage.ColorManagement.ColorManagementEngine = Aurigma.GraphicsMill.Transforms.ColorManagementEngine.LittleCms;
										largeInputImage.ColorManagement.Convert(Aurigma.GraphicsMill.ColorSpace.Rgb, largeInputImage.HasAlpha, largeInputImage.PixelFormat.IsExtended);

										filesToDelete.Add(sRGBFilename);
										fullFilePath = sRGBFilename;
										largeInputImage.Save(sRGBFilename);
									}
								}
							}
						}
						catch (Exception) { }
					}
				}

				AccountSource? accountSource = null;
				if (Request.UrlReferrer != null)
				{
					accountSource = new AccountSourceHelper().GetAccountSource(Request.UrlReferrer);
				}

				using (System.Drawing.Image fullImage = System.Drawing.Image.FromFile(fullFilePath))
				{
					int initialWidth = fullImage.Width;
					int initialHeight = fullImage.Height;
					int orientation = 0;

					// Read exif properties.
					using (ExifReader.ExifReader exifReader = new ExifReader.ExifReader(fullFilePath))
					{
						if (exifReader != null)
						{
							ReadOnlyCollection<ExifReader.ExifProperty> allExif = exifReader.GetExifProperties();
							xlImageExif = ExtractExifToJSON(allExif);
							var orientationTag = exifReader.GetExifProperties()
								.FirstOrDefault(ep => (int)ep.ExifTag == 0x0112);

							if (orientationTag != null)
							{
								orientation = Convert.ToInt32(orientationTag.ToString());
								int tagId = orientationTag.RawExifTagId;
							}
						}
					}

					// Use the orientation tag, if it's set
					if (!string.IsNullOrEmpty(Request["orientation"]))
					{
						orientation = int.Parse(Request["orientation"].ToString());
					}

					switch (orientation)
					{
						case 6:
						case 8:
							initialWidth = fullImage.Height;
							break;
						default:
							initialWidth = fullImage.Width;
							break;
					}

					switch (orientation)
					{
						case 6:
						case 8:
							initialHeight = fullImage.Width;
							break;
						default:
							initialHeight = fullImage.Height;
							break;
					}

					// Rotate based on exif tag metadata
					if (orientation == 3 || orientation == 6 || orientation == 8)
					{
						switch (orientation)
						{
							case 3:
								fullImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
								break;
							case 6:
								fullImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
								break;
							case 8:
								fullImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
								break;
						}

						// Rename saved jpeg to '_rotated'
						FileInfo fullFileInfo = new FileInfo(fullFilePath);
						fullFilePath = fullFilePath.Replace(fullFileInfo.Extension,
						  "_rotated" + fullFileInfo.Extension);
						fullImage.Save(fullFilePath);
						filesToDelete.Add(fullFilePath);
					}

					HashHelper hashHelper = new HashHelper();
					byte[] calculatedHash = hashHelper.GetMD5HashFromFile(fullFilePath);
					string calculatedFileHash = hashHelper.ConvertMD5ToString(calculatedHash).ToUpper();
					postedFile.InputStream.Position = 0;
					string postedFileHash = hashHelper.ComputeHash(new BinaryReader(postedFile.InputStream).ReadBytes(postedFile.ContentLength));

					// Verify the Hash of the file.
					bool fileHashVerified = false;
					if (string.IsNullOrEmpty(Request["tempAccountID"]))
					{
						using (VellevanXDataContext db = VellevanXDataContext.GetInstance())
						{
							var foundImages = from x in db.Images where x.clientID == _clientID.ToString("N") select x;
							if (foundImages.Count() > 0)
							{
								long imagePK = foundImages.ToList()[0].pk;
								fileHashVerified = true;
								var foundAccountImages = from x in db.AccountImages where x.accountID == _ownerID.Replace("-", "") && x.imagePK == imagePK select x;
								if (!foundAccountImages.Any())
								{
									if (!DALUserImage.HasImageFile(_clientID.ToString("N"), calculatedFileHash))
									{
										SetResult(ReturnCodes.INVALID_HASH_VALUE);
										return;
									}
									AccountImage accountImage = new AccountImage();
									accountImage.accountID = _ownerID.Replace("-", "");
									accountImage.imagePK = imagePK;
									db.AccountImages.InsertOnSubmit(accountImage);
									db.SubmitChanges();
								}
							}
						}
					}

					if (fileHashVerified)
					{
						//SEND DIMENSIONS BACK
						exif = string.Format("<height>{0}</height><width>{1}</width>", initialHeight, initialWidth);
						exifJson = string.Format("\"height\":{0}, \"width\":{1}", initialHeight, initialWidth);
					}
					else
					{
						if (string.IsNullOrEmpty(_fileHash))
							// Can only happen with old save databundles from the C++ client.
							_fileHash = calculatedFileHash;
						else if (_fileHash != postedFileHash)
						{
							Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0", "UserImageUpload: Hash file mismatch. Calculated: <" + postedFileHash + "> Received: <" + _fileHash + ">", System.Diagnostics.EventLogEntryType.Warning, (int)LogEvents.EXECUTION_EVENT, 0);
							SetResult(ReturnCodes.INVALID_HASH_VALUE);
							return;
						}

						if (_doCreateCopies)
						{
							ImageFormat imageFormat = ImageFormat.Jpeg;

							//Setup the file paths for all the computed thumbs
							thumbnailPath = GetUploadFilename((int)UserImage.UserImageTypes.TYPE_THUMB);
							filesToDelete.Add(thumbnailPath);

							mSizeImagePath = GetUploadFilename((int)UserImage.UserImageTypes.TYPE_preview);
							filesToDelete.Add(mSizeImagePath);

							largeImagePath = GetUploadFilename((int)UserImage.UserImageTypes.TYPE_BASE_XL_SIZE);
							filesToDelete.Add(largeImagePath);

							//Toggle this on to test that S3 upload isn't fatal if it fails
							bool doTest = qaTest == "1";

							try
							{
								if (doTest)
								{
									// Set up a Test Exception
									long.Parse("This will fail");
								}

								using (FileStream stream = new FileStream(fullFilePath, FileMode.Open, FileAccess.Read))
								{
									using (System.Drawing.Image inputImage = System.Drawing.Image.FromStream(stream, false, false))
									{
										// Find the resize dimensions
										Size imageResizeDimensions = new Size();
										imageFormat = inputImage.RawFormat;

										imageResizeDimensions = new Size(initialWidth, initialHeight);
										Size largeResizeDimensions = ImageUtil.LimitDimensions(imageResizeDimensions, MAX_IMAGE_DIMENSIONS);

										using (System.Drawing.Image largeResizedImage = ImageUtil.ResizeImage(inputImage, largeResizeDimensions, true, true))
										{
											fullFilePath = fullFilePath.Replace(string.Format(".{0}", FilesHelper.GetFileExtension(_fileType)), string.Format("_final.{0}", FilesHelper.GetFileExtension(_fileType)));
											ImageUtil.SaveImage(largeResizedImage, fullFilePath, imageFormat, 92, true);

											filesToDelete.Add(fullFilePath);
											initialHeight = largeResizedImage.Height;
											initialWidth = largeResizedImage.Width;
										}

										//Setup exif data for the response
										exif = string.Format("<height>{0}</height><width>{1}</width>", initialHeight, initialWidth);
										exifJson = string.Format("\"height\":{0}, \"width\":{1}", initialHeight, initialWidth);

										Size thumbResizeDimensions = ImageUtil.LimitDimensions(imageResizeDimensions, 150);
										using (System.Drawing.Image thumbnailResizedImage = ImageUtil.ResizeImage(inputImage, thumbResizeDimensions, true, false))
										{
											ImageUtil.SaveImage(thumbnailResizedImage, thumbnailPath, imageFormat, 90, true);
										}

										Size mSizeResizeDimensions = ImageUtil.LimitDimensions(imageResizeDimensions, 600);
										using (System.Drawing.Image mSizeResizedImage = ImageUtil.ResizeImage(inputImage, mSizeResizeDimensions, true, false))
										{
											ImageUtil.SaveImage(mSizeResizedImage, mSizeImagePath, imageFormat, 90, true);
										}

										Size largeThumbResizeDimensions = ImageUtil.LimitDimensions(imageResizeDimensions, 1200);
										using (System.Drawing.Image largeResizedImageXL = ImageUtil.ResizeImage(inputImage, largeThumbResizeDimensions, true, false))
										{
											ImageUtil.SaveImage(largeResizedImageXL, largeImagePath, imageFormat, 97, true);
										}
									}

								}
							}
							catch (System.Exception ex)
							{
								if (bool.Parse(Pilot.Access["useS3"]) && !doTest)
								{
									uploadedObject = DALUserImage.UploadImageToS3(fullFilePath, calculatedHash, _fileType, _ownerID, _clientID, _isPublic, isYBUpload, null);
								}

								_returnCode = ReturnCodes.IMAGE_PROCESSING_FAILED;
								SetResult(_returnCode);
								return;
							}

							FileInfo xlFileInfo = new FileInfo(largeImagePath);
							largeFilesize = (int)xlFileInfo.Length;
							FileInfo mSizeFileInfo = new FileInfo(mSizeImagePath);
							mSizeFilesize = (int)mSizeFileInfo.Length;
							FileInfo thumbFileInfo = new FileInfo(thumbnailPath);
							thumbFilesize = (int)thumbFileInfo.Length;
						}

#if DO_TIMINGS
						int T2 = GetTickCount();
#endif
						byte[] thumbHash = null;
						byte[] largeHash = null;
						byte[] mSizeHash = null;

						string thumbHashText = null;
						string largeHashText = null;
						string mSizeHashText = null;

#if DO_TIMINGS
						int T3 = GetTickCount();
#endif
						// Upload to S3
						if (bool.Parse(Pilot.Access["useS3"]))
						{
							uploadedObject = DALUserImage.UploadImageToS3(fullFilePath, calculatedHash, _fileType, _ownerID, _clientID, _isPublic, isYBUpload, null);

							if (_doCreateCopies)
							{
								largeHash = hashHelper.GetMD5HashFromFile(largeImagePath);
								largeHashText = hashHelper.ConvertMD5ToString(largeHash).ToUpper();

								mSizeHash = hashHelper.GetMD5HashFromFile(mSizeImagePath);
								mSizeHashText = hashHelper.ConvertMD5ToString(mSizeHash).ToUpper();

								thumbHash = hashHelper.GetMD5HashFromFile(thumbnailPath);
								thumbHashText = hashHelper.ConvertMD5ToString(thumbHash).ToUpper();

								largeUploadedObject = DALUserImage.UploadImageToS3(largeImagePath, largeHash, _fileType, _ownerID, _clientID, _isPublic, isYBUpload, (int)UserImage.UserImageTypes.TYPE_BASE_XL_SIZE);
								mSizeUploadedObject = DALUserImage.UploadImageToS3(mSizeImagePath, mSizeHash, _fileType, _ownerID, _clientID, _isPublic, isYBUpload, (int)UserImage.UserImageTypes.TYPE_preview);
								thumbUploadedObject = DALUserImage.UploadImageToS3(thumbnailPath, thumbHash, _fileType, _ownerID, _clientID, _isPublic, isYBUpload, (int)UserImage.UserImageTypes.TYPE_THUMB);
							}
						}
						else
						{
							throw new Exception("UserImageUpload only supports S3");
						}

#if DO_TIMINGS
						int T4 = GetTickCount();
#endif
						//UPDATE DATABASE
						DALUserImage userImage = new DALUserImage();
						long thumbUserImagePK = 0;
						long midUserImagePK = 0;
						long largeUserImagePK = 0;
						long xlUserImagePK = 0;

						UpdateDatabase(userImage, uploadedObject.Value.s3Path, calculatedFileHash, _fileSize, _imageType, uploadedObject.Value.bucketID, out largeUserImagePK, null, xlImageExif);

						// Create thumbnail and medium preview
						if (_doCreateCopies)
						{
							UpdateDatabase(userImage, largeUploadedObject.Value.s3Path, largeHashText, largeFilesize.Value, (int)UserImage.UserImageTypes.TYPE_BASE_XL_SIZE, largeUploadedObject.Value.bucketID, out xlUserImagePK, largeUserImagePK, "");
							UpdateDatabase(userImage, mSizeUploadedObject.Value.s3Path, mSizeHashText, mSizeFilesize.Value, (int)UserImage.UserImageTypes.TYPE_preview, mSizeUploadedObject.Value.bucketID, out midUserImagePK, largeUserImagePK, "");
							UpdateDatabase(userImage, thumbUploadedObject.Value.s3Path, thumbHashText, thumbFilesize.Value, (int)UserImage.UserImageTypes.TYPE_THUMB, thumbUploadedObject.Value.bucketID, out thumbUserImagePK, largeUserImagePK, "");
						}

						userImage.UpdateUserImageCache(new Guid(_ownerID), _originalClientID, ref _returnCode);
						if (_returnCode != ReturnCodes.OK)
							throw new Exception("Error while updating Cache. Error code: " + _returnCode.ToString());

#if DO_TIMINGS
						int T5 = GetTickCount();
#endif
						// SF monitoring service call
						monitor.ImageUploadSuccessCall();
						QueryPerformanceCounter(ref stop);
						monitor.ImageUploadResponseTime(stop - start);
					}
					// *************************
					// Output data for response
					// *************************

					if (_sendChangesets == true)
					{
						UserProject project = new UserProject();
						project.GetUserProjectByID(_projectID, null);

						bool isBackCover = Enumerable.Contains(new int[] { 40, 41, 42, 43, 44, 45 }, project.ProductSubTypePK);

						List<object> changesets = new List<object>();
						bool isPortraitImage = !string.IsNullOrWhiteSpace(_portraitID);
						object addImageREQ = ProjectCache.GetChangesetAddImage(_originalClientID, _csFilename,
						  initialWidth, initialHeight, _csDateTaken, _csDateLastModified, _tags, isPortraitImage ? "p" : "n");
						changesets.Add(addImageREQ);

						if (isPortraitImage)
						{
							object updatePersonPhotoREQ = ProjectCache.GetChangesetUpdatePersonPhoto(_portraitID, _portraitImageID);

							changesets.Add(updatePersonPhotoREQ);
						}
						else
						{
							object addImageRefREQ = ProjectCache.GetChangesetAddImageRef(_originalClientID, sectionID, nodeID);

							changesets.Add(addImageRefREQ);
						}

						if (isBackCover)
						{
							object addPrintPageREQ = ProjectCache.GetChangesetAddPrintPage(_originalClientID);

							changesets.Add(addPrintPageREQ);
						}

						resultJSON = await ProjectCache.SendChangesets(_projectID, changesets.ToArray(), _token);
					}
					else
					{
						string specialData = string.Empty;

						specialData = exif = (exif + "<exif>" + xlImageExif + "</exif>");
						SetResult(ReturnCodes.OK, specialData);
					}
				}
			}
		}
		catch (Exception ex)
		{
			//Failed
			try
			{
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", "accountID " + accountTokenUnEncrypted.token.accountID + " email " + accountTokenUnEncrypted.token.email, ex);
				SetResult(_returnCode == ReturnCodes.IMAGE_PROCESSING_FAILED ? _returnCode : ReturnCodes.UNKNOWN_ERROR);
			}
			catch { }
		}
		finally
		{
			foreach (string file in filesToDelete)
			{
				try
				{
					if (File.Exists(file))
					{
						File.Delete(file);
					}
				}
				catch (Exception ex) { }
			}
			Response.Clear();
			WriteResult();

			Response.End();
		}
	}

	private string ExtractExifToJSON(ReadOnlyCollection<ExifProperty> exif)
	{
		StringBuilder exifJSON = new StringBuilder();
		bool shouldAdd = true;
		string escapedExifValueStr = "";
		exifJSON.Append("{");
		foreach (ExifProperty ep in exif)
		{
			try
			{
				shouldAdd = true;
				if (ep.ExifValue.ValueType.Equals(typeof(byte)) == false)
				{
					if (ep.ExifValue.ValueType.Equals(typeof(string)) && ep.ExifValue.Count == 1)
					{
						foreach (var value in ep.ExifValue.Values)
						{
							if (value.ToString().Length > 60) { shouldAdd = false; }
						}
					}

					// exclude some tags that have long data
					if (ep.ExifPropertyName.ToLower() == "chrominance table" ||
					   ep.ExifPropertyName.ToLower() == "luminance table")
					{
						shouldAdd = false;
					}

					if (shouldAdd == true)
					{
						escapedExifValueStr = "";
						exifJSON.Append("\"");
						exifJSON.Append(ep.ExifPropertyName);
						exifJSON.Append("\"");
						exifJSON.Append(":");

						// exif value count is 1 for most cases other than location details where
						// it is more than 1. 
						if (ep.ExifValue.Count == 1)
						{
							foreach (var value in ep.ExifValue.Values)
							{
								Type valueType = value.GetType();

								if (IsNonStringType(valueType))
								{
									exifJSON.Append(value.ToString());
								}
								else
								{
									exifJSON.Append("\"");
									escapedExifValueStr = Regex.Replace(value.ToString(), @"\r\n?|\n", "");
									exifJSON.Append(escapedExifValueStr);
									exifJSON.Append("\"");
								}
								exifJSON.Append(",");
								break;
							}
						}
						else
						{
							exifJSON.Append("[");
							foreach (var value in ep.ExifValue.Values)
							{
								Type valueType = value.GetType();

								if (IsNonStringType(valueType))
								{
									exifJSON.Append(value.ToString());
								}
								else
								{
									exifJSON.Append("\"");
									escapedExifValueStr = Regex.Replace(value.ToString(), @"\r\n?|\n", "");
									exifJSON.Append(escapedExifValueStr);
									exifJSON.Append("\"");
								}
								exifJSON.Append(",");
							}

							// for multiple values remove the last comma
							exifJSON.Remove(exifJSON.ToString().LastIndexOf(","), 1);
							exifJSON.Append("]");
							exifJSON.Append(",");
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", e);
			}
		}
		if (exifJSON.ToString().LastIndexOf(",") != -1)
		{
			exifJSON.Remove(exifJSON.ToString().LastIndexOf(","), 1);
		}
		exifJSON.Append("}");
		if (exifJSON.Length <= 3)
		{
			return "";
		}
		return exifJSON.ToString();
	}

	private bool IsNonStringType(Type valueType)
	{
		return valueType.Equals(typeof(int)) ||
		  valueType.Equals(typeof(uint)) ||
		  valueType.Equals(typeof(double)) ||
		  valueType.Equals(typeof(long)) ||
		  valueType.Equals(typeof(ulong)) ||
		  valueType.Equals(typeof(bool)) ||
		  valueType.Equals(typeof(short)) ||
		  valueType.Equals(typeof(ushort));
	}
	private void UpdateDatabase(DALUserImage userImage, string filename, string fileHash,
			int fileSize, int imageType, byte bucketID, out long userImagePK, long? userImagePKToUpdate = null, string imageExif = "")
	{
		ReturnCodes rc = ReturnCodes.UNKNOWN_ERROR;

		userImage.RegisterNewImage(_ownerID, _originalClientID, filename, fileHash, _fileQuality,
		  fileSize, imageType, _installationID, bucketID, ref rc, out userImagePK,
		  isYBUpload: true, uploaderEmail: _thirdPartyUploadEmailAddress,
		  thirdPartyUploadProjectPK: _thirdPartyUploadProjectPK, userImagePKToUpdate: userImagePKToUpdate,
		  imageExif: imageExif);

		if (rc != ReturnCodes.OK)
			throw new Exception("Error while updating UserImage. Error code: " + rc.ToString());
	}

	private bool IsValidPostFormat()
	{
		try
		{
			string errorReason = string.Empty;

			if (Request.Params["sendChangesets"] == "1")
			{
				_sendChangesets = true;
			}
			sectionID = Request.Params["sectionID"];
			nodeID = Request.Params["nodeID"];
			_csDateTaken = Request.Params["csDateTaken"];
			_csDateLastModified = Request.Params["csDateLastModified"];
			_csFilename = Request.Params["csFilename"];
			_tags = Request.Params["tags"];
			if (string.IsNullOrWhiteSpace(_csFilename))
			{
				_csFilename = Request.Params["Filename"];
			}
			_portraitID = Request.Params["portraitID"];
			_portraitImageID = Request.Params["portraitImageID"];
			if (_sendChangesets)
			{
				if (string.IsNullOrWhiteSpace(_csDateTaken) ||
				   string.IsNullOrWhiteSpace(_csDateLastModified) ||
				   string.IsNullOrWhiteSpace(_csFilename))
				{
					SetResult(ReturnCodes.REQUEST_PARAMS_WRONG_FORMAT);
					Logger.SystemEventLog.WriteMessage("Vellevan Server, Version 0.1.0",
					  "Changesets requested but some parameters were missing. Parameters supplied:"
					  + " csDateTaken=[" + _csDateTaken + "]"
					  + " csDateLastModified=[" + _csDateLastModified + "]"
					  + " Filename=[" + _csFilename + "]",
					  System.Diagnostics.EventLogEntryType.Error);
					return false;
				}
			}

			if (string.IsNullOrWhiteSpace(Request.Params["clientID"]))
			{
				SetResult(ReturnCodes.CLIENT_ID_DOES_NOT_EXIST);
				return false;
			}
			else
			{
				_originalClientID = Request.Params["clientID"];
				_clientID = new Guid(_originalClientID);
			}

			if (string.IsNullOrWhiteSpace(Request.Params["fileType"]))
			{
				SetResult(ReturnCodes.INVALID_FILE_TYPE);
				return false;
			}
			else
				_fileType = (FileTypes)int.Parse(Request.Params["fileType"]);

			_fileHash = Request.Params["fileHash"];
			_fileHash = _fileHash?.ToUpper();

			if (Request.Params["imageType"] != null)
				_imageType = int.Parse(Request.Params["imageType"]);

			if (Request.Params["thirdPartyUploadEmail"] != null)
				_thirdPartyUploadEmailAddress = Request.Params["thirdPartyUploadEmail"].Trim();

			if (!string.IsNullOrEmpty(_thirdPartyUploadEmailAddress) && Request.Params["projectID"] != null)
				_thirdPartyUploadProjectPK = long.Parse(Request.Params["projectID"].Trim());

			if (!string.IsNullOrWhiteSpace(Request.Params["projectID"]))
			{
				_projectID = long.Parse(Request.Params["projectID"]);
			}

			if (string.IsNullOrWhiteSpace(Request.Params["installationID"]))
			{
				SetResult(ReturnCodes.INSTALLATION_NOT_VALID);
				return false;
			}
			_installationID = new Guid(Request.Params["installationID"]);

			// If the _filequality is set to 100, upload the original image.
			// If the _fileQuality is set to -1 create a drawable
			if (string.IsNullOrWhiteSpace(Request.Params["quality"]))
			{
				_fileQuality = 0;
			}
			else
			{
				_fileQuality = Int32.Parse(Request.Params["quality"]);
			}

			string paramIsPublic = Request.Params["isPublic"];

			if (!string.IsNullOrWhiteSpace(paramIsPublic))
			{
				_isPublic = Boolean.Parse(paramIsPublic);
			}
			else
			{
				_isPublic = false;
			}

			// DE8616 Web Logins Change
			if (Request.Cookies["tokenData"] != null)
				_token = Request.Cookies["tokenData"].Value;
			else
				_token = Request["token"];

			accountTokenUnEncrypted = VellevanX.Core.Objects.Account.GetDecryptedToken(_token);

			if (accountTokenUnEncrypted == null)
			{
				if (_sendChangesets == true)
				{
					if (!string.IsNullOrEmpty(_portraitID))
					{
						DALAccount dalAccount = new DALAccount();
						VellevanX.Core.Objects.Account computedAccount = new VellevanX.Core.Objects.Account();

						UserProject thisUserProject = new UserProject();
						thisUserProject.GetUserProjectByID(_projectID);

						computedAccount.GetAccountByID(thisUserProject.UserID.ToString().Replace("-", ""));
						_token = dalAccount.GetEncryptedToken(computedAccount);

						accountTokenUnEncrypted = VellevanX.Core.Objects.Account.GetDecryptedToken(_token);

						if (accountTokenUnEncrypted == null)
						{
							SetResult(ReturnCodes.USER_NOT_LOGGED_ON);
							return false;
						}
					}
					else
					{
						SetResult(ReturnCodes.USER_NOT_LOGGED_ON);
						return false;
					}
				}
				// use the tempAccountID that is passed from the app (a GUID of no registered account)
				if (!string.IsNullOrEmpty(Request["tempAccountID"]) && !new VellevanX.Core.Objects.Account().GetAccountByID(Request["tempAccountID"]))
				{
					_ownerID = Request["tempAccountID"];
				}
				else if (_clientID != System.Guid.Empty && _projectID > 0)
				{
					UserProject mainProject = new UserProject();
					mainProject.GetUserProjectByID(_projectID);
					_ownerID = mainProject.UserID.ToString("N");
				}
				else
				{
					SetResult(ReturnCodes.USER_NOT_LOGGED_ON);
					return false;
				}
			}

			if (FilesHelper.GetFileExtension(_fileType) == string.Empty)
			{
				SetResult(ReturnCodes.INVALID_FILE_TYPE);
				return false;
			}

			if (_imageType == 0)
			{
				// Only check doCreateCopies if the image is a main image.
				if (!string.IsNullOrEmpty(Request.Params["doCreateCopies"]))
				{
					if (Request.Params["doCreateCopies"] == "true")
					{
						_doCreateCopies = true;
					}
				}
			}
			return true;
		}
		catch (Exception ex)
		{
			try
			{
				SetResult(ReturnCodes.UNKNOWN_ERROR);
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex);
			}
			catch { }
		}
		return false;
	}

	private void SetProperty(ref PropertyItem prop, int iId, string sTxt)
	{
		int nLen = sTxt.Length + 1;
		byte[] rgTxt = new byte[nLen];
		for (int i = 0; i < nLen - 1; i++)
			rgTxt[i] = (byte)sTxt[i];
		rgTxt[nLen - 1] = 0;
		prop.Id = iId;
		prop.Type = 2;
		prop.Value = rgTxt;
		prop.Len = nLen;
	}

	/// <summary>
	/// Get the image upload full path from the uploaded params
	/// </summary>
	/// <returns>The filepath to upload the image to</returns>
	private string GetUploadFilename(int? thisImageType = null)
	{
		string localFilePath;
		string folderPath;

		thisImageType = thisImageType ?? _imageType;

		string imagePath = Pilot.Access["globalCacheDirectory"];
		localFilePath = string.Empty;
		folderPath = string.Empty;

		FilesHelper.GetFilePath(imagePath, UserImage.GetImagePrefix((UserImage.UserImageTypes)thisImageType) + _clientID.ToString("N"), _fileType, _installationID, _ownerID, out folderPath, out localFilePath);

		if (!Directory.Exists(folderPath))
		{
			Directory.CreateDirectory(folderPath);
		}
		return localFilePath;
	}

	/// <summary>
	/// Get the image upload S3 storage path from the uploaded params
	/// </summary>
	/// <returns>The S3 path to store this file as</returns>
	private string GetS3Path(int imageType)
	{
		return FilesHelper.GetS3Path(Pilot.Access["uploadPrefix"], UserImage.GetImagePrefix((UserImage.UserImageTypes)imageType) + _clientID.ToString("N"), _fileType, _installationID, _ownerID);
	}

	/// <summary>
	/// This function will set the output result of the page
	/// </summary>
	/// <param name="returnCodes">The return code enumerator</param>
	private void SetResult(ReturnCodes returnCodes)
	{
		if (_sendChangesets == true)
			resultJSON = ReturnCodesHelper.BuildResultJSON(returnCodes);
		else
			resultXML = ReturnCodesHelper.BuildResultXML(returnCodes);
	}

	/// <summary>
	/// This function will set the output result of the page
	/// </summary>
	/// <param name="returnCodes">The return code enumerator</param>
	/// <param name="content">Content to send as part of the results</param>
	private void SetResult(ReturnCodes returnCodes, string content)
	{
		if (_sendChangesets == true)
			resultJSON = ReturnCodesHelper.BuildResultJSON(returnCodes, content);
		else
			resultXML = ReturnCodesHelper.BuildResultXML(returnCodes, content);
	}

	/// <summary>
	/// Write the result XMl to the client
	/// </summary>
	private void WriteResult()
	{
		if (_sendChangesets == true)
		{
			Response.ContentType = "application/json";
			Response.Write(resultJSON);
		}
		else
		{
			Response.ContentType = "text/xml";
			Response.Write(resultXML);
		}
	}

	protected override void OnInit(EventArgs e)
	{
		//
		// CODEGEN: This call is required by the ASP.NET Web Form Designer.
		//
		InitializeComponent();
		base.OnInit(e);
	}

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
	}
}
