/*
 * Shows the application's history and alert logs in two tabs, each a read-only grid sorted newest
 * first. The logs are read once, in the constructor, so entries written while the form is open do
 * not appear.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalviRio.ZalveRex.PowerGenius.Panel
{
    /// <summary>
    /// The history and alert logs of the current unit, newest first, loaded when the form is made.
    /// </summary>
    public class frmHistory : Form
    {
        public frmHistory()
        {
            // Init Form:
            this.Text = "History";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(900, 500);

            // Load Data:
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(Page("History", App.History.LoadHistory().OrderByDescending(it => it.Time).ToList()));
            tabs.TabPages.Add(Page("Alerts", App.History.LoadAlerts().OrderByDescending(it => it.Time).ToList()));
            this.Controls.Add(tabs);
        }

        /// <summary>
        /// The grid builds its columns from the public properties of T, since DataSource is a list.
        /// An empty list gives a grid with headers and no rows.
        /// </summary>
        private static TabPage Page<T>(string title, List<T> items)
        {
            var page = new TabPage(title);
            page.Controls.Add(new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
                DataSource = items
            });
            return page;
        }
    }
}
