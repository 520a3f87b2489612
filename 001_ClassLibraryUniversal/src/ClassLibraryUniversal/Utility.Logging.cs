using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using ClassLibraryUniversal;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Core;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System;
using Windows.Globalization;
using Windows.UI.Core;
using Windows.UI.Popups;

using System.Net.Http;
using Windows.ApplicationModel.Resources;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.UI.Input;
using Windows.UI.ViewManagement;
using Nito.AsyncEx;
namespace ClassLibraryUniversal
{
	public static partial class Utility
	{
		/// <summary>
		/// Logs the message.
		/// </summary>
		/// <param name="sMessage">The message.</param>
		public static async void LogMessageJsonAsync(String sMessage)
		{
			// Sends each distinct message once, remembering the last 15 in a file so repeats are
			// suppressed across restarts. A failure is counted in settings and reported with the
			// next successful send.
			try
			{
				// Serializes the load, duplicate check, post and save, so concurrent calls cannot
				// send the same text twice or overwrite each other's saved list.
				using(await alLogMessage.LockAsync())
				{
					try
					{
						// Loaded once per process; later calls use the in-memory list.
						if(listLoggedMessages == null)
						{
							listLoggedMessages = new List<string>();
							if(await DoesFileExistAsync(ApplicationData.Current.LocalFolder, sLoggedMessagesFileName))
							{
								var serializer = new DataContractSerializer(listLoggedMessages.GetType());
								using(Stream stream = await ApplicationData.Current.LocalFolder.OpenStreamForReadAsync(sLoggedMessagesFileName))
								{
									listLoggedMessages = serializer.ReadObject(stream) as List<string>;
								}
							}
						}
						// The message is added before posting, so if the post throws it is still
						// treated as sent in this process, while the file keeps the earlier list.
						if(!listLoggedMessages.Contains(sMessage))
						{
							listLoggedMessages.Add(sMessage);

							PackageId packageId = Package.Current.Id;
							PackageVersion v = packageId.Version;

							JsonMessage message = new JsonMessage()
							{
								Architecture = packageId.Architecture.ToString(),
								FullName = packageId.FullName,
								ApplicationName = packageId.Name,
								Publisher = packageId.Publisher,
								PublisherId = packageId.PublisherId,
								ResourceId = packageId.ResourceId,
								ApplicationVersion = $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}",
								DeviceFirmwareVersion = await WindowsStoreSystemInfo.GetWindowsVersionAsync(),
								Message = sMessage
							};

							XmlObjectSerializer serializer = new DataContractJsonSerializer(message.GetType());
							var memoryStream = new MemoryStream();

							serializer.WriteObject(memoryStream, message);
							var jsonArray = memoryStream.ToArray();
							var sJson = Encoding.UTF8.GetString(jsonArray, 0, jsonArray.Length);
							using var httpClient = new HttpClient();
							var url = PCLMellavan.PCLUtility.sIPCENTCOMURLBase + "/Home/ErrorReport/WindowsStore";
							const String sMediaType = "application/json";
							httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(sMediaType));

							// Only a thrown exception counts as a failure; the response status is
							// not examined.
							var response = await httpClient.PostAsync(url, new StringContent(sJson));

							//Keep the last 15 logs in settings
							while(listLoggedMessages.Count > 15)
							{
								listLoggedMessages.RemoveAt(0);
							}


							serializer = new DataContractSerializer(listLoggedMessages.GetType());
							using(Stream stream = await ApplicationData.Current.LocalFolder.OpenStreamForWriteAsync(sLoggedMessagesFileName, CreationCollisionOption.ReplaceExisting))
							{
								serializer.WriteObject(stream, listLoggedMessages);
							}

							//Log the count of failure error report count
							var failedCount = GetOrSetDefaultSettingValue<UInt32>("LogMessageJason() Exception count", 0);
							if(failedCount > 0)
							{
								// Reset before the nested call so that call does not report the
								// count again. The nested call is not awaited; it waits on
								// alLogMessage until this call releases it.
								SetSettingValue<UInt32>("LogMessageJason() Exception count", 0);
								LogMessageJsonAsync("Failed error report count:" + failedCount + " Last unsent error: " + GetOrSetDefaultSettingValue<string>("LogMessageJson() last unsent message", "N/A"));
							}
						}
					}
					catch(Exception)
					{
						// Passes the exception to the outer catch, which records the failure. The
						// setting key strings there must stay identical to the ones above.
						throw;
					}
				}
			}
			catch(Exception)
			{
				// Settings errors are ignored so nothing escapes this async void method.
				try
				{
					var failedCount = GetOrSetDefaultSettingValue<UInt32>("LogMessageJason() Exception count", 0);
					SetSettingValue<UInt32>("LogMessageJason() Exception count", ++failedCount);
					SetSettingValue<string>("LogMessageJson() last unsent message", sMessage);
				}
				catch { }
			}
		}

		public static async Task ReportErrorAsync(Exception ex, string sErrorMessage)
		{
			async Task reportError()
			{
				try
				{
					if(ex == null)
					{
						LogMessageJsonAsync("New Error report: " + sErrorMessage);
					}
					else
					{
						LogMessageJsonExAsynch("Error report: " + sErrorMessage, ex);

						if(string.IsNullOrEmpty(sErrorMessage))
						{
							// Empty text is replaced by the exception message for the dialog and
							// the email.
							sErrorMessage = ex.Message;
						}
					}

					if(await Utility.ShowConfirmationDialogAsync("Error Report", " Error: " + sErrorMessage + " We apologize for this inconvenience. Could you kindly report this error to us via email?", "Yes", "No"))
					{
						var sBody = sErrorMessage + Environment.NewLine +
								 " Stack trace: " +
								 PCLMellavan.PCLUtility.RetrieveStackTrace(ex) +
								 Environment.NewLine + "Brief description of the action leading to this error:";

						// Escaped so that newlines, & and ? in the message or stack trace cannot
						// break the mailto query.
						sBody = Uri.EscapeDataString(sBody);
						var packageId = Package.Current.Id;
						var v = packageId.Version;
						var sAppName = packageId.Name;
						var sVersion = $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
						var sSubj = "Error report for " + sAppName + " " + sVersion;
						sSubj = Uri.EscapeDataString(sSubj);

						// Returns false when no mail handler could be launched.
						if(!await Launcher.LaunchUriAsync(new Uri("mailto:?to=tech@vendor.example&subject=" + sSubj + "&body=" + sBody)))
						{
							const String sLaunchFailedMessage = "Failed to launch the default email application to send the error report.";
							Utility.ShowMessageAsync(sLaunchFailedMessage);
							Utility.LogMessageJsonAsync(sLaunchFailedMessage);
						}
					}
				}
				catch(Exception ex1)
				{
					LogMessageJsonExAsynch("Exception in ReportErrorAsync(). Message: " + sErrorMessage, ex1);
				}
			}

			Task taskReportError = null;
			// RunAsync completes once the delegate returns, which is at reportError's first await,
			// not when the dialog closes. The captured task is therefore awaited separately.
			await CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => taskReportError = reportError());
			await taskReportError;
		}

		/// <summary>
		/// Determines whether [is it an initial run for this license version].
		/// </summary>
		/// <param name="sLicenseStatusKey">The s license status key.</param>
		/// <returns>
		///   <c>true</c> if [is it an initial run for this license version] [the specified s license status key]; otherwise, <c>false</c>.
		/// </returns>
		public static async Task<bool> IsItAnInitialRunForThisLicenseVersionAsync(string sLicenseStatusKey)
		{
			bool bIsInitial=false;

			var version = Package.Current.Id.Version;

			// The logged-messages file marks the first run. It is written only after
			// LogMessageJsonAsync completes a send, so this returns true until one succeeds. The
			// unawaited call below cannot change this check.
			if (await DoesFileExistAsync(ApplicationData.Current.LocalFolder, sLoggedMessagesFileName))
			{
				LogMessageJsonAsync($"Initial use of {version.Major}.{version.Minor}.{version.Build}.{version.Revision} License: {GetOrSetDefaultSettingValue(sLicenseStatusKey, false)}");
			}
			else
			{
				LogMessageJsonAsync("Initial use.");
				bIsInitial = true;
			}

			return bIsInitial;
		}

		/// <summary>
		/// Adds the log.
		/// </summary>
		/// <param name="sFolder">The s path.</param>
		/// <param name="sEntry">The s entry.</param>
		async public static void AddLogAsync(string sLogFileName, string sEntry, string sFolder = "local")
		{
			//https://msdn.microsoft.com/en-us/library/windows/apps/mt299148.aspx
			//Apps should not assume exclusive read/write access to their local data (%LOCALAPPDATA% 
			//or ApplicationData.LocalFolder), roaming data (%APPDATA% or ApplicationData.RoamingFolder), 
			//or to resources such as cookies. At any given time, multiple instances of an app can be 
			//running. An app must be prepared to write its data in a way that can tolerate and account 
			//for the presence of other running instances of the same app which might also want to write
			//the same data. For apps distributed using Windows Phone app packages, and which target any 
			//version of Windows Phone greater than Windows Phone 8, additional instances might exist on
			//other devices that have access to that user's data or account. An example is operation with 
			//Windows PCs that sync application settings or resources. This guidance helps prevent lost 
			//user app data due to an in-progress write in another app instance.

			//If the same app is running on mobile and PC, use AsyncLock did not work.
			
			using(await alLogFile.LockAsync())
			{
				// Records the last stage reached for the error report below: 1 before the get, 2
				// after it, 3 on create, 4 past the branch, 5 before the append, 6 after it.
				int iLastWorkingPosition = 0;

				try
				{
					var sf = ApplicationData.Current.LocalFolder;

					if (sFolder == "picture")
					{
						sf = KnownFolders.PicturesLibrary;
					}
					++iLogFileAccessCountTotal;
					++iLogFileAccessingCount;

					StorageFile file = null;

					bool bFileExists = true;

					if (await DoesFileExistAsync(sf, sLogFileName))
					{
						iLastWorkingPosition = 1;
						try
						{
							file = await sf.GetFileAsync(sLogFileName);
							iLastWorkingPosition = 2;
						}
						catch (Exception ex)
						{
							//https://social.msdn.microsoft.com/Forums/windowsapps/en-US/181c22ac-3897-4526-be5f-98ea5b01d968/usage-logging-problem-with-microsoft-mobile-center?forum=WinPhoneStudio
							Utility.LogMessageJsonExAsynch("Exception in GetFileAsync(sLogFileName):", ex);
						}

						// If GetFileAsync failed, file stays null and the entry is dropped.
						bFileExists = true;
					}
					else
					{
						iLastWorkingPosition = 3;

						try
						{
							file = await sf.CreateFileAsync(sLogFileName, CreationCollisionOption.ReplaceExisting);
						}
						catch (Exception) { }

						bFileExists = false;
					}


					iLastWorkingPosition = 4;

					if (file != null)
					{
						iLastWorkingPosition = 5;

						// Example layout: a blank line, the current-culture timestamp, the entry,
						// then a line break.
						sEntry = Environment.NewLine + DateTime.Now + Environment.NewLine + sEntry + Environment.NewLine;

						try
						{
							await FileIO.AppendTextAsync(file, sEntry);
						}
						catch (Exception ex)
						{
							// Failures whose message contains this code are dropped without a
							// report.
							if (!ex.Message.Contains("0x80070497"))
							{
								Utility.LogMessageJsonExAsynch("Exception by FileIO.AppendTextAsync(sf, sEntry) in AddLogAsync().  This should never happen due to the use of AsyncLock.  File existing: " + bFileExists + " iLogFileAccessingCount:" + iLogFileAccessingCount + " iLogFileAccessCountTotal > 1" + (iLogFileAccessCountTotal > 1), ex);
							}
						}

						iLastWorkingPosition = 6;
					}
				}
				catch(UnauthorizedAccessException)
				{
					//Log folder access denied. Do nothing
				}
				catch (Exception ex)
				{
					Utility.LogMessageJsonExAsynch("Exception in AddLogAsync(). iLastWorkingPosition:" + iLastWorkingPosition, ex);
				}
				finally
				{
					--iLogFileAccessingCount;
				}
			}
		}
	}
}
