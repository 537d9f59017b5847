/*
 * Works on iCalendar and vCard text as plain strings with regular expressions: it finds, removes
 * and adds property lines with their folded continuations, renames VTODO and VEVENT, rewrites
 * zoned date-times to UTC while dropping VTIMEZONE blocks, and sets UID from a resource name.
 * prop_regex and split_property are the base the other helpers build on, and every match starts
 * only at the beginning of the text or after a line break. Outlook tasks are written out as a
 * VTODO calendar. Contact phone numbers go to and from TEL lines through the phone_types table,
 * read and set by reflection on the property names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace outlook_dav
{
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// Format for UTC date-times, e.g. 20240301T143000Z; callers convert to UTC before
        /// formatting.
        /// </summary>
        const string utc_format = "yyyyMMdd'T'HHmmss'Z'";

        // Outlook phone property <-> vCard TYPE list; export writes them in this order
        private static readonly string[,] phone_types =
        {
            { "BusinessTelephoneNumber", "WORK,VOICE" },
            { "Business2TelephoneNumber", "WORK,VOICE" },
            { "HomeTelephoneNumber", "HOME,VOICE" },
            { "Home2TelephoneNumber", "HOME,VOICE" },
            { "MobileTelephoneNumber", "CELL,VOICE" },
            { "BusinessFaxNumber", "WORK,FAX" },
            { "HomeFaxNumber", "HOME,FAX" },
            { "PagerNumber", "PAGER" },
            { "CarTelephoneNumber", "CAR,VOICE" },
            { "OtherTelephoneNumber", "VOICE" },
        };

        // One property line with its folded continuation lines and its line break.
        // Groups: 1 name, 2 text after the name's ';' or ':' (still folded), 3 line break.
        private static Regex prop_regex(string names)
        {
            // The lookbehind lets a match start only at the text's start or right after CR or LF,
            // so a name inside a value is not taken. Group 2 runs on over any line break followed
            // by a space or tab, and group 3 takes the line break, so replacing a match with an
            // empty string removes the whole folded line. names is used as a regex alternation, so
            // single names are escaped by callers.
            return new Regex("(?<![^\r\n])(" + names + ")[;:]((?:[^\r\n]|(?:\r\n|\n|\r)[ \t])*)(\r\n|\n|\r)?", RegexOptions.IgnoreCase);
        }

        private static string unfold(string s)
        {
            // Removes each line break followed by one space or tab, which joins folded lines back
            // into one.
            return Regex.Replace(s, "(\r\n|\n|\r)[ \t]", "");
        }

        // key: name and parameters, value: text after the first ':' outside quotes
        private static void split_property(Match m, out string key, out string value)
        {
            // Example: ORGANIZER;CN="A:B":mailto:x gives key ORGANIZER;CN="A:B" and value
            // mailto:x, because colons inside double quotes are skipped; a line with no such colon
            // becomes the key, with an empty value.
            string line = unfold(m.Value).TrimEnd('\r', '\n');
            Match kv = Regex.Match(line, "^((?:\"[^\"]*\"|[^\":])*):(.*)$", RegexOptions.Singleline);
            key = kv.Success ? kv.Groups[1].Value : line;
            value = kv.Success ? kv.Groups[2].Value : "";
        }

        public static bool find_element(string s, string name, out string key, out string value)
        {
            key = value = null;
            // Only the first matching line in s counts, in whatever component it sits, and the key
            // keeps the property name with its parameters.
            Match m = prop_regex(Regex.Escape(name)).Match(s);
            if (!m.Success)
            {
                return false;
            }
            split_property(m, out key, out value);
            return true;
        }

        public static List<string> remove_element(string name, ref string s)
        {
            var removed = new List<string>();
            // Every matching line is removed with its folds and line break; the text after the
            // name's first ; or : is collected unfolded, so TEL;TYPE=CELL:123 yields
            // TYPE=CELL:123, parameters included.
            s = prop_regex(Regex.Escape(name)).Replace(s, m =>
            {
                removed.Add(unfold(m.Groups[2].Value));
                return "";
            });
            return removed;
        }

        public List<string> eval_remove_elements(string name, ref string s)
        {
            return remove_element(name, ref s);
        }

        public static void add_calendar_element(ref string s, string name, string value)
        {
            // Old lines of this name are removed anywhere in s, including inside components,
            // before the new one is added.
            remove_element(name, ref s);
            // The new line goes right after the BEGIN:VCALENDAR line, using that line's break
            // style; if there is no such line, nothing is added, but the removal above has still
            // happened.
            Match m = new Regex("(?<![^\r\n])BEGIN:VCALENDAR[ \t]*(\r\n|\n|\r)", RegexOptions.IgnoreCase).Match(s);
            if (m.Success)
            {
                s = s.Insert(m.Index + m.Length, name + ":" + value + m.Groups[1].Value);
            }
        }

        public static void add_item_element(ref string s, string component, string name, string value)
        {
            // The lazy match ends at the first END line of this component, and group 1 is the line
            // break just before that END.
            Match m = new Regex("(?<![^\r\n])BEGIN:" + component + "[\\s\\S]*?(\r\n|\n|\r)END:" + component + "[ \t]*(?![^\r\n])", RegexOptions.IgnoreCase).Match(s);
            if (m.Success)
            {
                Group br = m.Groups[1];
                // Inserting at the end of that break puts name:value, with the same break,
                // directly before END in the first such component only; existing lines of the same
                // name stay.
                s = s.Insert(br.Index + br.Length, name + ":" + value + br.Value);
            }
        }

        private static bool has_component(string s, string name)
        {
            int pos = 0, len = 0;
            // find_component needs pos and len, but only its result is used here.
            return find_component(s, name, 0, ref pos, ref len);
        }

        public static bool has_timezone(string s)
        {
            return has_component(s, "VTIMEZONE");
        }

        // TZOFFSETTO (of the STANDARD part) of the VTIMEZONE in s whose TZID is tzid
        private static TimeSpan? vtimezone_offset(string s, string tzid)
        {
            int pos = 0, len = 0;
            // Each pass searches on from the end of the previous VTIMEZONE, so the blocks are
            // checked in turn until one with the wanted TZID yields an offset.
            for (int ofs = 0; find_component(s, "VTIMEZONE", ofs, ref pos, ref len); ofs = pos + len)
            {
                string tz = s.Substring(pos, len), key, value;
                // TZIDs are compared after trimming spaces and double quotes, and the comparison
                // is case-sensitive.
                if (!find_element(tz, "TZID", out key, out value) || value.Trim().Trim('"') != tzid)
                {
                    continue;
                }
                int p2 = 0, l2 = 0;
                // If the block has a STANDARD part, only that part is searched, so its TZOFFSETTO
                // is used rather than a DAYLIGHT one; otherwise the block's first TZOFFSETTO is
                // used.
                if (find_component(tz, "STANDARD", 0, ref p2, ref l2))
                {
                    tz = tz.Substring(p2, l2);
                }
                Match m;
                if (find_element(tz, "TZOFFSETTO", out key, out value)
                    && (m = Regex.Match(value.Trim(), @"^([+-])(\d\d)(\d\d)")).Success)
                {
                    var offset = new TimeSpan(int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), 0);
                    return m.Groups[1].Value == "-" ? offset.Negate() : offset;
                }
            }
            return null;
        }

        public static DateTime icalendar_to_datetime(string value, string key, string s)
        {
            value = value.Trim();
            // A bare date (eight characters, or ;VALUE=DATE followed by ; or the end of the key)
            // becomes local midnight of that day.
            if (value.Length == 8 || Regex.IsMatch(key, ";VALUE=DATE(;|$)", RegexOptions.IgnoreCase))
            {
                return DateTime.SpecifyKind(DateTime.ParseExact(value.Substring(0, 8), "yyyyMMdd", CultureInfo.InvariantCulture), DateTimeKind.Local);
            }
            // Only the first 15 characters are parsed, so a trailing Z is checked separately
            // below; a value shorter than 15 characters throws from Substring.
            DateTime t = DateTime.ParseExact(value.Substring(0, 15), "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
            if (value.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
            {
                return DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime();
            }
            // The TZID parameter may be quoted; unquoted, it ends at the next semicolon.
            Match m = Regex.Match(key, ";TZID=(\"[^\"]*\"|[^;]*)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                string tzid = m.Groups[1].Value.Trim('"');
                try
                {
                    // A TZID the system knows is converted straight to local time;
                    // FindSystemTimeZoneById throws for an unknown id, and the catch then moves on
                    // to the fallback.
                    return TimeZoneInfo.ConvertTime(t, TimeZoneInfo.FindSystemTimeZoneById(tzid), TimeZoneInfo.Local);
                }
                catch (Exception)
                {
                    // unknown to this system: try the text's own VTIMEZONE
                }
                TimeSpan? offset = vtimezone_offset(s, tzid);
                if (offset.HasValue)
                {
                    // Subtracting the offset gives UTC, e.g. 20240101T090000 with TZOFFSETTO +0100
                    // is 08:00 UTC, which is then returned as local time.
                    return DateTime.SpecifyKind(t - offset.Value, DateTimeKind.Utc).ToLocalTime();
                }
            }
            // A time with neither Z nor a usable TZID is taken as local time.
            return DateTime.SpecifyKind(t, DateTimeKind.Local);
        }

        public static void check_timezone2(ref string s)
        {
            // The untouched text is kept for VTIMEZONE lookups, because s is replaced below and
            // its VTIMEZONE blocks are removed afterwards.
            string text = s;
            // EXDATE too: Outlook writes it with a TZID for recurrences with exceptions
            s = prop_regex("DTSTART|DTEND|DUE|RECURRENCE-ID|EXDATE").Replace(s, m =>
            {
                string key, value;
                split_property(m, out key, out value);
                // Only values with a TZID that are one or more comma-separated date-times are
                // rewritten; dates, values already in UTC and anything else stay as they were.
                if (!Regex.IsMatch(key, ";TZID=", RegexOptions.IgnoreCase) || !Regex.IsMatch(value, @"^\d{8}T\d{6}(,\d{8}T\d{6})*$"))
                {
                    return m.Value;
                }
                // Example: DTSTART;TZID=X:20240101T090000, where X is unknown to the system and
                // its VTIMEZONE has TZOFFSETTO +0100, becomes DTSTART:20240101T080000Z.
                var utc = value.Split(',').Select(v => icalendar_to_datetime(v, key, text).ToUniversalTime().ToString(utc_format, CultureInfo.InvariantCulture));
                // The new line keeps only the property name and the original line break, so every
                // parameter, TZID included, is dropped, and folding is not rebuilt.
                return m.Groups[1].Value + ":" + string.Join(",", utc) + m.Groups[3].Value;
            });
            int pos = 0, len = 0;
            // Each VTIMEZONE found is cut out and the search restarts at 0 until none is left;
            // this happens only after the rewrite above no longer needs them.
            while (find_component(s, "VTIMEZONE", 0, ref pos, ref len))
            {
                s = s.Remove(pos, len);
            }
        }

        public static void check_uid(ref string s, string href)
        {
            // The UID is the last path segment of href without its extension: /cal/abc.ics/ gives
            // abc.ics and then abc, while a name whose only dot is its first character keeps it.
            string uid = href.TrimEnd('/');
            uid = uid.Substring(uid.LastIndexOf('/') + 1);
            if (uid.LastIndexOf('.') > 0)
            {
                uid = uid.Substring(0, uid.LastIndexOf('.'));
            }
            int pos = 0, len = 0;
            // VEVENT is looked for first; text with neither a VEVENT nor a VTODO is left
            // unchanged.
            string comp = find_component(s, "VEVENT", 0, ref pos, ref len) ? "VEVENT"
                : find_component(s, "VTODO", 0, ref pos, ref len) ? "VTODO" : null;
            if (comp == null)
            {
                return;
            }
            string key, old_uid;
            // UID is searched only inside the first component found; if it has none, a UID line is
            // added to that component.
            if (!find_element(s.Substring(pos, len), "UID", out key, out old_uid))
            {
                add_item_element(ref s, comp, "UID", uid);
                return;
            }
            // every line carrying the old UID, so recurrence exceptions keep sharing it
            s = prop_regex("UID").Replace(s, m =>
            {
                string k, v;
                split_property(m, out k, out v);
                // Lines are compared by their unfolded value, and a replaced line loses any
                // parameters it had.
                return v == old_uid ? "UID:" + uid + m.Groups[3].Value : m.Value;
            });
        }

        public static void check_organizer(ref string s)
        {
            s = prop_regex("ORGANIZER").Replace(s, m =>
            {
                string key, value;
                split_property(m, out key, out value);
                // An ORGANIZER line stays only if its value starts with mailto:, in any case, and
                // the rest passes is_valid_email; every other ORGANIZER line is removed with its
                // line break.
                bool ok = value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) && is_valid_email(value.Substring(7));
                return ok ? m.Value : "";
            });
        }

        // renames the component and one property, at line starts only
        private static void rename_component(ref string s, string from, string to, string from_prop, string to_prop)
        {
            // BEGIN and END lines count only when the name is followed by optional spaces or tabs
            // and then a line break or the end, so a longer component name is not renamed.
            s = new Regex("(?<![^\r\n])(BEGIN|END):" + from + "(?=[ \t]*(\r|\n|$))", RegexOptions.IgnoreCase).Replace(s, "$1:" + to);
            // The property is renamed only at a line start and only when ; or : follows, so
            // DUE;VALUE=DATE:... is renamed but DUEX is not.
            s = new Regex("(?<![^\r\n])" + from_prop + "(?=[;:])", RegexOptions.IgnoreCase).Replace(s, to_prop);
        }

        public static void todo_to_event(ref string s)
        {
            if (has_component(s, "VTODO"))
            {
                rename_component(ref s, "VTODO", "VEVENT", "DUE", "DTEND");
            }
        }

        public static void event_to_todo(ref string s)
        {
            // Text that already contains a VTODO is not converted, so its VEVENTs stay as they
            // are.
            if (has_component(s, "VEVENT") && !has_component(s, "VTODO"))
            {
                rename_component(ref s, "VEVENT", "VTODO", "DTEND", "DUE");
            }
        }

        // Outlook's "no date" is 4501-01-01
        private static bool is_date_set(DateTime d)
        {
            // DateTime.MinValue also counts as no date.
            return d.Year != 4501 && d != DateTime.MinValue;
        }

        // RFC 5545 TEXT escaping
        private static string ical_text(string v)
        {
            // Backslashes are escaped first so the backslashes added for ; and , are not doubled
            // again: a,b;c gives a\,b\;c. Each line break of any style becomes a backslash
            // followed by n, and null gives an empty string.
            return Regex.Replace((v ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,"), "\r\n|\n|\r", "\\n");
        }

        // raw as import_task_item reads it back, only without line breaks
        private static string ical_raw(string v)
        {
            // Null gives an empty string, and no other escaping is done.
            return Regex.Replace(v ?? "", "\r\n|\n|\r", "");
        }

        public string export_task_item(Outlook.TaskItem ti, bool is_google)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The first UID is the EntryID; the loop at the end may replace it with the resource
            // name.
            var l = new List<string>
            {
                "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//pelbeFen//Outlook DAV//EN", "BEGIN:VTODO",
                "UID:" + ti.EntryID,
                "DTSTAMP:" + DateTime.UtcNow.ToString(utc_format, inv),
                "SUMMARY:" + ical_text(ti.Subject),
            };
            DateTime start = ti.StartDate, due = ti.DueDate;
            // Google carries the task as an event, which needs a start
            if (is_google && !is_date_set(start) && is_date_set(due))
            {
                // Only for Google does a task with just a due date also get that date as its
                // start; other servers get DUE alone.
                start = due;
            }
            if (is_date_set(start))
            {
                // Start and due are written as plain dates, so any time of day is dropped.
                l.Add("DTSTART;VALUE=DATE:" + start.ToString("yyyyMMdd", inv));
            }
            if (is_date_set(due))
            {
                l.Add("DUE;VALUE=DATE:" + due.ToString("yyyyMMdd", inv));
            }
            if (is_date_set(ti.DateCompleted))
            {
                // Completion is a full UTC date-time, unlike start and due.
                l.Add("COMPLETED:" + ti.DateCompleted.ToUniversalTime().ToString(utc_format, inv));
            }
            string[] status = { "NEEDS-ACTION", "IN-PROCESS", "COMPLETED" };
            int st = (int)ti.Status;
            // Status values 0, 1 and 2 map to the three names; any other value writes no STATUS
            // line.
            if (st >= 0 && st < status.Length)
            {
                l.Add("STATUS:" + status[st]);
            }
            l.Add("PERCENT-COMPLETE:" + ti.PercentComplete);
            // import_task_item reads these back from the appointment Outlook parses
            if (!string.IsNullOrEmpty(ti.Body))
            {
                l.Add("DESCRIPTION:" + ical_text(ti.Body));
            }
            int[] priority = { 9, 5, 1 };
            // Importance 0, 1 and 2 gives PRIORITY 9, 5 and 1, where a lower iCalendar number
            // means a higher priority.
            l.Add("PRIORITY:" + priority[(int)ti.Importance]);
            if (!string.IsNullOrEmpty(ti.Categories))
            {
                // Categories are split at commas, then each is trimmed and text-escaped, and they
                // are joined again with unescaped commas as the list separator.
                l.Add("CATEGORIES:" + string.Join(",", ti.Categories.Split(',').Select(c => ical_text(c.Trim()))));
            }
            string[] classes = { "PUBLIC", "PRIVATE", "PRIVATE", "CONFIDENTIAL" };
            // Sensitivity 0 to 3 maps to PUBLIC, PRIVATE, PRIVATE and CONFIDENTIAL, so values 1
            // and 2 are both written as PRIVATE.
            l.Add("CLASS:" + classes[(int)ti.Sensitivity]);
            if (!string.IsNullOrEmpty(ti.ContactNames))
            {
                l.Add("CONTACT:" + ical_raw(ti.ContactNames));
            }
            // These X- lines carry task fields with no standard property; boolean fields are
            // written as T or F.
            l.Add("X-CFOSDAV-ACTUALWORK:" + ti.ActualWork);
            l.Add("X-CFOSDAV-CARDDATA:" + ical_raw(ti.CardData));
            l.Add("X-CFOSDAV-COMPLETE:" + (ti.Complete ? "T" : "F"));
            l.Add("X-CFOSDAV-ORDINAL:" + ti.Ordinal);
            l.Add("X-CFOSDAV-OWNER:" + ical_raw(ti.Owner));
            l.Add("X-CFOSDAV-ROLE:" + ical_raw(ti.Role));
            l.Add("X-CFOSDAV-SCHEDULEPLUSPRIORITY:" + ical_raw(ti.SchedulePlusPriority));
            l.Add("X-CFOSDAV-STATUSONCOMPLETIONRECIPIENTS:" + ical_raw(ti.StatusOnCompletionRecipients));
            l.Add("X-CFOSDAV-STATUSUPDATERECIPIENTS:" + ical_raw(ti.StatusUpdateRecipients));
            l.Add("X-CFOSDAV-TEAMTASK:" + (ti.TeamTask ? "T" : "F"));
            // no offset, so DateTime.Parse gives back the same ticks
            l.Add("X-CFOSDAV-TODOTASKORDINAL:" + ti.ToDoTaskOrdinal.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", inv));
            l.Add("X-CFOSDAV-TOTALWORK:" + ti.TotalWork);
            l.Add("END:VTODO");
            l.Add("END:VCALENDAR");
            // Lines are joined with CRLF, and the text ends with one CRLF.
            string s = string.Join("\r\n", l) + "\r\n";
            // A synced task's UID is its resource name, as check_uid makes it: a task that came
            // from the server has no UID field in Outlook, and the server refuses a new UID.
            foreach (var f in t_folders)
            {
                // create is false, so a folder that doesn't know the task returns a relation with
                // a null href and adds no relation.
                string href = f.get_item_entry_data(ti.EntryID, false).href;
                if (href != null)
                {
                    // Each folder that knows the task rewrites the UID from its own href; if
                    // several know it, the last one in t_folders decides, since each rewrite
                    // replaces the UID the one before it wrote.
                    check_uid(ref s, href);
                }
            }
            return s;
        }

        // upper-case TYPE set without PREF and with VOICE implied
        private static HashSet<string> phone_type_set(IEnumerable<string> types)
        {
            // Example: WORK,VOICE,pref becomes {WORK}, and VOICE alone becomes the empty set,
            // which is how OtherTelephoneNumber matches a TEL with no type or with only VOICE or
            // PREF.
            return new HashSet<string>(types.Select(t => t.Trim().ToUpperInvariant()).Where(t => t != "" && t != "PREF" && t != "VOICE"));
        }

        public void export_phone_numbers(Outlook.ContactItem ci, ref string vcard)
        {
            // Every TEL line is dropped first, so the vCard ends up with exactly the non-empty
            // Outlook numbers.
            remove_element("TEL", ref vcard);
            for (int i = 0; i < phone_types.GetLength(0); i++)
            {
                // Each property is read by name through reflection; a value that is not a string
                // becomes null here and is skipped.
                string number = ci.GetType().InvokeMember(phone_types[i, 0], BindingFlags.GetProperty, null, ci, null) as string;
                if (!string.IsNullOrEmpty(number))
                {
                    // Each insert goes before END:VCARD and after the numbers added earlier, so
                    // the numbers appear in table order.
                    add_item_element(ref vcard, "VCARD", "TEL;TYPE=" + phone_types[i, 1], number);
                }
            }
        }

        public void import_phone_numbers(string vcard, ref Outlook.ContactItem c)
        {
            // done marks the table rows already filled, so each Outlook property takes at most one
            // number.
            var done = new bool[phone_types.GetLength(0)];
            foreach (Match m in prop_regex("TEL").Matches(vcard))
            {
                string key, value;
                split_property(m, out key, out value);
                var types = new List<string>();
                // TYPE=a,b (vCard 3/4) or bare words like WORK;VOICE (vCard 2.1)
                foreach (string p in key.Split(';').Skip(1))
                {
                    if (p.StartsWith("TYPE=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Quotes around the TYPE list are removed, so TYPE="work,voice" gives work
                        // and voice.
                        types.AddRange(p.Substring(5).Trim('"').Split(','));
                    }
                    else if (p.IndexOf('=') < 0)
                    {
                        // Other name=value parameters, such as VALUE=uri, add no type.
                        types.Add(p);
                    }
                }
                HashSet<string> set = phone_type_set(types);
                for (int i = 0; i < done.Length; i++)
                {
                    // The first unfilled row with exactly the same type set wins: a second
                    // WORK,VOICE number goes to Business2TelephoneNumber, a third is dropped, and
                    // types with no matching row are ignored.
                    if (!done[i] && set.SetEquals(phone_type_set(phone_types[i, 1].Split(','))))
                    {
                        done[i] = true;
                        // The value is set as it was read, unfolded but not unescaped.
                        c.GetType().InvokeMember(phone_types[i, 0], BindingFlags.SetProperty, null, c, new object[] { value });
                        break;
                    }
                }
            }
        }
    }
}
