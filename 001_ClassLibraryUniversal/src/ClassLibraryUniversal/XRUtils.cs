using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;

namespace ClassLibraryUniversal
{
    /// <summary>
    /// The app's localisation helper.  Each assembly keeps its strings in a Strings .resx (English, with a Strings.xx.resx per other language),
    /// read with a ResourceManager; the primary assembly is asked first.  Plus the folder and dispatcher helpers the app calls.
    /// </summary>
    public static class XRUtils
    {
        private static List<KeyValuePair<Assembly, ResourceManager>> listStrings = new List<KeyValuePair<Assembly, ResourceManager>>();
        private static CultureInfo ciLanguage = CultureInfo.CurrentUICulture;

        /// <summary>
        /// Loads the strings of the assembly of typeResourceOwner, in the language sLanguage (e.g. "de"; empty for the language of the system).
        /// </summary>
        public static void Initialize(Type typeResourceOwner, bool bPrimary, string sLanguage)
        {
            try
            {
                Assembly asmResourceOwner = typeResourceOwner.GetTypeInfo().Assembly;
                string sResourceName = asmResourceOwner.GetManifestResourceNames().FirstOrDefault(s => s == "Strings.resources" || s.EndsWith(".Strings.resources"));
                lock (listStrings)
                {
                    listStrings.RemoveAll(kv => kv.Key == asmResourceOwner);
                    if (sResourceName != null)
                    {
                        var kvStrings = new KeyValuePair<Assembly, ResourceManager>(asmResourceOwner,
                            new ResourceManager(sResourceName.Substring(0, sResourceName.Length - ".resources".Length), asmResourceOwner));
                        if (bPrimary)
                            listStrings.Insert(0, kvStrings);
                        else
                            listStrings.Add(kvStrings);
                    }
                }

                ciLanguage = (string.IsNullOrEmpty(sLanguage) ? CultureInfo.CurrentUICulture : new CultureInfo(sLanguage));
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in XRUtils.Initialize() for language " + sLanguage + ":", ex);
            }
        }

        /// <summary>
        /// The string of sKey in the chosen language; else in English; else sKey itself.
        /// </summary>
        public static string GetString(string sKey)
        {
            lock (listStrings)
            {
                // The chosen language (and its parents, e.g. "de" for "de-AT"), then English (the neutral resources):
                for (CultureInfo ci = ciLanguage; ; ci = ci.Parent)
                {
                    foreach (var kvStrings in listStrings)
                    {
                        try
                        {
                            string sValue = kvStrings.Value.GetResourceSet(ci, true, false)?.GetString(sKey);
                            if (sValue != null)
                                return sValue;
                        }
                        catch (MissingManifestResourceException)
                        {
                        }
                    }
                    if (ci.Equals(CultureInfo.InvariantCulture))
                        break;
                }
            }
            return sKey;
        }

        /// <summary>
        /// The languages of the loaded Strings resources (the app's language page lists them): English (the neutral resources) and each Strings.xx.resx
        /// </summary>
        public static List<CultureInfo> GetLanguages()
        {
            List<CultureInfo> listLanguages = new List<CultureInfo>() { new CultureInfo("en") };
            List<ResourceManager> listResourceManagers;
            lock (listStrings)
            {
                listResourceManagers = listStrings.Select(kv => kv.Value).ToList();
            }
            foreach (ResourceManager rmAssemblyStrings in listResourceManagers)
            {
                foreach (CultureInfo ci in CultureInfo.GetCultures(CultureTypes.AllCultures))
                {
                    if (ci.Equals(CultureInfo.InvariantCulture) || listLanguages.Contains(ci))
                        continue;
                    try
                    {
                        if (rmAssemblyStrings.GetResourceSet(ci, true, false) != null)
                            listLanguages.Add(ci);
                    }
                    catch (Exception)
                    {
                        //no resources in this language
                    }
                }
            }
            return listLanguages;
        }

        public static async Task<bool> LaunchFolderAsync(StorageFolder sfFolder)
        {
            try
            {
                return await Launcher.LaunchFolderAsync(sfFolder);
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in XRUtils.LaunchFolderAsync():", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs func on the dispatcher's thread and waits for it to finish; if it fails, waits iRetryDelayMS and tries again, iTries times in all.
        /// Never throws: the last failure is logged.
        /// </summary>
        public static async Task RunAndWaitSafeWithRetries(CoreDispatcher dispatcher, Func<Task> func, int iRetryDelayMS, int iTries)
        {
            for (int iTry = 1; ; iTry++)
            {
                try
                {
                    TaskCompletionSource<bool> tcsDone = new TaskCompletionSource<bool>();
                    await dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                    {
                        try
                        {
                            await func();
                            tcsDone.SetResult(true);
                        }
                        catch (Exception ex)
                        {
                            tcsDone.SetException(ex);
                        }
                    });
                    await tcsDone.Task;
                    return;
                }
                catch (Exception ex)
                {
                    if (iTry >= iTries)
                    {
                        Utility.LogMessageJsonExAsynch("Exception in XRUtils.RunAndWaitSafeWithRetries() after " + iTry + " tries:", ex);
                        return;
                    }
                }
                await Task.Delay(iRetryDelayMS);
            }
        }

        /// <summary>
        /// Runs action on the dispatcher's thread and waits for it, at most iTimeoutMS.
        /// </summary>
        public static async Task TaskRunAndWaitWithTimeout(CoreDispatcher dispatcher, Action action, int iTimeoutMS)
        {
            try
            {
                Task task = dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => action()).AsTask();
                if (await Task.WhenAny(task, Task.Delay(iTimeoutMS)) == task)
                    await task;
                else
                    Utility.LogMessageJsonAsync("XRUtils.TaskRunAndWaitWithTimeout() timed out after " + iTimeoutMS + " ms.");
            }
            catch (Exception ex)
            {
                Utility.LogMessageJsonExAsynch("Exception in XRUtils.TaskRunAndWaitWithTimeout():", ex);
            }
        }
    }
}
