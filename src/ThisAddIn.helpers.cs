/*
 * Turns calendar text into an Outlook task by writing it to a temporary .ics file, opening that
 * file as an appointment and copying the appointment's fields into a new task. The rest are shared
 * helpers: DPAPI encryption of secrets for the current user, a message box that closes itself
 * after a timeout, registry and folder-path lookups, and text fixes for iCalendar and vCard data,
 * each fix with a test_ routine that shows a message box when its output differs. At startup,
 * search_folders walks the Outlook folder tree and adds each configured calendar, task or contact
 * folder to a_folders, t_folders or c_folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Threading;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Google.Apis.Auth.OAuth2;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using log4net;
using log4net.Config;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Security;
using static outlook_dav.ThisAddIn;

namespace outlook_dav
{
    public partial class ThisAddIn
    {
        public Outlook.TaskItem import_task_item(string s)
        {
            Outlook.TaskItem new_item;

            todo_to_event(ref s);
            int s_pos = 0, s_len = 0;
            // The return value is not checked. If no VEVENT block is found, s_pos and s_len stay
            // 0, eventstr becomes empty and both date flags below are false.
            find_component(s, "VEVENT", 0, ref s_pos, ref s_len);
            // Only the first DUE line at or after s_pos is renamed, and the separator is kept
            // through $2. For example, "\nDUE;VALUE=DATE:x" becomes "\r\nDTEND;VALUE=DATE:x", with
            // the line break written as CRLF.
            s = new Regex("(\r\n|\n|\r)DUE(:|;)", RegexOptions.IgnoreCase).Replace(s, "\r\nDTEND$2", 1, s_pos);
            string eventstr = s.Substring(s_pos, s_len);
            // These flags record whether the event text itself carried DTSTART or DTEND. Start and
            // End are copied from the appointment only when the text had them.
            bool found_start = new Regex("(\r\n|\n|\r)DTSTART(:|;)", RegexOptions.IgnoreCase).Match(eventstr).Success;
            bool found_end = new Regex("(\r\n|\n|\r)DTEND(:|;)", RegexOptions.IgnoreCase).Match(eventstr).Success;

            var tmp_file = get_tmp_file_name() + ".ics";
            Outlook.AppointmentItem appItem = null;
            try
            {
                // A StreamWriter created without an encoding writes UTF-8 without a byte order
                // mark.
                var sw = new StreamWriter(tmp_file);
                // The element is added to s itself, so both the written file and every
                // find_element lookup below see it. eventstr was taken before this step and does
                // not contain it.
                add_calendar_element(ref s, "X-MS-OLK-FORCEINSPECTOROPEN", "TRUE");
                sw.Write(s);
                sw.Close();
                // The "as" cast yields null if the opened item is not an appointment. The first
                // property read below then throws, and the catch returns null. File.Delete does
                // not throw for a missing path, so the catch can delete the file again without
                // checking.
                appItem = Application.Session.OpenSharedItem(tmp_file) as Outlook.AppointmentItem;
                // The temp file is deleted here; if OpenSharedItem or an earlier step throws, the
                // catch below deletes it.
                File.Delete(tmp_file);

                // Only the fields copied here and below carry over from the appointment; all other
                // appointment properties are dropped with it.
                new_item = Application.CreateItem(Outlook.OlItemType.olTaskItem) as Outlook.TaskItem;
                new_item.Categories = appItem.Categories;
                new_item.Companies = appItem.Companies;
                new_item.Importance = appItem.Importance;
                new_item.InternetCodepage = appItem.InternetCodepage;
                new_item.Mileage = appItem.Mileage;
                new_item.NoAging = appItem.NoAging;
                new_item.ReminderOverrideDefault = appItem.ReminderOverrideDefault;
                new_item.ReminderPlaySound = appItem.ReminderPlaySound;
                new_item.ReminderSet = appItem.ReminderSet;
                new_item.ReminderSoundFile = appItem.ReminderSoundFile;
                new_item.RTFBody = appItem.RTFBody;
                new_item.Sensitivity = appItem.Sensitivity;

                // A start is copied only when DTSTART was present, the value is not
                // DateTime.MinValue and its year is not 4501. The same three checks guard the due
                // date below.
                if (found_start && appItem.Start != DateTime.MinValue)
                {
                    if (appItem.Start.Year != 4501)
                    {
                        new_item.StartDate = appItem.Start;
                        new_item.ReminderTime = new_item.StartDate;
                        // The reminder is placed ReminderMinutesBeforeStart before the start. For
                        // example, a start at 09:00 with 15 minutes gives a reminder at 08:45.
                        new_item.ReminderTime = new_item.ReminderTime.AddMinutes(-appItem.ReminderMinutesBeforeStart);
                    }
                }
                if (found_end && appItem.End != DateTime.MinValue)
                {
                    if (appItem.End.Year != 4501)
                    {
                        new_item.DueDate = appItem.End;
                    }
                }

                new_item.Subject = appItem.Subject;
                new_item.UnRead = appItem.UnRead;
                // The item is saved once here, before the extended properties are read from the
                // raw text. find_element searches all of s, not just eventstr.
                new_item.Save();
                string key, value;
                if (find_element(s, "X-CFOSDAV-ACTUALWORK", out key, out value))
                {
                    // Convert.ToInt32 throws on a non-numeric value. That exception reaches the
                    // catch, so one malformed number makes the whole import return null.
                    new_item.ActualWork = Convert.ToInt32(value);
                }
                if (find_element(s, "X-CFOSDAV-CARDDATA", out key, out value))
                {
                    new_item.CardData = value;
                }
                if (find_element(s, "X-CFOSDAV-COMPLETE", out key, out value))
                {
                    // Only the exact value "T" gives true; any other value, including "t", sets
                    // false.
                    new_item.Complete = value == "T";
                }
                if (find_element(s, "X-CFOSDAV-ORDINAL", out key, out value))
                {
                    new_item.Ordinal = Convert.ToInt32(value);
                }
                if (find_element(s, "X-CFOSDAV-OWNER", out key, out value))
                {
                    new_item.Owner = value;
                }
                if (find_element(s, "X-CFOSDAV-ROLE", out key, out value))
                {
                    new_item.Role = value;
                }
                if (find_element(s, "X-CFOSDAV-SCHEDULEPLUSPRIORITY", out key, out value))
                {
                    new_item.SchedulePlusPriority = value;
                }
                if (find_element(s, "X-CFOSDAV-STATUSONCOMPLETIONRECIPIENTS", out key, out value))
                {
                    new_item.StatusOnCompletionRecipients = value;
                }
                if (find_element(s, "X-CFOSDAV-STATUSUPDATERECIPIENTS", out key, out value))
                {
                    new_item.StatusUpdateRecipients = value;
                }
                if (find_element(s, "X-CFOSDAV-TEAMTASK", out key, out value))
                {
                    new_item.TeamTask = value == "T";
                }
                if (find_element(s, "X-CFOSDAV-TODOTASKORDINAL", out key, out value))
                {
                    // DateTime.Parse uses the current culture, so the accepted formats depend on
                    // the user's regional settings.
                    new_item.ToDoTaskOrdinal = DateTime.Parse(value);
                }
                if (find_element(s, "X-CFOSDAV-TOTALWORK", out key, out value))
                {
                    new_item.TotalWork = Convert.ToInt32(value);
                }
                if (find_element(s, "CONTACT", out key, out value))
                {
                    new_item.ContactNames = value;
                }
                if (find_element(s, "PERCENT-COMPLETE", out key, out value))
                {
                    new_item.PercentComplete = Convert.ToInt32(value);
                }
                // Only these three status values are mapped. Any other value leaves Status at the
                // new task's default.
                if (find_element(s, "STATUS", out key, out value))
                {
                    if (value == "IN-PROCESS")
                    {
                        new_item.Status = Outlook.OlTaskStatus.olTaskInProgress;
                    }
                    else if (value == "COMPLETED")
                    {
                        new_item.Status = Outlook.OlTaskStatus.olTaskComplete;
                    }
                    else if (value == "NEEDS-ACTION")
                    {
                        new_item.Status = Outlook.OlTaskStatus.olTaskNotStarted;
                    }
                }
                if (find_element(s, "COMPLETED", out key, out value))
                {
                    // The key returned by find_element is passed along with the value and the full
                    // text, so icalendar_to_datetime receives the property's parameters as well as
                    // its value.
                    new_item.DateCompleted = icalendar_to_datetime(value, key, s);
                }

                return new_item;
            }
            catch (Exception ex)
            {
                // get_exception_msg flattens the chain of inner exceptions into one line, so the
                // innermost cause is also logged.
                logger.Error("import_task_item exception: " + get_exception_msg(ex) + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
                File.Delete(tmp_file);
                return null;
            }
        }

        /// <summary>
        /// Copies the characters one by one and then calls MakeReadOnly, so any later AppendChar on
        /// the result throws. A null input throws when the foreach starts.
        /// </summary>
        public static SecureString ToSecureString(string input)
        {
            var secure = new SecureString();
            foreach (char c in input)
            {
                secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Copies the secure contents into an unmanaged BSTR and reads it back as an ordinary
        /// managed string. ZeroFreeBSTR in the finally clears and frees the BSTR even if the read
        /// throws.
        /// </summary>
        public static String ToInsecureString(SecureString input)
        {
            String returnValue = string.Empty;
            IntPtr ptr = Marshal.SecureStringToBSTR(input);
            try
            {
                returnValue = Marshal.PtrToStringBSTR(ptr);
            }
            finally
            {
                Marshal.ZeroFreeBSTR(ptr);
            }
            return returnValue;
        }

        /// <summary>
        /// Encodes the plain text as UTF-16 and protects it with the class's entropy bytes at
        /// CurrentUser scope, so only the same Windows user can unprotect it. The result is Base64
        /// so that it can be stored as text. DecryptString must use the same entropy and encoding
        /// to reverse it.
        /// </summary>
        public static string EncryptString(System.Security.SecureString input)
        {
            return Convert.ToBase64String(
                ProtectedData.Protect(
                    Encoding.Unicode.GetBytes(ToInsecureString(input)),
                    entropy,
                    DataProtectionScope.CurrentUser)
            );
        }

        /// <summary>
        /// Any failure returns an empty SecureString instead of throwing, whether from bad Base64,
        /// a different user or different entropy. The caller sees the same result for a stored
        /// empty secret and for data that failed to decrypt.
        /// </summary>
        public static SecureString DecryptString(string encryptedData)
        {
            try
            {
                byte[] decryptedData = ProtectedData.Unprotect(
                    Convert.FromBase64String(encryptedData),
                    entropy,
                    DataProtectionScope.CurrentUser);
                return ToSecureString(Encoding.Unicode.GetString(decryptedData));
            }
            catch
            {
                return new SecureString();
            }
        }

        /// <summary>
        /// FindWindow is called with a zero class pointer, so windows are matched by title only.
        /// </summary>
        [DllImport("User32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindowByCaption(IntPtr zeroOnly, string lpWindowName);
        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        static extern int PostMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);
        const Int32 WM_CLOSE = 0x0010;

        /// <summary>
        /// Shows a modal box that closes itself after timeout milliseconds unless the user closes
        /// it first. The random suffix from 0 to 99999 makes the title very likely unique, so the
        /// title search finds this box and not another with the same caption. The one-shot timer
        /// fires on a thread-pool thread and posts WM_CLOSE while MessageBox.Show is still
        /// blocking. If the box is already gone, the search finds no window and nothing is posted.
        /// </summary>
        public static void message_box_timed(string msg, string caption, int timeout)
        {
            var rnd = new Random();
            caption += " (" + rnd.Next(0, 100000) + ")";
            var t = new System.Timers.Timer(timeout);
            t.AutoReset = false;
            t.Elapsed += new System.Timers.ElapsedEventHandler((object _, System.Timers.ElapsedEventArgs __) => {
                IntPtr hWnd = FindWindowByCaption(IntPtr.Zero, caption);
                if (hWnd.ToInt32() != 0)
                {
                    PostMessage(hWnd, WM_CLOSE, 0, 0);
                }
            });
            t.Enabled = true;

            MessageBox.Show(msg, caption);
        }
        
        /// <summary>
        /// Keeps only the path, query and fragment of an absolute URL, in escaped form. For
        /// example, an absolute URL with path /dav/cal/ and query a=1 gives "/dav/cal/?a=1".
        /// Relative or unparsable input is returned unchanged.
        /// </summary>
        public static string host_relative_url(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return uri.GetComponents(UriComponents.Path | UriComponents.Query | UriComponents.Fragment, UriFormat.UriEscaped);
            }
            else
            {
                return url;
            }
        }
        /// <summary>
        /// Reads from HKLM through the 32-bit registry view, which on 64-bit Windows is the WOW64
        /// node. A missing key or a missing value both give "", and any other value type is turned
        /// into text with Convert.ToString.
        /// </summary>
        private static string get_reg_key(string path, string alt_path, string name)
        {
            RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            key = key.OpenSubKey(path);
            if (key == null)
            {
                return "";
            }
            object info = key.GetValue(name);
            string r = info != null ? Convert.ToString(info) : "";
            key.Close();
            return r;
        }

        /// <summary>
        /// When the value is empty, a message box is shown but a lone backslash is still returned.
        /// Null is returned only when the registry access throws. Otherwise the result always ends
        /// with a backslash, so callers append file names directly.
        /// </summary>
        public static string get_install_dir()
        {
            try
            {
                string d = get_reg_key(@"Software\pelbeFen\Outlook_dav", @"Software\Wow6432Node\pelbeFen\Outlook_dav", "install_dir");
                if (string.IsNullOrEmpty(d))
                {
                    MessageBox.Show("no install dir found, please re-install", "pelbeFen Outlook DAV");
                }
                return d.EndsWith("\\") ? d : d + "\\";
            }
            catch (Exception ex)
            {
                MessageBox.Show("get_install_dir: " + get_exception_msg(ex) + "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace, "pelbeFen Outlook DAV");
                return null;
            }
        }

        /// <summary>
        /// Creates the two-level folder under the machine-wide application data directory if it is
        /// missing. Returns the path with a trailing backslash.
        /// </summary>
        public static string get_program_data_path()
        {
            string pd = add_bslash(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)) + @"pelbefen";
            if (!Directory.Exists(pd))
            {
                Directory.CreateDirectory(pd);
            }
            pd += @"\outlook_dav";
            if (!Directory.Exists(pd))
            {
                Directory.CreateDirectory(pd);
            }
            return pd + "\\";
        }

        /// <summary>
        /// Same layout as get_program_data_path, but under the per-user local application data
        /// directory. The logger writes its trace file here.
        /// </summary>
        public static string get_appdata_path()
        {
            string pd = add_bslash(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) + @"pelbefen";
            if (!Directory.Exists(pd))
            {
                Directory.CreateDirectory(pd);
            }
            pd += @"\outlook_dav";
            if (!Directory.Exists(pd))
            {
                Directory.CreateDirectory(pd);
            }
            return pd + "\\";
        }

        /// <summary>
        /// GetTempFileName creates an empty file with a unique name. Deleting it leaves a name that
        /// no file currently uses, to which callers add their own extension.
        /// </summary>
        public static string get_tmp_file_name()
        {
            string fn = System.IO.Path.GetTempFileName();
            System.IO.File.Delete(fn);
            return fn;
        }

        /// <summary>
        /// MailAddress also accepts a display-name form, but its Address property then holds only
        /// the bare address. Comparing that to the input rejects anything except a plain address;
        /// parse errors also give false.
        /// </summary>
        public static bool is_valid_email(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Joins the messages from outermost to innermost. For example, an exception "A" wrapping
        /// "B" gives "A -&gt; B".
        /// </summary>
        public static string get_exception_msg(Exception ex)
        {
            string result = ex.Message;
            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
                result += " -> " + ex.Message;
            }
            return result;
        }        

        /// <summary>
        /// Starts the setup HTA under mshta with the HTA path and the folder name as two quoted
        /// arguments. It does not wait for the process to finish.
        /// </summary>
        internal void start_config(string folder_name)
        {
            string hta = get_install_dir() + "folder_setup.hta";
            logger.Info("starting configuration in " + hta + " for folder " + folder_name);
            Process.Start(@"C:\WINDOWS\SYSTEM32\mshta.exe", "\"" + hta + "\" \"" + folder_name + "\"");
        }

        /// <summary>
        /// Only XmlException counts as "not XML". A null input throws ArgumentNullException, which
        /// is not caught here.
        /// </summary>
        private static bool is_xml(string xml)
        {
            try
            {
                XElement.Parse(xml);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// '&amp;' is escaped first so that the entities added afterwards are not escaped a second
        /// time. For example, a&lt;b&amp;"c" becomes a&amp;lt;b&amp;amp;&amp;quot;c&amp;quot;. The
        /// characters '&gt;' and "'" are left unchanged.
        /// </summary>
        public static string xml_text(string s)
        {
            return s.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;");
        }

        private static string add_bslash(string s)
        {
            if (!s.EndsWith("\\"))
            {
                return s + "\\";
            }
            return s;
        }

        private static string add_slash(string s)
        {
            if (!s.EndsWith("/"))
            {
                return s + "/";
            }
            return s;
        }

        /// <summary>
        /// Joins quoted-printable soft line breaks. A non-indented line ending in '=' is merged
        /// with the next line, with the '=' dropped, when that next line is non-empty and does not
        /// start with whitespace. Indented lines are folded lines and are left alone. After a
        /// merge, i does not advance, so a chain of continuations folds into one line. For example,
        /// "x=0D=0A=" followed by "next" becomes "x=0D=0Anext".
        /// </summary>
        public static void check_line_continuations(ref string s)
        {
            string[] s_split = Regex.Split(s, "\r\n|\n|\r");
            int i = 0;
            while (i < s_split.Length)
            {
                if (s_split[i].EndsWith("=") && !string.IsNullOrEmpty(s_split[i])
                    && !char.IsWhiteSpace(s_split[i][0])
                    && i + 1 < s_split.Length
                    && !string.IsNullOrEmpty(s_split[i + 1]) && !char.IsWhiteSpace(s_split[i + 1][0]))
                {
                    s_split[i] = s_split[i].Substring(0, s_split[i].Length - 1) + s_split[i + 1];
                    List<string> l = new List<string>(s_split);
                    l.RemoveAt(i + 1);
                    s_split = l.ToArray();
                }
                else
                {
                    i++;
                }
            }
            // Every line break in the output becomes "\n", whatever the input used. A trailing
            // break survives, because Regex.Split leaves an empty last element that receives a
            // "\n" in front of it.
            s = "";
            for (int j = 0; j < s_split.Length; j++)
            {
                s += s_split[j];
                if (j < s_split.Length - 1)
                {
                    s += "\n";
                }
            }
        }

        /// <summary>
        /// The input mixes LF, CR and CRLF endings, includes several consecutive continuations on
        /// the LABEL line, and has an indented line ending in '='. That indented line must stay as
        /// it is.
        /// </summary>
        public static void test_check_line_continuations()
        {
            string t = "ADR;HOME;PREF;ENCODING=QUOTED-PRINTABLE:;;samplestr. 12=0D=0A=\n12345 sampletown;sampletown;state;;Germany\r\n" +
                "LABEL;HOME;PREF;ENCODING=QUOTED-PRINTABLE:samplestr. 12=0D=0A=\r" +
                "12345 sampletown=0D=0A=\n=0D=0A=\nsampletown  state=0D=0A=\nGermany\n" +
                " 2N25+hoo3nuAfwooAlT7rfhTW++31oooAYetFFFADKKKKAP/2Q=\n" +
                "X-MS-OL-DESIGN;CHARSET=utf-8:x";
            string r =
                "ADR;HOME;PREF;ENCODING=QUOTED-PRINTABLE:;;samplestr. 12=0D=0A12345 sampletown;sampletown;state;;Germany\n" +
                "LABEL;HOME;PREF;ENCODING=QUOTED-PRINTABLE:samplestr. 12=0D=0A12345 sampletown=0D=0A=0D=0Asampletown  state=0D=0AGermany\n" +
                " 2N25+hoo3nuAfwooAlT7rfhTW++31oooAYetFFFADKKKKAP/2Q=\n" +
                "X-MS-OL-DESIGN;CHARSET=utf-8:x";
            check_line_continuations(ref t);
            if (t != r)
            {
                MessageBox.Show("test_check_line_continuations test 1 failed", "pelbeFen Outlook DAV");
            }
        }

        /// <summary>
        /// Only the first VTIMEZONE block is changed, and 15 is the length of "BEGIN:VTIMEZONE".
        /// Inside it, DTSTART and DTEND values that start with 1601 get 1970 instead, so
        /// DTSTART:16011028T030000 becomes DTSTART:19701028T030000. The pattern needs a colon
        /// straight after the property name, so lines with parameters are not touched, and s is
        /// rebuilt only when something changed.
        /// </summary>
        public static void check_timezone(ref string s)
        {
            int i_start = s.IndexOf("BEGIN:VTIMEZONE");
            int i_end = s.IndexOf("END:VTIMEZONE");
            if (i_start == -1 || i_end == -1)
            {
                return;
            }
            i_start += 15;
            string tz = s.Substring(i_start, i_end - i_start);
            string old_tz = tz;
            tz = new Regex("DTSTART:1601", RegexOptions.IgnoreCase).Replace(tz, "DTSTART:1970");
            tz = new Regex("DTEND:1601", RegexOptions.IgnoreCase).Replace(tz, "DTEND:1970");
            if (tz != old_tz)
            {
                s = s.Substring(0, i_start) + tz + s.Substring(i_end);
            }
        }

        /// <summary>
        /// The expected output differs from the input only in the two DTSTART lines of the timezone
        /// rules. The VEVENT dates keep their own years.
        /// </summary>
        public static void test_check_timezone()
        {
            string t =
                "BEGIN:VCALENDAR\nBEGIN:VTIMEZONE\nTZID:W. Europe Standard Time\n" +
                "BEGIN:STANDARD\nDTSTART:16011028T030000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=10\nTZOFFSETFROM:+0200\n" +
                "TZOFFSETTO:+0100\nEND:STANDARD\nBEGIN:DAYLIGHT\nDTSTART:16010325T020000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=3\n" +
                "TZOFFSETFROM:+0100\nTZOFFSETTO:+0200\nEND:DAYLIGHT\nEND:VTIMEZONE\nBEGIN:VEVENT\n" +
                "DTEND;TZID=\"W. Europe Standard Time\":20140918T083000\n" +
                "DTSTART;TZID=\"W. Europe Standard Time\":20140918T080000\n" +
                "LAST-MODIFIED:20140915T135623Z\n" +
                "UID:040000008200E00074C5B7101A82E00800000000A0F01799FDD0CF01000000000000000\n" +
                "END:VEVENT\nEND:VCALENDAR\n";
            string r =
                "BEGIN:VCALENDAR\nBEGIN:VTIMEZONE\nTZID:W. Europe Standard Time\n" +
                "BEGIN:STANDARD\nDTSTART:19701028T030000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=10\nTZOFFSETFROM:+0200\n" +
                "TZOFFSETTO:+0100\nEND:STANDARD\nBEGIN:DAYLIGHT\nDTSTART:19700325T020000\nRRULE:FREQ=YEARLY;BYDAY=-1SU;BYMONTH=3\n" +
                "TZOFFSETFROM:+0100\nTZOFFSETTO:+0200\nEND:DAYLIGHT\nEND:VTIMEZONE\nBEGIN:VEVENT\n" +
                "DTEND;TZID=\"W. Europe Standard Time\":20140918T083000\n" +
                "DTSTART;TZID=\"W. Europe Standard Time\":20140918T080000\n" +
                "LAST-MODIFIED:20140915T135623Z\n" +
                "UID:040000008200E00074C5B7101A82E00800000000A0F01799FDD0CF01000000000000000\n" +
                "END:VEVENT\nEND:VCALENDAR\n";
            check_timezone(ref t);
            if (t != r)
            {
                MessageBox.Show("test_check_timezone test 1 failed", "pelbeFen Outlook DAV");
            }
        }

        /// <summary>
        /// The lang parameter is not read.
        /// </summary>
        public static void export_check_vcard(ref string s, string lang)
        {
            // OUTLOOK: backup would not import VERSION 2.1
            s = new Regex(@"(\r\n|\n|\r)VERSION:2.1(\r\n|\n|\r)", RegexOptions.IgnoreCase).Replace(s, "$1VERSION:3.0$2");

            // OUTLOOK: backup would not import XYZ;CELL => add TYPE=
            Match m = Regex.Match(s, @"(\r\n|\n|\r)EMAIL;");
            int pos;
            List<string> n_props;

            // Only the first EMAIL line is handled. The parameters between its first ';' and the
            // next ':' are joined under one TYPE= with commas, so "EMAIL;PREF;INTERNET:" becomes
            // "EMAIL;TYPE=PREF,INTERNET:". A line whose parameters already contain type= in any
            // case is left as is.
            if (m.Success)
            {
                pos = s.IndexOf(";", m.Index) + 1;
                int end = s.IndexOf(":", pos);
                string emailTags = s.Substring(pos, end - pos);
                if (emailTags.IndexOf("type=", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // do nothing, type already exists
                }
                else
                {
                    var emailTagsSplit = emailTags.Split(';');
                    emailTags = "TYPE=" + string.Join(",", emailTagsSplit);
                    s = s.Substring(0, pos) + emailTags +  s.Substring(end);
                }
            }

            // OUTLOOK: backup would not import BDAY:YYYYMMDD
            m = Regex.Match(s, @"(\r\n|\n|\r)BDAY:\s*(\d\d\d\d\d\d\d\d)(\r\n|\n|\r)");
            // Only the eight-digit form on a line of its own matches. The two inserts turn
            // "20160811" into "2016-0811" and then into "2016-08-11", and the group's index is
            // used to splice the value back into place.
            if (m.Success)
            {
                var grp = m.Groups[2];
                string val = grp.Value;
                val = val.Insert(4, "-");
                val = val.Insert(7, "-");
                s = s.Substring(0, grp.Index) + val + s.Substring(grp.Index + grp.Length);
            }

            // OUTLOOK: outlook did not set LANGUAGE in N, so set it to the smartphone language
            n_props = Globals.ThisAddIn.eval_remove_elements("N", ref s);
            // The test's expected output shows the N line removed from its place and a rebuilt one
            // added before END:VCARD. In that test, LANGUAGE=en-us with parts Doe and John becomes
            // "N:Doe;John;;": the language is dropped, the result is plain "N:" because no
            // parameters remain, and the parts are padded.
            if (n_props.Count >= 1)
            {
                // Pieces containing '=' are treated as parameters and all other pieces as name
                // parts. Any LANGUAGE= parameter is skipped, whatever its case.
                var split = new Regex(";|:").Split(n_props.First()); // does use first occurance -> is incorrect
                List<string> preftags = new List<string>();
                List<string> contags = new List<string>();
                foreach (var s1 in split)
                {
                    if (s1.IndexOf('=') != -1)
                    {
                        // with tag
                        if (s1.ToUpper().StartsWith("LANGUAGE="))
                        {
                            // remove language
                            continue;
                        }
                        preftags.Add(s1);
                    }
                    else
                    {
                        // without tag
                        contags.Add(s1);
                    }
                }
                var prefstr = string.Join(";", preftags);
                string newStr = string.IsNullOrEmpty(prefstr) ? "N:" : ("N;" + prefstr + ":");
                // The parts are padded to at least four, so two parts get two empty fields after
                // them. Longer lists are kept whole.
                while (contags.Count < 4)
                {
                    contags.Add(string.Empty);
                }
                newStr += string.Join(";", contags);

                // The new N line goes right after the line break that precedes END:VCARD and ends
                // with that same break, so it lands just before END:VCARD. Without such a line,
                // the rebuilt N line is not inserted.
                m = new Regex("(\r\n|\n|\r)END:VCARD").Match(s);
                if (m.Success)
                {
                    newStr += m.Groups[1].Value;
                    s = s.Insert(m.Groups[1].Index + m.Groups[1].Length, newStr);
                }
            }
        }

        /// <summary>
        /// One input covers all four fixes: the version upgrade, the EMAIL TYPE= rewrite, the
        /// dashed BDAY and the moved N line without LANGUAGE. The "de" argument has no effect on
        /// the expected result.
        /// </summary>
        public static void test_export_check_vcard()
        {
            string t =
                "BEGIN:VCARD\nUID:/carddav/v1/principals/user1@mail.example/lists/default/06720298-6b32-451b-abd6-04d9ecc8aa7b.vcf\nVERSION:2.1\nN;LANGUAGE=en-us;Doe;John\nFN:John Doe\nX-MS-OL-DEFAULT-POSTAL-ADDRESS:0\nEMAIL;PREF;INTERNET:john@mail.example\nREV:20141121T150743Z\nBDAY:20160811\nEND:VCARD\n";
            string r =
                "BEGIN:VCARD\nUID:/carddav/v1/principals/user1@mail.example/lists/default/06720298-6b32-451b-abd6-04d9ecc8aa7b.vcf\nVERSION:3.0\nFN:John Doe\nX-MS-OL-DEFAULT-POSTAL-ADDRESS:0\nEMAIL;TYPE=PREF,INTERNET:john@mail.example\nREV:20141121T150743Z\nBDAY:2016-08-11\nN:Doe;John;;\nEND:VCARD\n";
            export_check_vcard(ref t, "de");
            if (t != r)
            {
                MessageBox.Show("test_check_contact_email test 1 failed", "pelbeFen Outlook DAV");
            }
        }

        /// <summary>
        /// Finds the first block named name at or after ofs. pos is the line break before BEGIN,
        /// and len reaches the end of the END line without its trailing break. For example, in
        /// "X\nBEGIN:VEVENT\nA\nEND:VEVENT\n", pos is 1 and len is 26. A BEGIN at the very start of
        /// s, or an END with no line break after it, is not found.
        /// </summary>
        private static bool find_component(string s, string name, int ofs, ref int pos, ref int len)
        {
            Regex r1 = new Regex("(\r\n|\n|\r)BEGIN:\\s*" + name + "\\s*(\r\n|\n|\r)");
            Match m1 = r1.Match(s, ofs);
            if (!m1.Success)
            {
                return false;
            }

            // The BEGIN match used up its trailing line break. Stepping back over it lets that
            // break also serve as the leading break that the END pattern requires, so an END
            // directly on the next line is still found.
            int pos2 = m1.Index + m1.Length;
            while (pos2 > 0 && (s[pos2 - 1] == '\r' || s[pos2 - 1] == '\n'))
            {
                pos2--;
            }

            Regex r2 = new Regex("(\r\n|\n|\r)END:\\s*" + name + "\\s*(\r\n|\n|\r)");
            Match m2 = r2.Match(s, pos2);
            if (!m2.Success)
            {
                return false;
            }

            // The trailing line-break characters are trimmed, so the block's length stops at the
            // last character of the END line.
            pos2 = m2.Index + m2.Length;
            while (pos2 > 0 && (s[pos2 - 1] == '\r' || s[pos2 - 1] == '\n'))
            {
                pos2--;
            }

            pos = m1.Index;
            len = pos2 - pos;
            return true;
        }

        /// <summary>
        /// Stores the synchronization context of the calling thread. It is null on a thread that
        /// has none, and "context acquired" is logged only when one was found.
        /// </summary>
        private void get_context()
        {
            current_context = SynchronizationContext.Current;
            if (current_context != null)
            {
                logger.Info("context acquired");
            }
        }

        /// <summary>
        /// Returns the deployment version without a prefix when the add-in is deployed through
        /// ClickOnce. Otherwise CurrentDeployment throws, and the assembly version is returned with
        /// a "v" in front.
        /// </summary>
        private string GetRunningVersion()
        {
            try
            {
                // In a lambda of its own, so that a runtime without ClickOnce (Mono) fails inside
                // the try instead of failing to compile this whole method.
                return ((Func<string>)(() => System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString()))();
            }
            catch
            {
                return "v" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Accepts a server certificate only when SslPolicyErrors is None. A name mismatch, a chain
        /// error or a missing certificate rejects the connection.
        /// </summary>
        private bool remote_certificate_validation_callback(object sender,
           X509Certificate certificate,
           X509Chain chain,
           System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Walks the folder tree depth-first with GetFirst and GetNext. A calendar, task or contact
        /// folder is logged, and it is wrapped in a dav_folder and added to its list only when its
        /// config file exists. Folders of any other type hit continue, so their subfolders are
        /// never visited.
        /// </summary>
        private void search_folders(Outlook._Folders folders)
        {
            for (Outlook.Folder folder = folders.GetFirst() as Outlook.Folder;
                folder != null;
                folder = folders.GetNext() as Outlook.Folder)
            {
                // An exception is logged and the walk moves on to the next sibling. The failing
                // folder's subfolders are then skipped.
                try
                {
                    Outlook.Folders folders2;
                    if (folder.DefaultItemType == Outlook.OlItemType.olAppointmentItem)
                    {
                        logger.Info("DAV folder: " + folder.Name + " (calendar/" + folder.Items.Count + "), " + folder.FolderPath + " (" + folder.EntryID + ")");
                        if (File.Exists(Ribbon2.get_config_filename(folder)))
                        {
                            dav_folder<Outlook.AppointmentItem> t = new dav_folder<Outlook.AppointmentItem>(folder, logger, this, null);
                            a_folders.Add(t);
                        }
                    }
                    else if (folder.DefaultItemType == Outlook.OlItemType.olTaskItem)
                    {
                        logger.Info("DAV folder: " + folder.Name + " (tasks/" + folder.Items.Count + "), " + folder.FolderPath + " (" + folder.EntryID + ")");
                        if (File.Exists(Ribbon2.get_config_filename(folder)))
                        {
                            dav_folder<Outlook.TaskItem> t = new dav_folder<Outlook.TaskItem>(folder, logger, this, null);
                            t_folders.Add(t);
                        }
                    }
                    else if (folder.DefaultItemType == Outlook.OlItemType.olContactItem)
                    {
                        logger.Info("DAV folder: " + folder.Name + " (contacts/" + folder.Items.Count + "), " + folder.FolderPath + " (" + folder.EntryID + ")");
                        if (File.Exists(Ribbon2.get_config_filename(folder)))
                        {
                            dav_folder<Outlook.ContactItem> t = new dav_folder<Outlook.ContactItem>(folder, logger, this, null);
                            c_folders.Add(t);
                        }
                    }
                    else
                    {
                        logger.Info("folder " + folder.Name + ", " + folder.FolderPath + " (" + folder.EntryID + ")");
                        continue;
                    }
                    // The subfolders of calendar, task and contact folders are searched whether or
                    // not the folder itself had a config file.
                    folders2 = folder.Folders;
                    if (folders2 != null && folders2.Count > 0)
                    {
                        search_folders(folders2);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("search_folders exception: " + get_exception_msg(ex) +
                          "\nsrc: " + ex.Source +
                          "\nstack: " + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// LogFileName is set before XmlConfigurator reads the config, so a file name in the config
        /// that uses this property resolves to trace.txt in the per-user data folder. The config is
        /// read from the install directory.
        /// </summary>
        private void create_logger()
        {
            log4net.GlobalContext.Properties["LogFileName"] = get_appdata_path() + "trace.txt";
            XmlConfigurator.Configure(new System.IO.FileInfo(get_install_dir() + "log4net.config"));
            logger = log4net.LogManager.GetLogger("ODAV");
        }

        /// <summary>
        /// Opens the add-in's key under HKCU through the 32-bit view with write access. If the key
        /// is missing it returns without creating it. Otherwise it overwrites the name and
        /// description shown for the add-in, using ver and desc_add.
        /// </summary>
        private void add_addin_info(string ver, string desc_add)
        {
            RegistryKey masterKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            masterKey = masterKey.OpenSubKey(@"Software\Microsoft\Office\Outlook\Addins\outlook_dav", true);
            if (masterKey == null)
            {
                return;
            }
            masterKey.SetValue("FriendlyName", "pelbeFen Outlook DAV v" + ver);
            masterKey.SetValue("Description", "CalDAV/CardDAV Synchronisation, " + desc_add);
            masterKey.Close();
        }
    }
}
