/*
 * Keeps named log files in the app's local storage, writing, reading and trimming them one at a
 * time under the shared async lock alLogFile, with iLogFileAccessingCount raised while a caller is
 * inside. It also posts a JSON device report to a web endpoint, stores a reviewed flag, and counts
 * positive experiences in settings, logging the count at intervals that widen as it grows. The
 * exceptions these methods catch go to LogMessageJsonExAsynch instead of propagating, except the
 * ones UpdateLogAsync's inner handlers drop.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Runtime.Serialization.Json;
using System.Net.Http;
using Windows.Storage.FileProperties;
using System.Text;
using Windows.System.Threading;
using PCLMellavan;
using Nito.AsyncEx;

namespace ClassLibraryUniversal
{
    public static partial class Utility
    {
        /// <summary>
        /// Being async void, callers cannot await completion or see errors. Any sFolder value other
        /// than "picture" falls back to the local folder.
        /// </summary>
        public async static void UpdateLogAsync(string sLogFileName, string sContent, string sFolder = "local")
        {
            try
            {
                StorageFolder oStorageFolder = ApplicationData.Current.LocalFolder;
                if (sFolder == "picture")
                {
                    oStorageFolder = KnownFolders.PicturesLibrary;
                }

                // Sharing this lock with GetLogAsync and TruncateLogAsync keeps a read or trim
                // from running while a write is under way.
                using (await alLogFile.LockAsync())
                {
                    try
                    {
                        // The counter is raised inside the lock and lowered in the finally block,
                        // so it returns to its prior value even when creating or writing the file
                        // fails.
                        iLogFileAccessingCount++;
                        // ReplaceExisting makes each call overwrite the whole file with sContent
                        // rather than append to it.
                        StorageFile oStorageFile = await oStorageFolder.CreateFileAsync(sLogFileName, CreationCollisionOption.ReplaceExisting);
                        await FileIO.WriteTextAsync(oStorageFile, sContent);
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        iLogFileAccessingCount--;
                    }  
                }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the inner try, such as getting the folder or
                // taking the lock.
                LogMessageJsonExAsynch("Exception by UpdateLogAsync", ex);
            }
        }

        /// <summary>
        /// Yields the file's full text, or an empty string when the file is missing or reading
        /// fails. It looks only in the local folder, so a log written to the Pictures library is
        /// not found here.
        /// </summary>
        public async static Task<string> GetLogAsync(string sLogFileName)
        {
            string sLog = string.Empty;
            using (await alLogFile.LockAsync())
            {
                try
                {
                    iLogFileAccessingCount++;
                    if (await DoesFileExistAsync(ApplicationData.Current.LocalFolder, sLogFileName))
                    {
                        StorageFile oStorageFile = await ApplicationData.Current.LocalFolder.GetFileAsync(sLogFileName);
                        IRandomAccessStreamWithContentType oRandomAccessStreamWithContentType = await oStorageFile.OpenReadAsync();
                        using (StreamReader oStreamReader = new StreamReader(oRandomAccessStreamWithContentType.AsStream()))
                        {
                            // Returning from within the using and try blocks still runs the
                            // finally block and releases the lock.
                            return await oStreamReader.ReadToEndAsync();
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessageJsonExAsynch("Exception in GetLogAsync():", ex);
                }
                finally
                {
                    iLogFileAccessingCount--;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The file's size in bytes decides whether to trim, but the trim itself counts characters.
        /// </summary>
        public async static Task TruncateLogAsync(string sLogFileName, ulong ulMaxSize)
        {
            using (await alLogFile.LockAsync())
            {
                try
                {
                    iLogFileAccessingCount++;
                    if (await DoesFileExistAsync(ApplicationData.Current.LocalFolder, sLogFileName))
                    {
                        StorageFile oStorageFile = await ApplicationData.Current.LocalFolder.GetFileAsync(sLogFileName);
                        BasicProperties oBasicProperty = await oStorageFile.GetBasicPropertiesAsync();
                        ulong ulSize = oBasicProperty.Size;
                        if (ulSize > ulMaxSize)
                        {
                            string sContent;
                            using (StreamReader oStreamReader = new StreamReader((await oStorageFile.OpenReadAsync()).AsStream()))
                            {
                                sContent = await oStreamReader.ReadToEndAsync();
                            }
                            // Keeps the last ulMaxSize characters; for example 1500 characters
                            // with ulMaxSize 1000 keeps characters 500 to 1499, and text already
                            // shorter is kept whole.
                            sContent = sContent.Substring(Math.Max(0, sContent.Length - (int)ulMaxSize));
                            // Drops the partial first line up to the first newline, which stays at
                            // the start. When no newline exists, IndexOf gives -1, Math.Max makes
                            // it 0, and the whole tail is kept.
                            sContent = sContent.Substring(Math.Max(0, sContent.IndexOf(Environment.NewLine)));

                            // Overwrites the file with the trimmed text.
                            await FileIO.WriteTextAsync(oStorageFile, sContent);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessageJsonExAsynch("Exception in TruncateLog():", ex);
                }
                finally
                {
                    iLogFileAccessingCount--;
                }
            }           
        }

        /// <summary>
        /// Fire-and-forget: the response is disposed without its status being checked, and any
        /// failure is only logged.
        /// </summary>
        public async static void ReportDeviceInfo(string sMake, string sModel)
        {
            try
            {
                PackageId oPackageId = Package.Current.Id;
                PackageVersion oPackageVersion = oPackageId.Version;

                JsonDeviceInfo oJsonDeviceInfo = new JsonDeviceInfo
                {
                    App = oPackageId.Name,
                    HardwareID = GetHardwareId(),
                    Make = sMake,
                    Model = sModel
                };
                DataContractJsonSerializer oDataContractJsonSerializer = new DataContractJsonSerializer(oJsonDeviceInfo.GetType());
                using (MemoryStream oMemoryStream = new MemoryStream())
                {
                    oDataContractJsonSerializer.WriteObject(oMemoryStream, oJsonDeviceInfo);
                    byte[] arrBytes = oMemoryStream.ToArray();
                    // Turns the serializer's UTF-8 bytes back into a string for the request body.
                    string sJsonBody = Encoding.UTF8.GetString(arrBytes, 0, arrBytes.Length);
                    string uri = PCLUtility.sIPCENTCOMURLBase + "/Home/DeviceReport/NVT";

                    using HttpClient oHttpClient = new HttpClient();
                    // The Accept header asks for JSON, while StringContent built from a bare
                    // string sends a text/plain content type.
                    oHttpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    using HttpResponseMessage oHttpResponseMessage = await oHttpClient.PostAsync(uri, new StringContent(sJsonBody));
                }
            }
            catch (Exception ex)
            {
                LogMessageJsonExAsynch("Exception in ReportDeviceInfo():", ex);
            }
        }

        /// <summary>
        /// Runs the settings write on a thread-pool work item; there is no catch here, and as async
        /// void nothing can await it.
        /// </summary>
        public async static void SetIsReviewedAsync(bool bIsReviewed)
        {
            await ThreadPool.RunAsync((workItem) =>
            {
                Utility.SetSettingValue<bool>("IsReviewed", bIsReviewed);
            });
        }

        public async static void IncreasePositiveExperienceByThreshold(string sPositiveExperienceCountKey, int iPositiveExperienceThresholdDefault)
        {
            await ThreadPool.RunAsync((workItem) =>
            {
                try
                {
                    int iPositiveExperienceCount;
                    // The lock makes the read, increment and write one step for callers that share
                    // bLocalSettingsLock, so concurrent calls do not lose counts.
                    lock (bLocalSettingsLock)
                    {
                        iPositiveExperienceCount = Utility.GetOrSetDefaultSettingValue<int>(sPositiveExperienceCountKey, 0);
                        iPositiveExperienceCount += 1;
                        Utility.SetSettingValue<int>(sPositiveExperienceCountKey, iPositiveExperienceCount);
                    }
                    bool bResult = false;
                    // Logging thins out as the count grows; with a threshold of 20, counts 10, 20,
                    // 40, 60, 90, 120 and 160 log, then every 50 up to 499. A threshold of 50 or
                    // more skips the second tier, and a threshold of 0 throws
                    // DivideByZeroException there, which the catch logs.
                    if (iPositiveExperienceCount < iPositiveExperienceThresholdDefault)
                    {
                        bResult = (iPositiveExperienceCount % 10 == 0);
                    }
                    else if (iPositiveExperienceCount < 50)
                    {
                        bResult = (iPositiveExperienceCount % iPositiveExperienceThresholdDefault == 0);
                    }
                    else if (iPositiveExperienceCount < 100)
                    {
                        bResult = (iPositiveExperienceCount % 30 == 0);
                    }
                    else if (iPositiveExperienceCount < 200)
                    {
                        bResult = (iPositiveExperienceCount % 40 == 0);
                    }
                    else if (iPositiveExperienceCount < 500)
                    {
                        bResult = (iPositiveExperienceCount % 50 == 0);
                    }
                    else if (iPositiveExperienceCount < 1000)
                    {
                        bResult = (iPositiveExperienceCount % 100 == 0);
                    }
                    else if (iPositiveExperienceCount < 5000)
                    {
                        bResult = (iPositiveExperienceCount % 200 == 0);
                    }
                    else
                    {
                        bResult = (iPositiveExperienceCount % 500 == 0);
                    }

                    // Only the counts chosen above are logged; the increment is stored either way.
                    if (bResult)
                    {
                        Utility.LogMessageJsonAsync("Positive experience: " + iPositiveExperienceCount);
                    }
                }
                catch (Exception ex)
                {
                    LogMessageJsonExAsynch("Exception by IncreasePositiveExperience():", ex);
                }
            });
        }
    }
}
