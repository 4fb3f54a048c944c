/*
 * Starts the UsbTreeView program by trying a first fixed path, then a second fixed path, then a
 * bare file name, stopping at the first Process.Start call that does not throw. Each failed
 * attempt is logged as Critical before the next one, so a total failure leaves three log entries
 * and no exception reaches the caller.
 */
#nullable disable
using System.Diagnostics;

namespace GeneralServices
{
    public class USBTreeViewLauncher
    {
        #region Public Methods

        private const string USB_TREE_VIEW_EXE_PATH = @"C:\EvleLio\dependencies\UsbTreeView_x64\UsbTreeView.exe";
        private const string USB_TREE_VIEW_EXE_PATH_VICTOR = @"C:\EvleLio\utilities\UsbTreeView\UsbTreeView.exe";
        public static void LaunchUSBTreeView()
        {
            try
            {
                Process.Start(USB_TREE_VIEW_EXE_PATH);
            }
            catch (Exception e)
            {
                // This is logged even when a later fallback then succeeds.
                ErrorLogger.Critical("Opening dependency UsbTreeView.exe Failed", e, LogCategories.SYSTEM);
                try
                {
                    Process.Start(USB_TREE_VIEW_EXE_PATH_VICTOR);
                }
                catch (Exception ex) 
                {
                    ErrorLogger.Critical("Opening dependency UsbTreeView.exe Failed", ex, LogCategories.SYSTEM);
                    try
                    {
                        // A bare file name leaves the search to Process.Start itself instead of a
                        // fixed folder.
                        Process.Start("UsbTreeView.exe");
                    }
                    catch (Exception exc)
                    {
                        ErrorLogger.Critical("Opening local UsbTreeView.exe Failed", exc, LogCategories.SYSTEM);
                    }
                }
            }
        }

        #endregion
    }
};
