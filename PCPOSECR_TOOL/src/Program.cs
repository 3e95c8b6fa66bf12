/*
 * Entry point of the register tool: runs the main form on a single-threaded apartment thread.
 */
using System;
using System.Windows.Forms;

namespace PCPOSECR_TOOL
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Form1());
        }
    }
}
