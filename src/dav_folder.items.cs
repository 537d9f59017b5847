/*
 * Deletes, timestamps and creates Outlook items for a generic DAV-synced folder, and holds two
 * helper types. Deleting an item first writes its serialized data to a per-month folder under the
 * app data path, then deletes it from Outlook and drops its entry from the shared relations map
 * under relations_lock. Server text becomes an Outlook item by writing it to a temporary .ics or
 * .vcf file and opening it as a shared item, while tasks are imported directly. An idle form runs
 * one queued action on the next application idle, and href_key compares hrefs by their unescaped
 * path, query and fragment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Tools.Outlook;
using ucaldav;
using Microsoft.Win32;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml.Linq;
using System.Threading;



namespace outlook_dav
{
    public sealed partial class ThisAddIn
    {
        private partial class dav_folder<item_type>
        {
            /// <summary>
            /// Failures while writing the dump are only logged, so the Outlook delete and the
            /// relation removal still happen afterwards.
            /// </summary>
            private void delete_item(item_type i)
            {
                string entry_id  = get_entry_id(i);
                string href      = get_item_entry_data(entry_id, false).href;
                int    i1        = href.LastIndexOf('/');
                // Keeps only the last path segment, so "/cal/abc.ics" becomes "abc.ics"; with no
                // slash LastIndexOf gives -1 and Remove(0, 0) leaves the href unchanged.
                href = href.Remove(0, i1 + 1);

                // filter invalid chars from href
                string rstr = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
                // Escaping the characters inside a character class builds one regex that strips
                // every character invalid in file names or paths, so the segment can be used as a
                // file name.
                var rx = new System.Text.RegularExpressions.Regex(string.Format("[{0}]", System.Text.RegularExpressions.Regex.Escape(rstr)));
                href = rx.Replace(href, "");

                // Adds the extension that matches the item kind; items of any other type keep the
                // name as it is.
                if (i is AppointmentItem)
                {
                    if (!href.EndsWith(".ics"))
                        href += ".ics";
                }
                else if (i is TaskItem)
                {
                    if (!href.EndsWith(".ics"))
                        href += ".ics";
                }
                else if (i is ContactItem)
                {
                    if (!href.EndsWith(".vcf"))
                        href += ".vcf";
                }

                string data = get_item_data(i);

                try
                {
                    // The month is not zero-padded, so March 2024 gives "2024-3\"; the text is
                    // appended directly to get_appdata_path's result with no separator added.
                    string dir = get_appdata_path() + DateTime.Now.Year + "-" + DateTime.Now.Month + "\\";

                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    // StreamWriter(path) replaces an existing file, so a second dump with the same
                    // name in the same month overwrites the first.
                    var dump_file = new System.IO.StreamWriter(dir + href);
                    dump_file.Write(data);
                    dump_file.Close();
                }
                catch (System.Exception e)
                {
                    logger.Error("delete_item exception (" + href + ": " + get_exception_msg(e) + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                }

                if (i is AppointmentItem)
                    (i as AppointmentItem).Delete();
                else if (i is TaskItem)
                    (i as TaskItem).Delete();
                else if (i is ContactItem)
                    (i as ContactItem).Delete();

                // The shared map and its dirty flag change together under the lock; the entry is
                // keyed by Outlook entry ID, not by href.
                lock (relations_lock)
                {
                    relations_dirty = true;
                    relations.Remove(entry_id);
                }
            }

            /// <summary>
            /// DateTime.ToString omits milliseconds, so they are appended after an apostrophe, e.g.
            /// "3/5/2024 10:00:00 AM'250" in a US culture; the result depends on the current
            /// culture, and unsupported types log an error and return null.
            /// </summary>
            public string last_modification_time(item_type i)
            {
                DateTime t;

                if (i is AppointmentItem)
                {
                    t = (i as AppointmentItem).LastModificationTime;
                    return t.ToString() + "'" + t.Millisecond;
                }
                else if (i is TaskItem)
                {
                    t = (i as TaskItem).LastModificationTime;
                    return t.ToString() + "'" + t.Millisecond;
                }
                else if (i is ContactItem)
                {
                    t = (i as ContactItem).LastModificationTime;
                    return t.ToString() + "'" + t.Millisecond;
                }

                logger.Error("unknown type 1");
                return null;
            }

            /// <summary>
            /// Returns null instead of throwing when the text is not well-formed XML.
            /// </summary>
            private static XElement parse_xml(string s)
            {
                try { return XElement.Parse(s); }
                catch (System.Exception) { return null; }
            }

            /// <summary>
            /// Chooses the import path by the folder's default item type and sets dump when the
            /// subject (or first name for contacts) equals the marker string; it returns
            /// default(item_type) after any exception or for any other folder type.
            /// </summary>
            public item_type do_make_dav_item(string s, out bool dump)
            {
                dump = false;
                // Both helpers change s through ref before any branch runs, so the text logged on
                // failure is the changed text, not the server's original.
                add_calendar_element(ref s, "X-MS-OLK-FORCEINSPECTOROPEN", "TRUE");
                remove_element("METHOD", ref s);
                string file = null;
                try
                {
                    if (folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem)
                    {
                        file = get_tmp_file_name() + ".ics";
                        var w = new System.IO.StreamWriter(file);
                        w.Write(s);
                        w.Close();
                        // OpenSharedItem reads from a file, so the text goes through a temporary
                        // file that is deleted once the item is open; if opening throws, the
                        // delete is skipped.
                        item_type i = addin.Application.Session.OpenSharedItem(file);
                        File.Delete(file);
                        if ((i as Outlook.AppointmentItem).Subject == "$$pelbefen_dump$$")
                            dump = true;
                        return i;
                    }
                    else if (folder.DefaultItemType == Outlook.OlItemType.olTaskItem)
                    {
                        // Tasks take no temporary file: for Google accounts the text is first
                        // passed through event_to_todo, then handed to import_task_item.
                        if (is_google)
                            event_to_todo(ref s);
                        item_type i = (item_type)(object)addin.import_task_item(s);
                        if ((i as Outlook.TaskItem).Subject == "$$pelbefen_dump$$")
                            dump = true;
                        return i;
                    }
                    else if (folder.DefaultItemType == Outlook.OlItemType.olContactItem)
                    {
                        // The vCard text is adjusted in place before it is written to the file.
                        check_contact_photo(ref s);
                        file = get_tmp_file_name() + ".vcf";
                        var w = new System.IO.StreamWriter(file);
                        w.Write(s);
                        w.Close();
                        item_type i = addin.Application.Session.OpenSharedItem(file);
                        File.Delete(file);
                        var c = i as Outlook.ContactItem;
                        if (c.FirstName == "$$pelbefen_dump$$")
                            dump = true;
                        // Phone numbers are read from the same text and applied to the opened
                        // contact before it is returned.
                        addin.import_phone_numbers(s, ref c);
                        return (item_type)(object)c;
                    }
                }
                catch (System.Exception e)
                {
                    logger.Error("OpenSharedItem " + file);
                    logger.Error("calendar data:\n" + s);
                    logger.Error("make_dav_item exception: " + get_exception_msg(e) + "\nsrc: " + e.Source + "\nstack: " + e.StackTrace);
                    // Matches a SUMMARY line after any line break to show a short name; if none is
                    // found, the whole text is shown.
                    var r = new Regex("(\\r\\n|\\r|\\n)SUMMARY:([^\\r\\n]*)", RegexOptions.IgnoreCase);
                    var m = r.Match(s);
                    MessageBox.Show("Unable to import the following item:\r\n\r\n" + (m.Success ? "Summary: " + m.Groups[2].Value : s), "pelbeFen Outlook DAV");
                }
                return default(item_type);
            }

            /// <summary>
            /// Logs the full server text only when the marker was found, so the data behind a
            /// marked item can be inspected.
            /// </summary>
            public item_type make_dav_item(string s)
            {
                bool dump;

                var i = do_make_dav_item(s, out dump);

                if (dump)
                    logger.Info("Dump_server_to_outlook:\n" + s);

                return i;
            }

            /// <summary>
            /// Data-contract wrapper that exposes the relations map as a single serializable
            /// member.
            /// </summary>
            [DataContract]
            private class _folder_info
            {
                [DataMember]
                public Dictionary<string, rel_entry_data> relations;
            }

            public class folder_item_info
            {
                public string entry_id;
                public string etag;
                public string item_data;
                public string last_modified;
                public int todo;
            }

            public partial class rel_entry_data
            {
                public rel_entry_data()
                {
                    href = null;
                    etag = null;
                    last_modified = null;
                }

                public rel_entry_data(string _href, string _etag, string _last_modified)
                {
                    href = _href;
                    etag = _etag;
                    last_modified = _last_modified;
                }
            }

            /// <summary>
            /// Disposes the timer and clears the field, which stops its periodic callbacks.
            /// </summary>
            public void deinit()
            {
                timer.Dispose();
                timer = null;
            }

            /// <summary>
            /// Takes a single object argument so it fits a timer callback; the argument is ignored.
            /// </summary>
            private void sync_with_server_callback(Object unused)
            {
                sync_with_server();
            }
        }

        private partial class idle_form_t : Form
        {
            /// <summary>
            /// Holds at most one pending action; setting another before the next idle replaces it.
            /// </summary>
            System.Action f;

            public idle_form_t()
            {
                System.Windows.Forms.Application.Idle += new EventHandler(on_idle);
            }

            ~idle_form_t()
            {
                System.Windows.Forms.Application.Idle -= new EventHandler(on_idle);
            }

            /// <summary>
            /// Runs the pending action once and then clears it, so each set_action call runs at
            /// most once.
            /// </summary>
            void on_idle(object sender, EventArgs e)
            {
                if (f != null)
                {
                    f();
                    f = null;
                }
            }

            public void set_action(System.Action a)
            {
                f = a;
            }
        }

        public partial class href_key
        {
            /// <summary>
            /// Stored host-relative, as produced by the constructor.
            /// </summary>
            public string href;

            public class EqualityComparer : IEqualityComparer<href_key>
            {
                /// <summary>
                /// Keys match when their unescaped forms are equal, so "/a%20b" and "/a b" count as
                /// one key; the hash uses the same form to stay consistent with Equals.
                /// </summary>
                public bool Equals(href_key x, href_key y)
                {
                    return href_key.unescaped(x.href) == href_key.unescaped(y.href);
                }

                public int GetHashCode(href_key x)
                {
                    return href_key.unescaped(x.href).GetHashCode();
                }
            }

            public href_key(string _href)
            {
                href = host_relative_url(_href);
            }

            /// <summary>
            /// Absolute URLs keep only path, query and fragment, unescaped; relative ones are
            /// parsed after adding a placeholder host; if neither parses, the input is returned
            /// unchanged.
            /// </summary>
            public static string unescaped(string url)
            {
                Uri _result;
                if (Uri.TryCreate(url, UriKind.Absolute, out _result))
                    url = _result.GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.Unescaped);
                else if (Uri.TryCreate("http://localhost" + url, UriKind.Absolute, out _result))
                    url = _result.GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.Unescaped);

                return url;
            }

            /// <summary>
            /// Orders by string comparison of the unescaped forms, which is culture-sensitive.
            /// </summary>
            public int CompareTo(href_key h)
            {
                return unescaped(href).CompareTo(unescaped(h.href));
            }
        }
    }
}
