// The host's part, done here as Outlook and the add-in's installer would do it: opens the
// stand-in Outlook on a store folder, registers the add-in, loads ThisAddIn and shows the
// ribbon's buttons with a choice of the explorer's current folder.
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace outlook_dav_example
{
    public static class host
    {
        /// <summary>
        /// Opens the store in dir; a new store gets Inbox, Calendar, Tasks and Contacts.
        /// </summary>
        public static Outlook.Application open_store(string dir)
        {
            // The Application is created on the store directory, and the first folder of its
            // session serves as the store's root.
            var app = new Outlook.Application(dir);
            Outlook.Folder root = app.Session.Folders.GetFirst();
            // Default folders are added only when the root is empty, so reopening an existing
            // store keeps its folders and items as they are.
            if (root.Folders.Count == 0)
            {
                root.Folders.Add("Inbox", Outlook.OlDefaultFolders.olFolderInbox);
                root.Folders.Add("Calendar", Outlook.OlDefaultFolders.olFolderCalendar);
                root.Folders.Add("Tasks", Outlook.OlDefaultFolders.olFolderTasks);
                root.Folders.Add("Contacts", Outlook.OlDefaultFolders.olFolderContacts);
            }
            return app;
        }

        /// <summary>
        /// What the installer writes: the install directory and the add-in's key.
        /// </summary>
        public static void register(string install_dir)
        {
            // Both keys use the 32-bit registry view: install_dir is written under the local
            // machine hive, while the add-in's load entry is written for the current user only.
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .CreateSubKey(@"Software\pelbeFen\Outlook_dav"))
            {
                key.SetValue("install_dir", install_dir);
            }
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32)
                .CreateSubKey(@"Software\Microsoft\Office\Outlook\Addins\outlook_dav"))
            {
                // LoadBehavior 3 is the Office value for an add-in that is loaded when the host
                // starts.
                key.SetValue("LoadBehavior", 3);
            }
        }
    }

    class host_form : Form
    {
        public host_form(Outlook.Application app, RibbonBase[] ribbons)
        {
            Text = "pelbeFen Outlook DAV - stand-in Outlook";
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Controls.Add(panel);
            foreach (RibbonBase ribbon in ribbons)
            {
                // Each ribbon button gets a form button, and a click on it is passed on to the
                // ribbon button through PerformClick.
                foreach (RibbonButton rb in ribbon.Items)
                {
                    var b = new Button { Text = rb.Label, AutoSize = true };
                    b.Click += (sender, e) => rb.PerformClick();
                    // the add-in changes labels, e.g. while syncs run
                    var t = new Timer { Interval = 300, Enabled = true };
                    t.Tick += (sender, e) => { b.Text = rb.Label; b.Enabled = rb.Enabled; };
                    panel.Controls.Add(b);
                }
            }
            var folders = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
            // children is one Folders collection, and the list fill here and every selection below
            // share its GetFirst/GetNext cursor; each loop restarts that cursor with GetFirst.
            Outlook.Folders children = app.Session.Folders.GetFirst().Folders;
            for (Outlook.Folder f = children.GetFirst(); f != null; f = children.GetNext())
                folders.Items.Add(f.Name);
            folders.SelectedIndexChanged += (sender, e) =>
            {
                for (Outlook.Folder f = children.GetFirst(); f != null; f = children.GetNext())
                {
                    // Folders are matched by name, so if two folders share a name, the later one
                    // in the loop ends up current.
                    if (f.Name == (string)folders.SelectedItem)
                        app.ActiveExplorer().CurrentFolder = f;
                }
            };
            panel.Controls.Add(new Label { Text = "Current folder:", AutoSize = true });
            panel.Controls.Add(folders);
            // Setting SelectedIndex raises SelectedIndexChanged, so the explorer is on the first
            // listed folder before the form is shown.
            if (folders.Items.Count > 0)
                folders.SelectedIndex = 0;
            Width = 600;
            Height = 150;
        }
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // With no argument, the store lives under outlook_dav_store in the user's local
            // application data folder.
            string dir = args.Length > 0 ? args[0] :
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "outlook_dav_store");
            Outlook.Application app = host.open_store(dir);
            // The install directory recorded for the add-in is the directory this executable runs
            // from.
            host.register(AppDomain.CurrentDomain.BaseDirectory);
            var addin = new outlook_dav.ThisAddIn();
            // load_addin gets the opened Application and returns the ribbons the form mirrors;
            // unload_addin runs only after Run returns, when the form has been closed.
            RibbonBase[] ribbons = addin.load_addin(app);
            Application.Run(new host_form(app, ribbons));
            addin.unload_addin();
        }
    }
}
