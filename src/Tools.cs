/*
 * Static helpers for the updater. They convert between dotted file versions and a packed integer,
 * download through one shared WebClient, run external programs and wait for their exit codes,
 * unpack ZIP archives, and delete or rename files. DownloadFile raises OnDownloadStarted with the
 * shared client before it blocks on DownloadFileSync, so a listener can watch that client while
 * the download runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ComponentModel;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Diagnostics;
using System.Windows;

internal class Tools
{
    public delegate void DownloadEventHandler(object sender, EventArgs e);

    /// <summary>
    /// Raised only by DownloadFile, with the shared WC as sender and null arguments. It is invoked
    /// without a null check, so a handler must be attached before the first DownloadFile call.
    /// </summary>
    public static event DownloadEventHandler OnDownloadStarted;

    /// <summary>
    /// Packs the four parts into two decimal digits each. Every part is assumed to stay below 100,
    /// since a larger one spills into the next two-digit slot.
    /// </summary>
    public static int ReadFileVersion(string pfad) // 6.5.3.1 -> Rückgabewert 6050301
    {
        FileVersionInfo v = FileVersionInfo.GetVersionInfo(pfad);
        return v.FilePrivatePart + v.FileBuildPart * 100 + v.FileMinorPart * 10000 + v.FileMajorPart * 1000000;
    }

    /// <summary>
    /// Unpacks two digits per part by division and modulo, so a round trip with ReadFileVersion
    /// holds only for parts 0 to 99.
    /// </summary>
    public static string CreateVersionString(int V) // 6050301 -> Rückgabewert: 6.5.3.1
    {
        return ((V / 1000000) % 100).ToString() + "." + ((V / 10000) % 100).ToString() + "." + ((V / 100) % 100).ToString() + "." + (V % 100).ToString();
    }

    public static int CreateVersionInt(string V) // 6.5.3.1 -> Rückgabewert 6050301
    {
        int ver = 0;
        while (V.Contains("."))
        {
            string top = V.Substring(0, V.IndexOf('.'));
            V = V.Substring(V.IndexOf('.') + 1);
            ver = ver * 100 + Convert.ToInt32(top);
        }
        return ver * 100 + Convert.ToInt32(V);
    }

    public class WebClient : System.Net.WebClient
    {
        private bool Success = true;
        private volatile bool Finished;
        protected override void OnDownloadFileCompleted(AsyncCompletedEventArgs e)
        {
            Success = !e.Cancelled && e.Error == null;
            Finished = true;
        }

        /// <summary>
        /// Starts the asynchronous download, so the client's async events such as
        /// DownloadProgressChanged are raised. It then polls every 100 ms until the completion
        /// override sets Finished; a failed or cancelled download ends as a WebException without
        /// further details.
        /// </summary>
        public void DownloadFileSync(string url, string fileName)
        {
            Success = false;
            Finished = false;

            DownloadFileAsync(new Uri(url), fileName);

            while (!Finished)
            {
                System.Threading.Thread.Sleep(100);
            }

            if (!Success)
            {
                throw new WebException();
            }
        }
    }

    /// <summary>
    /// One client is shared by both download helpers; a WebClient runs one operation at a time, so
    /// their calls must not overlap.
    /// </summary>
    public static WebClient WC = new WebClient();

    public static void DownloadFileStartup(string Address, string Filename)
    {
        WC.DownloadFile(Address, Filename);
    }

    public static void DownloadFile(string Address, string Filename)
    {
        OnDownloadStarted(WC, null);
        WC.DownloadFileSync(Address, Filename);
    }

    /// <summary>
    /// Never returns: the process exits with code -1 once the message box is closed.
    /// </summary>
    public static void CriticalError(string Title, string Message)
    {
        MessageBox.Show(Message, Title, MessageBoxButton.OK);
        System.Environment.Exit(-1);
    }

    public static void Execute(string Filename)
    {
        new System.Diagnostics.Process { StartInfo = { FileName = Filename } }.Start();
    }

    public static bool ExecuteFileAndWait(string Filename)
    {
        System.Diagnostics.Process proc = new System.Diagnostics.Process();
        proc.StartInfo.FileName = Filename;
        // When the path has a backslash, the file's own folder becomes the working directory, e.g.
        // C:\Zusi\0.upd runs in C:\Zusi; a bare name keeps the current directory.
        if (Filename.Contains('\\'))
        {
            proc.StartInfo.WorkingDirectory = Filename.Substring(0, Filename.LastIndexOf('\\'));
        }
        proc.Start();
        proc.WaitForExit();
        bool success = (proc.ExitCode == 0);
        proc.Dispose();
        return success;
    }

    public static bool ExecuteZADAndWait(string Filename, string ZusiDir, bool stumm)
    {
        System.Diagnostics.Process proc = new System.Diagnostics.Process();
        proc.StartInfo.FileName = ZusiDir + "//ZusiVerwaltung.exe";
        proc.StartInfo.Arguments = '\"' + Filename + '\"' + (stumm ? " /s" : "");
        if (Filename.Contains('\\'))
        {
            proc.StartInfo.WorkingDirectory = Filename.Substring(0, Filename.LastIndexOf('\\'));
        }
        proc.Start();
        proc.WaitForExit();
        bool success = (proc.ExitCode == 0);
        proc.Dispose();
        return success;
    }

    /// <summary>
    /// Extracts everything with FastZip (empty filter), then reopens the archive to list its
    /// entries; each one is inserted at the front, so the list holds Path\name for every entry,
    /// directories included, in reverse archive order.
    /// </summary>
    public static List<string> UnpackZip(string Archive, string Path)
    {
        new FastZip().ExtractZip(Archive, Path, "");
        List<string> Files = new List<string>();
        ZipInputStream input = new ZipInputStream(new FileStream(Archive, FileMode.Open, FileAccess.Read));
        ZipEntry entry;
        while ((entry = input.GetNextEntry()) != null)
        {
            Files.Insert(0, Path + "\\" + entry.Name);
        }
        input.Close();
        return Files;
    }

    public static void DeleteFile(string Filename)
    {
        new FileInfo(Filename).Delete();
    }
    public static void RenameFile(string Filename, string newFilename)
    {
        new FileInfo(Filename).MoveTo(newFilename);
    }
}
