using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
namespace GalleVan{public static class Entry{[STAThread]public static void Main(){try{if(!File.Exists("C:\\BelvaTor\\native\\BelvaTor.Desktop.exe"))throw new FileNotFoundException("BelvaTor C:\\BelvaTor klasörüne taşındı. 24.54 kurulumunu yeniden çalıştırın.");ProcessStartInfo p=new ProcessStartInfo("C:\\BelvaTor\\native\\BelvaTor.Desktop.exe");p.UseShellExecute=true;p.WorkingDirectory=Path.GetDirectoryName("C:\\BelvaTor\\native\\BelvaTor.Desktop.exe");Process.Start(p);}catch(Exception ex){MessageBox.Show(ex.Message,"BelvaTor",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}}}
