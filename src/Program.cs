/*
 * Forces TLS 1.2 for outgoing .NET network connections before any request is made, then runs the
 * main form on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace Peldevik.RfidProgrammer
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MainForm());
        }
    }
}
