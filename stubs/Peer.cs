// Stand-in for the peer's server, another machine's program: it serves the files of one folder
// on the loopback address only, in the wire formats of shared/JOBS.md. Start: mono Peer.exe <folder>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FileXpress.Stubs
{
    public class Peer
    {
        private String folder;
        private TcpListener[] listeners = new TcpListener[3];

        public Peer(String folder)
        {
            this.folder = folder;
            int[] ports = { 2006, 2004, 2007 };
            for (int i = 0; i < ports.Length; i++)
            {
                TcpListener listener = listeners[i] = new TcpListener(IPAddress.Loopback, ports[i]);
                listener.Start();
                new Thread(() => Serve(listener)) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            foreach (TcpListener listener in listeners)
                listener.Stop();
        }

        private void Serve(TcpListener listener)
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; } // Stop ends the listener
                try { Answer(port, client.GetStream()); }
                catch (Exception) { } // a bad request, or the client went away
                client.Close();
            }
        }

        private void Answer(int port, NetworkStream stream)
        {
            byte[] b;
            if (port == 2004)
            {
                // One "name|size" line a file, in one write
                StringBuilder list = new StringBuilder();
                foreach (FileInfo file in new DirectoryInfo(folder).GetFiles())
                    list.Append(file.Name + "|" + file.Length + "\n");
                b = Encoding.UTF8.GetBytes(list.ToString());
                stream.Write(b, 0, b.Length);
            }
            else if (port == 2007)
            {
                // "name|sourceSize|localSize": the file from offset localSize to its end
                b = new byte[4096];
                String[] request = Encoding.UTF8.GetString(b, 0, stream.Read(b, 0, b.Length)).Split('|');
                using (FileStream file = File.OpenRead(Path.Combine(folder, Path.GetFileName(request[0]))))
                {
                    file.Seek(long.Parse(request[2]), SeekOrigin.Begin);
                    file.CopyTo(stream);
                }
            }
        }

        public static void Main(String[] args)
        {
            new Peer(args[0]);
            Console.WriteLine("Serving " + args[0] + " on 127.0.0.1, ports 2004, 2006 and 2007");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
