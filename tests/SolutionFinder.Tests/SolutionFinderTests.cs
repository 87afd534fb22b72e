/*
 * Each test gets a fresh temporary folder as its working directory and HOME, and clears the two
 * result files in the shared Devices folder. It registers devices through a Python script and may
 * start a Python stub that prints its URL and then writes out each request it receives.
 * SolutionFinder is then run, and the test checks its exit code, the written requests and the
 * decrypted files it saved. Dispose kills any process still running and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using MitaLia;
using SolutionFinder;
using Xunit;

// Runs SolutionFinder as a process under Mono, with Mono's registry files in a folder of the test's own,
// against the stand-in service of stubs/ or a listener that never answers.
public class SolutionFinderTests : IDisposable
{
    // Environment.Exit(-1) as Unix reports it.
    const int Cancelled = 255;
    /// <summary>
    /// The test output path with tests/SolutionFinder.Tests replaced by src/SolutionFinder, so both
    /// projects must build to matching subfolders; Stubs lies five folders above it.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "SolutionFinder.Tests"), Path.Combine("src", "SolutionFinder"));
    static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "..", "..", "stubs"));
    /// <summary>
    /// Machine-wide folder where SolutionFinder writes IDFResult.json and Status.json; every run
    /// shares it, so each test clears it.
    /// </summary>
    static readonly string Devices = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "HP", "HP Support Framework", "Devices");
    readonly string _dir = Path.Combine(Path.GetTempPath(), "solutionfinder-" + Guid.NewGuid().ToString("N"));
    readonly List<Process> _processes = new List<Process>();

    public SolutionFinderTests()
    {
        Directory.CreateDirectory(_dir);
        Directory.CreateDirectory(Devices);
        // File.Delete raises no error for a missing file, so a first run starts cleanly and each
        // test reads only what its own runs write.
        File.Delete(Path.Combine(Devices, "IDFResult.json"));
        File.Delete(Path.Combine(Devices, "Status.json"));
    }

    public void Dispose()
    {
        // Stubs and searches left waiting are killed before their working folder is deleted.
        foreach (Process process in _processes.Where(p => !p.HasExited))
        {
            process.Kill();
        }
        Directory.Delete(_dir, true);
    }

    Process Start(string file, string arguments, string serviceUrl = null, bool debug = false)
    {
        // Output is redirected so that the stub's URL and request lines can be read; the working
        // folder receives the log and the cancel flag files.
        ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = _dir };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        // The registry data and HOME both point into the test folder, so registered devices stay
        // inside it.
        info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_dir, "registry");
        info.EnvironmentVariables["HOME"] = _dir;
        // Inherited values are removed so that a run sees only the service URL and debug flag the
        // test asks for; with a null URL, the program keeps its own.
        info.EnvironmentVariables.Remove("IDF_SERVICE_URL");
        info.EnvironmentVariables.Remove("SSF_DEBUG");
        if (serviceUrl != null) info.EnvironmentVariables["IDF_SERVICE_URL"] = serviceUrl;
        if (debug) info.EnvironmentVariables["SSF_DEBUG"] = "true";
        Process process = Process.Start(info);
        _processes.Add(process);
        return process;
    }

    Process StartSolutionFinder(string arguments, string serviceUrl, bool debug = false)
    {
        // Runs the SolutionFinder file in Bin with the path of SolutionFinder.exe placed before
        // the test's arguments.
        return Start(Path.Combine(Bin, "SolutionFinder"), "\"" + Path.Combine(Bin, "SolutionFinder.exe") + "\" " + arguments, serviceUrl, debug);
    }

    int Run(string arguments, string serviceUrl, bool debug = false)
    {
        Process process = StartSolutionFinder(arguments, serviceUrl, debug);
        // A run that has not exited within 60 seconds fails the test.
        Assert.True(process.WaitForExit(60000));
        return process.ExitCode;
    }

    void Register(bool currentUser, string serial, params string[] values)
    {
        // Register(true, "A2", "ProductNumber=CZ993A") passes --user A2 "ProductNumber=CZ993A" to
        // the script.
        string arguments = (currentUser ? "--user " : "") + serial + string.Concat(values.Select(v => " \"" + v + "\""));
        Assert.True(Start("python3", "\"" + Path.Combine(Stubs, "register_device.py") + "\" " + arguments).WaitForExit(30000));
    }

    // The stand-in service on a free port; returns its URL.
    string StartService(out Process service)
    {
        service = Start("python3", "\"" + Path.Combine(Stubs, "idf_service.py") + "\" 0");
        // Port 0 lets the system choose a free port; the last word of the stub's first output
        // line, a URL ending in a slash, gets "ediags" appended as its path.
        return service.StandardOutput.ReadLine().Split(' ').Last() + "ediags";
    }

    // The requests that the service was sent, one JSON line each; stops it.
    static string[] Requests(Process service)
    {
        service.Kill();
        // Killing the stub closes its output, so ReadToEnd returns instead of waiting; blank
        // entries are dropped.
        return service.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    static string Decrypted(string file)
    {
        return DataProtectUtil.Decrypt(File.ReadAllText(Path.Combine(Devices, file)));
    }

    static Dictionary<string, IDFSaveResult> Saved(string file)
    {
        // Keyed by serial number; ToDictionary throws on a repeated serial, so a device saved
        // twice fails the test.
        return new JavaScriptSerializer().Deserialize<List<IDFSaveResult>>(Decrypted(file)).ToDictionary(r => r.SerialNumber);
    }

    [Fact]
    public void SearchSavesTheSolutionsOfEachDeviceEncrypted()
    {
        Register(false, "CN1A2B3C4D", "Location=192.168.1.20", "ProductLineCode=5m", "ProductName=LaserJet Pro", "ProductNumber=CZ993A#B19", "DeviceType=network", "NickName=Office");
        Register(false, "VNB3K12345", "Location=usb001", "ProductLineCode=4h", "ProductName=DeskJet", "ProductNumber=5SB12A", "DeviceType=usb", "NickName=Desk");
        // This device lacks ProductLineCode and ProductName; it is still searched and saved, with
        // no solutions.
        Register(false, "TH7Q000001", "Location=10.0.0.9", "ProductNumber=ZZ999A", "NickName=Unknown");
        Process service;
        string url = StartService(out service);

        // The arguments are serial, mode and language, with the first two empty; a fourth, the
        // opt-in flag, is absent here.
        Assert.Equal(0, Run("\"\" \"\" en-us", url));

        string[] requests = Requests(service);
        Assert.Equal(3, requests.Length);
        Assert.All(requests, r => Assert.EndsWith("\"Services\": [\"SFS\"], \"IsLocalHost\": false}", r));
        // en-us splits into lc=en and cc=us, the #B19 suffix is dropped to leave cz993a, and all
        // values are in lower case.
        Assert.Contains(requests, r => r.Contains("\"http://192.168.1.20?productline=5m&productnumber=cz993a&productname=laserjet pro&lc=en&cc=us&client=hpsa&serialnumber=cn1a2b3c4d\""));
        Assert.Contains(requests, r => r.Contains("\"usb://usb001?productline=4h&productnumber=5sb12a&productname=deskjet&lc=en&cc=us&client=hpsa&serialnumber=vnb3k12345\""));

        Assert.Equal(Decrypted("IDFResult.json"), Decrypted("Status.json"));
        Dictionary<string, IDFSaveResult> saved = Saved("IDFResult.json");
        Assert.Equal(3, saved.Count);
        // Mono gives registry key names in lower case.
        IDFSaveResult network = saved["cn1a2b3c4d"];
        Assert.True(network.IsOnline);
        Assert.Equal(new[] { "sol-1001", "sol-1002" }, network.Solutions.Select(s => s.Id));
        Assert.Equal("High", network.Solutions[0].Severity);
        Assert.Equal("Clear a jam in &lt;Tray 2&gt; &amp; the rollers", network.Solutions[1].Title);
        Assert.False(saved["vnb3k12345"].IsOnline);
        Assert.Equal("sol-3001", saved["vnb3k12345"].Solutions.Single().Id);
        Assert.Empty(saved["th7q000001"].Solutions);
    }

    [Fact]
    public void SerialNumberLanguageAndOptinShapeTheSearch()
    {
        Register(false, "CN1A2B3C4D", "Location=192.168.1.20", "ProductNumber=CZ993A", "NickName=Office");
        Register(false, "VNB3K12345", "Location=usb001", "ProductNumber=5SB12A", "DeviceType=usb", "NickName=Desk");
        Process service;
        string url = StartService(out service);

        // fr-ca gives lc=fr&cc=ca, opt-in true adds OCV and CQS to SFS, and the serial limits the
        // search to one device.
        Assert.Equal(0, Run("cn1a2b3c4d \"\" fr-ca true", url));

        string request = Requests(service).Single();
        Assert.Contains("&lc=fr&cc=ca&", request);
        Assert.Contains("\"Services\": [\"SFS\", \"OCV\", \"CQS\"]", request);
        Assert.Equal("sol-2001", Saved("IDFResult.json")["cn1a2b3c4d"].Solutions.Single().Id);
    }

    [Fact]
    public void RegistryRulesChooseTheDevicesToSearch()
    {
        // A1 has a NickName and no IsRemoved; A2 and A4 carry only the profile values, and A3 and
        // A4 are marked removed.
        Register(false, "A1", "ProductNumber=CZ993A", "NickName=One");
        Register(false, "A2", "ProductNumber=CZ993A", "NickProfile=Two");
        Register(false, "A3", "ProductNumber=CZ993A", "NickName=Three", "IsRemoved=true");
        Register(false, "A4", "ProductNumber=CZ993A", "NickProfile=Four", "IsRemovedProfile=TRUE");
        Process service;
        string url = StartService(out service);

        // An empty current-user Devices key: NickName and IsRemoved decide.
        Directory.CreateDirectory(Path.Combine(_dir, ".mono", "registry", "CurrentUser", "software", "hp", "hpsf", "devices"));
        Assert.Equal(0, Run("", url));
        Assert.Equal(new[] { "a1" }, Saved("Status.json").Keys);

        // With current-user devices, NickProfile and IsRemovedProfile decide; a device of both lists is searched once.
        Register(true, "A2", "ProductNumber=CZ993A");
        Register(true, "U1", "ProductNumber=CZ993A");
        Assert.Equal(0, Run("", url));
        Assert.Equal(new[] { "a2", "u1" }, Saved("Status.json").Keys.OrderBy(k => k));
    }

    [Fact]
    public void LedmSavesOnlyTheStatusAndAnUnreachableServiceStillEndsTheRun()
    {
        Register(false, "CN1A2B3C4D", "ProductNumber=CZ993A", "NickName=Office");
        Process service;
        string url = StartService(out service);

        // Mode ledm sends IsLocalHost true and writes only Status.json.
        Assert.Equal(0, Run("\"\" ledm", url));
        Assert.EndsWith("\"IsLocalHost\": true}", Requests(service).Single());
        Assert.False(File.Exists(Path.Combine(Devices, "IDFResult.json")));
        IDFSaveResult status = Saved("Status.json")["cn1a2b3c4d"];
        Assert.True(status.IsOnline);
        Assert.Empty(status.Solutions);

        // Takes a free port and closes it again, so the run below meets a refused connection; it
        // still exits with 0, saves empty lists and, in debug mode, logs its end into the working
        // folder.
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        string closedUrl = "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/";
        closed.Stop();
        Assert.Equal(0, Run("", closedUrl, true));
        Assert.Equal("[]", Decrypted("IDFResult.json"));
        Assert.Equal("[]", Decrypted("Status.json"));
        Assert.Contains("SolutionFinder end.", File.ReadAllText(Path.Combine(_dir, "SolutionFinder.log")));
    }

    [Fact]
    public void DataProtectUtilDecryptsOnlyItsOwnOutput()
    {
        Assert.Equal("[{\"Title\":\"Café\"}]", DataProtectUtil.Decrypt(DataProtectUtil.Encrypt("[{\"Title\":\"Café\"}]")));
        // Text that Encrypt did not produce decrypts to an empty string.
        Assert.Equal("", DataProtectUtil.Decrypt("not encrypted"));
    }

    // A SolutionFinder that waits for the answer of a listener that never answers.
    Process StartWaitingSearch(TcpListener silent)
    {
        Register(false, "CN1A2B3C4D", "ProductNumber=CZ993A", "NickName=Office");
        // Accepting starts before the search, so a completed Wait proves the search has connected;
        // the listener never reads or answers, which leaves the search waiting.
        Task<TcpClient> accepted = silent.AcceptTcpClientAsync();
        Process search = StartSolutionFinder("", "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
        Assert.True(accepted.Wait(60000));
        return search;
    }

    static void AssertCancelled(Process search)
    {
        Assert.True(search.WaitForExit(30000));
        Assert.Equal(Cancelled, search.ExitCode);
    }

    [Fact]
    public void CancelStopsARunningSearch()
    {
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        Process search = StartWaitingSearch(silent);

        // The cancel run itself also exits with Cancelled.
        Assert.Equal(Cancelled, Run("cancel", null));

        AssertCancelled(search);
        Assert.False(File.Exists(Path.Combine(Devices, "IDFResult.json")));
        // No cancel flag is left, for the search or for any other process.
        Assert.DoesNotContain(Directory.GetFiles(_dir), f => Path.GetFileName(f).All(char.IsDigit));
        silent.Stop();
    }

    [Fact]
    public void ModeWCancelsTheRunningSearchAndEndsItselfAnotherModeSearchesAfter()
    {
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        Process service;
        string url = StartService(out service);

        Process first = StartWaitingSearch(silent);
        // Mode w cancels the waiting search, exits with Cancelled and sends the stub no request.
        Assert.Equal(Cancelled, Run("\"\" w", url));
        AssertCancelled(first);
        Assert.Empty(Requests(service));

        url = StartService(out service);
        Process second = StartWaitingSearch(silent);
        // A run in another mode also cancels the waiting one, then searches and exits with 0.
        Assert.Equal(0, Run("\"\" \"\" en-us", url));
        AssertCancelled(second);
        Assert.Single(Requests(service));
        Assert.True(Saved("IDFResult.json")["cn1a2b3c4d"].IsOnline);

        // While it searches, the new one keeps no handle on the flag that it left for the other.
        Process third = StartWaitingSearch(silent);
        // Starting the fourth search cancels the third; the Linux listing of the fourth's open
        // files under /proc must not show the flag named after the third's process ID.
        Process fourth = StartWaitingSearch(silent);
        AssertCancelled(third);
        Assert.DoesNotContain(Path.Combine(_dir, third.Id.ToString()), Start("ls", "-l /proc/" + fourth.Id + "/fd").StandardOutput.ReadToEnd());
        silent.Stop();
    }
}
