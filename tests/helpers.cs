/*
 * Fixtures that run a radicale CalDAV/CardDAV server in a throwaway folder and drive the Outlook
 * add-in through its host, with all UI work on one STA thread. A radicale instance writes
 * collection props, a plain user file and a config, starts the server and polls its log until it
 * reports ready; send, get, list and count then talk to it over HTTP or read that log. An outlook
 * instance points XDG_DATA_HOME at its own folder, opens a store, writes per-folder XML configs
 * keyed by EntryID, then loads the add-in and pumps messages until the Sync button reads "Sync
 * now" again. outlook.run queues each test onto the shared thread, closes the add-in's message
 * boxes meanwhile and rethrows failures on the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using outlook_dav;
using outlook_dav_example;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace outlook_dav_tests
{
    /// <summary>
    /// Radicale on 127.0.0.1 with a temporary storage folder; users alice, bob and carol, password
    /// "secret". Collections are given as "user/name:TAG[:component]".
    /// </summary>
    class radicale : IDisposable
    {
        public readonly int port;
        readonly string dir = temp_dir();
        readonly Process process;
        static readonly HttpClient client = new HttpClient();

        public radicale(params string[] collections)
        {
            foreach (string c in collections)
            {
                // For "bob/tasks:VCALENDAR:VTODO", p[0] gives the folder
                // collection-root/bob/tasks, p[1] the tag VCALENDAR and p[2] the optional
                // component set VTODO; a spec without a colon throws at p[1].
                string[] p = c.Split(':');
                string d = Path.Combine(dir, "col", "collection-root", p[0]);
                Directory.CreateDirectory(d);
                File.WriteAllText(Path.Combine(d, ".Radicale.props"), "{\"tag\": \"" + p[1] + "\"" +
                    (p.Length > 2 ? ", \"C:supported-calendar-component-set\": \"" + p[2] + "\"" : "") + "}");
            }
            File.WriteAllText(Path.Combine(dir, "users"), "alice:secret\nbob:secret\ncarol:secret\n");
            port = free_port();
            // owner_only lets each user reach only collections under their own name, and info
            // logging is needed because the readiness poll and count read request lines from the
            // log.
            File.WriteAllText(Path.Combine(dir, "config"),
                "[server]\nhosts = 127.0.0.1:" + port + "\n[auth]\ntype = htpasswd\nhtpasswd_filename = " + dir + "/users\n" +
                "htpasswd_encryption = plain\n[storage]\nfilesystem_folder = " + dir + "/col\n[rights]\ntype = owner_only\n" +
                "[logging]\nlevel = info\n");
            // exec makes the server replace the bash process, so Kill in Dispose stops the server
            // itself; all output goes to the log file.
            process = Process.Start(new ProcessStartInfo("bash", "-c 'exec radicale -C " + dir + "/config > " + dir + "/log 2>&1'")
                { UseShellExecute = false });
            // Up to 100 polls of 100 ms, about 10 seconds in all; if "ready" never shows, the
            // constructor returns anyway.
            for (int i = 0; i < 100 && !log.Contains("ready"); i++)
                Thread.Sleep(100);
        }

        public string url(string path)
        {
            return "http://127.0.0.1:" + port + "/" + path;
        }

        public string log
        {
            get { return File.Exists(dir + "/log") ? File.ReadAllText(dir + "/log") : ""; }
        }

        /// <summary>How many requests of that method the server got.</summary>
        public int count(string method)
        {
            // Matches log lines such as "] PUT request for"; method goes into the pattern as
            // given.
            return Regex.Matches(log, "\\] " + method + " request for").Count;
        }

        public HttpResponseMessage send(string method, string path, string body = null, string depth = "1")
        {
            var req = new HttpRequestMessage(new HttpMethod(method), url(path));
            // The user name is the first path segment and the password is secret, so every path
            // must start with its owner's name to pass owner_only rights.
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(path.Split('/')[0] + ":secret")));
            // The default "1" makes PROPFIND answer with the collection's direct children.
            req.Headers.Add("Depth", depth);
            if (body != null)
                req.Content = new StringContent(body, Encoding.UTF8, body.StartsWith("BEGIN:VCARD") ? "text/vcard" : "text/calendar");
            return client.SendAsync(req).Result;
        }

        public string get(string path)
        {
            return send("GET", path).Content.ReadAsStringAsync().Result;
        }

        /// <summary>The hrefs of the items in a collection.</summary>
        public string[] list(string collection)
        {
            string b = send("PROPFIND", collection).Content.ReadAsStringAsync().Result;
            // Only hrefs ending in .ics or .vcf count, which leaves out the collection's own href;
            // "<href>/bob/tasks/done.ics</href>" yields "bob/tasks/done.ics", a path that send and
            // get accept again.
            return Regex.Matches(b, "<href>(/[^<]*\\.(ics|vcf))</href>").Cast<Match>().Select(m => m.Groups[1].Value.TrimStart('/')).ToArray();
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }

        public static int free_port()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is stopped again so the
            // server can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string temp_dir()
        {
            string d = Path.Combine(Path.GetTempPath(), "odav_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>
    /// The stand-in Outlook with the add-in, set up as the example host does, on a store and a
    /// local data folder of its own. Runs on the calling thread, which pumps its messages.
    /// </summary>
    class outlook : IDisposable
    {
        public readonly string dir;
        public Outlook.Application app;
        public ThisAddIn addin;
        public RibbonBase[] ribbons;

        public outlook(string dir = null)
        {
            this.dir = dir ?? radicale.temp_dir();
            // Process-wide, so the add-in's data lands under this instance's folder, where
            // data_dir looks for it.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", this.dir + "/data");
            app = host.open_store(this.dir + "/store");
            host.register(Path.GetDirectoryName(typeof(outlook).Assembly.Location) + "/");
        }

        public string data_dir
        {
            get { return dir + "/data/pelbefen/outlook_dav/"; }
        }

        public Outlook.Folder folder(string name)
        {
            // Looks only at the direct subfolders of the first store's root; null when no name
            // matches.
            Outlook.Folders folders = app.Session.Folders.GetFirst().Folders;
            for (Outlook.Folder f = folders.GetFirst(); f != null; f = folders.GetNext())
            {
                if (f.Name == name)
                    return f;
            }
            return null;
        }

        public void configure(string folder_name, string url, string user, string password = "secret", int sync_ival = 15)
        {
            Directory.CreateDirectory(data_dir);
            // The file name is the folder's EntryID; the password goes in as new_password in plain
            // text, and an unknown folder name throws here because folder returns null.
            File.WriteAllText(data_dir + folder(folder_name).EntryID + ".xml", "<config><url>" + url + "</url><user>" + user +
                "</user><new_password>" + password + "</new_password><sync_ival>" + sync_ival + "</sync_ival></config>");
        }

        public dynamic add(string folder_name, Outlook.OlItemType type, Action<dynamic> set)
        {
            // dynamic lets set reach the properties of whichever item type was created; the item
            // is saved before it is moved into the named folder.
            dynamic i = app.CreateItem(type);
            set(i);
            i.Save();
            i.Move(folder(folder_name));
            return i;
        }

        public dynamic[] items(string folder_name)
        {
            var r = new System.Collections.Generic.List<dynamic>();
            Outlook.Items items = folder(folder_name).Items;
            for (dynamic i = items.GetFirst(); i != null; i = items.GetNext())
                r.Add(i);
            return r.ToArray();
        }

        /// <summary>Loads the add-in and waits for the first syncs it starts.</summary>
        public void load()
        {
            addin = new ThisAddIn();
            ribbons = addin.load_addin(app);
            // The condition never holds, so this always pumps the full 500 ms, giving the add-in's
            // idle-time work a loop to run in before the wait.
            pump(() => false, 500);
            wait_for_syncs();
        }

        public RibbonButton button(string label)
        {
            // Prefix match, so "Sync" finds the button whether it reads "Sync now" or "Syncing
            // (2)"; First throws if no label matches.
            return ribbons.SelectMany(r => r.Items).First(b => b.Label.StartsWith(label));
        }

        public void wait_for_syncs()
        {
            // Returns once the label is back to "Sync now", or after 30 seconds without failing.
            pump(() => button("Sync").Label == "Sync now", 30000);
        }

        public void sync()
        {
            // Needs the label to read "Sync now", so this throws if a sync is still running.
            button("Sync now").PerformClick();
            wait_for_syncs();
        }

        public string trace
        {
            get
            {
                // ReadWrite sharing lets the read succeed while the file is still held open for
                // writing.
                using (var s = new FileStream(data_dir + "trace.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return new StreamReader(s).ReadToEnd();
            }
        }

        public void unload()
        {
            addin.unload_addin();
            addin = null;
        }

        public void Dispose()
        {
            if (addin != null)
                unload();
        }

        public static void pump(Func<bool> done, int ms)
        {
            // a message loop of its own, as only that raises Application.Idle
            var sw = Stopwatch.StartNew();
            var t = new System.Windows.Forms.Timer { Interval = 10, Enabled = true };
            // Ticks every 10 ms on this thread's loop; ExitThread ends Application.Run once done
            // holds or ms has passed, so the wait can overrun ms by about one tick.
            t.Tick += (s, e) =>
            {
                if (done() || sw.ElapsedMilliseconds > ms)
                    Application.ExitThread();
            };
            Application.Run();
            t.Dispose();
        }

        static readonly System.Collections.Concurrent.BlockingCollection<Action> tests =
            new System.Collections.Concurrent.BlockingCollection<Action>();

        /// <summary>
        /// Runs a test on the one thread that plays Outlook's UI thread for every test (the
        /// WinForms synchronization context stays with the first thread that used it). Message
        /// boxes shown meanwhile are closed and their titles returned.
        /// </summary>
        public static string[] run(Action test)
        {
            if (ui_thread == null)
            {
                ui_thread = new Thread(() =>
                {
                    foreach (Action a in tests.GetConsumingEnumerable())
                        a();
                });
                ui_thread.SetApartmentState(ApartmentState.STA);
                ui_thread.IsBackground = true;
                ui_thread.Start();
            }
            System.Exception error = null;
            var boxes = new System.Collections.Generic.List<string>();
            var done = new ManualResetEvent(false);
            tests.Add(() =>
            {
                // Every 200 ms closes open forms whose title starts with the add-in's name and
                // records those titles.
                var closer = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
                closer.Tick += (s, e) =>
                {
                    // Copied first, since closing a form changes OpenForms during the loop.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        if (f.Text.StartsWith("pelbeFen Outlook DAV"))
                        {
                            boxes.Add(f.Text);
                            f.Close();
                        }
                    }
                };
                try
                {
                    test();
                }
                catch (System.Exception e)
                {
                    // Caught here so the shared thread keeps serving later tests; the caller
                    // rethrows it.
                    error = e;
                }
                closer.Dispose();
                // Set after the closer is disposed and whether or not the test threw, so boxes is
                // complete when the caller reads it.
                done.Set();
            });
            done.WaitOne();
            if (error != null)
                throw new Exception("test failed", error);
            return boxes.ToArray();
        }

        static Thread ui_thread;
    }
}
