/*
 * Keeps one Outlook folder in step with one WebDAV collection. For each Outlook EntryID, relations
 * holds the item's href, server ETag and last synced modification time; this map is saved as JSON
 * in the add-in's application-data path and guarded by relations_lock. A sync runs in three steps,
 * and their order matters: do_check_local_folder on the UI thread fills local_changes, then
 * do_sync_with_server uploads or deletes those changes and lists the collection with PROPFIND to
 * fill server_changes, and finally do_sync_to_local on the UI thread writes those into the folder
 * and saves relations. The timer posts the next local check to the add-in's synchronization
 * context. When config text is passed in, requests go to mock_serv and relations are neither
 * loaded nor saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using log4net;
using ucaldav;
using Outlook = Microsoft.Office.Interop.Outlook;
using Timer = System.Timers.Timer;

namespace outlook_dav
{
    public sealed partial class ThisAddIn
    {
        private partial class dav_folder<item_type>
        {
            /// <summary>
            /// One HttpClient is shared by every dav_folder, so connections are reused across
            /// folders and requests.
            /// </summary>
            static readonly HttpClient client = new HttpClient();

            Outlook.Folder folder;
            ILog logger;
            ThisAddIn addin;
            string config;
            /// <summary>
            /// Set when config text is passed in instead of read from a file.
            /// </summary>
            bool test_mode;
            public mock_server mock_serv = new mock_server();

            /// <summary>
            /// set_url is the collection's full URL from the config; url_base below holds only its
            /// scheme, host and port, and host-relative hrefs are appended to url_base to form
            /// request URLs.
            /// </summary>
            public string set_url;
            string url_base;
            /// <summary>
            /// url, user and password joined with line feeds; a change in this value is how
            /// get_config notices new settings.
            /// </summary>
            string config_key;
            string user;
            string password;
            /// <summary>
            /// Minutes between timed syncs; zero means no timer.
            /// </summary>
            int sync_ival;
            bool is_card;
            public bool is_google;
            string server = "";
            bool have_set_location;
            /// <summary>
            /// When non-zero, this is the timer interval in milliseconds and is used instead of
            /// sync_ival.
            /// </summary>
            int fast_update;
            bool thread_running;
            /// <summary>
            /// Set after the first failed request, so only that failure posts a message box while
            /// the flag stays set.
            /// </summary>
            bool http_error;
            bool use_report;
            UserCredential google_credential;

            /// <summary>
            /// Keyed by Outlook EntryID; both the UI thread and the worker use it, so access after
            /// construction is taken under relations_lock.
            /// </summary>
            Dictionary<string, rel_entry_data> relations = new Dictionary<string, rel_entry_data>();
            object relations_lock = new object();
            /// <summary>
            /// Set whenever relations change, and cleared only by a successful save.
            /// </summary>
            bool relations_dirty;
            Timer timer;

            // Local changes found on the UI thread (todo 1 upload, 2 delete on the server) and
            // server changes found by the worker (todo -1 downloaded, -2 delete locally).
            Dictionary<href_key, folder_item_info> local_changes = new Dictionary<href_key, folder_item_info>(new href_key.EqualityComparer());
            Dictionary<href_key, folder_item_info> server_changes = new Dictionary<href_key, folder_item_info>(new href_key.EqualityComparer());

            public dav_folder(Outlook.Folder folder, ILog logger, ThisAddIn addin, string config)
            {
                this.folder = folder;
                this.logger = logger;
                this.addin = addin;
                this.config = config;
                test_mode = config != null;
                timer = new Timer();
                // One-shot timer: each Start gives a single Elapsed, and start_timer arms it
                // again.
                timer.AutoReset = false;
                // Elapsed fires on a thread-pool thread, so the local check is posted to the
                // add-in's UI synchronization context.
                timer.Elapsed += (sender, e) => addin.current_context.Post(unused => check_local_folder(false), null);
                // get_config runs before anything else reads the settings; if it fails, it logs
                // the error itself and construction goes on.
                get_config();
                // In test mode the relations file is ignored, and relations starts empty.
                if (!test_mode && File.Exists(relations_file()))
                {
                    try
                    {
                        using (var fs = File.OpenRead(relations_file()))
                            relations = ((_folder_info)new DataContractJsonSerializer(typeof(_folder_info)).ReadObject(fs)).relations;
                    }
                    catch (Exception e)
                    {
                        // If the file fails to load, relations stays empty, so on the next check
                        // local items count as new and server items as unknown.
                        logger.Error("load relations exception: " + get_exception_msg(e));
                    }
                }
            }

            string relations_file()
            {
                // Named after the folder's EntryID, like its .xml config, and stored beside it in
                // the application-data path.
                return get_appdata_path() + folder.EntryID + ".json";
            }

            public void save_relations()
            {
                if (test_mode)
                    return;
                // The lock keeps the worker from changing relations while they are being
                // serialized.
                lock (relations_lock)
                {
                    try
                    {
                        using (var fs = File.Create(relations_file()))
                            new DataContractJsonSerializer(typeof(_folder_info)).WriteObject(fs, new _folder_info { relations = relations });
                        // The flag is cleared only when the write succeeds, so a failed save is
                        // tried again by the next caller that checks it.
                        relations_dirty = false;
                    }
                    catch (Exception e)
                    {
                        logger.Error("save_relations exception: " + get_exception_msg(e));
                    }
                }
            }

            static bool is_google_host(string host)
            {
                return host.EndsWith("google.com") || host.EndsWith("googleapis.com") || host.EndsWith("googleusercontent.com");
            }

            string set_url_base(string url)
            {
                // Keeps the scheme, host and any non-default port, and drops the path, query and
                // fragment.
                return new Uri(url).GetLeftPart(UriPartial.Authority);
            }

            /// <summary>
            /// Reads the folder's XML config (the config text in test mode, else its file). A
            /// typed &lt;new_password&gt; is encrypted into &lt;password&gt; and the file saved.
            /// Changed settings (url, user or password) restart the collection discovery.
            /// </summary>
            bool get_config()
            {
                string file = Ribbon2.get_config_filename(folder);
                try
                {
                    // In test mode the XML is the config text itself, and file appears only in
                    // messages.
                    string xml = config ?? File.ReadAllText(file);
                    if (!is_xml(xml))
                    {
                        logger.Error("get_config: no valid config in " + file);
                        return false;
                    }
                    XElement x = XElement.Parse(xml);
                    XElement new_password = x.Element("new_password");
                    if (new_password != null)
                    {
                        // The typed password is encrypted into password and new_password is
                        // removed; the result is saved to the file, or kept in config in test
                        // mode, so the plain text is stored no further.
                        x.SetElementValue("password", EncryptString(ToSecureString(new_password.Value)));
                        new_password.Remove();
                        if (config == null)
                            x.Save(file);
                        else
                            config = x.ToString();
                    }
                    string url = (string)x.Element("url") ?? "";
                    user = (string)x.Element("user") ?? "";
                    password = (string)x.Element("password") ?? "";
                    // Changing only the password, for example, also changes key, which resets
                    // have_set_location and so restarts collection discovery.
                    string key = url + "\n" + user + "\n" + password;
                    if (key != config_key)
                    {
                        // An empty or malformed url makes Uri throw, here or below, and the catch
                        // then reports the config as unusable.
                        url_base = set_url_base(url);
                        set_url = url;
                        config_key = key;
                        have_set_location = false;
                    }
                    // A missing sync_ival reads as 0, which start_timer treats as no timed sync.
                    sync_ival = (int?)x.Element("sync_ival") ?? 0;
                    // Contact folders sync as vCards (.vcf) and every other folder as iCalendar
                    // (.ics).
                    is_card = folder.DefaultItemType == Outlook.OlItemType.olContactItem;
                    is_google = is_google_host(new Uri(url).Host);
                    return true;
                }
                catch (Exception e)
                {
                    logger.Error("get_config exception (" + file + "): " + get_exception_msg(e));
                    return false;
                }
            }

            Dictionary<string, string> http_request(string url, string method, string body, Dictionary<string, string> headers)
            {
                // For callers that have no use for the URL after redirects.
                return http_request(ref url, method, body, headers);
            }

            /// <summary>
            /// Sends one request (to mock_serv in test mode) and returns "Status", "Body" and every
            /// response header. url is set to the address the answer came from after redirects.
            /// </summary>
            Dictionary<string, string> http_request(ref string url, string method, string body, Dictionary<string, string> headers)
            {
                // In test mode the answer comes from mock_serv, with no network use and no
                // credentials.
                if (test_mode)
                    return mock_serv.request(method, url, body, headers);

                var r = new Dictionary<string, string>();
                string error = null;
                try
                {
                    var req = new HttpRequestMessage(new HttpMethod(method), url);
                    foreach (var h in headers)
                    {
                        // HttpClient treats Content-Type as a content header, so it is set on the
                        // body below; other headers are added without validation.
                        if (h.Key != "Content-Type")
                            req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    if (body != null)
                    {
                        string type;
                        // The body is always sent as UTF-8.
                        req.Content = new StringContent(body, Encoding.UTF8);
                        if (headers.TryGetValue("Content-Type", out type))
                            req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(type);
                    }
                    // Credentials go only to the folder's own server.
                    if (is_google && is_google_host(req.RequestUri.Host))
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", get_google_token());
                    else if (!is_google && url.StartsWith(url_base))
                        req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                            Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + ToInsecureString(DecryptString(password)))));

                    // The call blocks on Result, and HttpClient follows redirects by default, so
                    // url is taken from the final request message.
                    HttpResponseMessage resp = client.SendAsync(req).Result;
                    url = resp.RequestMessage.RequestUri.ToString();
                    int status = (int)resp.StatusCode;
                    r["Status"] = status.ToString();
                    // Response and content headers share one dictionary with Status and Body, and
                    // a header with several values is joined with a comma and a space.
                    foreach (var h in resp.Headers.Concat(resp.Content.Headers))
                        r[h.Key] = string.Join(", ", h.Value);
                    string media = resp.Content.Headers.ContentType == null ? "" : resp.Content.Headers.ContentType.MediaType;
                    // Bodies of type image/ are returned as base64 so binary data survives in the
                    // string dictionary.
                    r["Body"] = media.StartsWith("image/") ? Convert.ToBase64String(resp.Content.ReadAsByteArrayAsync().Result) :
                        resp.Content.ReadAsStringAsync().Result;
                    // 404 and 412 are left to the caller as normal sync results and are not
                    // reported.
                    if (status >= 400 && status != 404 && status != 412)
                        error = method + " " + url + ": " + status + " " + resp.ReasonPhrase;
                }
                catch (Exception e)
                {
                    // Any exception becomes status 503 with an empty body, so callers only need to
                    // read Status.
                    r["Status"] = "503";
                    r["Body"] = "";
                    error = method + " " + url + ": " + get_exception_msg(e);
                }
                if (error != null)
                {
                    logger.Error("http_request " + error);
                    // Every error is logged, but only the first one posts message_box_timed to the
                    // UI context.
                    if (!http_error && addin.current_context != null)
                        addin.current_context.Post(unused => message_box_timed(error, "pelbeFen Outlook DAV", 15000), null);
                    http_error = true;
                }
                return r;
            }

            string get_google_token()
            {
                // The credential is made once per folder and cached, and later calls only fetch a
                // token, which the Google library refreshes when it has expired.
                if (google_credential == null)
                {
                    using (var stream = File.OpenRead(get_program_data_path() + "google_client_secret.json"))
                    {
                        // Authorization reads the client secret from the program-data path, asks
                        // for the calendar and CardDAV scopes, and stores tokens under the
                        // application-data google folder keyed by the configured user; the first
                        // run may open a browser for consent.
                        google_credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                            GoogleClientSecrets.FromStream(stream).Secrets,
                            new[] { "https://www.googleapis.com/auth/calendar", "https://www.googleapis.com/auth/carddav" },
                            user, CancellationToken.None, new FileDataStore(get_appdata_path() + "google", true)).Result;
                    }
                }
                return google_credential.GetAccessTokenForRequestAsync().Result;
            }

            /// <summary>
            /// The relation of an Outlook item; an unknown one gets, when create is set, a new
            /// href under the collection.
            /// </summary>
            public rel_entry_data get_item_entry_data(string entry_id, bool create = true)
            {
                lock (relations_lock)
                {
                    rel_entry_data red;
                    if (relations.TryGetValue(entry_id, out red))
                        return red;
                    // Without create, an unknown item gets an empty relation that is not stored.
                    if (!create)
                        return new rel_entry_data();
                    // The new href is the host-relative collection path, a slash, a new GUID and
                    // .vcf or .ics; etag and last_modified stay null, which marks the item as not
                    // yet on the server.
                    red = new rel_entry_data(add_slash(host_relative_url(set_url)) + Guid.NewGuid() + (is_card ? ".vcf" : ".ics"), null, null);
                    relations[entry_id] = red;
                    relations_dirty = true;
                    return red;
                }
            }

            string get_entry_id(item_type i)
            {
                // EntryID is read through dynamic binding at run time.
                return ((dynamic)i).EntryID;
            }

            Dictionary<string, item_type> get_local_items()
            {
                var r = new Dictionary<string, item_type>();
                Outlook.Items items = folder.Items;
                for (object o = items.GetFirst(); o != null; o = items.GetNext())
                {
                    // Only objects of item_type are kept, keyed by their EntryID.
                    if (o is item_type)
                        r[get_entry_id((item_type)o)] = (item_type)o;
                }
                return r;
            }

            /// <summary>
            /// UI thread: finds new and changed items (to upload) and items deleted in Outlook (to
            /// delete on the server).
            /// </summary>
            void do_check_local_folder()
            {
                get_set_location();
                // Both change sets are cleared, so any server changes left from an earlier cycle
                // are dropped.
                local_changes.Clear();
                server_changes.Clear();
                Dictionary<string, item_type> items = get_local_items();
                foreach (var kvp in items)
                {
                    // For an item seen the first time, this creates its relation with a fresh
                    // href.
                    rel_entry_data red = get_item_entry_data(kvp.Key);
                    string lmt = last_modification_time(kvp.Value);
                    // An item whose modification-time string equals the one stored at the last
                    // sync is unchanged; a new relation has no stored time, so new items always
                    // count as changed.
                    if (red.last_modified == lmt)
                        continue;
                    string data = get_item_data(kvp.Value);
                    // Items for which get_item_data returns null are not uploaded.
                    if (data != null)
                        local_changes[new href_key(red.href)] = new folder_item_info { entry_id = kvp.Key, etag = red.etag, item_data = data, last_modified = lmt, todo = 1 };
                }
                lock (relations_lock)
                {
                    // ToList copies the relations, so entries can be removed during the loop.
                    foreach (var kvp in relations.ToList())
                    {
                        // Only relations whose Outlook item is gone are handled here.
                        if (items.ContainsKey(kvp.Key))
                            continue;
                        if (kvp.Value.etag == null)
                        {
                            // never reached the server
                            relations.Remove(kvp.Key);
                            relations_dirty = true;
                        }
                        else
                            local_changes[new href_key(kvp.Value.href)] = new folder_item_info { entry_id = kvp.Key, etag = kvp.Value.etag, todo = 2 };
                    }
                }
            }

            /// <summary>
            /// Worker: pushes local changes, then compares the server's listing with the relations
            /// and downloads what is new or changed there.
            /// </summary>
            void do_sync_with_server()
            {
                try
                {
                    // EntryIDs of uploads that returned no ETag; list_server takes their ETag from
                    // the listing instead of downloading them again.
                    var no_etag = new HashSet<string>();
                    foreach (var kvp in local_changes)
                    {
                        folder_item_info fi = kvp.Value;
                        // hrefs are host-relative, so prefixing url_base gives the full URL.
                        string url = url_base + kvp.Key.href;
                        rel_entry_data red;
                        if (fi.todo == 2)
                        {
                            int status = delete_entry(url, fi.etag);
                            // 412: the server copy changed, it comes back as a new item
                            if (status < 300 || status == 404 || status == 412)
                            {
                                // On success, 404 or 412 the relation is dropped; any other status
                                // keeps it, so the next check tries the delete again.
                                lock (relations_lock)
                                {
                                    relations.Remove(fi.entry_id);
                                    relations_dirty = true;
                                }
                            }
                            continue;
                        }
                        string etag, new_name;
                        // Results other than 200 and 412 leave the relation as it was, so its old
                        // last_modified makes the next check upload the item again.
                        int r = upload_entry(url, fi, out etag, out new_name);
                        if (r == 200)
                        {
                            lock (relations_lock)
                            {
                                if (relations.TryGetValue(fi.entry_id, out red))
                                {
                                    // The server may report a new name for the resource; an empty
                                    // name keeps the current href.
                                    red.href = string.IsNullOrEmpty(new_name) ? red.href : new_name;
                                    red.etag = etag;
                                    // Storing the modification time that was uploaded, not the
                                    // item's current one, means an edit made during the upload is
                                    // still found by the next check.
                                    red.last_modified = fi.last_modified;
                                    relations_dirty = true;
                                }
                            }
                            if (etag == null)
                                no_etag.Add(fi.entry_id);
                        }
                        else if (r == 412)
                        {
                            logger.Info("412: server copy wins for " + kvp.Key.href);
                            // On 412 the server's copy is downloaded and queued for the local
                            // step, where it replaces the Outlook item and the local edit is not
                            // kept.
                            folder_item_info d = download_entry(kvp.Key.href, fi.entry_id);
                            if (d != null)
                                server_changes[kvp.Key] = d;
                        }
                    }
                    // Cleared once every change has been tried; each local check builds the list
                    // again anyway.
                    local_changes.Clear();
                    list_server(no_etag);
                }
                catch (Exception e)
                {
                    // An exception ends the pass; it is logged, and server_changes keeps whatever
                    // was gathered before it.
                    logger.Error("sync_with_server exception: " + get_exception_msg(e) + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                }
            }

            void list_server(HashSet<string> no_etag)
            {
                // PROPFIND with Depth 1 asks for the resourcetype and ETag of the collection and
                // its direct members.
                string body =
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    "<D:propfind xmlns:D=\"DAV:\"><D:prop><D:resourcetype/><D:getetag/></D:prop></D:propfind>";
                string url = set_url;
                Dictionary<string, string> rh = http_request(ref url, "PROPFIND", body, new Dictionary<string, string>()
                    { { "Depth", "1" }, { "Content-Type", "application/xml; charset=utf-8" } });
                // Only a 207 answer with parseable XML is used; anything else ends the listing
                // with no changes, so a failed listing never leads to local deletions.
                XElement x = rh["Status"] == "207" ? parse_xml(rh["Body"]) : null;
                if (x == null)
                {
                    logger.Warn("list_server: no listing (" + rh["Status"] + ")");
                    return;
                }
                XNamespace ns_d = "DAV:";
                var listed = new Dictionary<href_key, string>(new href_key.EqualityComparer());
                foreach (XElement xr in x.Elements(ns_d + "response"))
                {
                    XElement xh = xr.Element(ns_d + "href");
                    XElement xe = find_propstat(xr, ns_d + "prop", ns_d + "getetag");
                    XElement xt = find_propstat(xr, ns_d + "prop", ns_d + "resourcetype");
                    // A response needs an href and an ETag, and anything whose resourcetype is a
                    // collection, such as the collection itself, is left out.
                    if (xh != null && xe != null && (xt == null || xt.Element(ns_d + "collection") == null))
                        listed[new href_key(xh.Value)] = xe.Value;
                }

                var downloads = new Dictionary<href_key, folder_item_info>(new href_key.EqualityComparer());
                lock (relations_lock)
                {
                    var by_href = new Dictionary<href_key, string>(new href_key.EqualityComparer());
                    foreach (var kvp in relations)
                        by_href[new href_key(kvp.Value.href)] = kvp.Key;
                    // Example: relations A with etag 1 and B with etag 3, and a listing of A with
                    // etag 2 plus a new href C: A is downloaded over its item, C is downloaded as
                    // new, and B is deleted locally.
                    foreach (var kvp in listed)
                    {
                        string entry_id;
                        // Items already fetched after a 412 are not downloaded again.
                        if (server_changes.ContainsKey(kvp.Key))
                            continue;
                        // An href with no relation is new on the server, and its null value means
                        // no Outlook item is tied to it yet.
                        if (!by_href.TryGetValue(kvp.Key, out entry_id))
                            downloads[kvp.Key] = null;
                        else if (relations[entry_id].etag != kvp.Value)
                        {
                            // A changed ETag after an upload that returned none is taken as that
                            // upload's own write, so the ETag is stored and nothing is downloaded.
                            if (no_etag.Contains(entry_id))
                            {
                                relations[entry_id].etag = kvp.Value;
                                relations_dirty = true;
                            }
                            else
                                downloads[kvp.Key] = new folder_item_info { entry_id = entry_id };
                        }
                    }
                    foreach (var kvp in by_href)
                    {
                        // A relation with an ETag whose href is missing from the listing was
                        // deleted on the server and is queued for local deletion; relations
                        // without an ETag have not been uploaded yet and are kept.
                        if (relations[kvp.Value].etag != null && !listed.ContainsKey(kvp.Key))
                            server_changes[kvp.Key] = new folder_item_info { entry_id = kvp.Value, todo = -2 };
                    }
                }
                if (downloads.Count == 0)
                    return;
                // download_entries fills the entries in place; those that come back without
                // item_data are skipped, and since their relation is unchanged, the next listing
                // tries them again.
                download_entries(ref downloads);
                foreach (var kvp in downloads)
                {
                    if (kvp.Value != null && kvp.Value.item_data != null)
                        server_changes[kvp.Key] = kvp.Value;
                }
            }

            /// <summary>
            /// UI thread: puts downloaded items into the folder, replacing the item of their
            /// relation, and deletes the items the server no longer has.
            /// </summary>
            void do_sync_to_local(object o)
            {
                // Current Outlook items by EntryID, used to find the item each server change
                // replaces.
                Dictionary<string, item_type> items = get_local_items();
                foreach (var kvp in server_changes)
                {
                    folder_item_info fi = kvp.Value;
                    item_type old = default(item_type);
                    try
                    {
                        if (fi.entry_id != null)
                            items.TryGetValue(fi.entry_id, out old);
                        if (fi.todo == -2)
                        {
                            logger.Info("deleted on server: " + kvp.Key.href);
                            // An item already gone from Outlook is simply skipped.
                            if (old != null)
                                delete_item(old);
                            continue;
                        }
                        // make_dav_item builds the item from the downloaded text; a null result
                        // skips the change.
                        item_type i = make_dav_item(fi.item_data);
                        if (i == null)
                            continue;
                        // Move puts the item into this folder and returns the moved item, whose
                        // EntryID becomes the relation's key.
                        i = (item_type)((dynamic)i).Move(folder);
                        lock (relations_lock)
                        {
                            // The replaced item is deleted, and its relation dropped, only after
                            // the new item is in the folder, so a failure before this point keeps
                            // the old item.
                            if (old != null)
                            {
                                ((dynamic)old).Delete();
                                relations.Remove(fi.entry_id);
                            }
                            // Storing the new item's modification time keeps the next local check
                            // from uploading it back.
                            relations[get_entry_id(i)] = new rel_entry_data(kvp.Key.href, fi.etag, last_modification_time(i));
                            relations_dirty = true;
                        }
                    }
                    catch (Exception e)
                    {
                        // An error affects only this item, and the remaining changes are still
                        // applied.
                        logger.Error("sync_to_local exception (" + kvp.Key.href + "): " + get_exception_msg(e) + "\nstack: " + e.StackTrace);
                    }
                }
                // Cleared even for items that failed; their relation ETag was not updated, so the
                // next listing downloads them again.
                server_changes.Clear();
                if (relations_dirty)
                    save_relations();
            }

            void start_timer()
            {
                if (test_mode || timer == null)
                    return;
                // Example: sync_ival 15 gives 900000 ms, while a non-zero fast_update, already in
                // milliseconds, takes its place.
                int ms = fast_update != 0 ? fast_update : sync_ival * 60000;
                // A zero or negative interval leaves the timer stopped.
                if (ms <= 0)
                    return;
                timer.Interval = ms;
                timer.Start();
            }

            /// <summary>
            /// Self-test of http_request against the mock server: PUT, GET, PUT with a stale
            /// If-Match, DELETE.
            /// </summary>
            public void test_http_request()
            {
                // Uses a fixed resource name in the collection; each step checks one rule and
                // throws test_exception naming its step when that rule fails.
                string url = add_slash(set_url) + "test_http_request.ics";
                string ics = "BEGIN:VCALENDAR\nVERSION:2.0\nBEGIN:VEVENT\nUID:test_http_request\nSUMMARY:test\nEND:VEVENT\nEND:VCALENDAR\n";
                try
                {
                    Dictionary<string, string> r = http_request(url, "PUT", ics, new Dictionary<string, string>());
                    string etag;
                    if (Convert.ToInt32(r["Status"]) >= 300 || !r.TryGetValue("ETag", out etag))
                        throw new test_exception("test_http_request failed 1");
                    r = http_request(url, "GET", null, new Dictionary<string, string>());
                    // GET must return the same body and the same ETag that the PUT gave.
                    if (r["Status"] != "200" || r["Body"] != ics || r["ETag"] != etag)
                        throw new test_exception("test_http_request failed 2");
                    // A PUT whose If-Match no longer fits must get 412.
                    r = http_request(url, "PUT", ics, new Dictionary<string, string>() { { "If-Match", "\"stale\"" } });
                    if (r["Status"] != "412")
                        throw new test_exception("test_http_request failed 3");
                    r = http_request(url, "DELETE", null, new Dictionary<string, string>() { { "If-Match", etag } });
                    // After a DELETE with the right ETag, mock_serv must hold an empty entry for
                    // the URL.
                    if (Convert.ToInt32(r["Status"]) >= 300 || mock_serv.get_entry(url) != "")
                        throw new test_exception("test_http_request failed 4");
                }
                catch (test_exception e)
                {
                    // Only test_exception is caught and shown, and other exceptions go on to the
                    // caller.
                    MessageBox.Show(e.txt, "pelbeFen Outlook DAV test");
                }
            }

            [DataContract]
            public partial class rel_entry_data
            {
                /// <summary>
                /// Host-relative path of the server resource; set when the relation is made, and
                /// replaced when an upload reports a new name.
                /// </summary>
                [DataMember]
                public string href;
                /// <summary>
                /// The server ETag at the last sync, null until the item has been uploaded or
                /// downloaded; when the Outlook item is gone, a set ETag leads to a delete on the
                /// server and a null one just drops the relation.
                /// </summary>
                [DataMember]
                public string etag;
                /// <summary>
                /// Outlook's modification-time string at the last sync, compared with the current
                /// one to find local edits.
                /// </summary>
                [DataMember]
                public string last_modified;
            }
        }
    }
}
