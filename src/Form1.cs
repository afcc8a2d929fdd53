/*
 * Builds the main window and connects its buttons to a Client that the window creates and shares
 * its save folder with. Connect parses the typed address, asks the client whether that peer is up,
 * and then fills the middle list from the peer's newline-separated "name|size" lines. Download
 * queues each selected peer file with the client, using the length of any partial file already in
 * the save folder as the resume offset. SetFolder creates the folder, passes it to the client and
 * relists its files, so the client must exist before SetFolder first runs.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace FileXpress
{
    // The main window: the save folder's files, a peer's files and the download queue
    public class Form1 : Form
    {
        public ListView listView1 = NewList("Name", "Size");
        public ListView listView2 = NewList("Name", "Size");
        public ListView listView4 = NewList("Name", "IP", "Size", "Downloaded");
        /// <summary>
        /// The tests expect a finished download to leave the bar at this maximum.
        /// </summary>
        public ProgressBar progressBar1 = new ProgressBar { Dock = DockStyle.Bottom, Maximum = 1000 };
        public TextBox textBox1 = new TextBox { Text = "127.0.0.1" };
        public TextBox textBox2 = new TextBox { Width = 250 };
        public Button button1 = new Button { Text = "Connect" };
        public Button button2 = new Button { Text = "Download" };
        public Button button3 = new Button { Text = "Remove" };
        public Button button4 = new Button { Text = "Set" };
        public Client client;
        private String savePath;
        /// <summary>
        /// Set by Connect before the status check, so Download targets the last parsed address even
        /// when that check failed.
        /// </summary>
        private IPAddress peer;

        public Form1(String savePath)
        {
            Text = "FileXpress";
            Size = new System.Drawing.Size(900, 500);
            TableLayoutPanel lists = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3 };
            for (int i = 0; i < 3; i++)
                lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
            lists.Controls.AddRange(new Control[] { listView1, listView2, listView4 });
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(new Control[] { new Label { Text = "Peer IP", AutoSize = true }, textBox1, button1, button2, button3,
                new Label { Text = "Save folder", AutoSize = true }, textBox2, button4 });
            // Added first, the list panel is docked last and fills what the bars leave
            Controls.AddRange(new Control[] { lists, bar, progressBar1 });

            button1.Click += Connect;
            button2.Click += Download;
            // Only the first selected row is removed, and its row index is passed as the queue
            // position; with nothing selected the click does nothing.
            button3.Click += delegate
            {
                if (listView4.SelectedIndices.Count > 0)
                    client.RemoveDownload(listView4.SelectedIndices[0]);
            };
            button4.Click += delegate { SetFolder(textBox2.Text); };
            FormClosed += delegate { client.StopDownloading(); };

            // The parameter shadows the field; the field gets its value only inside SetFolder,
            // which has to follow the client's construction because it calls client.SetSavePath.
            textBox2.Text = savePath;
            client = new Client(this, savePath);
            SetFolder(savePath);
        }

        private static ListView NewList(params String[] columns)
        {
            ListView list = new ListView { View = View.Details, Dock = DockStyle.Fill, FullRowSelect = true };
            foreach (String column in columns)
                list.Columns.Add(column, 280 / columns.Length);
            return list;
        }

        private void SetFolder(String path)
        {
            // Creates any missing parent folders and does nothing if the folder exists, so the
            // GetFiles call in ListViewSetup cannot hit a missing directory.
            Directory.CreateDirectory(path);
            savePath = path;
            client.SetSavePath(path);
            ListViewSetup(listView1);
        }

        // Fills the list with the save folder's files (name, size)
        public void ListViewSetup(ListView list)
        {
            // Suspends redrawing while the whole list is replaced, so the rows do not flicker.
            list.BeginUpdate();
            list.Items.Clear();
            foreach (FileInfo file in new DirectoryInfo(savePath).GetFiles())
                list.Items.Add(new ListViewItem(new String[] { file.Name, file.Length.ToString() }));
            list.EndUpdate();
        }

        // Checks the peer, then lists its "name|size" lines
        private void Connect(object sender, EventArgs e)
        {
            IPAddress ip;
            if (!IPAddress.TryParse(textBox1.Text, out ip))
            {
                MessageBox.Show(this, "\"" + textBox1.Text + "\" is not an IP address.", "Connect");
                return;
            }
            // Cleared before the status check, so a failed connect leaves the list empty rather
            // than showing the previous peer's files.
            listView2.Items.Clear();
            peer = ip;
            if (!client.CheckServerStatus(ip))
            {
                MessageBox.Show(this, "The peer " + ip + " is not running.", "Connect");
                return;
            }
            listView2.BeginUpdate();
            // RemoveEmptyEntries drops the empty piece after the trailing newline; "a.bin|3000000"
            // becomes a row with name a.bin and size 3000000.
            foreach (String line in client.DownloadFileList(ip).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                listView2.Items.Add(new ListViewItem(line.Split('|')));
            listView2.EndUpdate();
        }

        // Queues the selected peer files; a partial "(IP)name.fX" resumes from its length
        private void Download(object sender, EventArgs e)
        {
            foreach (ListViewItem item in listView2.SelectedItems)
            {
                FileInfo part = new FileInfo(Path.Combine(savePath, "(" + peer + ")" + item.Text + ".fX"));
                client.AddDownload(item.Text, peer, item.SubItems[1].Text, part.Exists ? part.Length.ToString() : "0");
            }
        }
    }
}
