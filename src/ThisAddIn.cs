/*
 * Runs the add-in's lifecycle and its built-in self-test. Startup sets up logging and certificate
 * validation, then gives an idle form an action that scans every root folder's subfolders with
 * search_folders and runs one sync of all registered folders. The three dav_folder lists, one per
 * item type, are the shared state that check_all_folders and shutdown walk. run_all_server_tests
 * calls test_folder_operations for each url and flag combination; each call builds a calendar
 * folder and checks sync results against the dav_folder's mock server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;
using System.Drawing.Imaging;

namespace outlook_dav
{
	public partial class ThisAddIn
	{
		/// <summary>
		/// Creates a calendar folder named name under the first child of folders and runs two
		/// phases against the mock server. First a local appointment is uploaded, edited and
		/// deleted; then an entry made on the server is synced down, modified and deleted. After
		/// each step item counts, hrefs and etags are checked, and a second check_local_folder must
		/// issue no new mock server operations. A failed check shows its text and returns at once,
		/// so the folder is deleted only after a full pass.
		/// </summary>
		public void test_folder_operations(Folders folders, string name,
			string config, bool no_etag, bool upload_rename)
			// test folder operations on the name folder in the Folders collection
		{
			// set folders, so it contains the child folders of the Inbox
			folders = folders.GetFirst().Folders;

			// make sure name folder doesn't already exist
			delete_folder(folders, name);

			// create the folder
			Outlook.Folder folder =
				folders.Add(name, Outlook.OlDefaultFolders.olFolderCalendar)
				as Outlook.Folder;

			var td = new dav_folder<AppointmentItem>(folder, logger, this,
				config);
			// The HTTP request test runs only when is_google is false and both server flags are
			// false.
			if (!td.is_google && !no_etag && !upload_rename) td.test_http_request();

			// Prefixes each failure text with the three flags, so a non-Google run with only
			// no_etag set reports "False/True/False: ...".
			string tstr = td.is_google + "/" + no_etag + "/" + upload_rename;

			DateTime st = DateTime.Now;
			DateTime en = st.AddHours(1);

			string ics =
			"BEGIN:VCALENDAR\n" +
			"X-MS-OLK-FORCEINSPECTOROPEN:TRUE\n" +
			"VERSION:2.0\n" +
			"BEGIN:VEVENT\n" +
			"DTEND:" + en.ToString("yyyyMMddTHHmmssZ") + "\n" +
			"DTSTART:" + st.ToString("yyyyMMddTHHmmssZ") + "\n" +
			"SUMMARY;LANGUAGE=en-gb:test\n" +
			"END:VEVENT\n" +
			"END:VCALENDAR\n";

			// Holds the href and etag stored for an item; it is read again after every sync that
			// could change them.
			dav_folder<AppointmentItem>.rel_entry_data red;

			try
			{
				// test entry creation
				td.mock_serv.init();
				// These flags make the mock server omit the etag on upload or rename uploaded
				// entries; they are set again after the second init.
				td.mock_serv.no_etag_on_upload = no_etag;
				td.mock_serv.rename_uploads = upload_rename;
				td.check_local_folder(true);

				// temp file
				string tfile = get_tmp_file_name() + ".ics";

				// See: https://msdn.microsoft.com/en-us/library/office/cc815430.aspx
				StreamWriter ww = new StreamWriter(tfile);
				// The temp file must be written and closed before OpenSharedItem reads it.
				ww.Write(ics);
				ww.Close();

				AppointmentItem app =
					Application.Session.OpenSharedItem(tfile) as
					AppointmentItem;
				// The file is only needed for the import, so it is removed once the item is open.
				File.Delete(tfile);

				// Moving the item into the synced folder makes it a new local item, which the next
				// check_local_folder must upload.
				app.Move(folder);
				td.check_local_folder(true);

				// An uploaded item must have an href; an empty one means the upload did not
				// register.
				red = td.get_item_entry_data(folder.Items.GetFirst().EntryID);
				string href = red.href;
				string orig_etag = red.etag;

				if (string.IsNullOrEmpty(href)) throw
					new test_exception(tstr + ": test_folder_operations failed 1");

				// assume that first test is server is backgroup store ...
				Uri resource = new Uri(td.set_url);
				// href is a path, so the scheme and host of set_url are put in front of it to
				// address the mock server entry.
				string full_href = resource.Scheme + "://" + resource.Host +
					href;


				string entry = td.mock_serv.get_entry(full_href);

				// Outlook may write either language tag on the summary, so both are accepted.
				if (entry.IndexOf("SUMMARY;LANGUAGE=en-gb:test") == -1 &&
					entry.IndexOf("SUMMARY;LANGUAGE=en-us:test") == -1)
						throw new test_exception(tstr +
								": test_folder_operations failed 2");

				// a mock server does not autmoatically generate new etag
				if (orig_etag != td.mock_serv.get_etag(full_href))
					throw new test_exception(tstr +
						": run_all_server_tests failed 3");
				if (td.mock_serv.get_entry_cnt() != 1)
					throw new test_exception(tstr +
						": run_all_server_tests failed 3.1");
				// Snapshot of the operation count; the next sync changed nothing on either side,
				// so it must leave the count as it is.
				int op_cnt = td.mock_serv.get_op_cnt();

				td.check_local_folder(true);
                
				if (td.mock_serv.get_op_cnt() != op_cnt) throw new
					test_exception(tstr +
					": run_all_server_tests failed #op_cnt1");

				if (folder.Items.Count != 1) throw new
					test_exception(tstr +
					": run_all_server_tests failed #itm_cnt1");
				if (td.mock_serv.get_entry_cnt() != 1) throw new
					test_exception(tstr + ": run_all_server_tests failed " +
					"#itm_cnt1.1");

				// this does the actual update - code above is really to
				// test other server-side changes
				get_first(folder).Subject =
					"xtesty";

				get_first(folder).Save();

				td.check_local_folder(true);

				// now check that the subject is updated
				red = td.get_item_entry_data(folder.Items.GetFirst().EntryID);
				// With upload_rename the server stores the edited entry under a new name, so the
				// stored href must change and later lookups switch to it; otherwise the href must
				// stay the same.
				if (upload_rename)
				{
					if (href == red.href) throw
						new test_exception(tstr +
						": test_folder_operations failed 4.1");

					href = red.href; // note we update href var
					full_href = resource.Scheme + "://" + resource.Host + href;
				}
				else if (href != red.href)
					throw
						new test_exception(tstr +
						": test_folder_operations failed 4");
				entry = td.mock_serv.get_entry(full_href);

				if (entry.IndexOf("SUMMARY;LANGUAGE=en-gb:xtesty") == -1 &&
					entry.IndexOf("SUMMARY;LANGUAGE=en-us:xtesty") == -1) throw
					new test_exception(tstr +
					": test_folder_operations failed 5");

				if (red.etag != td.mock_serv.get_etag(full_href))
					throw new test_exception(tstr +
					": test_folder_operations failed 6");
				// The edit must yield a new etag, both in the stored data and on the server.
				if (orig_etag == red.etag || orig_etag ==
					td.mock_serv.get_etag(full_href)) throw
					new test_exception(tstr +
					": test_folder_operations failed 6.1");

				if (folder.Items.Count != 1 ||
					td.mock_serv.get_entry_cnt() != 1) throw
					new test_exception(tstr +
					": run_all_server_tests failed 6.2");

				// A repeat sync after the edit must keep the etag, both counts and the operation
				// count unchanged.
				orig_etag = red.etag;
				op_cnt = td.mock_serv.get_op_cnt();
				td.check_local_folder(true);

				if (td.mock_serv.get_op_cnt() != op_cnt)
					throw new test_exception(tstr +
					": run_all_server_tests failed #op_cnt2");
				if (folder.Items.Count != 1 ||
					td.mock_serv.get_entry_cnt() != 1) throw
					new test_exception(tstr +
					": run_all_server_tests failed #itm_cnt2");
				red = td.get_item_entry_data(folder.Items.GetFirst().EntryID);
				if (td.mock_serv.get_etag(full_href) != orig_etag
					|| red.etag != orig_etag)
					throw new test_exception(tstr +
					": run_all_server_tests failed #itm_cnt2.1");


				// test entry deletion

				((AppointmentItem)folder.Items.GetFirst()).Delete();
				// A local delete must remove the server entry; get_entry returning null or empty
				// counts as removed.
				td.check_local_folder(true);

				if (!String.IsNullOrEmpty(
					td.mock_serv.get_entry(full_href))) throw
					new test_exception(tstr +
					": test_folder_operations failed 7");
				if (folder.Items.Count != 0 ||
					td.mock_serv.get_entry_cnt() != 0) throw new
					test_exception(tstr +
					": run_all_server_tests failed 7.1");

				// A sync with nothing left on either side must cause no server operations.
				op_cnt = td.mock_serv.get_op_cnt();
				td.check_local_folder(true);
				if (td.mock_serv.get_op_cnt() != op_cnt)
					throw new test_exception(tstr +
					": run_all_server_tests failed #op_cnt3");

				if (folder.Items.Count != 0) throw
					new test_exception(tstr +
					": run_all_server_tests failed #itm_cnt3");
				if (folder.Items.Count != 0 ||
					td.mock_serv.get_entry_cnt() != 0) throw
					new test_exception(tstr +
					": run_all_server_tests failed #itm_cnt3.1");
			}
			catch (test_exception e)
			{
				// On the first failure the test stops here, so the second phase and the folder
				// deletion are skipped.
				MessageBox.Show(e.txt, "pelbeFen Outlook DAV test");
				return;
			}

			try
			{
				// now another approach: new server with a preexisting entry

				td.mock_serv.init();
				td.mock_serv.no_etag_on_upload = no_etag;
				td.mock_serv.rename_uploads = upload_rename;
				// A fresh GUID name gives an entry that no local item refers to, so the next sync
				// must create exactly one local item from it.
				string entry_url = add_slash(td.set_url) +
					System.Guid.NewGuid().ToString() + ".ics";
				string href_2 = new Uri(entry_url).AbsolutePath;
				td.mock_serv.create_entry(entry_url, ics);

				// test sync
				td.check_local_folder(true);


				if (folder.Items.Count != 1) throw
					new test_exception(tstr +
					": test_folder_operations failed 8");

				if (get_first(folder).Subject.
					IndexOf("test") == -1)
					throw new test_exception(tstr +
						": test_folder_operations failed 9");


				red = td.get_item_entry_data(
							get_first(folder).EntryID,
							false);
				// The etag stored for the downloaded item must be non-empty, and its href must
				// equal the path of entry_url.
				string orig_etag_2 = red.etag;
				if (string.IsNullOrEmpty(orig_etag_2))
					throw new test_exception(tstr +
					": test_folder_operations failed 10");
				if (red.href != href_2) throw new test_exception(tstr +
					": test_folder_operations failed 11");

				// The last modification time is kept so the next sync can be shown not to rewrite
				// the local item.
				string lmt7 = td.last_modification_time(get_first(folder));

				int op_cnt = td.mock_serv.get_op_cnt();

				td.check_local_folder(true);

				if (folder.Items.Count != 1)						throw
						new test_exception(tstr +
						": test_folder_operations failed #item_cnt4");
				if (td.mock_serv.get_entry_cnt() != 1) throw
					new test_exception(tstr +
					": test_folder_operations failed #item_cnt4.1");
				if (td.last_modification_time(get_first(folder)) !=
					lmt7)		throw
						new test_exception(tstr +
						": test_folder_operations failed #item_cnt4.2");

				if (td.mock_serv.get_op_cnt() != op_cnt)
					throw new test_exception(tstr +
					": run_all_server_tests failed #op_cnt4");


				// After the server copy changes, the sync must pull it so the subject contains
				// testmod, with a new etag but the same href.
				td.mock_serv.modify_entry(entry_url, "mod");
				td.check_local_folder(true);

				if (folder.Items.Count != 1 ||
					td.mock_serv.get_entry_cnt() != 1)
						throw new test_exception(tstr +
						": test_folder_operations failed 12");
				if (((AppointmentItem)folder.Items.GetFirst()).Subject.
					IndexOf("testmod") == -1)
						throw new test_exception(tstr +
						": test_folder_operations failed 13");

				red = td.get_item_entry_data(
						((AppointmentItem)folder.Items.GetFirst()).EntryID);
				if (red.etag == orig_etag_2) throw new test_exception(tstr +
					": test_folder_operations failed 14");
				if (red.href != href_2) throw new test_exception(tstr +
					": test_folder_operations failed 15");

					// A second unchanged sync must leave the item's modification time, both counts
					// and the operation count as they were.
					string lmt8 = td.last_modification_time(
								folder.Items.GetFirst());
				op_cnt = td.mock_serv.get_op_cnt();

				td.check_local_folder(true);

				if (folder.Items.Count != 1)						throw
						new test_exception(tstr +
						": test_folder_operations failed #item_cnt5");
				if (td.mock_serv.get_entry_cnt() != 1) throw
					new test_exception(tstr +
					": test_folder_operations failed #item_cnt5.1");
				if (td.last_modification_time(folder.Items.GetFirst()) != lmt8)
					throw
						new test_exception(tstr +
						": test_folder_operations failed #item_cnt5.2");

				// we still have op_cnt5 operations even though the check
				// folder has changed in the remote server, because the
				// addressing is the same client-side, that doesn't
				// require a new GET
				if (td.mock_serv.get_op_cnt() != op_cnt)
					throw new test_exception(tstr +
					": run_all_server_tests failed #op_cnt5");

				// test entry deletion

				td.mock_serv.delete_entry(entry_url);

				// Deleting on the server must remove the local item on the next sync.
				td.check_local_folder(true);
				if (folder.Items.Count != 0)						throw new
							test_exception(tstr +
							": test_folder_operations failed 16");
				op_cnt = td.mock_serv.get_op_cnt();

				td.check_local_folder(true);
				if (folder.Items.Count != 0)						throw
						new test_exception(tstr +
							": test_folder_operations failed #item_cnt6");
				if (td.mock_serv.get_entry_cnt() != 0) throw
					new test_exception(tstr +
						": test_folder_operations failed #item_cnt6.1");

				if (td.mock_serv.get_op_cnt() != op_cnt)
					throw new test_exception(tstr +
						": run_all_server_tests failed #op_cnt6");

			}
			catch (test_exception e)
			{
				MessageBox.Show(e.txt, "pelbeFen Outlook DAV test");
				return;
			}

			td = null;

			// Reached only when both phases passed.
			delete_folder(folders, name);

		}

		/// <summary>
		/// The three lists form the registry of synced folders that check_all_folders and shutdown
		/// walk in the same order.
		/// </summary>
		internal ILog logger;
		private SynchronizationContext current_context;
		private idle_form_t idle_form;
		private Ribbon2 ribbon;
		private List<dav_folder<AppointmentItem>> a_folders = new List<dav_folder<AppointmentItem>>();
		private List<dav_folder<TaskItem>> t_folders = new List<dav_folder<TaskItem>>();
		private List<dav_folder<ContactItem>> c_folders = new List<dav_folder<ContactItem>>();
		/// <summary>
		/// Static count of running syncs, read by invalidate_button for the button label.
		/// </summary>
		private static int syncs_running;
		// Additional entropy for ProtectedData, so other programs of the same user can't
		// decrypt the stored passwords by accident.
		private static readonly byte[] entropy = Encoding.Unicode.GetBytes("pelbeFen Outlook DAV");

		/// <summary>
		/// Carries the failure text that test_folder_operations shows in its message box.
		/// </summary>
		private class test_exception : System.Exception
		{
			public string txt;

			public test_exception(string txt) : base(txt)
			{
				this.txt = txt;
			}
		}

		private void ThisAddIn_Startup(object sender, System.EventArgs e)
		{
			// The logger must exist before the first logger.Info call below.
			create_logger();
			string version = GetRunningVersion();
			logger.Info("pelbeFen Outlook DAV " + version + " starting");
			add_addin_info(version, "log: " + get_appdata_path() + "trace.txt");
			// Set before any sync can start, so every connection made through ServicePointManager
			// uses this callback.
			ServicePointManager.ServerCertificateValidationCallback = remote_certificate_validation_callback;
			idle_form = new idle_form_t();
			get_context();
			// The folder scan and first sync run as the idle form's action, not inside the startup
			// handler.
			idle_form.set_action(() =>
			{
				Folders roots = Application.Session.Folders;
				// GetFirst and GetNext walk the store roots; the cast yields null past the last
				// one, which ends the loop.
				for (Outlook.Folder root = roots.GetFirst() as Outlook.Folder; root != null;
					root = roots.GetNext() as Outlook.Folder)
				{
					search_folders(root.Folders);
				}
				check_all_folders(false);
			});
		}

		private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
		{
			foreach (var f in a_folders)
			{
				// Each folder is deinitialised first, then its relations are saved.
				f.deinit();
				f.save_relations();
			}
			foreach (var f in t_folders)
			{
				f.deinit();
				f.save_relations();
			}
			foreach (var f in c_folders)
			{
				f.deinit();
				f.save_relations();
			}
			logger.Info("shutdown");
		}

		/// <summary>
		/// is_manual is passed through to every folder; the self-test passes true directly.
		/// </summary>
		internal void check_all_folders(bool is_manual)
		{
			foreach (var f in a_folders)
				f.check_local_folder(is_manual);
			foreach (var f in t_folders)
				f.check_local_folder(is_manual);
			foreach (var f in c_folders)
				f.check_local_folder(is_manual);
		}

		/// <summary>
		/// Shows on the ribbon's sync button whether syncs are running.
		/// </summary>
		public void invalidate_button()
		{
			// With no ribbon this does nothing; with two syncs running the label reads "Syncing
			// (2)", with none "Sync now".
			if (ribbon != null)
				ribbon.sync_button.Label = syncs_running > 0 ? "Syncing (" + syncs_running + ")" : "Sync now";
		}

		private AppointmentItem get_first(Outlook.Folder folder)
		{
			// Returns null when the first item is not an AppointmentItem.
			return folder.Items.GetFirst() as AppointmentItem;
		}

		private void delete_folder(Folders folders, string name)
		{
			// Only the first folder with a matching name is deleted; if none matches nothing
			// happens.
			for (Outlook.Folder f = folders.GetFirst() as Outlook.Folder; f != null;
				f = folders.GetNext() as Outlook.Folder)
			{
				if (f.Name == name)
				{
					f.Delete();
					return;
				}
			}
		}

		/// <summary>
		/// The built-in self-test: text helpers, then the folder operations against the mock
		/// server for a plain and a Google CalDAV url with every server behaviour.
		/// </summary>
		public void run_all_server_tests()
		{
			logger.Info("self-test");
			// The text helper tests run first, before any folder is created.
			test_check_line_continuations();
			test_check_timezone();
			test_export_check_vcard();
			string[] urls = {
				"http://dav.example.com/caldav/test/",
				"https://apidata.googleusercontent.com/caldav/v2/test@gmail.com/events/" };
			foreach (string url in urls)
			{
				// The url is passed through xml_text before going into the config XML; the
				// password is empty and sync_ival is 0.
				string config = "<config><url>" + xml_text(url) +
					"</url><user>test</user><password></password><sync_ival>0</sync_ival></config>";
				// Each url runs all four combinations of no_etag and upload_rename, eight folder
				// test runs in all.
				foreach (bool no_etag in new[] { false, true })
					foreach (bool upload_rename in new[] { false, true })
						test_folder_operations(Application.Session.Folders,
							"pelbeFen Outlook DAV test", config, no_etag, upload_rename);
			}
			// Logged even when a folder test failed, since test_folder_operations returns after
			// showing its message instead of throwing.
			logger.Info("self-test done");
		}
	}
}
