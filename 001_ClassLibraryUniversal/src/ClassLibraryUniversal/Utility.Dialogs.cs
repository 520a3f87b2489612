/*
 * Shows messages, yes/no questions, a flyout notice and an in-app purchase offer in a Windows
 * Store app, and logs failures instead of rethrowing them. ShowMessageAsync and
 * ShowConfirmationDialog share the static asyncCommandMessageBox field. Each polls every 300 ms,
 * for up to 30 seconds, until the previously started MessageDialog is no longer in the Started
 * state, so only one dialog is opened at a time. PurchaseToken loads the store listing and asks
 * the user. If the product license turns out active, it records true under the given settings key,
 * and it calls the supplied callback once the user has answered.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Popups;
using Windows.UI.Core;
using Windows.ApplicationModel.Search;
using System.Net.Http;
using ClassLibraryUniversal;
using PCLMellavan;
using Newtonsoft.Json;
using Nito.AsyncEx;
using Windows.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.Store;

namespace ClassLibraryUniversal
{
    public static partial class Utility
    {

        /// <summary>
        /// Queues the work on the main view's dispatcher so any thread can call it. The handler is
        /// an async lambda on a void-returning delegate, so the awaited RunAsync finishes when the
        /// handler first yields, not when the dialog is shown or closed.
        /// </summary>
        public static async Task ShowMessageAsync(string sMessage)
        {
            try
            {
                await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                {
                    // Marks the start of the 30-second wait window; the catch block reports the
                    // elapsed time from it.
                    var dt = DateTime.Now;
                    try
                    {
                        // First await this:
                        while (null != asyncCommandMessageBox && AsyncStatus.Started == asyncCommandMessageBox.Status && (DateTime.Now - dt).TotalSeconds < 30)
                            await Task.Delay(300);
                        // Still Started after the loop means the wait timed out. For example, if
                        // an earlier dialog stays open for 45 seconds, the loop ends after about
                        // 30 and sMessage is only logged, never shown.
                        if (null != asyncCommandMessageBox && AsyncStatus.Started == asyncCommandMessageBox.Status)
                        {
                            LogMessageJsonAsync("Showing dialog has timed out after 30 seconds.  Message needs to be shown: " + sMessage);
                        }
                        else
                        {
                            var md = new MessageDialog(sMessage);
                            md.DefaultCommandIndex = 1;
                            // The operation is stored without being awaited, so it stays Started
                            // until the user closes the dialog, and later callers wait on it.
                            asyncCommandMessageBox = md.ShowAsync();
                            if (null == asyncCommandMessageBox)
                            {
                                LogMessageJsonAsync("md.ShowAsync() returned null");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Both branches only log; window visibility changes just how much detail
                        // is written.
                        if (Window.Current.Visible)
                        {
                            LogMessageJsonExAsynch("Exception by ShowAsync() within ShowMessageAsync(). " + Environment.NewLine
                                + "asyncCommandMesssageBox status: " + Environment.NewLine + (null == asyncCommandMessageBox ? "null" : asyncCommandMessageBox.Status.ToString())
                                + Environment.NewLine + "Message needs to be shown:" + sMessage
                                + Environment.NewLine + "Elapsed time (s):" + (DateTime.Now - dt).TotalSeconds
                                + Environment.NewLine + "Application window visible:" + Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Visible, ex);
                        }
                        else
                        {
                            LogMessageJsonExAsynch("Invisible windows exception by ShowAsync() within ShowMessageAsync(). "
                                + "asyncCommandMesssageBox status: " + (null == asyncCommandMessageBox ? "null" : asyncCommandMessageBox.Status.ToString())
                                + " Message needs to be shown:" + sMessage, ex);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Handles failures raised while dispatching, outside the handler; exceptions
                // thrown inside the handler are caught by its own catch.
                if (ex.Message.Contains("Access is denied") || ex.Message.Contains("Error HRESULT E_FAIL has been returned from a call to a COM component"))
                {
                    LogMessageJsonExAsynch("Exception in ShowMessageAsync(): ", ex);
                }
                else
                {
                    LogMessageJsonExAsynch("Exception in ShowMessageAsync(): ", ex);
                }
            }
        }
        /// <summary>
        /// Returns true only when the user picks the button labelled sTrue. A timeout, a null
        /// result, an unknown label, an exception or the sFalse button all return false. If sTrue
        /// and sFalse are the same text, the first comparison matches and the result is true.
        /// </summary>
        static public async Task<bool> ShowConfirmationDialog(string sTitle, string sMessage, string sTrue, string sFalse)
        {
            var bResult = false;
            try
            {
                var dt = DateTime.Now;
                // First await this:
                while (null != asyncCommandMessageBox && AsyncStatus.Started == asyncCommandMessageBox.Status && (DateTime.Now - dt).TotalSeconds < 30)
                    await Task.Delay(300);
                if (null != asyncCommandMessageBox && AsyncStatus.Started == asyncCommandMessageBox.Status)
                {
                    LogMessageJsonAsync("Showing dialog has timed out after 30 seconds.  Message needs to be shown: " + sMessage);
                }
                else
                {
                    var md = new MessageDialog(sMessage, sTitle);
                    md.Commands.Add(new UICommand(sTrue));
                    md.Commands.Add(new UICommand(sFalse));
                    // Index 1 is the sFalse command, so pressing Enter gives the negative answer.
                    md.DefaultCommandIndex = 1;
                    asyncCommandMessageBox = md.ShowAsync();
                    // Unlike ShowMessageAsync, this waits for the user's choice. Other dialogs
                    // therefore queue behind this one until it is answered.
                    var mdr = await asyncCommandMessageBox;
                    if (null == mdr)
                    {
                        LogMessageJsonAsync("await md.ShowAsync() returned null for ShowConfirmationDialog. Title:" + sTitle);
                    }
                    else
                    {
                        // The choice is recognised by comparing the returned command's label with
                        // the button texts.
                        if (mdr.Label == sTrue)
                        {
                            bResult = true;
                        }
                        else if (mdr.Label == sFalse)
                        {
                            bResult = false;
                        }
                        else
                        {
                            LogMessageJsonAsync("Unknown UICommand label in ShowConfirmationDialog. Title:" + sTitle);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogMessageJsonExAsynch("Exception in ShowConfirmationDialog(). Title:" + sTitle, ex);

            }
            return bResult;
        }
        /// <summary>
        /// Being async void, callers cannot await it, and every exception is caught here. The loop
        /// waits until the grid has been laid out with a non-zero width, because the flyout is
        /// sized from the grid.
        /// </summary>
        static public async void ShowMessageFlyout(Grid gridRoot, string sMessage)
        {
            try
            {
                // Loop is for waiting for resize to finish:
                while (gridRoot.RenderSize.Width == 0)
                    await Task.Delay(300);
                var mdFlyout = new Flyout();
                var tb = new TextBlock() { Text = sMessage };
                tb.FontSize = 20.0;
                tb.HorizontalAlignment = HorizontalAlignment.Stretch;
                tb.VerticalAlignment = VerticalAlignment.Center;
                tb.MinHeight = 300;
                tb.MaxWidth = 540;
                tb.Margin = new Thickness(10);
                tb.TextWrapping = TextWrapping.WrapWholeWords;
                // Measuring against the grid gives the wrapped text's DesiredSize, which becomes
                // the presenter Height. That height includes the 10-pixel margins, so it is at
                // least 320 given MinHeight 300.
                tb.Measure(gridRoot.RenderSize);
                mdFlyout.Content = tb;
                var sty = new Style();
                sty.TargetType = typeof(FlyoutPresenter);
                // The presenter is as wide as the grid and at most 70% of its height. For an 800
                // by 600 grid, that is MinWidth 800 and MaxHeight 420.
                sty.Setters.Add(new Setter(FlyoutPresenter.MinWidthProperty, (gridRoot.ActualWidth).ToString()));
                sty.Setters.Add(new Setter(FlyoutPresenter.MaxHeightProperty, (gridRoot.ActualHeight * 0.7).ToString()));
                sty.Setters.Add(new Setter(FlyoutPresenter.HeightProperty, (tb.DesiredSize.Height).ToString()));
                sty.Setters.Add(new Setter(FlyoutPresenter.BackgroundProperty, ("#ee003300")));
                sty.Setters.Add(new Setter(FlyoutPresenter.ForegroundProperty, ("#dddddd")));
                mdFlyout.FlyoutPresenterStyle = sty;
                try
                {
                    // The inner try logs only the message of a ShowAt failure, keeping it apart
                    // from failures while building the flyout.
                    mdFlyout.Placement = FlyoutPlacementMode.Bottom;
                    mdFlyout.ShowAt(gridRoot);
                }
                catch (Exception ex)
                {
                    LogMessageJsonAsync("Exception in flyout.ShowAt(gridRoot):" + ex.Message);

                }
            }
            catch (Exception ex)
            {
                LogMessageJsonExAsynch("Exception by ShowMessageFlyout():", ex);
            }
        }


        /// <summary>
        /// The purchase continues inside the Yes command handler, which is a void-returning
        /// delegate. PurchaseToken can therefore return before the purchase and the callback
        /// finish.
        /// </summary>
        public static async Task PurchaseToken(string sInAppTokenName, string sLicenseStatusKey, string sTokenDescription, string sFeatureDescription, Callback callback)
        {
            try
            {
                ListingInformation lp = await CurrentApp.LoadListingInformationAsync();
                // When the product is not in the listing, it is only logged and callback is never
                // called.
                if (lp.ProductListings.ContainsKey(sInAppTokenName))
                {
                    var md = new MessageDialog("Would you like to purchase " + sTokenDescription + " for "
                        + lp.ProductListings[sInAppTokenName].FormattedPrice + "?" + Environment.NewLine + sFeatureDescription + Environment.NewLine
                        + "IMPORTANT: the purchase transaction is completely handled by Microsoft. Please direct any billing questions to them." + Environment.NewLine
                        + "We receive 55% - 60% of the payment from countries with VAT, and 70% from other regions. ",
                        sTokenDescription + " Purchase");
                    md.Commands.Add(new UICommand("Yes", async command =>
                    {
                        try
                        {
                            // The status is only logged. Whether the purchase counts is decided by
                            // the license check below, so an AlreadyPurchased result with an
                            // active license also sets the setting.
                            var result = await CurrentApp.RequestProductPurchaseAsync(sInAppTokenName);
                            var l = CurrentApp.LicenseInformation;
                            switch (result.Status)
                            {
                                case ProductPurchaseStatus.AlreadyPurchased:
                                    LogMessageJsonAsync("Token already purchased.");
                                    break;
                                case ProductPurchaseStatus.NotFulfilled:
                                    LogMessageJsonAsync("Token purchase not fulfilled.");
                                    break;
                                case ProductPurchaseStatus.NotPurchased:
                                    LogMessageJsonAsync("Token not purchased.");
                                    break;
                                case ProductPurchaseStatus.Succeeded:
                                    LogMessageJsonAsync("Token purchase succeeded. Transaction ID:" + result.TransactionId);
                                    break;
                            }
                            if (l.ProductLicenses[sInAppTokenName].IsActive)
                            {
                                // Stores true under the caller's key; the setting is never set to
                                // false here.
                                SetSettingValue(sLicenseStatusKey, true);
                                ShowToast("Thank you for purchasing " + sTokenDescription + "!");
                                LogMessageJsonAsync("Token purchase confirmed.");
                            }
                            else
                            {
                                LogMessageJsonAsync("Token purchase did not go through.");
                            }
                            LogMessageJsonAsync("Purchase status:" + result.Status);
                        }
                        catch (System.Runtime.InteropServices.COMException)
                        {
                            // There are not really any concerns to user.
                            // One exception occurs when user cancels the transaction -- before the payment processor even comes up.
                        }
                        catch (Exception ex)
                        {
                            LogMessageJsonExAsynch("Exception occurred in PurchaseToken().", ex);
                        }
                        // Runs after success, failure or either caught exception, so the caller is
                        // told the Yes path ended whatever the outcome.
                        callback();
                    }));
                    md.Commands.Add(new UICommand("No", command =>
                    {
                        LogMessageJsonAsync("No to token purchase.");
                        callback();
                    }));
                    md.DefaultCommandIndex = 0;
                    // With the cancel index on No, dismissing the dialog with Escape runs the No
                    // handler, so callback still fires.
                    md.CancelCommandIndex = 1;
                    await md.ShowAsync();
                }
                else
                {
                    LogMessageJsonAsync("ListingInfo.ProductListings does not have " + sInAppTokenName);
                }
            }
            catch (Exception ex)
            {
                // Reached when the store cannot be queried or the dialog fails. The user gets a
                // toast, and callback is not called.
                PCLUtility.AddLogEx(ex);
                ShowToast("Unable to connect to the store for the purchase.  Please report to us if it keeps failing.");
            }
        }
    }
}
