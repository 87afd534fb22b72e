/*
 * Command-line tool that collects known devices from the registry, asks a diagnostics service for
 * solutions for each one, and saves the results as encrypted JSON. Main parses the arguments and
 * uses CancelHelper both to signal other running instances and to decide whether this one stops.
 * GetMessages merges machine-wide and per-user device lists and queries each device through
 * IdfChecker, which gets a callback that polls the cancel flag. The per-user registry key is taken
 * from the owner of a running app host process when one exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.Web.UI;
using HP.SSF.Controllers.IdfClient;
using HP.SSF.Common;
using System.Web.Script.Serialization;
using MitaLia;

namespace SolutionFinder
{
    class Program
    {
        /// <summary>
        /// Checked first by CurrentUserRegistryDevicesKey; when non-null it is returned as is.
        /// </summary>
        static Microsoft.Win32.RegistryKey _currentDevicesKey;
        /// <summary>
        /// Positional arguments: serial number (empty means all devices), mode, a locale such as
        /// "en-us", and an opt-in flag compared to "true" ignoring case.
        /// </summary>
        static void Main(string[] args)
        {
            string serialNumber = string.Empty;
            string mode = string.Empty;
            string lc = string.Empty;
            string cc = string.Empty;
            string optinStr = string.Empty;

            int argsCount = args.Count();
            //add for cancel when search linked devices
            if (argsCount == 1 && string.Compare(args[0], "cancel", true) == 0)
            {
                // A lone "cancel" argument marks this run as cancelled; the CheckProcess call
                // below still drops flag files for every other instance, which is what stops them.
                CancelHelper.IsCancelled = true;
            }

            if (!CancelHelper.IsCancelled)
            {
                if (argsCount > 0) serialNumber = args[0];
                if (argsCount > 1) mode = args[1];
                if (argsCount > 2)
                {
                    // The locale is split by position: "en-us" gives lc "en" and cc "us", and the
                    // character at index 2 is skipped.
                    lc = args[2].Substring(0, 2).ToLower();
                    cc = args[2].Substring(3).ToLower();
                    if (argsCount > 3) optinStr = args[3];
                }
                
            }
            //add for cancel when search linked devices
            if (!CancelHelper.CheckProcess() && string.Compare(mode, "w", true) == 0)
            {
                // Reached when CheckProcess found another instance of this executable; in mode "w"
                // this run cancels itself. CheckProcess runs on every path because it also creates
                // the flag files and initializes the debug log.
                CancelHelper.IsCancelled = true;
            }
            
            if (!CancelHelper.IsCancelled)
            {
                GetMessages(serialNumber, mode, lc, cc, string.Compare(optinStr, "true", true) == 0);
            }

            // Checked again after the search, since IsCancelled also picks up a flag file dropped
            // by another instance while GetMessages ran.
            if (CancelHelper.IsCancelled)
            {
                // Setting false deletes this process's flag file so it does not remain behind,
                // then the process exits with -1 and skips the end log.
                CancelHelper.IsCancelled = false;
                Environment.Exit(-1);
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("====================SolutionFinder end.==================.");
            }
        }




        static void GetMessages(string serialNumber, string lhMode, string lc, string cc, bool optin)
        {
            List<DeviceInfo> deviceInfoList = new List<DeviceInfo>();
            // Machine-wide devices are added first, so for a duplicate serial number the machine
            // entry is kept and the per-user one skipped.
            List<DeviceInfo> productList = GetProductList(lc, cc);
            if (productList != null)
            {
                deviceInfoList.AddRange(productList);
            }

            List<DeviceInfo> remoteProductList = GetRemoteProductList(lc, cc);
            if (remoteProductList != null && remoteProductList.Count > 0)
            {
                foreach (var remoteProd in remoteProductList)
                {
                    if (!deviceInfoList.Exists(o => o.SerialNumber == remoteProd.SerialNumber))
                    {
                        deviceInfoList.Add(remoteProd);
                    }
                }
            }


            IdfClientParams clientParam = new IdfClientParams();
            // Opting in widens the query from the SFS service alone to SFS, OCV and CQS.
            if (optin)
            {
                clientParam.Services = new string[] { "SFS", "OCV", "CQS" };
            }
            else
            {
                clientParam.Services = new string[] { "SFS" };
            }
            
            // Mode "ledm" (any case) selects local-host querying and also suppresses the
            // IDFResult.json write below.
            bool isLocalHost = string.Compare(lhMode, "ledm", true) == 0;

            // The checker receives a callback that reads IsCancelled, so a flag file created by
            // another instance can be seen during the search.
            IdfChecker idfchecker = new IdfChecker("https://diagnostics-service.example/ediags", false, null, isLocalHost, () => CancelHelper.IsCancelled);
            List<IDFSaveResult> saveResults = new List<IDFSaveResult>();
            
            foreach (var prod in deviceInfoList)
            {
                // With a serial number argument only the exact, case-sensitive match is queried.
                if (!string.IsNullOrEmpty(serialNumber) && prod.SerialNumber != serialNumber)
                {
                    continue;
                }
                // ProductInstances is replaced on each pass, so every FindSolutions call covers
                // one device while the chosen services carry over.
                clientParam.ProductInstances = new ProductInstance[] { prod.ProdInstance };
                List<IdfCheckedResult> resultList = idfchecker.FindSolutions(clientParam);
                
                if(resultList != null)
                {
                    foreach (IdfCheckedResult result in resultList)
                    {
                        IDFSaveResult item = new IDFSaveResult();
                        item.SerialNumber = prod.SerialNumber;

                        // For "...&serialnumber=x&isonline=online" the match is
                        // "&isonline=online", which equals "&ISONLINE=ONLINE" ignoring case, so
                        // IsOnline becomes true; any other match leaves it false.
                        string isOnlineParameter = Regex.Match(result.ProductInstance.ToLower(), "(^|&)isonline=(.*?)(?=$|&)").Value;
                        item.IsOnline = false;
                        if (string.Compare(isOnlineParameter, "&ISONLINE=ONLINE", true) == 0)
                        {
                            item.IsOnline = true;
                        }

                        item.Solutions = new List<IDFSolution>();
                        if (result.SfsResult != null)
                        {
                            foreach (var sfs in result.SfsResult)
                            {
                                IDFSolution solution = new IDFSolution();
                                solution.Id = sfs.Id;
                                solution.LC = sfs.LC;
                                solution.Severity = sfs.Signature.Severity;
                                solution.SolutionType = sfs.SolutionType;
                                solution.Title = System.Web.HttpUtility.HtmlEncode(sfs.Title);
                                solution.Uri = sfs.Uri;
                                solution.UriType = sfs.UriType;

                                // NoProductFound entries and entries with an empty title are
                                // dropped, but the device's item is still saved, possibly with an
                                // empty list.
                                if(!string.Equals(solution.SolutionType, "NoProductFound", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    if(!string.IsNullOrEmpty(solution.Title))
                                    {
                                        item.Solutions.Add(solution);
                                    }
                                }
                            }
                        }

                        saveResults.Add(item);
                    }
                }
            }

            // IDFResult.json is written only outside ledm mode and only when not cancelled; a
            // failure is logged and does not stop the status write below.
            if(!isLocalHost && !CancelHelper.IsCancelled)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("Save IDF result.");
                }
                try
                {
                    string resultPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\HP\\HP Support Framework" + "\\Devices" + "\\IDFResult.json";
                    JavaScriptSerializer jsonEncoder = new JavaScriptSerializer();
                    var jsonSaveResult = jsonEncoder.Serialize(saveResults);
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(jsonSaveResult);
                    }
                    // Encrypt returns an empty string if encryption throws, and that empty string
                    // is then written.
                    string resultEncrypt = DataProtectUtil.Encrypt(jsonSaveResult);
                    File.WriteAllText(resultPath, resultEncrypt);
                }
                catch (Exception ex)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Error]Save IDF result failed: " + ex.Message);
                    }
                }
            }
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("Save online status.");
            }
            // Status.json gets the same serialized list on every run, including ledm mode and
            // cancelled runs, overwriting the previous file.
            try
            {
                string resultPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\HP\\HP Support Framework" + "\\Devices" + "\\Status.json";
                JavaScriptSerializer jsonEncoder = new JavaScriptSerializer();
                var jsonSaveResult = jsonEncoder.Serialize(saveResults);
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(jsonSaveResult);
                }
                string resultEncrypt = DataProtectUtil.Encrypt(jsonSaveResult);
                File.WriteAllText(resultPath, resultEncrypt);
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Error]Save online status failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Each subkey of the machine-wide Devices key is read as one device, its name taken as the
        /// serial number; returns null when the key is missing or has no subkeys.
        /// </summary>
        private static List<DeviceInfo> GetProductList(string lang, string cc)
        {
            RegistryKey Key_HPAS = Registry.LocalMachine.OpenSubKey(@"Software\" + Set64BitPath() + @"HP\HPActiveSupport\Devices\");
            if (Key_HPAS == null)
                return null;

            string[] subKeys = Key_HPAS.GetSubKeyNames();
            if ((subKeys == null) || (subKeys.Length == 0))
                return null;

            // Selects which values decide visibility: NickName and IsRemoved when the per-user
            // Devices key has no subkeys, otherwise NickProfile and IsRemovedProfile.
            bool isRegistryDeviceNotEmpty = false;
            if (CurrentUserRegistryDevicesKey != null)
            {
                string[] currentUserSubKeys = CurrentUserRegistryDevicesKey.GetSubKeyNames();
                if (currentUserSubKeys != null && currentUserSubKeys.Length != 0)
                {
                    isRegistryDeviceNotEmpty = true;
                }
            }

            List<DeviceInfo> deviceInfoList = new List<DeviceInfo>();
            foreach (string SSN in subKeys)
            {
                RegistryKey Key_SSN = Key_HPAS.OpenSubKey(SSN);

                string Location = (string)Key_SSN.GetValue("Location", "");
                string ProductLineCode = (string)Key_SSN.GetValue("ProductLineCode", "");
                string ProductName = (string)Key_SSN.GetValue("ProductName", "");
                string ProductNumber = (string)Key_SSN.GetValue("ProductNumber", "");
                string deviceType = (string)Key_SSN.GetValue("DeviceType", "");
                string NickName = (string)Key_SSN.GetValue("NickName", "");
                string IsRemoved = (string)Key_SSN.GetValue("IsRemoved", "false");
                string NickNameProfile = (string)Key_SSN.GetValue("NickProfile", "");
                string IsRemovedProfile = (string)Key_SSN.GetValue("IsRemovedProfile", "false");


                if (!string.IsNullOrEmpty(ProductNumber))
                {
                    // Cuts the product number at the first '#': "ABC123#XYZ" becomes "ABC123"; a
                    // leading '#' (index 0) leaves it unchanged.
                    int indexOfSplit = ProductNumber.IndexOf("#");
                    if (indexOfSplit > 0)
                    {
                        ProductNumber = ProductNumber.Substring(0, indexOfSplit);
                    }
                }

                string productLocation = @"http://";
                if (string.Compare(deviceType, "usb", true) == 0)
                {
                    productLocation = @"usb://";
                }
                ProductInstance productInstance = new ProductInstance((productLocation + string.Format(@"{0}?productline={1}&productnumber={2}&productname={3}&lc={4}&cc={5}&client=hpsa&serialnumber={6}",
                                                                        Location, ProductLineCode, ProductNumber, ProductName, lang, cc, SSN)).ToLowerInvariant());

                // A device is listed only when the selected nickname is non-empty and its removed
                // flag is not "true"; && binds tighter than ||, so each line is one complete
                // alternative.
                if (!isRegistryDeviceNotEmpty && !string.IsNullOrEmpty(NickName) && string.Compare(IsRemoved, "true", true) != 0
                    || isRegistryDeviceNotEmpty && !string.IsNullOrEmpty(NickNameProfile) && string.Compare(IsRemovedProfile, "true", true) != 0)
                {
                    deviceInfoList.Add(new DeviceInfo() { SerialNumber = SSN, ProdInstance = productInstance });
                }
                Key_SSN.Close();
            }
            Key_HPAS.Close();
            return deviceInfoList; 
        }

        /// <summary>
        /// Lists every subkey of the per-user Devices key with no nickname or removal filter;
        /// returns null when the key is missing or empty.
        /// </summary>
        private static List<DeviceInfo> GetRemoteProductList(string lang, string cc)
        {
            RegistryKey currentProfileKey = CurrentUserRegistryDevicesKey;
            if (currentProfileKey == null)
                return null;
            string[] subKeys = currentProfileKey.GetSubKeyNames();
            if ((subKeys == null) || (subKeys.Length == 0))
                return null;

            List<DeviceInfo> deviceInfoList = new List<DeviceInfo>();
            foreach (string SSN in subKeys)
            {
                RegistryKey Key_SSN = currentProfileKey.OpenSubKey(SSN);

                string Location = (string)Key_SSN.GetValue("Location", "");
                string ProductLineCode = (string)Key_SSN.GetValue("ProductLineCode", "");
                string ProductName = (string)Key_SSN.GetValue("ProductName", "");
                string ProductNumber = (string)Key_SSN.GetValue("ProductNumber", "");
                string deviceType = (string)Key_SSN.GetValue("DeviceType", "");

                if (!string.IsNullOrEmpty(ProductNumber))
                {
                    int indexOfSplit = ProductNumber.IndexOf("#");
                    if (indexOfSplit > 0)
                    {
                        ProductNumber = ProductNumber.Substring(0, indexOfSplit);
                    }
                }

                string productLocation = @"http://";
                if (deviceType.ToLower().Contains("usb"))
                {
                    productLocation = @"usb://";
                }
                ProductInstance productInstance = new ProductInstance((productLocation + string.Format(@"{0}?productline={1}&productnumber={2}&productname={3}&lc={4}&cc={5}&client=hpsa&serialnumber={6}",
                                                                        Location, ProductLineCode, ProductNumber, ProductName, lang, cc, SSN)).ToLowerInvariant());

                deviceInfoList.Add(new DeviceInfo() { SerialNumber = SSN, ProdInstance = productInstance });
                Key_SSN.Close();
            }
            currentProfileKey.Close();
            return deviceInfoList; 
        }
        /// <summary>
        /// Returns the segment, with trailing backslash, that GetProductList inserts after
        /// Software\ ; empty on 32-bit systems.
        /// </summary>
        public static string Set64BitPath()
        {
            return Is64BitSystem ? @"Wow6432Node\" : string.Empty;
        }

        static public bool Is64BitSystem
        {
            get
            {
                // Example: SystemDirectory "C:\Windows\system32" checks for
                // "C:\Windows\syswow64\notepad.exe"; if that file exists the system counts as
                // 64-bit.
                return (!string.IsNullOrEmpty(Environment.SystemDirectory) && File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + @"Windows\syswow64\notepad.exe"));
            }
        }

        /// <summary>
        /// Looks for WWAHost, else backgroundTaskHost, takes the SID owning the first match and
        /// opens that user's Devices key under HKEY_USERS. Falls back to the current user's key
        /// when there is no process, SID or key, and returns null if neither exists.
        /// </summary>
        private static Microsoft.Win32.RegistryKey CurrentUserRegistryDevicesKey
        {
            get
            {
                if (_currentDevicesKey != null)
                {
                    return _currentDevicesKey;
                }
                Microsoft.Win32.RegistryKey devicesKey = null;
                Process[] processes = Process.GetProcessesByName("WWAHost");
                if (processes.Length == 0)
                {
                    processes = Process.GetProcessesByName("backgroundTaskHost");
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[Info]After get processes.");
                }

                if (processes.Length > 0)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage("[Info]HPSA process exist.");
                    }
                    string sid = ProcessAPI.GetSidFromPid(processes[0].Id);
                    if (!string.IsNullOrEmpty(sid))
                    {
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[Info]HPSA process dis=" + sid);
                        }
                        devicesKey = Microsoft.Win32.Registry.Users.OpenSubKey(sid + @"\Software\HP\HPSF\Devices");
                    }
                }

                if (devicesKey == null)
                {
                    devicesKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\HP\HPSF\Devices");
                }
                return devicesKey;
            }
        }
    }
}
