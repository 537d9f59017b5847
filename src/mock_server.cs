/*
 * Keeps calendar and contact entries in one dictionary and answers WebDAV-style requests against
 * it as status/body/header dictionaries. request serves PROPFIND, REPORT, GET, PUT and DELETE. The
 * public create, modify, delete and get methods let a test set up or inspect entries directly,
 * without touching the operation counter. All state, including the two behaviour flags, is guarded
 * by locking the dictionary, and init returns everything to empty defaults.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using outlook_dav;

namespace ucaldav
{
    /// <summary>
    /// In-memory CalDAV/CardDAV server for the add-in's self-test. Entries are keyed by
    /// scheme://host/path (no port); every url argument is reduced to that form.
    /// </summary>
    public class mock_server
    {
        /// <summary>
        /// When set, PUT replies carry no ETag header; the entry still gets a fresh etag, which
        /// GET, PROPFIND and get_etag report.
        /// </summary>
        public bool no_etag_on_upload;
        /// <summary>
        /// When set, PUT stores the body under a new GUID file name, removes the addressed entry
        /// and answers 201 with a Location header.
        /// </summary>
        public bool rename_uploads;

        /// <summary>
        /// One stored resource: its raw iCalendar or vCard text and its current quoted etag.
        /// </summary>
        class entry
        {
            public string data;
            public string etag;
        }

        /// <summary>
        /// Also serves as the lock object for op_cnt and the flags, so every access to shared state
        /// goes through lock(store).
        /// </summary>
        Dictionary<string, entry> store = new Dictionary<string, entry>();
        /// <summary>
        /// Counts REPORT, GET, PUT and DELETE calls, including those answered 400, 404 or 412;
        /// PROPFIND and unsupported methods are not counted.
        /// </summary>
        int op_cnt;

        const string xml_head = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
        const string ok = "<D:status>HTTP/1.1 200 OK</D:status>";

        public void init()
        {
            lock (store)
            {
                store.Clear();
                op_cnt = 0;
                no_etag_on_upload = false;
                rename_uploads = false;
            }
        }

        static string key(Uri uri)
        {
            return uri.Scheme + "://" + uri.Host + uri.AbsolutePath;
        }

        static string key(string url)
        {
            return key(new Uri(url));
        }

        /// <summary>
        /// A quoted 32-hex-digit GUID, new on every write; If-Match is compared as an exact string,
        /// so a client must send it with the quotes.
        /// </summary>
        static string new_etag()
        {
            return "\"" + Guid.NewGuid().ToString("N") + "\"";
        }

        /// <summary>
        /// Replaces any existing entry at the same key and gives it a new etag.
        /// </summary>
        public void create_entry(string url, string data)
        {
            lock (store)
                store[key(url)] = new entry { data = data, etag = new_etag() };
        }

        /// <summary>
        /// An unknown url is ignored. The text goes right after the SUMMARY value, before its line
        /// break, so it extends the summary unless it starts with its own line break. With
        /// "SUMMARY:Lunch\r\n at noon\r\nEND", it lands after "at noon". The etag changes even when
        /// no SUMMARY line matches.
        /// </summary>
        public void modify_entry(string url, string text)
        {
            lock (store)
            {
                entry e;
                if (!store.TryGetValue(key(url), out e))
                    return;
                // the SUMMARY property with any folded continuation lines
                Match m = Regex.Match(e.data, @"^SUMMARY[;:][^\r\n]*(\r?\n[ \t][^\r\n]*)*",
                    RegexOptions.Multiline | RegexOptions.IgnoreCase);
                if (m.Success)
                    e.data = e.data.Insert(m.Index + m.Length, text);
                e.etag = new_etag();
            }
        }

        public void delete_entry(string url)
        {
            lock (store)
                store.Remove(key(url));
        }

        /// <summary>
        /// A missing entry gives "" here, but null from get_etag.
        /// </summary>
        public string get_entry(string url)
        {
            lock (store)
            {
                entry e;
                return store.TryGetValue(key(url), out e) ? e.data : "";
            }
        }

        public string get_etag(string url)
        {
            lock (store)
            {
                entry e;
                return store.TryGetValue(key(url), out e) ? e.etag : null;
            }
        }

        public int get_entry_cnt()
        {
            lock (store)
                return store.Count;
        }

        public int get_op_cnt()
        {
            lock (store)
                return op_cnt;
        }

        /// <summary>
        /// Case-insensitive linear search returning the first match; a null header dictionary
        /// counts as no headers.
        /// </summary>
        static string header(Dictionary<string, string> headers, string name)
        {
            if (headers == null)
                return null;
            foreach (var kv in headers)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            return null;
        }

        /// <summary>
        /// Only data starting with BEGIN:VCARD (after whitespace) is a vCard; anything else, even
        /// "", is labelled as a calendar.
        /// </summary>
        static string content_type(string data)
        {
            return data.TrimStart().StartsWith("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase)
                ? "text/vcard; charset=utf-8" : "text/calendar; charset=utf-8";
        }

        /// <summary>
        /// Status and body travel as entries of the same dictionary that carries the response
        /// headers.
        /// </summary>
        static Dictionary<string, string> reply(int status, string body = "")
        {
            return new Dictionary<string, string>() { { "Status", status.ToString() }, { "Body", body } };
        }

        /// <summary>
        /// ns holds extra namespace declarations, each with its leading space.
        /// </summary>
        static Dictionary<string, string> multistatus(string ns, string responses)
        {
            var r = reply(207, xml_head + "<D:multistatus xmlns:D=\"DAV:\"" + ns + ">" +
                responses + "</D:multistatus>");
            r["Content-Type"] = "application/xml; charset=utf-8";
            return r;
        }

        /// <summary>
        /// Every property block is reported with a 200 propstat; href is XML-escaped.
        /// </summary>
        static string response(string href, string prop)
        {
            return "<D:response><D:href>" + ThisAddIn.xml_text(href) + "</D:href><D:propstat><D:prop>" +
                prop + "</D:prop>" + ok + "</D:propstat></D:response>";
        }

        static string etag_prop(entry e)
        {
            return "<D:getetag>" + ThisAddIn.xml_text(e.etag) + "</D:getetag>";
        }

        public Dictionary<string, string> request(string method, string url, string body,
            Dictionary<string, string> headers)
        {
            // An invalid url throws here, before the lock is taken.
            Uri uri = new Uri(url);
            string k = key(uri);
            string if_match = header(headers, "If-Match");
            lock (store)
            {
                entry e;
                bool found = store.TryGetValue(k, out e);
                switch (method.ToUpperInvariant())
                {
                    case "PROPFIND":
                    {
                        // An existing entry is described as a resource with its etag and content
                        // type.
                        if (found)
                            return multistatus("", response(uri.AbsolutePath, etag_prop(e) +
                                "<D:getcontenttype>" + content_type(e.data) + "</D:getcontenttype>"));
                        // Any url with no entry is answered as a collection, so PROPFIND returns
                        // 207 rather than 404, even for a path nothing lives under.
                        var sb = new StringBuilder(response(uri.AbsolutePath,
                            "<D:resourcetype><D:collection/></D:resourcetype>"));
                        // A missing Depth header is treated like any depth other than "0", and
                        // children are listed.
                        if (header(headers, "Depth") != "0")
                        {
                            string prefix = k.EndsWith("/") ? k : k + "/";
                            foreach (var kv in store)
                            {
                                string rest = kv.Key.StartsWith(prefix) ? kv.Key.Substring(prefix.Length) : "";
                                if (rest == "" || rest.Contains("/"))
                                    continue;
                                sb.Append(response(new Uri(kv.Key).AbsolutePath, etag_prop(kv.Value) +
                                    "<D:getcontenttype>" + content_type(kv.Value.data) + "</D:getcontenttype>"));
                            }
                        }
                        return multistatus("", sb.ToString());
                    }
                    case "REPORT":
                    {
                        op_cnt++;
                        XElement x;
                        try
                        {
                            // A null or malformed body throws and is caught, giving 400.
                            x = XElement.Parse(body);
                        }
                        catch
                        {
                            return reply(400);
                        }
                        // Any root other than addressbook-multiget is answered as a calendar
                        // multiget.
                        bool card = x.Name.LocalName == "addressbook-multiget";
                        string tag = card ? "CR:address-data" : "C:calendar-data";
                        var sb = new StringBuilder();
                        foreach (XElement h in x.Elements(XName.Get("href", "DAV:")))
                        {
                            entry he;
                            // Each href is resolved against the request url, so both "/cal/a.ics"
                            // and "a.ics" work; the reply echoes the href as sent.
                            if (store.TryGetValue(key(new Uri(uri, h.Value)), out he))
                                sb.Append(response(h.Value, etag_prop(he) + "<" + tag + ">" +
                                    ThisAddIn.xml_text(he.data) + "</" + tag + ">"));
                            else
                                sb.Append("<D:response><D:href>" + ThisAddIn.xml_text(h.Value) +
                                    "</D:href><D:status>HTTP/1.1 404 Not Found</D:status></D:response>");
                        }
                        return multistatus(card ? " xmlns:CR=\"urn:ietf:params:xml:ns:carddav\""
                            : " xmlns:C=\"urn:ietf:params:xml:ns:caldav\"", sb.ToString());
                    }
                    case "GET":
                    {
                        op_cnt++;
                        if (!found)
                            return reply(404);
                        var r = reply(200, e.data);
                        r["ETag"] = e.etag;
                        r["Content-Type"] = content_type(e.data);
                        return r;
                    }
                    case "PUT":
                    {
                        op_cnt++;
                        // With If-Match, the entry must exist and carry exactly that etag; without
                        // it, PUT always creates or overwrites.
                        if (if_match != null && (!found || e.etag != if_match))
                            return reply(412);
                        // A null body is stored as "".
                        var n = new entry { data = body ?? "", etag = new_etag() };
                        Dictionary<string, string> r;
                        if (rename_uploads)
                        {
                            // a new file name in the same collection; the old entry goes away
                            store.Remove(k);
                            string path = uri.AbsolutePath;
                            string new_path = path.Substring(0, path.LastIndexOf('/') + 1) +
                                Guid.NewGuid().ToString() + System.IO.Path.GetExtension(path);
                            store[uri.Scheme + "://" + uri.Host + new_path] = n;
                            r = reply(201);
                            // The Location keeps the port, which key strips again when the client
                            // uses it; the reply is 201 even if an entry was replaced.
                            r["Location"] = uri.GetLeftPart(UriPartial.Authority) + new_path;
                        }
                        else
                        {
                            store[k] = n;
                            // 204 for replacing an entry, 201 for creating one.
                            r = reply(found ? 204 : 201);
                        }
                        if (!no_etag_on_upload)
                            r["ETag"] = n.etag;
                        return r;
                    }
                    case "DELETE":
                    {
                        op_cnt++;
                        // Existence is checked before If-Match, so a missing entry gives 404 even
                        // with a precondition.
                        if (!found)
                            return reply(404);
                        if (if_match != null && e.etag != if_match)
                            return reply(412);
                        store.Remove(k);
                        return reply(204);
                    }
                    default:
                        return reply(405);
                }
            }
        }
    }
}
