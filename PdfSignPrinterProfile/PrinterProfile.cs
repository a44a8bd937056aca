/*
 * Exposes to COM clients a way to list printers from a port component, list signing profiles found
 * in a folder, and store a profiles folder and a chosen profile for each printer in the current
 * user's registry. Each printer method creates a new port object from its CLSID and returns 0 or
 * "" when that object cannot be created. Each profile method first sets ProfilesFolder on the
 * shared PDFSign instance and then calls GetProfiles, so the folder passed in decides the list and
 * an index is a position in that array. The registry methods keep one subkey per printer name
 * under a fixed path, holding the values "Folder" and "Profile".
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using eDocPort32;
using Microsoft.Win32;
using PDFSign;

namespace PdfSignPrinterProfile
{
    /// <summary>
    /// Dispatch interface whose DispId numbers fix the member ids that late-bound COM callers use.
    /// </summary>
    [Guid("A97F6970-7D74-428B-B535-E327546B5E5B")]
    public interface IPrinterProfile
    {
        [DispId(1)]
        int GetPrinterCount();
        [DispId(2)]
        string GetPrinterName(int index);
        [DispId(3)]
        int GetProfileCount(string printerName, string profilesFolder);
        [DispId(4)]
        string GetProfileName(string printerName, string profilesFolder, int index);
        [DispId(5)]
        string GetProfilesFolder(string printerName);
        [DispId(6)]
        void SetProfilesFolder(string printerName, string profileFolder);
        [DispId(7)]
        string GetPrinterProfile(string printerName);
        [DispId(8)]
        void SetPrinterProfile(string printerName, string profileName);
    }
    /// <summary>
    /// ClassInterfaceType.None means COM clients see only IPrinterProfile and get no generated
    /// class interface.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None),
    Guid("0A20BAC7-CCF7-4A21-AE42-86716100F482")]
    public class PrinterProfile : IPrinterProfile
    {
        /// <summary>
        /// Base key under HKEY_CURRENT_USER; printerName is appended after a backslash to form each
        /// printer's own subkey.
        /// </summary>
        private string regPath = @"SOFTWARE\Northwind Labs\PDFSignPrinterProfile";
        /// <summary>
        /// Shared across calls; each profile query overwrites its ProfilesFolder, so it keeps the
        /// last folder used.
        /// </summary>
        private PDFSign.PDFSign pdfSign = new PDFSign.PDFSign();

        public int GetPrinterCount()
        {
            Port port = null;

            // Creation failures, such as an unregistered class or a failed cast, are swallowed so
            // the caller gets 0 printers instead of an exception.
            try
            {
                // Create an instance of the port DLL
                port = (Port)Activator.CreateInstance(Type.GetTypeFromCLSID(
                    new Guid("{34023581-E0C5-4605-B27E-8DDD5602342B}")));
            }
            catch (Exception)
            {
            }

            if (port == null)
            {
                return 0;
            }
            else
            {
                // Get the number of printers.
                return port.GetPrintersCount();
            }
        }

        public string GetPrinterName(int index)
        {
            Port port = null;
            try
            {
                // Create an instance of the port DLL
                port = (Port)Activator.CreateInstance(Type.GetTypeFromCLSID(
                    new Guid("{34023581-E0C5-4605-B27E-8DDD5602342B}")));
            }
            catch { }

            if (port == null)
            {
                return "";
            }
            else
            {
                // The count only serves to return "" when there are no printers; any other index
                // goes to GetPrinterNameFromIndex after narrowing to short, where for example
                // 32768 becomes -32768.
                short noPrinters = port.GetPrintersCount();

                if (noPrinters == 0)
                {
                    return "";
                }
                else
                {
                    return port.GetPrinterNameFromIndex((short)index);
                }
            }
        }

        public int GetProfileCount(string printerName, string profilesFolder)
        {
            // An empty or missing folder returns 0 before pdfSign is touched, so its
            // ProfilesFolder keeps the earlier value.
            if (string.IsNullOrEmpty(profilesFolder))
                return 0;
            if (!Directory.Exists(profilesFolder))
                return 0;

            pdfSign.ProfilesFolder = profilesFolder;
            string[] filenames = pdfSign.GetProfiles();
            if (filenames == null)
                return 0;
            return filenames.Length;
        }

        public string GetProfileName(string printerName, string profilesFolder, int index)
        {
            // With 3 profiles, indexes 0 to 2 return names, while -1 or 3 return "". The list is
            // reloaded on every call, so an index matches GetProfileCount only while the folder's
            // contents stay the same.
            if (index < 0)
                return "";
            pdfSign.ProfilesFolder = profilesFolder;
            string[] filenames = pdfSign.GetProfiles();

            if (filenames == null || index >= filenames.Length)
                return "";

            return filenames[index];
        }

        public string GetProfilesFolder(string printerName)
        {
            string retVal = "";
            string path = regPath + @"\" + printerName;
            // A missing subkey makes OpenSubKey return null, and using accepts a null. GetValue
            // then throws inside the try, the catch swallows it, and "" is returned. A value that
            // is not a string ends the same way.
            using (RegistryKey RK = Registry.CurrentUser.OpenSubKey(path))
            {
                try
                {
                    retVal = (string)RK.GetValue("Folder", "");
                    RK.Close();
                }
                catch { }
            }
            return retVal;
        }

        public void SetProfilesFolder(string printerName, string profileFolder)
        {
            string keyPath = regPath + @"\" + printerName;

            try
            {
                // CreateSubKey opens the key or creates it along with any missing parent keys.
                // Errors such as denied access are swallowed, so the write silently does nothing.
                using (RegistryKey RK = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    if (RK != null)
                    {

                        RK.SetValue("Folder", profileFolder);
                        RK.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public string GetPrinterProfile(string printerName)
        {
            string retVal = "";
            string path = regPath + @"\" + printerName;
            using (RegistryKey RK = Registry.CurrentUser.OpenSubKey(path))
            {
                try
                {
                    // Missing keys give "" here in the same way as in GetProfilesFolder.
                    retVal = (string)RK.GetValue("Profile", "");
                    RK.Close();
                }
                catch { }
            }
            return retVal;
        }

        public void SetPrinterProfile(string printerName, string profileName)
        {
            string keyPath = regPath + @"\" + printerName;

            try
            {
                using (RegistryKey RK = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    if (RK != null)
                    {

                        // A null profileName makes SetValue throw, and the catch swallows it, so
                        // any earlier value is left unchanged.
                        RK.SetValue("Profile", profileName);
                        RK.Close();
                    }
                }
            }
            catch
            {
            }
        }
    }
}
