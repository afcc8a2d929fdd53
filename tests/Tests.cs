using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using FileXpress;
using FileXpress.Stubs;
using Xunit;

// One class: the tests share the peer's fixed ports, so they run one at a time. The download
// thread changes the window's lists through the window's messages, which a waiting test runs.
public class Tests : IDisposable
{
    private String source = NewFolder(), save = NewFolder();
    private Peer peer;
    private Form1 form;

    private static String NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    }

    private static byte[] Bytes(int n)
    {
        // Byte i is i*7 truncated, so index 37 gives 259, stored as 3; the pattern repeats every
        // 256 bytes.
        return Enumerable.Range(0, n).Select(i => (byte)(i * 7)).ToArray();
    }

    private Form1 Open(String folder)
    {
        form = new Form1(folder);
        // PerformClick clicks only a button that can be selected, which needs the window to be
        // shown.
        form.Show();
        return form;
    }

    private static String[] Rows(ListView list)
    {
        // Rows are sorted, so the order in which files were listed does not matter.
        return list.Items.Cast<ListViewItem>().Select(item => String.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).OrderBy(s => s).ToArray();
    }

    // The peer shares a.bin (3 MB, more than one read) and b.txt; Connect lists them
    private void Connect()
    {
        File.WriteAllBytes(Path.Combine(source, "a.bin"), Bytes(3000000));
        File.WriteAllText(Path.Combine(source, "b.txt"), "hello");
        peer = new Peer(source);
        // Connect runs synchronously, so listView2 is filled when the click returns.
        Open(save).button1.PerformClick();
    }

    private void Download(String name)
    {
        foreach (ListViewItem item in form.listView2.Items)
            item.Selected = item.Text == name;
        form.button2.PerformClick();
    }

    // Runs the window's messages until done, for 20 s at most
    private static void Until(Func<bool> done)
    {
        // 2000 rounds of 10 ms give 20 s; on timeout it just returns and the next assertion fails.
        for (int i = 0; i < 2000 && !done(); i++)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    // Waits for the file's final name; the download thread then lists the folder and pauses 3 s
    private void WaitForFile(String folder, String name)
    {
        Until(() => File.Exists(Path.Combine(folder, "(127.0.0.1)" + name)));
        DateTime end = DateTime.Now.AddSeconds(0.5);
        // Pumps messages for another half second, so the list updates posted after the rename are
        // applied.
        Until(() => DateTime.Now > end);
    }

    public void Dispose()
    {
        if (form != null)
        {
            form.client.StopDownloading();
            form.Dispose();
        }
        // Stopping the listeners frees the fixed ports for the next test.
        if (peer != null)
            peer.Stop();
    }

    [Fact]
    public void StartListsTheSaveFolder()
    {
        File.WriteAllText(Path.Combine(save, "one.txt"), "1");
        File.WriteAllText(Path.Combine(save, "two.txt"), "22");
        Assert.Equal(new[] { "one.txt|1", "two.txt|2" }, Rows(Open(save).listView1));
    }

    [Fact]
    public void CheckTellsARunningPeerFromNone()
    {
        // No peer is listening yet, so the check must fail; starting one must make it pass.
        Assert.False(Open(save).client.CheckServerStatus(IPAddress.Loopback));
        peer = new Peer(source);
        Assert.True(form.client.CheckServerStatus(IPAddress.Loopback));
    }

    [Fact]
    public void ConnectListsThePeersFilesWithTheirSizes()
    {
        Connect();
        Assert.Equal(new[] { "a.bin|3000000", "b.txt|5" }, Rows(form.listView2));
    }

    [Fact]
    public void ConnectListsALongListWhole()
    {
        // About 1000 lines of over 200 bytes each make a list of roughly 206 KB, which needs many
        // reads; 1002 counts the two files that Connect adds.
        for (int i = 0; i < 1000; i++)
            File.WriteAllText(Path.Combine(source, i + new String('x', 200)), "");
        Connect();
        Assert.Equal(1002, form.listView2.Items.Count);
    }

    [Fact]
    public void QueueKeepsOneRowANameAndIpAndRemoveTakesTheRow()
    {
        Client client = Open(save).client;
        // Stopped first so the rows stay as queued.
        client.StopDownloading();
        client.AddDownload("a", IPAddress.Loopback, "5", "0");
        client.AddDownload("a", IPAddress.Loopback, "5", "0");
        client.AddDownload("a", IPAddress.Parse("127.0.0.2"), "5", "0");
        client.AddDownload("b", IPAddress.Loopback, "7", "2");
        Assert.Equal(new[] { "a|127.0.0.1|5|0", "a|127.0.0.2|5|0", "b|127.0.0.1|7|2" }, Rows(form.listView4));
        Assert.Equal(new[] { "a", "a", "b" }, client.GetDownloadList().Cast<String>());
        // Items keeps insertion order, so row 1 is a from 127.0.0.2.
        form.listView4.Items[1].Selected = true;
        form.button3.PerformClick();
        Assert.Equal(new[] { "a|127.0.0.1|5|0", "b|127.0.0.1|7|2" }, Rows(form.listView4));
        Assert.Equal(new[] { "a", "b" }, client.GetDownloadList().Cast<String>());
    }

    [Fact]
    public void DownloadFetchesEachRowAndListsTheFiles()
    {
        Connect();
        Download("a.bin");
        WaitForFile(save, "a.bin");
        Assert.Equal(1000, form.progressBar1.Value);
        Download("b.txt");
        WaitForFile(save, "b.txt");
        foreach (String name in new[] { "a.bin", "b.txt" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(source, name)), File.ReadAllBytes(Path.Combine(save, "(127.0.0.1)" + name)));
        Assert.Empty(form.listView4.Items);
        Assert.Equal(new[] { "(127.0.0.1)a.bin|3000000", "(127.0.0.1)b.txt|5" }, Rows(form.listView1));
    }

    // A file that shrank on the peer since it was listed stays queued at what arrived
    [Fact]
    public void DownloadGoesOnAfterAShortFileAndFetchesAnEmptyOne()
    {
        Connect();
        File.WriteAllText(Path.Combine(source, "b.txt"), "hi");
        File.WriteAllText(Path.Combine(source, "e"), "");
        Download("b.txt");
        // Queued directly because e was created after the list was fetched.
        form.client.AddDownload("e", IPAddress.Loopback, "0", "0");
        WaitForFile(save, "e");
        Assert.Equal(new[] { "b.txt|127.0.0.1|5|2" }, Rows(form.listView4));
    }

    // Removing the row in transfer, here from a peer that sends its file byte by byte
    [Fact]
    public void RemovingTheRowInTransferKeepsTheNextQueued()
    {
        // The test serves only the file port itself, with no Peer running.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 2007);
        listener.Start();
        Client client = Open(save).client;
        client.AddDownload("y", IPAddress.Loopback, "2", "0");
        client.AddDownload("z", IPAddress.Loopback, "1", "0");
        Until(listener.Pending);
        using (NetworkStream stream = listener.AcceptTcpClient().GetStream())
        {
            // Reads the request, sends one byte and waits until row 0 reports it.
            stream.Read(new byte[100], 0, 100);
            stream.WriteByte(1);
            Until(() => form.listView4.Items[0].SubItems[3].Text == "1");
            form.listView4.Items[0].Selected = true;
            form.button3.PerformClick();
            stream.WriteByte(2);
        }
        // With the port closed, z's fetch is expected to fail and leave its row at 0.
        listener.Stop();
        WaitForFile(save, "y");
        Assert.Equal(new[] { "z|127.0.0.1|1|0" }, Rows(form.listView4));
    }

    [Fact]
    public void DownloadResumesAPartialFile()
    {
        // 1234567 is not a multiple of 256, so resuming at the wrong offset would break the byte
        // comparison.
        File.WriteAllBytes(Path.Combine(save, "(127.0.0.1)a.bin.fX"), Bytes(1234567));
        Connect();
        Download("a.bin");
        WaitForFile(save, "a.bin");
        Assert.Equal(Bytes(3000000), File.ReadAllBytes(Path.Combine(save, "(127.0.0.1)a.bin")));
    }

    [Fact]
    public void DownloadLandsInTheNewSaveFolderCreatedWhenMissing()
    {
        Connect();
        // The folder does not exist yet; Set creates it and lists it empty.
        String other = Path.Combine(save, "missing");
        form.textBox2.Text = other;
        form.button4.PerformClick();
        Assert.Empty(form.listView1.Items);
        Download("a.bin");
        WaitForFile(other, "a.bin");
        Assert.Equal(new[] { "(127.0.0.1)a.bin|3000000" }, Rows(form.listView1));
    }

    [Fact]
    public void ClosingTheWindowStopsTheDownloads()
    {
        Connect();
        // FormClosed stops the client, so the download queued afterwards must not write any file,
        // not even a partial.
        form.Close();
        form.client.AddDownload("b.txt", IPAddress.Loopback, "5", "0");
        Thread.Sleep(1000);
        Assert.Empty(Directory.GetFiles(save));
    }
}
