/*
 * Turns Outlook appointments, tasks and contacts into iCalendar or vCard text, finds the server
 * collection to sync against, and runs one sync cycle per folder. check_local_folder scans the
 * local folder on the calling thread, runs sync_with_server on a thread-pool thread (inline in
 * test mode), and posts sync_to_local back through addin.current_context, which clears
 * thread_running and restarts the timer. Items go up with PUT (upload_entry, with If-Match and,
 * for some servers, delete-then-put). They come down with one GET per href or one REPORT multiget
 * (download_entries). The members share folder state: set_url and url_base are set by
 * get_set_location through eval_set_loc, and server, use_report, have_set_location, fast_update
 * and thread_running carry decisions from one call to the next.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Net.Security;
using System.Drawing.Imaging;
using System.Threading;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Deployment.Application;
using System.Deployment.Internal;
using System.Diagnostics;
using System.Security.Principal;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.Serialization;

using System.Web;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;
using System.Security.Cryptography;

using Microsoft.Office.Tools.Ribbon;
using Microsoft.Office.Tools;


using Outlook = Microsoft.Office.Interop.Outlook;

namespace outlook_dav
{
    public sealed partial class ThisAddIn
    {
        partial class dav_folder<item_type>
        {
            /// <summary>
            /// Builds the text to upload for one item, picked by its runtime type, and sets dump
            /// when the subject (or a contact's first name) equals the marker string. Any exception
            /// is logged and null is returned. The same happens for an item that is none of the
            /// three types, because data stays null. The finally block deletes the temporary export
            /// file in every case once one was named.
            /// </summary>
            string do_get_item_data(item_type i, out bool dump)
            {
                dump = false;
                string tmp_file_name = null;
                try
                {
                    string data = null;
                    if (i is Outlook.AppointmentItem) {
                        Outlook.AppointmentItem ai = i as Outlook.AppointmentItem;
                        // The marker only asks get_item_data to log the result; the item is still
                        // exported and uploaded normally.
                        if (ai.Subject == "$$pelbefen_dump$$")
                            dump = true;
                        // Outlook can only export to a file, so the item is written to a temporary
                        // .ics file and read back. The file is deleted at the end, also when a
                        // step throws.
                        tmp_file_name = get_tmp_file_name() + ".ics";
                        ai.SaveAs(tmp_file_name, Outlook.OlSaveAsType.olICal);
                        using (StreamReader sr = new StreamReader(tmp_file_name))
                            data = sr.ReadToEnd();
                        // Each helper rewrites data by ref, so the order matters: has_timezone on
                        // the next lines sees the text as left by check_timezone, and METHOD is
                        // removed only after all timezone handling.
                        ThisAddIn.remove_element("X-WR-RELCALID", ref data);
                        ThisAddIn.remove_element("X-WR-CALNAME", ref data);
                        // check_organizer is applied to every server except Google.
                        if ( !is_google )
                            check_organizer(ref data);
                        ThisAddIn.check_timezone(ref data);
                        // check_timezone2 runs when check_timezone left no timezone in the text,
                        // and always when the set URL's path starts with /begenda/.
                        if ( !ThisAddIn.has_timezone(data) || ThisAddIn.host_relative_url(set_url).StartsWith("/begenda/") )
                            ThisAddIn.check_timezone2(ref data);
                        // For /begenda/ paths, check_uid receives the href already stored for this
                        // item's EntryID.
                        if ( ThisAddIn.host_relative_url(set_url).StartsWith("/begenda/") )
                            ThisAddIn.check_uid(ref data, get_item_entry_data(ai.EntryID, false).href);
                        ThisAddIn.remove_element("METHOD", ref data);
                    }
                    else if (i is Outlook.TaskItem) {
                        Outlook.TaskItem ti = i as Outlook.TaskItem;
                        if (ti.Subject == "$$pelbefen_dump$$")
                            dump = true;
                        data = addin.export_task_item(ti, is_google);
                        if ( is_google )
                            ThisAddIn.todo_to_event(ref data);
                        ThisAddIn.check_timezone(ref data);
                        if ( !ThisAddIn.has_timezone(data) || ThisAddIn.host_relative_url(set_url).StartsWith("/begenda/") )
                            ThisAddIn.check_timezone2(ref data);
                        if ( ThisAddIn.host_relative_url(set_url).StartsWith("/begenda/") )
                            ThisAddIn.check_uid(ref data, get_item_entry_data(ti.EntryID, false).href);
                        ThisAddIn.remove_element("METHOD", ref data);
                    }
                    else if (i is Outlook.ContactItem) {
                        Outlook.ContactItem ci = i as Outlook.ContactItem;
                        if (ci.FirstName == "$$pelbefen_dump$$")
                            dump = true;
                        tmp_file_name = get_tmp_file_name() + ".vcf";
                        // The phone-number and line-continuation fixes run while the reader is
                        // still open, and the file is deleted in finally after the reader is
                        // disposed.
                        ci.SaveAs(tmp_file_name, Outlook.OlSaveAsType.olVCard);
                        using (StreamReader sr = new StreamReader(tmp_file_name))
                        {
                            data = sr.ReadToEnd();
                            addin.export_phone_numbers(ci, ref data);
                            ThisAddIn.check_line_continuations(ref data);
                        }
                        // This may make an HTTP GET, because a PHOTO given as a URI is replaced by
                        // the fetched image data.
                        check_contact_photo(ref data);
                        string element;
                        string value;
                        // A UID is added only for non-Google servers, and only when the export
                        // contains none. Its value is the href stored for the contact's EntryID.
                        if (!is_google && !ThisAddIn.find_element(data, "UID", out element, out value))
                        {
                            value = get_item_entry_data(ci.EntryID, false).href;
                            ThisAddIn.add_item_element(ref data, "VCARD", "UID", value);
                        }
                        // Runs last so it sees the photo, phone and UID changes; it also receives
                        // the contact's Language.
                        ThisAddIn.export_check_vcard(ref data, ci.Language);
                    }
                    return data;
                } catch (Exception e) {
                    logger.Error("get_item_data exception: " + ThisAddIn.get_exception_msg(e) +
                         "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                } finally {
                    if (tmp_file_name != null)
                        File.Delete(tmp_file_name);
                }
                return null;
            }
      
            /// <summary>
            /// Thin wrapper that logs the exported text at Info level when the marker was found.
            /// The returned string may be null if the export failed.
            /// </summary>
            string get_item_data(item_type i)
            {
                bool dump;
                string data = do_get_item_data(i, out dump);
                if (dump)
                    logger.Info("Dump_outlook_to_server:\n" + data);
                return data;
            }

            void eval_set_loc(string set_loc, string org_url)
            {
                if (set_loc.StartsWith("http")) {
                    set_url = set_loc;
                } else {
                    Uri _uri = null;
                    string _base = set_url_base(org_url);
                    // The relative parse accepts most strings, so the absolute parse against
                    // url_base is reached only when it fails; both branches build the same URL.
                    if (Uri.TryCreate(set_loc, UriKind.Relative, out _uri))
                        set_url = _base + set_loc;
                    else if ( Uri.TryCreate(url_base + set_loc, UriKind.Absolute, out _uri) )
                        set_url = _base + set_loc;
                }

                logger.Info("set location is: " + set_url);

                url_base = set_url_base(set_url);
            }

            /// <summary>
            /// Returns the first n1 element (or n1/n2 when n2 is given) found in any DAV propstat
            /// child of x, or null if none has it. All propstat blocks are searched, since a
            /// multistatus response may split properties across several of them. When n1 is absent
            /// and n2 is given, Element(n1) is null and the chained call throws; the catch then
            /// moves on to the next propstat.
            /// </summary>
            public XElement find_propstat(XElement x, XName n1, XName n2)
            {
                XNamespace ns_d = "DAV:";

                var xz = x.Elements(ns_d + "propstat");
                XElement v = null;
                foreach ( XElement c in xz )
                {
                    try
                    {
                        v = n2 == null ? c.Element(n1) : c.Element(n1).Element(n2);
                    } catch {
                        continue;
                    }
                    if ( v != null )
                        break;
                }

                return v;
            }

            /// <summary>
            /// Sends a Depth-1 PROPFIND to the current set URL and moves set_url to the first child
            /// that is a collection and also a calendar (or an addressbook when is_card). Entries
            /// with a webdav-binding element are skipped. If nothing matches, or the request or
            /// parse fails, set_url is left unchanged.
            /// </summary>
            void check_for_sub_calendar()
            {
                string body = 
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    "<D:propfind xmlns:D=\"DAV:\">" +
                      "<D:prop>" +
                        "<D:getcontenttype/>" +
                        "<D:resourcetype/>" +
                        "<D:getetag/>" +
                      "</D:prop>" +
                    "</D:propfind>";
                // org_url is passed by ref to http_request, so relative hrefs are later resolved
                // against whatever value the request leaves in it.
                string org_url = set_url;

                Dictionary<string, string> rh0 = new Dictionary<string, string>();
                rh0["Depth"] = "1";
                rh0["Content-Type"] = "application/xml; charset=utf-8";
                Dictionary<string, string> rh = http_request(ref org_url, "PROPFIND", body, rh0);
                string rb = rh == null ? null : rh["Body"];
                if ( string.IsNullOrEmpty(rb) )
                {
                    logger.Warn("get_set_location2: no response2");
                    return;
                }
                
                XElement x = ThisAddIn.dav_folder<item_type>.parse_xml(rb);
                if (x == null)
                {
                    logger.Error("get_set_location2: xml parser error2 for: " + rb);
                    return;
                }

                XNamespace ns_d = "DAV:";
                XNamespace ns_caldav = "urn:ietf:params:xml:ns:caldav";
                XNamespace ns_carddav = "urn:ietf:params:xml:ns:carddav";
                XNamespace ns_davical = "http://xmlns.davical.org/davical";

                var xz = x.Elements(ns_d + "response");
                foreach ( XElement xr in xz )
                {
                    XElement xdp = find_propstat(xr, ns_d + "prop", ns_d + "resourcetype");
                    if (xdp == null)
                        continue;
                    XElement xdp_c = xdp.Element(ns_d + "collection");
                    if ( xdp_c == null )
                        continue;
                    // Which resource type is required depends on whether this folder holds
                    // contacts or calendar and task data.
                    XElement xdp_ca = xdp.Element((is_card ? ns_carddav + "addressbook" : ns_caldav + "calendar"));
                    if ( xdp_ca == null )
                        continue;
                    if ( xdp.Element(ns_davical + "webdav-binding") != null )
                        continue;
                    XElement x1 = xr.Element(ns_d + "href");
                    if (x1 == null || string.IsNullOrEmpty(x1.Value))
                        continue;
                    eval_set_loc(x1.Value, org_url);
                    // Only the first matching collection is used.
                    return;
                }
            }

            /// <summary>
            /// Google address books are located with a Depth-0 PROPFIND without a body to the fixed
            /// well-known CardDAV URL. The Server header is recorded, and the first non-empty href
            /// becomes the set location. have_set_location is set at the end even when the request
            /// or parse failed, so this lookup is not repeated.
            /// </summary>
            void get_google_addressbook_location()
            {
                logger.Info("get_google_addressbook_location");
                
                string org_url = "https://www.googleapis.com/.well-known/carddav";

                Dictionary<string, string> rh_r = http_request(ref org_url, "PROPFIND", null, new Dictionary<string, string>() { { "Depth", "0" } });
                string sv = null;
                if ( rh_r != null && rh_r.TryGetValue("Server", out sv) )
                    server = sv;
                logger.Info("Server: " + server);
                string rb = rh_r == null ? null : rh_r["Body"];
                if ( !string.IsNullOrEmpty(rb) )
                {
                    XElement x = ThisAddIn.dav_folder<item_type>.parse_xml(rb);
                    if (x != null)
                    {
                        XNamespace ns_d = "DAV:";

                        var xz = x.Elements(ns_d + "response");
                        foreach ( XElement xr in xz )
                        {
                            XElement x1 = xr.Element(ns_d + "href");
                            if (x1 == null || string.IsNullOrEmpty(x1.Value))
                                continue;
                            eval_set_loc(x1.Value, org_url);
                            break;
                        }
                    } else
                    {
                        logger.Error("get_google_addressbook_location: xml parser error for: " + rb);
                    }
                    if (org_url != set_url)
                    {
                        logger.Info("   new location: " + org_url);
                    }
                } else {
                    logger.Warn("get_google_addressbook_location: no response");
                }

                have_set_location = true;               
            }

            /// <summary>
            /// Runs the discovery at most once per folder, guarded by have_set_location. A Depth-0
            /// PROPFIND asks for calendar-home-set (or addressbook-home-set for contacts). The
            /// first href found is resolved by eval_set_loc, and check_for_sub_calendar then
            /// narrows it to a concrete collection. An empty response leaves have_set_location
            /// false, so the next call tries again.
            /// </summary>
            void get_set_location()
            {
                if (have_set_location)
                    return;

                if ( is_google && is_card ) {
                    get_google_addressbook_location();
                    return;
                }

                // For a calendar folder the body asks for cal:calendar-home-set under the CalDAV
                // namespace; for contacts it asks for card:addressbook-home-set under the CardDAV
                // namespace.
                string body = 
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                    "<D:propfind xmlns:D=\"DAV:\" xmlns:" + (is_card ? "card=\"urn:ietf:params:xml:ns:carddav\"" : "cal=\"urn:ietf:params:xml:ns:caldav\"") + ">" +
                      "<D:prop>" +
                        "<" + (is_card ? "card:addressbook-home-set" : "cal:calendar-home-set") + "/>" +
                      "</D:prop>" +
                    "</D:propfind>";

                logger.Info("get_set_location for " + set_url);

                string org_url = set_url;

                Dictionary<string, string> rh_r = http_request(ref org_url, "PROPFIND", body, new Dictionary<string, string>()
                    { { "Depth", "0" }, {"Content-Type", "application/xml; charset=utf-8"} });
                string sv = null;
                // server keeps its previous value when the response has no Server header;
                // upload_entry later searches this string.
                if ( rh_r != null && rh_r.TryGetValue("Server", out sv) )
                    server = sv;
                logger.Info("Server: " + server);
                if (org_url != set_url)
                {
                    logger.Info("   new location: " + org_url);
                }
                string rb = rh_r == null ? null : rh_r["Body"];
                if ( !string.IsNullOrEmpty(rb) )
                {
                    XElement x = ThisAddIn.dav_folder<item_type>.parse_xml(rb);
                    if (x != null)
                    {
                        XNamespace ns_d = "DAV:";
                        XNamespace ns_j = is_card ? "urn:ietf:params:xml:ns:carddav" : "urn:ietf:params:xml:ns:caldav";
                        var xz = x.Elements(ns_d + "response");
                        foreach ( XElement xr in xz )
                        {
                            // Only the first propstat of each response is inspected here, unlike
                            // find_propstat, which checks them all.
                            XElement xpp = xr.Element(ns_d + "propstat");
                            if (xpp == null)
                                continue;
                            XElement xdp = xpp.Element(ns_d + "prop");
                            if (xdp == null)
                                continue;
                            XElement xhs = xdp.Element(ns_j + (is_card ? "addressbook-home-set" : "calendar-home-set") );
                            if (xhs == null)
                                continue;
                            XElement x1 = xhs.Element(ns_d + "href");
                            if (x1 == null || string.IsNullOrEmpty(x1.Value))
                                continue;
                            eval_set_loc(x1.Value, org_url);
                            break;
                        }
                    } else
                    {
                        logger.Error("get_set_location: xml parser error for: " + rb);
                    }
                    // Set even when the XML failed to parse, so only an empty response causes a
                    // retry.
                    have_set_location = true;
                    check_for_sub_calendar();
                } else {
                    logger.Warn("get_set_location: no response");
                    // fast_update is reset when discovery gets no answer.
                    fast_update = 0;
                }
            }

            /// <summary>
            /// Replaces a PHOTO;VALUE=URI property with the image fetched from that URI, written as
            /// an inline base64 PHOTO. The text is unchanged when there is no such property, no
            /// line ending after it, a non-2xx status, a content type without image/, or an empty
            /// body. m.Index points at the newline before PHOTO, so the replaced span starts there.
            /// </summary>
            public void check_contact_photo(ref string s)
            {
                Match m = (new Regex(@"(\r\n|\n|\r)PHOTO;VALUE=URI:")).Match(s);
                if ( !m.Success )
                    return;
                
                Match m2;
                int start = m.Index + m.Length;

                // Walks the folded continuation lines: a line ending followed by a space or tab
                // continues the property, and any other line ending, or one at the end of the
                // text, closes it.
                while (true) {     
                    m2 = (new Regex(@"(\r\n|\n|\r)")).Match(s, start);
                    if ( !m2.Success )
                        break;
                    if ( ( m2.Index + m2.Length >= s.Length ) || ( s[m2.Index + m2.Length] != ' ' && s[m2.Index + m2.Length] != '\t') )
                        break;
                    start = m2.Index + m2.Length;
                }
                // If the property runs to the end of the text with no closing line ending, it is
                // left as it is.
                if ( !m2.Success )
                    return;

                int len = m2.Index - m.Index;
                string photo = s.Substring(m.Index, m2.Index - m.Index);
                // Unfolding removes each line break plus its leading spaces, so the URL becomes
                // one string again.
                photo = (new Regex(@"(\r\n|\n|\r) +")).Replace(photo, "");

                // The first colon is the one after PHOTO;VALUE=URI, because the text starts with
                // the newline and the property name; a colon inside the URL comes later. Anything
                // from the first ';' on is cut off.
                string url = photo.Substring(photo.IndexOf(":") + 1);
                int p = url.IndexOf(";");
                if (p != -1)
                    url = url.Substring(0, p);

                Dictionary<string, string> rh = http_request(url, "GET", null, new Dictionary<string, string>());

                string status = null;
                rh.TryGetValue("Status", out status);
                // A missing Status gives null, which Convert.ToInt32 turns into 0, and the method
                // then returns early.
                int _status = Convert.ToInt32(status);
                if (_status < 200 || _status >= 300)
                    return;
                string type = null;
                rh.TryGetValue("Content-Type", out type);
                if (string.IsNullOrEmpty(type))
                    return;
                // The TYPE parameter is taken from the text after the first six characters, for
                // example "image/jpeg" gives "JPEG".
                if (type.IndexOf("image/") != -1)
                    type = type.Substring(6).ToUpper();
                else
                    return;

                string body = null;
                rh.TryGetValue("Body", out body);
                if ( string.IsNullOrEmpty(body) )
                    return;

                int i;

                photo = "\r\nPHOTO;TYPE=" + type + ";ENCODING=BASE64:" + "\r\n";
                // The body is split into lines of at most 72 characters, each starting with a
                // space as a folded continuation. A 150-character body gives lines of 72, 72 and 6
                // characters.
                for (i = 0; i < body.Length; i += 72)
                {
                    if (i > 0)
                        photo = photo + "\r\n";
                    photo = photo + " " + body.Substring(i, Math.Min(body.Length - i, 72));
                }

                // The line ending that closed the old property is outside len, so it remains after
                // the inserted text.
                s = s.Remove(m.Index, len).Insert(m.Index, photo);
                return;
            }

            /// <summary>
            /// Entry point of a sync cycle. While a cycle is running it returns false, and a manual
            /// request also sets fast_update to 4000. It returns false when get_config fails.
            /// Outside test mode, a sync_ival of 0 returns true without syncing. Otherwise it marks
            /// the folder busy, scans the local folder here, and hands the server part to another
            /// thread, returning true.
            /// </summary>
            public bool check_local_folder(bool is_manual)
            {
                logger.Info("sync " + folder.Name + " (" + (is_manual ? "manual" : "auto") + ")");

                if (thread_running) {
                    if (is_manual)
                        fast_update = 4000;
                    return false;
                }

                if (!get_config())
                    return false;
        
                if (!test_mode && sync_ival == 0) {
                    return true;
                }
        
                // thread_running is cleared only in sync_to_local, at the end of the chain started
                // below.
                thread_running = true;
                // syncs_running is raised here and lowered in sync_to_local; Interlocked keeps
                // those updates atomic.
                Interlocked.Increment(ref syncs_running);
                Globals.ThisAddIn.invalidate_button();
                fast_update = 0;
                logger.Info("sync: url: " + set_url + ", user: " + user);

                try
                {
                    // A failure in the local scan is only logged; the server sync below still
                    // runs.
                    do_check_local_folder();
                } catch (Exception e) {
                    logger.Error("check_local_folder exception: " + ThisAddIn.get_exception_msg(e) +
                        "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                }
                
                // Test mode runs the whole cycle synchronously on the calling thread.
                if (test_mode)
                    sync_with_server();
                else
                    ThreadPool.QueueUserWorkItem( unused => { sync_with_server(); });
                
                return true;
            }

            /// <summary>
            /// Runs the server side of the sync, then has sync_to_local apply the results. Outside
            /// test mode, sync_to_local is posted to addin.current_context so it runs on that
            /// context rather than on the thread-pool thread. Without a context it only logs an
            /// error and sync_to_local is not called.
            /// </summary>
            void sync_with_server()
            {
                do_sync_with_server();
                if (test_mode) {
                    sync_to_local(this);
                    return;
                }
                if (addin.current_context != null)
                    addin.current_context.Post(new SendOrPostCallback(sync_to_local), this);
                else
                    logger.Error("! no context");
            }

            /// <summary>
            /// Finishes a cycle: it applies the server results first and only then clears
            /// thread_running, so a new check_local_folder cannot start while local items are still
            /// being changed. It also resets http_error for the next cycle, lowers the shared
            /// counter, refreshes the button and restarts the timer.
            /// </summary>
            void sync_to_local(Object o)
            {
                do_sync_to_local(o);
                thread_running = false;
                http_error = false;
                Interlocked.Decrement(ref syncs_running);
                addin.invalidate_button();
                start_timer();
            }
  
            /// <summary>
            /// Uploads fi.item_data to url with PUT. The result is 200 for any status below 400
            /// (with etag set from the ETag header, or null when there is none), 412 for a failed
            /// precondition, and the server status for other errors. An exception or an unreadable
            /// status gives 503. new_name receives a host-relative Location or Content-Location
            /// when the server sends one.
            /// </summary>
            int upload_entry(string url, folder_item_info fi, out string etag, out string new_name)
            {
                etag = null;
                new_name = null;
                try
                {
                    Dictionary<string, string> rh0 = new Dictionary<string, string>();
                    // Calendar and task folders send text/calendar and contact folders send
                    // text/vcard; any other folder type sends no Content-Type.
                    if ( folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem ) {
                        rh0["Content-Type"] = "text/calendar; charset=utf-8";
                    } else if ( folder.DefaultItemType == Outlook.OlItemType.olTaskItem ) {
                        rh0["Content-Type"] = "text/calendar; charset=utf-8";
                    } else if ( folder.DefaultItemType == Outlook.OlItemType.olContactItem ) {
                        rh0["Content-Type"] = "text/vcard; charset=utf-8";
                    }

                    logger.Info("upload: " + url + " / " + fi.etag);
                    // With a known etag, If-Match makes the server reject the write if the stored
                    // copy has changed since it was downloaded.
                    if (!string.IsNullOrEmpty(fi.etag))
                        rh0["If-Match"] = fi.etag;
                    Dictionary<string, string> rh;
                    // Refetch mode applies to Google, to /begenda/ paths, and to a Server header
                    // containing the checked substring. An item that already has an etag is
                    // deleted with If-Match and then PUT again without If-Match. If the delete
                    // returns 400 or more, that status is the result and no PUT is sent; a 412 on
                    // the delete therefore reaches the caller as 412. New items, which have no
                    // etag, go straight to PUT.
                    bool refetch = is_google;
                    if (ThisAddIn.host_relative_url(set_url).StartsWith("/begenda/"))
                        refetch = true;
                    if (server.IndexOf("Twisted") != -1)
                        refetch = true;
                    if (refetch && !string.IsNullOrEmpty(fi.etag))
                    {
                        int status = delete_entry(url, fi.etag);
                        if (status < 400)
                        {
                            rh0.Remove("If-Match");
                            rh = http_request(url, "PUT", fi.item_data, rh0);
                        }
                        else
                        {
                            rh = new Dictionary<string, string>() { { "Status", status.ToString() } };
                        }
                    }
                    else
                    {
                        rh = http_request(url, "PUT", fi.item_data, rh0);
                    }

                    int _status;
                    try
                    {
                        // A status that is not a number is treated as 503, the same code used for
                        // exceptions.
                        _status = Convert.ToInt32(rh["Status"]);
                    } catch {
                        logger.Error("conversion error for status [" + rh["Status"] + "]");
                        _status = 503;
                    }
                    if (rh.ContainsKey("Location"))
                    {
                        new_name = rh["Location"];
                        if ( new_name.StartsWith(url_base) && new_name.Substring(url_base.Length).StartsWith(url_base) )
                            new_name = new_name.Remove(0, url_base.Length);
                        logger.Info("Location: " + new_name);
                    } else if (rh.ContainsKey("Content-Location")) {
                        new_name = rh["Content-Location"];
                        if (new_name.StartsWith(url_base) && new_name.Substring(url_base.Length).StartsWith(url_base))
                            new_name = new_name.Remove(0, url_base.Length);
                        logger.Info("Content-Location: " + new_name);
                    }
                    if ( !string.IsNullOrEmpty(new_name) )
                        new_name = ThisAddIn.host_relative_url(new_name);
                    if ( _status == 412 )                                           // precondition failed - need to get current version from server
                    {
                        return 412;
                    } else if (_status < 400) {
                        // Any 2xx or 3xx status counts as success, reported as 200.
                        rh.TryGetValue("ETag", out etag);
                        return 200;
                    } else {
                        string b = null;
                        rh.TryGetValue("Body", out b);
                        logger.Error("upload item data error " + _status + ":" + (b != null ? b + ":\n" : "") + "\n" + fi.item_data);
                        return _status;
                    }
                } catch (Exception e) {
                    logger.Error("upload_entry exception: " + ThisAddIn.get_exception_msg(e) +
                         "\nsrc: " + e.Source + "\nstack: " + e.StackTrace + "\n   item:\n" + fi.item_data);
                }
                return 503;
            }

            /// <summary>
            /// Checks that downloaded text fits the folder before it is used; b is changed by ref.
            /// Calendar-name headers are stripped from calendar data. Appointment folders need a
            /// VEVENT and task folders a VTODO, though a VEVENT is also accepted for Google.
            /// Contact data must start with BEGIN:VCARD after optional whitespace. Any other folder
            /// type passes without checks.
            /// </summary>
            bool process_downloaded_item(ref string b)
            {
                if (!is_card) {
                    ThisAddIn.remove_element("X-WR-RELCALID", ref b);
                    ThisAddIn.remove_element("X-WR-CALNAME", ref b);
                }
                int start = 0, end = 0;
                if (folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem) {
                    if (!ThisAddIn.find_component(b, "VEVENT", 0, ref start, ref end))
                        return false;
                } else if (folder.DefaultItemType == Outlook.OlItemType.olTaskItem) {
                    if ( !ThisAddIn.find_component(b, "VTODO", 0, ref start, ref end) )
                    {
                        if ( !is_google )
                            return false;
                        else
                            if ( !ThisAddIn.find_component(b, "VEVENT", 0, ref start, ref end) )
                                return false;
                    }
                } else if (folder.DefaultItemType == Outlook.OlItemType.olContactItem) {
                    Regex rv = new Regex(@"^\s*BEGIN:VCARD\s*(\r\n|\r|\n)");          
                    Match match = rv.Match(b);
                    if (!match.Success)
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Fetches every href in c with one REPORT multiget. Each response with a 200 status,
            /// an etag and data that passes process_downloaded_item replaces the entry under that
            /// href, keeping the old entry_id. Hrefs the server leaves out keep their previous
            /// value, unlike the GET path, which drops them. A status other than 207, an unparsable
            /// body or an exception leaves c as it was, apart from entries already replaced.
            /// </summary>
            void download_entries_via_report(ref Dictionary<href_key, folder_item_info> c)
            {
                string rb = "";
                try
                {
                    string body = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
                    string tail;

                    if ( is_card )
                    {
                        body =
                            body +
                            "<card:addressbook-multiget xmlns:D=\"DAV:\" xmlns:card=\"urn:ietf:params:xml:ns:carddav\">" +
                                "<D:prop>" +
                                    "<D:getetag/>" +
                                    "<card:address-data/>" +
                                "</D:prop>";
                        tail = "</card:addressbook-multiget>";
                    } else {
                        body =
                            body +
                            "<C:calendar-multiget xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:caldav\">" +
                                "<D:prop>" +
                                    "<D:getetag/>" +
                                    "<C:calendar-data/>" +
                                "</D:prop>";
                        tail = "</C:calendar-multiget>";
                    }

                    foreach ( KeyValuePair<href_key, folder_item_info> kvp in c )
                    {
                        string href = kvp.Key.href;
                        // Each href is passed through xml_text before it is placed in the request
                        // body.
                        body = body + "<D:href>" + xml_text(href) + "</D:href>";
                    }
                    body += tail;
                
                    Dictionary<string, string> rh0 = new Dictionary<string, string>();
                    rh0["Depth"] = "1";
                    rh0["Content-Type"] = "text/xml";

                    Dictionary<string, string> rh = http_request(set_url, "REPORT", body, rh0);
                    if (rh == null || rh["Status"] != "207")
                    {
                        return;
                    }
                    rb = rh["Body"];
                    XElement x = ThisAddIn.dav_folder<item_type>.parse_xml(rb);
                    if (x == null)
                        return;
                    XNamespace ns_d = "DAV:";
                    XNamespace ns_caldav = "urn:ietf:params:xml:ns:caldav";
                    XNamespace ns_carddav = "urn:ietf:params:xml:ns:carddav";
                    XName data_name = is_card ? ns_carddav + "address-data" : ns_caldav + "calendar-data";

                    var xz = x.Elements(ns_d + "response");
                    foreach ( XElement xr in xz )
                    {
                        XElement xp = xr.Element(ns_d + "href");
                        if (xp == null || string.IsNullOrEmpty(xp.Value))
                        {
                            logger.Warn("   no href");
                            continue;
                        }
                        href_key href = new href_key(xp.Value);

                        // With n2 null, find_propstat returns the first status element of any
                        // propstat, and the response is used only if it starts with HTTP/1.1 200.
                        XElement xs = find_propstat(xr, ns_d + "status", null);
                        if (xs == null || ! xs.Value.StartsWith("HTTP/1.1 200") )
                        {
                            string _s = xs == null ? "" : xs.Value;
                            logger.Warn("   status != 200 (" + _s + ")" + "\nresponse:\n" + rb );
                            continue;
                        }
                
                        XElement xpp = find_propstat(xr, ns_d + "prop", ns_d + "getetag"); 
                        if (xpp == null || string.IsNullOrEmpty(xpp.Value))
                        {
                            logger.Warn("   no etag");
                            continue;
                        }

                        XElement xd = find_propstat(xr, ns_d + "prop", data_name);
                        if (xd == null || string.IsNullOrEmpty(xd.Value))
                        {
                            logger.Warn("   no data");
                            continue;
                        }
                        string s = xd.Value;

                        if (process_downloaded_item(ref s))
                        {
                            folder_item_info dfi = new folder_item_info();
                            dfi.etag = xpp.Value;
                            dfi.item_data = s;
                            dfi.todo = -1;
                            folder_item_info folder_info = null;
                            if ( c.TryGetValue(href, out folder_info) && folder_info != null )
                                dfi.entry_id = folder_info.entry_id;
                            // c can be written here because the loop walks the XML responses, not
                            // c.
                            c[href] = dfi;
                        }
                    }
                }
                catch (Exception e) {
                    logger.Error("download_entries_via_report exception: " + e.Message +
                        "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                    logger.Error("   response body:\n" + rb);
                }
            }

            /// <summary>
            /// Downloads the data for every href in c. Once use_report is set, every call goes
            /// through the REPORT path. Otherwise each href is fetched with GET at url_base + href.
            /// Only entries with a status below 300, an ETag and a non-empty body that passes
            /// process_downloaded_item are put into c_new, which then replaces c, so failed entries
            /// are dropped. An exception leaves c as it was, because the swap happens only after
            /// the loop.
            /// </summary>
            void download_entries(ref Dictionary<href_key, folder_item_info> c)
            {
                if (use_report)
                {
                    download_entries_via_report(ref c);
                    return;
                }

                int count = 0;
                try
                {
                    Dictionary<href_key, folder_item_info> c_new = new Dictionary<href_key, folder_item_info>();
                    foreach (KeyValuePair<href_key, folder_item_info> kvp in c)
                    {
                        count++;
                        Dictionary<string, string> response_headers = http_request(url_base + kvp.Key.href, "GET", null, new Dictionary<string, string>());
                        string status = null;
                        response_headers.TryGetValue("Status", out status);
                        // A non-numeric status makes Convert.ToInt32 throw; the outer catch then
                        // logs it and c stays unchanged.
                        if (!string.IsNullOrEmpty(status) && Convert.ToInt32(status) < 300)
                        {
                            string etag = null;
                            response_headers.TryGetValue("ETag", out etag);
                            if (!string.IsNullOrEmpty(etag))
                            {
                                string s = null;

                                // Only the first href is tested. If it returns an ETag but an
                                // empty body, use_report is set for good and the whole set is
                                // fetched with REPORT instead.
                                if (response_headers.TryGetValue("Body", out s) && count == 1 && string.IsNullOrEmpty(s))
                                {
                                    use_report = true;
                                    download_entries_via_report(ref c);     // first download to empty response?  try report
                                    return;
                                }

                                if (!string.IsNullOrEmpty(s))
                                {
                                    if (!process_downloaded_item(ref s))
                                        continue;
                                    folder_item_info dfi = new folder_item_info();
                                    dfi.etag = etag;
                                    // The GET body is trimmed, while the REPORT path stores
                                    // calendar or address data untrimmed.
                                    dfi.item_data = s.Trim();
                                    dfi.todo = -1;
                                    // The null check matters because download_entry seeds its
                                    // dictionary with a null value.
                                    dfi.entry_id = kvp.Value != null ? kvp.Value.entry_id : null;
                                    c_new[kvp.Key] = dfi;
                                }
                            }
                        }
                    }
                    c = c_new;
                }
                catch (Exception e) {
                    logger.Error("download_entries exception: " + ThisAddIn.get_exception_msg(e) +
                        "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                }
            }

            /// <summary>
            /// Downloads one item by running download_entries on a single-entry dictionary that
            /// uses href_key's own equality comparer, with null as the placeholder value. It
            /// returns null when the entry was dropped or left as the placeholder. Otherwise the
            /// entry_id argument is written into the result, overriding any carried-over value.
            /// </summary>
            public folder_item_info download_entry(string href, string entry_id)
            {
                Dictionary<href_key, folder_item_info> entries = new Dictionary<href_key, folder_item_info>(new href_key.EqualityComparer());

                href_key hk = new href_key(href);

                entries[hk] = null;

                download_entries(ref entries);
                folder_item_info v = null;
                if ( !entries.TryGetValue(hk, out v) || v == null )
                    return null;
                
                v.entry_id = entry_id;
                return v;
            }

            /// <summary>
            /// Sends DELETE and returns the status as an integer, adding If-Match only for a
            /// non-empty etag so that a changed server copy makes the delete fail. A missing or
            /// non-numeric status throws to the caller; upload_entry catches it and returns 503.
            /// </summary>
            public int delete_entry(string url, string etag)
            {
                Dictionary<string, string> rh0 = new Dictionary<string, string>();
                if (etag != null && etag != "") {
                    rh0["If-Match"] = etag;
                    return Convert.ToInt32(http_request(url, "DELETE", null, rh0)["Status"]);
                } else {
                    return Convert.ToInt32(http_request(url, "DELETE", null, rh0)["Status"]);
                }
            }
        }
    }
}
