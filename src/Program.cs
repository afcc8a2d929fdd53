using System;
using System.IO;
using System.Windows.Forms;

namespace FileXpress
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Downloads are saved in a folder named Downloads beside the exe
            Application.Run(new Form1(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Downloads")));
        }
    }
}
