// Stand-in for the car-PC front end's SDK controls (namespaces centrafuse.Plugins.CFControls and
// CFControlsExtender.Listview), with only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using CFControlsExtender.Listview;

namespace centrafuse.Plugins.CFControls
{
    public class CFPanel : Panel
    {
    }

    public class CFListViewItem
    {
    }

    /// <summary>
    /// A list bound to DataBinding: one row a line (the station or genre name), SelectedItems
    /// highlighted; a tap moves the binding to that row and raises LinkedItemClick with its index.
    /// </summary>
    public class CFAdvancedList : Panel
    {
        private ListBox rows = new ListBox();
        public string TemplateFile;
        public BindingSource DataBinding;
        public List<int> SelectedItems = new List<int>();
        public event EventHandler<LinkedItemArgs> LinkedItemClick;

        public CFAdvancedList()
        {
            rows.Dock = DockStyle.Fill;
            rows.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 14);
            rows.MouseClick += new MouseEventHandler(rows_MouseClick);
            Controls.Add(rows);
        }

        public new void Refresh()
        {
            rows.Items.Clear();
            foreach (DataRowView row in DataBinding.List)
                rows.Items.Add(row[row.Row.Table.Columns.Contains("StationName") ? "StationName" : "GenreName"]);
            foreach (int item in SelectedItems)
                if (item < rows.Items.Count)
                    rows.SetSelected(item, true);
            base.Refresh();
        }

        public void PageUp()
        {
            rows.TopIndex = Math.Max(0, rows.TopIndex - PageSize);
        }

        public void PageDown()
        {
            rows.TopIndex = Math.Min(rows.Items.Count - 1, rows.TopIndex + PageSize);
        }

        private int PageSize
        {
            get { return Math.Max(1, rows.ClientSize.Height / rows.ItemHeight); }
        }

        private void rows_MouseClick(object sender, MouseEventArgs e)
        {
            int index = rows.IndexFromPoint(e.Location);
            if (index < 0)
                return;
            DataBinding.Position = index;
            if (LinkedItemClick != null)
                LinkedItemClick(this, new LinkedItemArgs(index));
        }
    }
}

namespace CFControlsExtender.Listview
{
    public class LinkedItemArgs : EventArgs
    {
        public int ItemId;

        public LinkedItemArgs(int itemId)
        {
            ItemId = itemId;
        }
    }
}
