/*
 * Works as a command-line tool for Ixnetec drivers, even though it is a window class. The
 * constructor parses the arguments, asks Windows Update for driver updates whose manufacturer
 * contains "Ixnetec", and then either reports how many there are or downloads and installs those
 * that match a hardware ID. Either result becomes the process exit code. GetIxnetecUpdates creates
 * the session kept in a field, and the install path reuses that session, so it must run first.
 * Driver properties are read by reflection on the type that DynamicTypeHelper gets from each COM
 * object's type info.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WUApiLib;
using System.Runtime.InteropServices;
using System.Reflection;


namespace IxleFen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
        public partial class MainWindow : Window
    {
        private bool isDbg = false;
        private bool updateAll=false;
        /// <summary>
        /// Holds the session created in GetIxnetecUpdates; later calls use it to create the
        /// downloader and installer.
        /// </summary>
        WUApiLib.UpdateSession updateSession = null;
        WUApiLib.IUpdateSearcher updateSearcher = null;
        WUApiLib.ISearchResult searchResults = null;

        public MainWindow()
        {
            var cmdargs = Environment.GetCommandLineArgs();

            // Accepts one command, plus a third argument only if it is "-d"; cmdargs[0] is the
            // program path. For example "IxleFen -getcount -x" has length 3 with a wrong flag, so
            // it prints usage.
            if ((cmdargs.Length > 3) || (cmdargs.Length == 1) || ((cmdargs.Length == 3) && (cmdargs[2] != "-d"))   )
            {
                Console.WriteLine("Usage: IxleFen -getcount | -update=\"hwid\" or \"*\" for all ixnetec hwids [-d] for debug output.");
                Application.Current.Shutdown(0);
                // Leaving here stops the code below from reading cmdargs[1], which does not exist
                // when only the program path was passed.
                return;
            }

            if ((cmdargs.Length == 3) && (cmdargs[2] == "-d"))
                isDbg = true;

            // A "*" anywhere in the command, as in -update="*", makes every found Ixnetec update
            // match, whatever hardware ID was given.
            if (cmdargs[1].Contains("*"))
            {
                DebugPrint("Updating All Ixnetec Devices");
                updateAll = true;
            }
                


            if (cmdargs[1].ToLower() == "-getcount")
            {
                // The count of matching, non-hidden driver updates becomes the exit code.
                int cnt = GetIxnetecUpdates().Count;
                Application.Current.Shutdown(cnt);
            }
            else if (cmdargs[1].ToLower().StartsWith("-update="))
            {
                // Keeps the text between the first and second '=' and trims quotes:
                // -update="PCI\X" gives pci\x. The lowercasing has no effect on matching, since
                // the comparison below ignores case.
                string hwid = cmdargs[1].ToLower().Split('=')[1].Trim('"');
                WUApiLib.UpdateCollection wuUpdates = GetIxnetecUpdates();
                UpdateCollection updatesToDowload= (UpdateCollection)Activator.CreateInstance(
                        Marshal.GetTypeFromCLSID(new Guid("13639463-00DB-4646-803D-528026140D88")));

                int nUpdated = 0;

                foreach (WUApiLib.IUpdate update in wuUpdates)
                {   
                    Type comType = DynamicTypeHelper.GetType(update);

                    // The getter is looked up on the runtime type because the item is typed here
                    // as IUpdate.
                    MethodInfo hwidGetter = comType.GetMethod("get_DriverHardwareID");

                    string updatehwid = (string)hwidGetter.Invoke(update, null);
                    if (string.Equals(updatehwid, hwid, StringComparison.OrdinalIgnoreCase) || (updateAll==true))
                       updatesToDowload.Add(update);


                }

                if (updatesToDowload.Count > 0)
                {


                    // updateSession is only set by GetIxnetecUpdates, which must run before this
                    // line.
                    WUApiLib.UpdateDownloader downloader = updateSession.CreateUpdateDownloader();
                    UpdateCollection downloadSuccessfull = (UpdateCollection)Activator.CreateInstance(
                        Marshal.GetTypeFromCLSID(new Guid("13639463-00DB-4646-803D-528026140D88")));

                    downloader.Updates = updatesToDowload;
                    downloader.Download();

                    // Only updates that report IsDownloaded after the download go on to the
                    // installer.
                    foreach (IUpdate update in updatesToDowload)
                    {
                        if (update.IsDownloaded == true)
                            downloadSuccessfull.Add(update);
                    }

                    if (downloadSuccessfull.Count > 0)
                    {
                        WUApiLib.IUpdateInstaller updateInstaller = updateSession.CreateUpdateInstaller();
                        updateInstaller.Updates = downloadSuccessfull;
                        WUApiLib.IInstallationResult result = updateInstaller.Install();

                        // The result indices follow the order of downloadSuccessfull, and an
                        // HResult of 0 counts as one installed device.
                        for (int i = 0; i < downloadSuccessfull.Count; i++)
                        {
                            if (result.GetUpdateResult(i).HResult == 0)
                                nUpdated++;
                        }

                    }

                }


                DebugPrint("Updated " + nUpdated + " devices");
                // The exit code is the number of installs that succeeded, 0 if none matched or
                // none downloaded.
                Application.Current.Shutdown(nUpdated);
            }
            else
                Application.Current.Shutdown(0);
        }
         

        private WUApiLib.UpdateCollection GetIxnetecUpdates()
        {
            WUApiLib.UpdateCollection ixnetecUpdates = (WUApiLib.UpdateCollection)Activator.CreateInstance(
                        Marshal.GetTypeFromCLSID(new Guid("13639463-00DB-4646-803D-528026140D88")));

            // Replaces the session field on each call, so the install path uses the session from
            // the latest search.
            updateSession=(WUApiLib.UpdateSession)Activator.CreateInstance(
                        Marshal.GetTypeFromCLSID(new Guid("4CB43D7F-7EEE-4906-8698-60DA1C38F2FE")));
            updateSearcher = updateSession.CreateUpdateSearcher();
            // Limits the search to driver updates.
            searchResults = updateSearcher.Search("type='driver'");

            foreach (WUApiLib.IUpdate update in searchResults.Updates) 
            {

                Type comType = DynamicTypeHelper.GetType(update);

                MethodInfo manufacturerGetter = comType.GetMethod("get_DriverManufacturer");
                MethodInfo hwidGetter = comType.GetMethod("get_DriverHardwareID");

                string manufacturer = (string)manufacturerGetter.Invoke(update, null);
                string hwid = (string)hwidGetter.Invoke(update, null);

                DebugPrint((manufacturer.Contains("Ixnetec") ? "* " : "  ") + manufacturer + " : " + hwid);

                // The match is case-sensitive, and hidden updates are left out even if their
                // manufacturer matches.
                if ((manufacturer.Contains("Ixnetec") == true) && (update.IsHidden==false))
                    ixnetecUpdates.Add(update);

                
            }

            DebugPrint("Found " + ixnetecUpdates.Count + " Ixnetec devices that need updates");
            return ixnetecUpdates;
        }

        private void DebugPrint(string dbgstr)
        {
            // Writes only when "-d" was given as the third argument.
            if (isDbg)
                Console.WriteLine(dbgstr);
        }
    }
}

public static class DynamicTypeHelper
{
    /// <summary>
    /// Declares just the first two type-info methods, in vtable order, so the object's type info
    /// can be read.
    /// </summary>
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00020400-0000-0000-C000-000000000046")]
    interface IDispatchInfo
    {
#pragma warning disable 672, 618 // Possibly obsolete member
        /// <summary>
        /// PreserveSig returns the raw HRESULT, so a failure here gives a code instead of throwing.
        /// </summary>
        [PreserveSig]
        int GetTypeInfoCount(out int typeInfoCount);

        /// <summary>
        /// Without PreserveSig, a failing HRESULT from this call is thrown as an exception.
        /// </summary>
        void GetTypeInfo([In][MarshalAs(UnmanagedType.U4)] int typeInfoIndex,
                         int lcid,
                         [MarshalAs(UnmanagedType.CustomMarshaler,
                                    MarshalType = "System.Runtime.InteropServices.CustomMarshalers.TypeToTypeInfoMarshaler, CustomMarshalers, " +
                                    "Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
                         out Type typeInfo);
#pragma warning restore 672, 618
    }

    public static Type GetType(object obj)
    {
        RequireReference(obj, nameof(obj));
        // Casting the COM object to the interface makes the runtime query it, and the cast throws
        // InvalidCastException if the object lacks it.
        return GetType((IDispatchInfo)obj);
    }

    private static void RequireReference<T>(T value, string name) where T : class
    {
        if (value == null)
            throw new ArgumentNullException(name);
    }

    private static Type GetType(IDispatchInfo dispatch)
    {
        Type type = null;

        RequireReference(dispatch, nameof(dispatch));

        int typeInfoCount;
        int hresult = dispatch.GetTypeInfoCount(out typeInfoCount);

        // Only the first type info is requested, and only when the count call succeeded and
        // reported at least one.
        if ((hresult == 0) && (typeInfoCount > 0))
            dispatch.GetTypeInfo(0, 0x800, out type);

        if (type == null)
        {
            // This throws only for a failing HRESULT. If the call returned 0 but the count was 0,
            // it returns, and the next line throws TypeLoadException.
            Marshal.ThrowExceptionForHR(hresult);
            throw new TypeLoadException();
        }

        return type;
    }


}
