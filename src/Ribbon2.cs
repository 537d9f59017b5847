/*
 * Gives a ribbon of three buttons (sync, settings and self-test) whose click handlers each pass
 * the work to the add-in instance in Globals.ThisAddIn. Each handler catches any exception and
 * writes it to the add-in's logger, so no error leaves a ribbon event. A static helper builds the
 * path of a folder's XML config file from the add-in's application-data path and the folder's
 * EntryID.
 */
using System;
using Microsoft.Office.Tools.Ribbon;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace outlook_dav
{
    public partial class Ribbon2 : RibbonBase
    {
        internal RibbonButton sync_button;
        internal RibbonButton settings_button;
        internal RibbonButton test_button;

        public Ribbon2()
        {
            // Buttons go into Items in this order, which is the order a host that walks Items
            // shows them.
            sync_button = new RibbonButton();
            sync_button.Label = "Sync now";
            sync_button.Click += new RibbonControlEventHandler(sync_button_Click);
            Items.Add(sync_button);
            settings_button = new RibbonButton();
            settings_button.Label = "Settings";
            settings_button.Click += new RibbonControlEventHandler(settings_button_Click);
            Items.Add(settings_button);
            test_button = new RibbonButton();
            test_button.Label = "Self-test";
            test_button.Click += new RibbonControlEventHandler(test_button_Click);
            Items.Add(test_button);
        }

        public static string get_config_filename(Outlook.Folder folder)
        {
            // The path is get_appdata_path() followed directly by the folder's EntryID and .xml,
            // with no separator added here, so each store folder has its own config file.
            return ThisAddIn.get_appdata_path() + folder.EntryID + ".xml";
        }

        private static void log_exception(string where, Exception ex)
        {
            // The log entry holds the where tag with the exception message, then the exception's
            // Source and stack trace, each on its own line.
            Globals.ThisAddIn.logger.Error(where + " exception: " + ThisAddIn.get_exception_msg(ex) +
                "\nsrc: " + ex.Source + "\nstack: " + ex.StackTrace);
        }

        private void sync_button_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                Globals.ThisAddIn.check_all_folders(true);
            }
            catch (Exception ex)
            {
                log_exception("sync_button", ex);
            }
        }

        private void settings_button_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                // Settings open for the explorer's current folder; if that is not an
                // Outlook.Folder, the as cast gives null, reading EntryID throws, and the catch
                // below logs it.
                Outlook.Folder folder = Globals.ThisAddIn.Application.ActiveExplorer().CurrentFolder as Outlook.Folder;
                Globals.ThisAddIn.start_config(folder.EntryID);
            }
            catch (Exception ex)
            {
                log_exception("settings_button", ex);
            }
        }

        private void test_button_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                Globals.ThisAddIn.run_all_server_tests();
            }
            catch (Exception ex)
            {
                log_exception("test_button", ex);
            }
        }
    }
}
