/*
 * Downloads files from peers over TCP and keeps the queue in the form's download list, with a
 * separate list of names in the same order. AddDownload adds rows on the caller's thread. A
 * background thread walks the rows again and again: it connects to each peer, sends the file name
 * and both sizes, appends what it receives to a '.fX' partial file, and updates the row's local
 * size and the progress bar on the window's thread. When a file is complete, the thread removes
 * its row and renames the file. Helper methods fetch a peer's file list and check whether a peer
 * is online, each on its own port.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Windows.Forms;

namespace FileXpress
{
    public class Client
    {
        /// <summary>
        /// Owner of the ListViews and progress bar; the download thread changes them only through
        /// form.Invoke.
        /// </summary>
        private Form1 form;
        private Thread request;
        /// <summary>
        /// File names in the same order as listView4's rows, so one index removes from both.
        /// </summary>
        private ArrayList dlQ;
        /// <summary>
        /// Read each time GetLocalPath builds a path, so a change also affects the rename of a file
        /// already being written.
        /// </summary>
        private String dirPath;
        /// <summary>
        /// Checked only at the top of each pass over the list.
        /// </summary>
        private bool running = true;

        // Constructor
        public Client(Form1 f, String savePath)
        {
            this.form = f; 
            this.dirPath = savePath;

            dlQ = new ArrayList();

            // Launch download thread
            request = new Thread(DownloadFile);
            // Background, so the thread does not keep the process alive after the window closes.
            request.IsBackground = true;
            request.Start();
        }

        public void SetSavePath(String savePath)
        {
            this.dirPath = savePath;
        }

        /* Add a file to the download queue */
        public void AddDownload(String fileName, IPAddress remoteIP, String sourceSize,
            String localSize)
        {
            // A row counts as a duplicate only if both the name and the IP match. The same name
            // from another peer is allowed, since each saved file is prefixed with its IP.
            bool same = false;
            for (int i = 0; i < form.listView4.Items.Count; i++)
            {
                string tempName = form.listView4.Items[i].Text;
                if (tempName == fileName)
                {
                    IPAddress tempIP = IPAddress.Parse(form.listView4.Items[i].SubItems[1].Text);
                    if (tempIP.Equals(remoteIP))
                    {
                        same = true;
                        break;
                    }
                }
            }

            if(!same)
            {
                form.listView4.BeginUpdate();
                // Columns are name, IP, source size and local size. DownloadFile reads them back
                // by these indexes, so the row is added whole.
                form.listView4.Items.Add(new ListViewItem(new String[] { fileName, remoteIP.ToString(), sourceSize, localSize }));
                // Added after the row so that dlQ stays index-aligned with listView4.
                dlQ.Add(fileName);
                form.listView4.EndUpdate();
            }
        }

        // Removes an item from the ListView
        public void RemoveDownload(int i)
        {
            // Update ListView
            form.listView4.BeginUpdate();
            form.listView4.Items.RemoveAt(i);
            // Same index as the row, which relies on AddDownload having added both together.
            dlQ.RemoveAt(i);
            form.listView4.EndUpdate();
        }

        /// <summary>
        /// Loops over the rows for as long as running is true. Any error breaks out of the for
        /// loop, so the next pass starts again from the first row.
        /// </summary>
        private void DownloadFile()
        {
            long tempSize = 0;
            while(running)
            {
                for (int i = 0; i < form.listView4.Items.Count; i++)
                {
                    // The row is taken on the window's thread and kept, so rows that the user adds
                    // or removes meanwhile neither move it nor get its updates
                    ListViewItem row = null;
                    form.Invoke((MethodInvoker)delegate { if (i < form.listView4.Items.Count) row = form.listView4.Items[i]; });
                    // A null row means the index ran past a list that shrank, so the pass ends.
                    if (row == null)
                        break;

                    // Get IP from downloads tab
                    string fileName = row.Text;
                    string IPString = row.SubItems[1].Text;
                    string sourceSize = row.SubItems[2].Text;
                    string localSize = row.SubItems[3].Text;

                    // Initialize TCP where In(listening) - Out(connect)
                    TcpClient dl = null;
                    NetworkStream stream = null;
                    try
                    {
                        dl = new TcpClient();
                        // Downloads are served on port 2007.
                        dl.Connect(IPString, 2007);
                        stream = dl.GetStream();
                    }
                    catch (Exception e)
                    {
                        // The loop pauses and then retries from the first row, so an offline peer
                        // is tried again about every 3 s.
                        MessageBox.Show(form, e.ToString(), "Download Initialization Error");
                        if (dl != null)
                            dl.Close();
                        // Pause 3 s, as after each file
                        request.Join(3000);
                        break;
                    }

                    // Per request, writes to '(IP)fileName.fX' in the save directory
                    // Renamed to '(IP)fileName' on download complete

                    // Send request to server
                    byte[] b;
                    try
                    {
                        // Request format is 'name|sourceSize|localSize' in UTF-8. localSize tells
                        // the peer how many bytes are already on disk.
                        b = Encoding.UTF8.GetBytes(fileName + "|" + sourceSize + "|" + localSize);
                        stream.Write(b, 0, b.Length);
                        stream.Flush();
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(form, e.ToString(), "Download Sending Request Error");
                        stream.Close();
                        break;
                    }

                    // Write to file until fileSize reached
                    FileStream writeF = null;
                    try
                    {
                        // Append to/Create file
                        writeF = new FileStream(GetLocalPath(IPString, fileName + ".fX"), FileMode.Append, FileAccess.Write);

                        // Handle Writing
                        b = new byte[1048576];
                        int read = 0;

                        // Starting from the local size is what makes a resume work: with
                        // FileMode.Append, new bytes land after the ones already saved. For
                        // example, 2000000 saved out of 5000000 means three more 1 MB reads reach
                        // the end.
                        tempSize = long.Parse(localSize);

                        // Read 1 MB
                        do
                        {
                            // Read returns 0 once the peer closes the connection. This ends the
                            // loop even if the file is still short.
                            read = stream.Read(b, 0, b.Length);
                            stream.Flush();

                            tempSize += read;

                            // Write 
                            writeF.Write(b, 0, read);
                            writeF.Flush();

                            // Worked example: if Maximum is 100, sourceSize is 5000000 and
                            // tempSize is 2500000, the bar is set to 50. From sourceSize onward it
                            // is pinned at Maximum.
                            form.Invoke((MethodInvoker)delegate
                            {
                                // Update size on list
                                row.SubItems[3].Text = tempSize.ToString();

                                // Update progress bar
                                form.progressBar1.Value = tempSize >= long.Parse(sourceSize) ? form.progressBar1.Maximum : (int)(form.progressBar1.Maximum * tempSize / double.Parse(sourceSize));
                            });
                        }
                        while (read > 0 && tempSize < long.Parse(sourceSize));
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(form, e.ToString(), "Download File Error");
                        if (writeF != null)
                            writeF.Close();
                        stream.Close();
                        break;
                    }
                    writeF.Close();

                    try
                    {
                        /* Determine whether file downloaded successfully -> 
                         * Rename
                         */
                        if (tempSize >= long.Parse(sourceSize))
                        {
                            // Remove from list
                            form.Invoke((MethodInvoker)delegate
                            {
                                // unless the user removed the row meanwhile
                                if (row.Index >= 0)
                                    RemoveDownload(row.Index);
                            });
                            // Removing the row shifts the next one into index i, so i is stepped
                            // back to visit it.
                            i--;

                            string oldName = GetLocalPath(IPString, fileName + ".fX");

                            // Rename/Move to destination path
                            string newName = GetLocalPath(IPString, fileName);
                            // File.Move throws if '(IP)fileName' already exists, and that lands in
                            // the catch below.
                            File.Move(oldName, newName);
                        }

                        // Close Stream
                        stream.Close();
                        // Asks the form to set up listView1 again on the window's thread after
                        // each file.
                        form.Invoke((MethodInvoker)delegate { form.ListViewSetup(form.listView1); });
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(form, e.ToString(), "Download Finish Error");
                        stream.Close();
                    }
                    // Joining its own thread can never succeed, so this simply waits 3 s before
                    // the next row.
                    request.Join(3000);
                }
            }
        }

        // Builds the local path '(IP)name' in the save directory, kept inside that directory
        private String GetLocalPath(String IPString, String name)
        {
            // The trailing separator stops a sibling directory such as 'dir2' from passing as a
            // prefix of 'dir'.
            string basePath = Path.GetFullPath(dirPath + "/");
            string fullPath = Path.GetFullPath(dirPath + "/(" + IPString + ")" + name);
            // Example: the name '/../../x' resolves to 'dir/../x', which is outside the save
            // directory, so it is rejected. The IOException is then caught by whichever try in
            // DownloadFile made the call.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Invalid file name: " + name);
            return fullPath;
        }

        // Requests the file list from a remote IP
        public String DownloadFileList(IPAddress remoteIP)
        {
            String fileList = "";

            /* Receive response from server */
            IPEndPoint remoteep = new IPEndPoint(remoteIP, 2004);
            TcpClient dl = new TcpClient();
            try
            {
                dl.Connect(remoteep);
                NetworkStream stream = dl.GetStream();
                int read = 0;
                int total = 0;
                // With a 1 MB buffer, once it is full the next Read asks for 0 bytes and returns
                // 0, which ends the loop.
                byte[] b = new byte[1048576];
                // The server writes the whole list and closes, so reads go on until the end, up to
                // 1 MB.
                while ((read = stream.Read(b, total, b.Length - total)) > 0)
                    total += read;
                // On any failure the caller gets the empty string.
                fileList += Encoding.UTF8.GetString(b, 0, total);

                stream.Close();
                dl.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(form, e.ToString(), "Download File List Error");
                dl.Close();
            }

            return fileList;
        }

        public bool CheckServerStatus(IPAddress remoteIP)
        {
            bool online = false;

            // Port 2006 is used only as a liveness probe. No data is exchanged.
            IPEndPoint remoteep = new IPEndPoint(remoteIP, 2006);
            TcpClient dl = new TcpClient();
            try
            {
                dl.Connect(remoteep);
                dl.Close();
                // Reached only if Connect succeeds. Any exception leaves the result false.
                online = true;
            }
            catch { dl.Close(); }

            return online;
        }

        public void StopDownloading()
        {
            // Cleared first, so that if Abort fails the loop still stops at the next pass.
            running = false;
            try
            {
                if (request != null)
                    request.Abort();
            }
            catch(Exception e)
            {
                MessageBox.Show(form, e.ToString(), "Stop Downloading Error");
            }
        }

        public ArrayList GetDownloadList()
        {
            // Returns the live list itself. Callers see, and can change, the same names that
            // RemoveDownload keeps aligned with the rows.
            return dlQ;
        }
    }
}
