using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml.Controls;

namespace WinIPCamera.Common
{
    /// <summary>
    /// Keeps the navigation state of the registered frames in the local folder when the app is suspended
    /// </summary>
    internal sealed class SuspensionManager
    {
        private const string sSessionStateFileName = "_sessionState.xml";
        private static Dictionary<string, string> _dictSessionState = new Dictionary<string, string>();
        private static List<KeyValuePair<WeakReference<Frame>, string>> _listRegisteredFrames = new List<KeyValuePair<WeakReference<Frame>, string>>();

        /// <summary>
        /// Registers a frame so that its navigation history is saved under the given key
        /// </summary>
        public static void RegisterFrame(Frame frmRegistered, string sSessionStateKey)
        {
            _listRegisteredFrames.Add(new KeyValuePair<WeakReference<Frame>, string>(new WeakReference<Frame>(frmRegistered), sSessionStateKey));
        }

        /// <summary>
        /// Saves the navigation state of each registered frame into the local folder
        /// </summary>
        public static async Task SaveAsync()
        {
            try
            {
                foreach (KeyValuePair<WeakReference<Frame>, string> kvp in _listRegisteredFrames)
                {
                    Frame frmRegistered;
                    if (kvp.Key.TryGetTarget(out frmRegistered))
                    {
                        _dictSessionState[kvp.Value] = frmRegistered.GetNavigationState();
                    }
                }

                MemoryStream msSessionData = new MemoryStream();
                DataContractSerializer dcsSessionState = new DataContractSerializer(typeof(Dictionary<string, string>));
                dcsSessionState.WriteObject(msSessionData, _dictSessionState);

                StorageFile sfSessionState = await ApplicationData.Current.LocalFolder.CreateFileAsync(sSessionStateFileName, CreationCollisionOption.ReplaceExisting);
                using (Stream fileStream = await sfSessionState.OpenStreamForWriteAsync())
                {
                    msSessionData.Seek(0, SeekOrigin.Begin);
                    await msSessionData.CopyToAsync(fileStream);
                }
            }
            catch (Exception ex)
            {
                ClassLibraryUniversal.Utility.LogMessageJsonExAsynch("Exception in SuspensionManager.SaveAsync():", ex);
            }
        }
    }
}
