/*
 * End-to-end tests that run Updater against a temporary root folder holding a client manifest, a
 * server folder and a program folder. Client writes the client manifest and Serve writes the
 * server's manifest. Zip and GZip build packages, and Hash computes the base64 MD5 strings the
 * manifests quote. FileServer serves the server folder over loopback HTTP and also answers as a
 * proxy. Each test gets a fresh root from construction and deletes it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ApplicationUpdater.Properties;
using Xunit;

namespace ApplicationUpdater.Tests
{
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A GUID in the folder name keeps runs apart, and the folder's name also becomes the
        /// server manifest name through ManifestName.
        /// </summary>
        protected readonly string root = Directory.CreateDirectory(
            Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"))).FullName;
        protected readonly string server;
        protected readonly string program;

        public UpdaterTests()
        {
            server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
            program = Path.Combine(root, "app");
            // Settings.Default is process-wide and the proxy test turns proxying on, so every test
            // starts with it off.
            Settings.Default.UseProxy = false;
        }

        public void Dispose()
        {
            // The recursive delete removes everything a test wrote, including packages and the
            // installed program.
            Directory.Delete(root, true);
        }

        [Fact]
        public void NoUpdateWhenTheProgramIsCurrent()
        {
            string assembly = typeof(Updater).Assembly.Location;
            File.WriteAllText(Path.Combine(root, "update.xml"), "<Programs LaunchProgram=\"\" ManifestFile=\"" + ManifestName() +
                "\" Server=\"" + server + "\" ProgramFolder=\"app\"><Program Name=\"App\" AssemblyPath=\"" + assembly + "\" /></Programs>");
            Serve("1.0.0.0", "");

            Assert.Equal(UpdateResult.Success, new Updater(Path.Combine(root, "update.xml")).Update());
            Assert.False(Directory.Exists(program));
        }

        [Fact]
        public void ZipUpdateFromFileUriInstallsPackageAndAdditionalData()
        {
            // The package includes an entry named ../outside.txt, and a later assertion checks
            // that nothing was written outside the program folder.
            File.WriteAllBytes(Path.Combine(server, "update.zip"), Zip("App.exe", "new", "../outside.txt", "x"));
            File.WriteAllBytes(Path.Combine(root, "extra.zip"), Zip("extra.txt", "extra"));
            Directory.CreateDirectory(program);
            // This file must be gone after the update, so installing replaces the folder's
            // contents instead of merging into them.
            File.WriteAllText(Path.Combine(program, "stale.tmp"), "");
            Serve("1.0.0.1", "<ZipFile>update.zip</ZipFile><ZipMD5Hash>" + Hash("update.zip") + "</ZipMD5Hash>");
            var events = new List<string>();
            Updater updater = new Updater(Client(new Uri(server).AbsoluteUri, " AdditionalData=\"" + Path.Combine(root, "extra.zip") + "\""));
            updater.NewEvent += (sender, e) => events.Add(e.EventName + " " + e.Result);

            Assert.Equal(UpdateResult.Updated, updater.Update());
            Assert.Equal("new", File.ReadAllText(Path.Combine(program, "App.exe")));
            Assert.Equal("extra", File.ReadAllText(Path.Combine(program, "extra.txt")));
            Assert.False(File.Exists(Path.Combine(program, "stale.tmp")));
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            // Events arrive as name plus state: version check, update, then completion, with each
            // step reporting Working before OK.
            Assert.Equal(new[] { "VERSIONCHECK Working", "VERSIONCHECK OK", "UPDATINGPROGRAM Working", "UPDATINGPROGRAM OK", "UPDATECOMPLETED OK" }, events);
        }

        [Fact]
        public void GZipUpdateOverHttpReportsProgress()
        {
            // A 300000-character body checks that the extracted file is complete and not cut
            // short.
            string big = new string('a', 300000);
            // GZip writes alternating paths and contents. Paths start with '/', and one entry
            // climbs out with ../ to check that it stays inside the program folder.
            File.WriteAllBytes(Path.Combine(server, "update.gz"), GZip("/App.exe", big, "/sub/data.txt", "data", "/../outside.txt", "x"));
            // The UpdateFile attribute names the gzip package and MD5Hash carries its hash, in
            // contrast to the ZipFile and ZipMD5Hash pair used for zips.
            Serve("1.0.0.1", "<MD5Hash>" + Hash("update.gz") + "</MD5Hash>", " UpdateFile=\"update.gz\"");
            var starts = new List<int>();
            var progress = new List<int>();
            int ends = 0;
            using (FileServer http = new FileServer(server))
            {
                Updater updater = new Updater(Client("http://127.0.0.1:" + http.Port + "/"));
                updater.FileDownloadStart += (sender, e) => starts.Add(e.FileSize);
                updater.FileDownloading += (sender, e) => progress.Add(e.DownloadedByteCount);
                // An error end adds 100, so any failed download spoils the total. Exactly 2
                // therefore means two downloads, both ending without error.
                updater.FileDownloadEnd += (sender, e) => ends += e.Error ? 100 : 1;

                Assert.Equal(UpdateResult.Updated, updater.Update());
            }
            Assert.Equal(big, File.ReadAllText(Path.Combine(program, "App.exe")));
            Assert.Equal("data", File.ReadAllText(Path.Combine(program, "sub", "data.txt")));
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            int size = (int)new FileInfo(Path.Combine(server, "update.gz")).Length;
            // starts[1] is the second download, the package, after the manifest. Its size and the
            // last progress count both equal the file length because FileServer sends
            // Content-Length, which becomes the reported size.
            Assert.Equal(size, starts[1]);
            Assert.Equal(size, progress[progress.Count - 1]);
            Assert.Equal(2, ends);
        }

        [Fact]
        public void HttpDownloadGoesThroughTheConfiguredProxy()
        {
            Serve("0.0.0.0", "");
            using (FileServer proxy = new FileServer(server))
            {
                Settings.Default.UseProxy = true;
                Settings.Default.UseDefaultProxy = false;
                Settings.Default.ProxyHost = "127.0.0.1";
                Settings.Default.ProxyPort = (ushort)proxy.Port;
                // The host need not exist. The request goes to the local proxy with the absolute
                // URI as its target, which Requests records and FileServer maps back to a file by
                // its path.
                Updater updater = new Updater(Client("http://updates.example/"));

                Assert.Equal(UpdateResult.Success, updater.Update());
                Assert.Equal(new[] { "http://updates.example/" + ManifestName() }, proxy.Requests);
            }
        }

        [Fact]
        public void WrongHashLeavesTheProgramFolderUntouched()
        {
            File.WriteAllBytes(Path.Combine(server, "update.zip"), Zip("data.txt", "new"));
            Directory.CreateDirectory(program);
            File.WriteAllText(Path.Combine(program, "data.txt"), "old");
            // This ZipMD5Hash does not match the archive, so the update is expected to fail its
            // check.
            Serve("1.0.0.1", "<ZipFile>update.zip</ZipFile><ZipMD5Hash>AAAAAAAAAAAAAAAAAAAAAA==</ZipMD5Hash>");
            Updater updater = new Updater(Client(server));

            Assert.Equal(UpdateResult.Failed, updater.Update());
            // StartsWith is used because ErrorString can carry further lines after the resource
            // message, as Fail shows.
            Assert.StartsWith(Resources.Resources.FailedUpdateDownload, updater.ErrorString);
            // The existing file still reads old, so a failed check leaves the current install in
            // place.
            Assert.Equal("old", File.ReadAllText(Path.Combine(program, "data.txt")));
        }

        [Fact]
        public void FailuresReportTheirError()
        {
            // Each case compares only the first line of ErrorString. The cases are a missing
            // client manifest, a relative server, a missing server manifest, a refused port, a
            // non-numeric version, and truncated XML.
            Assert.Equal(Resources.Resources.SettingsReadFailed, Fail(Path.Combine(root, "missing.xml")));
            Assert.Equal(Resources.Resources.BadUpdatePath, Fail(Client("relative/folder")));
            Assert.Equal(Resources.Resources.FailedManifestDownload, Fail(Client(server)));
            // Port 1 on loopback is expected to have no listener, so the connection fails.
            Assert.Equal(Resources.Resources.FailedManifestDownload, Fail(Client("http://127.0.0.1:1/")));
            File.WriteAllText(Path.Combine(server, ManifestName()), "<Update><Version Name=\"App\" Version=\"one\" /></Update>");
            Assert.Equal(Resources.Resources.BadManifestFormat, Fail(Client(server)));
            File.WriteAllText(Path.Combine(server, ManifestName()), "<Update>");
            Assert.Equal(Resources.Resources.BadManifestFormat, Fail(Client(server)));
            // ChangeServer throws instead of returning an error when the client manifest is
            // missing. SettingsForm catches this to keep its dialog open.
            Assert.Throws<UpdateException>(() => Helper.ChangeServer(Path.Combine(root, "missing.xml"), server));
        }

        [Theory]
        [InlineData(new[] { 1, 2, 0, 0 }, new[] { 1, 10 }, true)]
        [InlineData(new[] { 2, 0, 0, 0 }, new[] { 1, 9, 9, 9 }, false)]
        [InlineData(new[] { 1, 0, 0, 0 }, new[] { 1, 0, 0, 0 }, false)]
        public void VersionsCompareNumberByNumber(int[] installed, int[] available, bool newer)
        {
            Assert.Equal(newer, Helper.CompareVersions(installed, available));
        }

        [Fact]
        public void LaunchProgramStartsTheProgram()
        {
            Serve("0.0.0.0", "");
            Directory.CreateDirectory(program);
            // run.sh is the LaunchProgram set by Client. It touches a file named launched next to
            // itself, and the test polls for that file for up to ten seconds.
            string script = Path.Combine(program, "run.sh");
            File.WriteAllText(script, "#!/bin/sh\ntouch \"$(dirname \"$0\")/launched\"\n");
            // chmod makes the script executable so the launch can run it directly. This needs
            // chmod on the host.
            Process.Start("chmod", "+x " + script).WaitForExit();
            Updater updater = new Updater(Client(server));

            Assert.Equal(UpdateResult.Success, updater.Update());
            updater.LaunchProgram();
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(program, "launched")), 10000));
        }

        [Fact]
        public void EscapingExceptionIsLogged()
        {
            // Program.Main writes logs.txt to the current directory, so the test points that
            // directory at root and restores it in finally.
            string directory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = root;
            try
            {
                // An argument containing a NUL character leads to an ArgumentException that Main
                // lets escape. The log must still name the exception.
                Assert.Throws<ArgumentException>(() => Program.Main(new[] { "bad\0name" }));
                Assert.Contains("ArgumentException", File.ReadAllText(Path.Combine(root, "logs.txt")));
            }
            finally
            {
                Environment.CurrentDirectory = directory;
            }
        }

        [Fact]
        public void WindowRunsTheUpdateAndCountsDown()
        {
            // A WinForms synchronization context lets work posted to this thread run whenever Pump
            // calls DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Serve("0.0.0.0", "");
            using (AppUpdaterForm form = new AppUpdaterForm(Client(server)))
            {
                form.Show();
                Label timer = (Label)form.Controls["labelTimer"];
                // The countdown label reading 5 shows that the update finished and the countdown
                // began.
                Assert.True(Pump(() => timer.Text == "5", 10000));
                Assert.NotNull(((Label)form.Controls["labelUpdateCompleted"]).Image);

                // A click on the background stops the countdown.
                Raise(form, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
                // Pump returns false only if the label stayed at 5 for the full 1.5 seconds after
                // the click.
                Assert.False(Pump(() => timer.Text != "5", 1500));

                Raise(form.Controls["buttonClose"], "OnClick", EventArgs.Empty);
                Assert.Equal(DialogResult.Abort, form.DialogResult);
            }
        }

        [Fact]
        public void SettingsDialogSavesServerAndProxy()
        {
            Serve("0.0.0.0", "");
            string manifest = Client(server);
            Updater updater = new Updater(manifest);
            updater.Update();
            using (SettingsForm form = new SettingsForm(updater))
            {
                form.Show();
                Assert.Equal(server, form.Controls["textBoxServer"].Text);
                form.Controls["textBoxServer"].Text = "http://updates.example/";
                form.Controls["textBoxProxyHost"].Text = "proxy.example";
                // PerformClick on the accept button runs buttonOK_Click, which rewrites the client
                // manifest and saves the settings.
                form.AcceptButton.PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
            }
            // Reload rereads the persisted settings, so the assertion sees what Save stored rather
            // than the in-memory values.
            Settings.Default.Reload();
            Assert.Equal("proxy.example", Settings.Default.ProxyHost);
            Assert.Equal("http://updates.example/", Parser.ParseClientManifest(manifest).ServerAddress);
        }

        /// <summary>
        /// Checks the condition and processes window messages every 20 ms until it holds or the
        /// time runs out. It then checks once more, so a success on the last pass still counts.
        /// </summary>
        private static bool Pump(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return condition();
        }

        /// <summary>
        /// Invokes a protected Control method such as OnClick or OnMouseClick by reflection,
        /// simulating input without real mouse events.
        /// </summary>
        private static void Raise(Control control, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { e });
        }

        /// <summary>
        /// Deriving the name from the random root folder gives every run its own server manifest
        /// file name.
        /// </summary>
        protected string ManifestName()
        {
            return Path.GetFileName(root) + ".xml";
        }

        /// <summary>
        /// Writes the client manifest at root/update.xml and returns its path. Program App is
        /// installed at app/App.exe and launched through app/run.sh. Any extra attributes, such as
        /// AdditionalData, are appended to the Programs element.
        /// </summary>
        protected string Client(string serverAddress, string attributes = "")
        {
            string path = Path.Combine(root, "update.xml");
            File.WriteAllText(path, "<?xml version=\"1.0\"?><Programs LaunchProgram=\"app/run.sh\" ManifestFile=\"" + ManifestName() +
                "\" Server=\"" + serverAddress + "\" ProgramFolder=\"app\"" + attributes + "><Program Name=\"App\" AssemblyPath=\"app/App.exe\" /></Programs>");
            return path;
        }

        /// <summary>
        /// Writes the server manifest with one Version entry for App. Elements go inside Update and
        /// attributes go onto it. The leading U+FEFF makes the parser cope with a byte order mark.
        /// </summary>
        protected void Serve(string version, string elements, string attributes = "")
        {
            File.WriteAllText(Path.Combine(server, ManifestName()), "\uFEFF<Update" + attributes +
                "><Version Name=\"App\" Version=\"" + version + "\" />" + elements + "</Update>");
        }

        /// <summary>
        /// Runs an update that must fail and returns only the first line of ErrorString, which
        /// holds the resource message.
        /// </summary>
        private string Fail(string manifest)
        {
            Updater updater = new Updater(manifest);
            Assert.Equal(UpdateResult.Failed, updater.Update());
            return updater.ErrorString.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[0];
        }

        /// <summary>
        /// Returns the base64 MD5 of a server file, upper-cased, for the manifests' hash elements.
        /// </summary>
        private string Hash(string file)
        {
            using (MD5 md5 = MD5.Create())
            {
                return Convert.ToBase64String(md5.ComputeHash(File.ReadAllBytes(Path.Combine(server, file)))).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Builds a zip in memory from alternating name and text arguments. leaveOpen keeps the
        /// memory stream usable after the archive is disposed, and that disposal writes the
        /// archive's directory before ToArray reads it.
        /// </summary>
        private static byte[] Zip(params string[] namesAndTexts)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    for (int i = 0; i < namesAndTexts.Length; i += 2)
                    {
                        using (StreamWriter writer = new StreamWriter(archive.CreateEntry(namesAndTexts[i]).Open()))
                        {
                            writer.Write(namesAndTexts[i + 1]);
                        }
                    }
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Writes every argument, names and texts alike, as a four-byte little-endian length
        /// followed by its UTF-8 bytes inside one gzip stream. For example, "/App.exe" becomes
        /// length 8 and then 8 bytes.
        /// </summary>
        private static byte[] GZip(params string[] namesAndTexts)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                // Disposing the writer closes the gzip stream and flushes its last block, which
                // must happen before ToArray.
                using (BinaryWriter writer = new BinaryWriter(new GZipStream(memory, CompressionMode.Compress, true)))
                {
                    for (int i = 0; i < namesAndTexts.Length; i++)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(namesAndTexts[i]);
                        writer.Write(bytes.Length);
                        writer.Write(bytes);
                    }
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// A static file server on 127.0.0.1 that also answers proxy requests for any host.
        /// </summary>
        private sealed class FileServer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, which the Port property reads back.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly List<string> Requests = new List<string>();

            /// <summary>
            /// A single background thread serves one connection at a time and fills Requests. It
            /// ends when Dispose stops the listener and AcceptTcpClient throws SocketException.
            /// </summary>
            public FileServer(string folder)
            {
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            using (TcpClient client = listener.AcceptTcpClient())
                            using (NetworkStream stream = client.GetStream())
                            {
                                StreamReader reader = new StreamReader(stream);
                                // The second word of the request line is the target. This is a
                                // path for direct requests and an absolute URI when the server is
                                // used as a proxy.
                                string target = reader.ReadLine().Split(' ')[1];
                                // Headers are read and discarded up to the blank line that ends
                                // them.
                                while (!String.IsNullOrEmpty(reader.ReadLine()))
                                {
                                }
                                Requests.Add(target);
                                // Resolving against a fixed base handles both target forms, since
                                // an absolute URI keeps its own path. The leading slash is then
                                // dropped so that Path.Combine joins the path under the folder.
                                string file = Path.Combine(folder, new Uri(new Uri("http://server/"), target).AbsolutePath.Substring(1));
                                byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                                // Missing files get 404 with an empty body. Content-Length and
                                // Connection: close tell the client where the response ends.
                                byte[] head = Encoding.ASCII.GetBytes((File.Exists(file) ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") +
                                    "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                                stream.Write(head, 0, head.Length);
                                stream.Write(body, 0, body.Length);
                            }
                        }
                    }
                    catch (SocketException)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            public int Port
            {
                get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
            }

            public void Dispose()
            {
                listener.Stop();
            }
        }
    }
}
