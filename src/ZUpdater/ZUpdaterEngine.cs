/*
 * Finds the Zusi installation, compares what Status.xml records as installed with what Quellen.xml
 * offers, and runs the selected installs. DetectState fills the Updates and Status tables, which
 * the UI sees through the two views. Install then feeds DownloadQueue: a downloader thread saves
 * each file and passes it on through InstallQueue, and an installer thread runs it and marshals
 * bookkeeping onto the dispatcher. The string "ENDE" travels down both queues to stop each thread
 * in turn. Settings live in public fields that DetectState loads from Status.xml and that
 * SpeichereEinstellungen, also run by the finalizer, writes back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Net;

using ICSharpCode.SharpZipLib.Zip;
using System.Reflection;
using Microsoft.Win32;
using System.Diagnostics;

namespace ZUpdater
{
    class ZUpdaterEngine
    {
        private string ZusiDir;
        public string ZusiPath
        {
            get
            {
                return ZusiDir;
            }
        }

        /// <summary>
        /// Offered items; the Installieren flag is the selection that Count and Install read, and
        /// GUIUpdate removes a row once it is installed.
        /// </summary>
        private DataTable Updates = new DataTable();
        /// <summary>
        /// Installed items, rebuilt from Status.xml by DetectState and extended by GUIUpdate and by
        /// the addons.txt pass.
        /// </summary>
        private DataTable Status = new DataTable();
        public DataView UpdateView { get { return Updates.DefaultView; } }
        public DataView StatusView { get { return Status.DefaultView; } }


        /// <summary>
        /// Dispatcher passed to the constructor; InstallProc runs GUIUpdate through it, so the
        /// tables change on that dispatcher's thread and not on the worker.
        /// </summary>
        private Dispatcher DP;
        /// <summary>
        /// Items are URL, file extension and row; a URL of "ENDE" stops DownloadProc.
        /// </summary>
        private SyncQueue<Tuple<string, string, DataRow>> DownloadQueue = new SyncQueue<Tuple<string, string, DataRow>>();
        /// <summary>
        /// Items are local file path and row; the path is empty for rows that need no download, and
        /// "ENDE" stops InstallProc.
        /// </summary>
        private SyncQueue<Tuple<string, DataRow>> InstallQueue = new SyncQueue<Tuple<string, DataRow>>();
        /// <summary>
        /// Created in the constructor so Close always has threads to abort; Install replaces them
        /// because a Thread can be started only once.
        /// </summary>
        private Thread Downloader;
        private Thread Installer;


        /// <summary>
        /// The constructor sets defaults, DetectState replaces them from Status.xml, and
        /// SpeichereEinstellungen writes them back.
        /// </summary>
        public string DownloadQuelle;
        public bool Download;
        public bool LöscheTemp;
        public bool LeseDateiversionen;
        public bool LeseAddonsTxt;
        public bool StilleInstallation;

        /// <summary>
        /// Mirrors bit 0x20 of the byte at offset 0x116 in Zusi.exe; Setze4G changes both the field
        /// and the file.
        /// </summary>
        public bool is4G;


        /// <summary>
        /// All three events are raised on worker threads and invoked without a null check, so
        /// handlers must be attached before Install. OnDownloaded follows each successful download,
        /// OnInstalled each install attempt whether or not it worked, and OnFinished fires once
        /// after the last item.
        /// </summary>
        public delegate void DownloadedEventHandler(object sender, EventArgs e);
        public event DownloadedEventHandler OnDownloaded;
        public delegate void InstalledEventHandler(object sender, EventArgs e);
        public event InstalledEventHandler OnInstalled;
        public delegate void FinishedEventHandler(object sender, EventArgs e);
        public event FinishedEventHandler OnFinished;

        public ZUpdaterEngine(Dispatcher d)
        {
            // Reads the installed .NET 4 version from the 32-bit registry view and keeps its first
            // two parts. A value starting 4.7 gives a=4, b=7 and enables TLS 1.0 to 1.2; a version
            // below 4.5 leaves the default protocols unchanged.
            RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            string[] ver = rk.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\").GetValue("Version").ToString().Split('.');
            int a = int.Parse(ver[0]);
            int b = int.Parse(ver[1]);

            if (a > 4 || (a == 4 && b >= 8))
            {
                //.NET 4.8+ -> TLS1.3
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            else if (a == 4 && b >= 5)
            {
                //.NET 4.5+ -> TLS1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }

            DP = d;

            DownloadQuelle = "http://updates.example/Zusi/ZUpdater/Quellen.xml";
            Download = true;
            LöscheTemp = true;
            LeseDateiversionen = true;
            LeseAddonsTxt = false;
            StilleInstallation = false;

            Downloader = new Thread(DownloadProc);
            Installer = new Thread(InstallProc);

            // Updates vorbereiten
            Updates.Columns.Add("Installieren", Type.GetType("System.Boolean"));
            // Datei picks the handler: UPD, ZAD, ZIP, or InstallErsetzen for any other value.
            // InstallTyp "Ausführen" makes ZIP contents run from ZusiDir, Ziel is filled only for
            // "Ersetzen", and Version holds the dotted form.
            Updates.Columns.Add("ID", Type.GetType("System.Int32"));
            Updates.Columns.Add("Name", Type.GetType("System.String"));
            Updates.Columns.Add("URL", Type.GetType("System.String"));
            Updates.Columns.Add("InstallTyp", Type.GetType("System.String"));
            Updates.Columns.Add("Abhängigkeiten", Type.GetType("System.String"));
            Updates.Columns.Add("Typ", Type.GetType("System.String"));
            Updates.Columns.Add("Titel", Type.GetType("System.String"));
            Updates.Columns.Add("Version", Type.GetType("System.String"));
            Updates.Columns.Add("Beschreibung", Type.GetType("System.String"));
            Updates.Columns.Add("Ziel", Type.GetType("System.String"));
            Updates.Columns.Add("Datei", Type.GetType("System.String"));

            // Status vorbereiten
            Status.Columns.Add("Name", Type.GetType("System.String"));
            // Version is dotted for updates and empty for addons; Typ is "Update" or "Addon".
            Status.Columns.Add("Titel", Type.GetType("System.String"));
            Status.Columns.Add("Version", Type.GetType("System.String"));
            Status.Columns.Add("Typ", Type.GetType("System.String"));

            // Zusi.exe holen
            ZusiDir = Convert.ToString(Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\Zusi", "ZusiDir", "ERROR"));
            // CriticalError never returns, so nothing below runs with the "ERROR" default.
            if (ZusiDir == "ERROR")
            {
                Tools.CriticalError("Zusi nicht gefunden", "Der Pfad der Zusi-Installation konnte nicht aus der Registry gelesen werden. Hinweis: Zusi legt den Registry-Schlüssel „HKEY_CURRENT_USER\\Software\\Zusi\\ZusiDir“ beim ersten Start an; Starten sie daher einmal den Fahrsimulator und probieren sie es anschließend erneut.");
            }

            // Testen, ob ZUpdater unter Vista/7 administratorrechte benötigt
            FileStream s;
            // Write-access probe: the license file is opened read/write with OpenOrCreate, so it
            // is created if absent. Only UnauthorizedAccessException leads to the elevation
            // prompt, other I/O errors leave the constructor, and answering No continues without
            // write access.
            try
            {
                s = File.Open(ZusiDir + "\\lizenz_addons.txt", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (UnauthorizedAccessException)
            {
                // admin rechte holen
                if (MessageBox.Show("ZUpdater benötigt Administratorrechte! " + "Möchten Sie das Programm als Administrator ausführen?", "Fehlende Zugriffsrechte", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // Restarts this executable through the shell with the runas verb, which asks
                    // for elevation; a refused prompt makes Process.Start throw and lands in the
                    // catch below.
                    ProcessStartInfo p = new ProcessStartInfo();
                    p.UseShellExecute = true;
                    p.WorkingDirectory = Environment.CurrentDirectory;
                    p.FileName = Assembly.GetExecutingAssembly().Location;
                    p.Verb = "runas"; // nachfrage

                    try
                    {
                        Process.Start(p);
                        GC.SuppressFinalize(this); // Einstellungen noch nicht gelesen: Status.xml nicht überschreiben
                        Environment.Exit(0); // die Instanz mit Administratorrechten übernimmt
                    }
                    catch
                    {
                        MessageBox.Show("ZUpdater benötigt Administratorrechte, um Updates (.upd) für Zusi installieren zu können.", "Fehlende Zugriffsrechte", MessageBoxButton.OK);
                    }

                    // kann hier nur noch darauf hinauslaufen, dass eine exception geworfen wurde.
                    Environment.Exit(0);
                }
            }

            // Only bit 0x20 of that byte is tested; the other bits do not matter here.
            FileStream fs = File.OpenRead(ZusiDir + "\\Zusi.exe");
            BinaryReader BR = new BinaryReader(fs);
            fs.Seek(0x116, SeekOrigin.Begin); // Position 0x116 informiert darüber, ob Zusi.exe mit Unterstützung für 4gb Arbeitsspeicher vortiert ist. (00 = Nein, 20 = Ja)
            byte c = BR.ReadByte();
            fs.Close();
            is4G = (c & 0x20) != 0;
        }
        /// <summary>
        /// Overwrites the whole byte at 0x116: 174 has bit 0x20 set and 142 has it clear, so the
        /// constructor's test reads back the chosen value. File.OpenWrite does not truncate, so
        /// only that byte changes.
        /// </summary>
        public void Setze4G(bool value)
        {
            is4G = value;
            FileStream fs = File.OpenWrite(ZusiDir + "\\Zusi.exe");
            BinaryWriter BW = new BinaryWriter(fs);
            fs.Seek(0x116, SeekOrigin.Begin); // Position 0x116 informiert darüber, ob Zusi.exe mit Unterstützung für 4gb Arbeitsspeicher vortiert ist. (00 = Nein, 20 = Ja)
            byte[] b = new byte[] { is4G ? (byte)174 : (byte)142 };
            fs.Write(b, 0, 1);
            fs.Close();
        }

        /// <summary>
        /// Rebuilds both tables from scratch, so it can be called again. Status.xml, Quellen.xml
        /// and ZUpdater_old.exe are relative names resolved against the current directory.
        /// Status.xml is saved before returning, which keeps any version and addons.txt changes
        /// made here.
        /// </summary>
        public void DetectState()
        {
            Updates.Clear();
            Status.Clear();

            XmlDocument ZUpdaterStatus = new XmlDocument();
            try
            {
                // Any load failure, whether a missing file or bad XML, ends the process.
                ZUpdaterStatus.Load("Status.xml");
            }
            catch
            {
                MessageBox.Show("Die Datei „Status.xml“ fehlt. Ohne diese ist ZUpdater nicht lauffähig.", "Datei fehlt", MessageBoxButton.OK);
                Environment.Exit(0);
            }

            // einstellungen lesen
            LöscheTemp = Convert.ToBoolean(ZUpdaterStatus.DocumentElement["Einstellungen"]["LöscheTemp"].InnerText);
            // These Einstellungen nodes must exist or the lookups throw; StilleInstallation is
            // optional and keeps its current value when absent. Convert.ToBoolean reads the
            // "True"/"False" text that SpeichereEinstellungen writes.
            LeseAddonsTxt = Convert.ToBoolean(ZUpdaterStatus.DocumentElement["Einstellungen"]["LeseAddons.txt"].InnerText);
            LeseDateiversionen = Convert.ToBoolean(ZUpdaterStatus.DocumentElement["Einstellungen"]["LeseDateiversionen"].InnerText);
            Download = Convert.ToBoolean(ZUpdaterStatus.DocumentElement["Einstellungen"]["Quelle"].Attributes["Download"].InnerText);
            DownloadQuelle = ZUpdaterStatus.DocumentElement["Einstellungen"]["Quelle"].InnerText;
            if (ZUpdaterStatus.DocumentElement["Einstellungen"]["StilleInstallation"] != null)
            {
                StilleInstallation = Convert.ToBoolean(ZUpdaterStatus.DocumentElement["Einstellungen"]["StilleInstallation"].InnerText);
            }
            
            // status.xml anpassen, wenn die versionen aus den Dateien gelesen werden sollen
            if (LeseDateiversionen)
            {
                XmlElement updateBereich = ZUpdaterStatus.DocumentElement["Installiert"]["Zusi2"]["Programmupdates"];
                updateBereich["Fahrsimulator"].Attributes["Version"].InnerText = Convert.ToString(Tools.ReadFileVersion(ZusiDir + "\\Zusi.exe"));
                updateBereich["Fahrzeugeditor"].Attributes["Version"].InnerText = Convert.ToString(Tools.ReadFileVersion(ZusiDir + "\\ZusiFahrzeugEditor.exe"));
                updateBereich["Führerstandeditor"].Attributes["Version"].InnerText = Convert.ToString(Tools.ReadFileVersion(ZusiDir + "\\ZusiFuehrerstandEditor.exe"));
                updateBereich["Gebäudeeditor"].Attributes["Version"].InnerText = Convert.ToString(Tools.ReadFileVersion(ZusiDir + "\\ZusiGebaeudeEditor.exe"));
                updateBereich["Streckeneditor"].Attributes["Version"].InnerText = Convert.ToString(Tools.ReadFileVersion(ZusiDir + "\\ZusiStreckenEditor.exe"));
                updateBereich["Verwaltung"].Attributes["Version"].InnerText = Convert.ToString(Tools.ReadFileVersion(ZusiDir + "\\ZusiVerwaltung.exe"));
                updateBereich["ZUpdater"].Attributes["Version"].InnerText = Convert.ToString(Tools.ReadFileVersion(Assembly.GetExecutingAssembly().Location));
            }
            // status generieren
            foreach (XmlNode x in ZUpdaterStatus.DocumentElement["Installiert"]["Zusi2"]["Programmupdates"].ChildNodes)
            {
                DataRow DR = Status.NewRow();
                DR["Name"] = x.Name;
                DR["Titel"] = x.Attributes["Titel"].InnerText;
                DR["Version"] = Tools.CreateVersionString(Convert.ToInt32(x.Attributes["Version"].InnerText));
                DR["Typ"] = "Update";
                Status.Rows.Add(DR);
            }
            // Addons carry no version: an element's presence alone marks the addon as installed.
            foreach (XmlNode x in ZUpdaterStatus.DocumentElement["Installiert"]["Zusi2"]["Addons"].ChildNodes)
            {
                DataRow DR = Status.NewRow();
                DR["Name"] = x.Name;
                DR["Titel"] = x.Attributes["Titel"].InnerText;
                DR["Version"] = "";
                DR["Typ"] = "Addon";
                Status.Rows.Add(DR);
            }

            // Quellen.xml nötigenfalls herunterladen
            if (Download)
            {
                // DownloadFileStartup downloads synchronously and raises no OnDownloadStarted; the
                // result overwrites Quellen.xml in the current directory.
                try
                {
                    Tools.DownloadFileStartup(DownloadQuelle, "Quellen.xml");
                }
                catch
                {
                    Tools.CriticalError("Download fehlgeschlagen", "Die Datei „Quellen.xml“ konnte nicht von der Adresse\n„" + DownloadQuelle + "“\nheruntergeladen werden. Bitte stellen sie sicher, dass der Downloadlink in der Datei „Status.xml“ korrekt ist und dass eine Verbindung zum Internet besteht.");
                }
            }

            // Quellen.xml einladen
            XmlDocument sourcesFile = new XmlDocument();
            try
            {
                sourcesFile.Load("Quellen.xml");
            }
            catch
            {
                // Download is set first because CriticalError never returns.
                Download = true;
                Tools.CriticalError("Datei beschädigt", "Die Datei „Quellen.xml“ ist beschädigt. Einstellungen werden nun automatisch geändert, sodass die Datei beim nächsten Programmstart neu heruntergeladen wird.");
            }

            // Updates analysieren
            XmlNode Current=ZUpdaterStatus.DocumentElement["Installiert"]["Zusi2"]["Programmupdates"];
            // An update is offered when Status.xml lacks it or records a lower packed version,
            // compared as integers, e.g. 6050301 < 6050400. It is preselected only when it already
            // appears in Status, so upgrades are ticked and new programs are not.
            foreach (XmlNode x in sourcesFile.DocumentElement["Programmupdates"].ChildNodes)
            {
                if (Current[x.Name] == null || (Convert.ToInt32(Current[x.Name].Attributes["Version"].InnerText) < Convert.ToInt32(x.Attributes["Version"].InnerText)))
                {
                    DataRow DR = Updates.NewRow();
                    DR["ID"] = Convert.ToInt32(x.Attributes["ID"].InnerText);

                    DR["Name"] = x.Name;
                    DR["URL"] = x.Attributes["URL"].InnerText;
                    DR["InstallTyp"] = x.Attributes["Typ"].InnerText;
                    // Ziel is read only for "Ersetzen"; for other install types it stays DBNull.
                    if (Convert.ToString(DR["InstallTyp"]) == "Ersetzen")
                    {
                        DR["Ziel"] = x.Attributes["Ziel"].InnerText;
                    }
                    DR["Abhängigkeiten"] = x.Attributes["Abhängigkeiten"].InnerText;
                    DR["Typ"] = "Update";
                    DR["Titel"] = x.Attributes["Titel"].InnerText;
                    DR["Version"] = Tools.CreateVersionString(Convert.ToInt32(x.Attributes["Version"].InnerText));
                    DR["Beschreibung"] = x.Attributes["Beschreibung"].InnerText;
                    DR["Installieren"] = false;
                    foreach (DataRow DR2 in Status.Rows)
                    {
                        if (Convert.ToString(DR2["Name"]) == x.Name)
                        {
                            DR["Installieren"] = true;
                            break;
                        }
                    }
                    DR["Datei"] = x.Attributes["Datei"].InnerText;
                    Updates.Rows.Add(DR);
                }
            }
            XmlNode Current2 = ZUpdaterStatus.DocumentElement["Installiert"]["Zusi2"]["Addons"];
            // Addons are offered only when not recorded at all; there is no version comparison and
            // they are never preselected.
            foreach (XmlNode x in sourcesFile.DocumentElement["Addons"].ChildNodes)
            {
                if (Current2[x.Name] == null)
                {
                    DataRow DR = Updates.NewRow();
                    DR["ID"] = Convert.ToInt32(x.Attributes["ID"].InnerText);

                    DR["Name"] = x.Name;
                    DR["URL"] = x.Attributes["URL"].InnerText;
                    DR["InstallTyp"] = x.Attributes["Typ"].InnerText;
                    if (Convert.ToString(DR["InstallTyp"]) == "Ersetzen")
                    {
                        DR["Ziel"] = x.Attributes["Ziel"].InnerText;
                    }
                    DR["Abhängigkeiten"] = x.Attributes["Abhängigkeiten"].InnerText;
                    DR["Typ"] = "Addon";
                    DR["Titel"] = x.Attributes["Titel"].InnerText;
                    DR["Version"] = "";
                    DR["Beschreibung"] = x.Attributes["Beschreibung"].InnerText;
                    DR["Installieren"] = false;
                    DR["Datei"] = x.Attributes["Datei"].InnerText;
                    Updates.Rows.Add(DR);
                }
            }

            // evt. addons.txt auslesen
            if (LeseAddonsTxt)
            {
                // Rows to drop are collected here and deleted only after the loop, so Updates.Rows
                // is not changed while being enumerated; the Contains check keeps a row from being
                // matched twice.
                List<DataRow> erase_afterwards = new List<DataRow>();
                StreamReader r = new StreamReader(ZusiDir + "\\addons.txt");
                while (!r.EndOfStream)
                {
                    // Each line must be at least 22 characters long, or Substring throws.
                    string s = r.ReadLine().Substring(22); // Länge des Datums am Anfang des Strings

                    // Cuts at the second underscore when there are two, e.g. "cd123_ab_c" becomes
                    // "cd123_ab"; with fewer underscores the text stays whole.
                    if (s.IndexOf('_') != -1 && s.IndexOf('_', 1 + s.IndexOf('_')) != -1)
                    {
                        s = s.Substring(0, s.IndexOf('_', 1 + s.IndexOf('_')));
                    }

                    if (s.Length > 2 && s[0] == 'c' && s[1] == 'd') // ist .zip
                    {
                        // Continuing the example, "cd123_ab" becomes "A123_ab", which is compared
                        // with the Name column of each offered row.
                        s = "A" + s.Substring(2); // Internen Namen zusammensetzen

                        foreach (DataRow DR in Updates.Rows)
                        {
                            if (!erase_afterwards.Contains(DR) && Convert.ToString(DR["Name"]) == s)
                            {
                                erase_afterwards.Insert(0, DR);
                                // A match is recorded as installed in both Status.xml and the
                                // Status table, the same way GUIUpdate records an addon.
                                XmlElement installRoot = ZUpdaterStatus.DocumentElement["Installiert"]["Zusi2"]["Addons"];
                                XmlNode e = ZUpdaterStatus.CreateNode(XmlNodeType.Element, Convert.ToString(DR["Name"]), null);
                                e.Attributes.Prepend(ZUpdaterStatus.CreateAttribute("Titel"));
                                installRoot.PrependChild(e);
                                e.Attributes["Titel"].InnerText = Convert.ToString(DR["Titel"]);
                                DataRow DR2 = Status.NewRow();
                                DR2["Name"] = DR["Name"];
                                DR2["Titel"] = DR["Titel"];
                                DR2["Version"] = DR["Version"];
                                DR2["Typ"] = "Addon";
                                Status.Rows.Add(DR2);
                                erase_afterwards.Insert(0, DR);
                                break;
                            }
                        }
                    }
                }
                r.Close();
                foreach (DataRow DR in erase_afterwards)
                {
                    DR.Delete();
                }
            }

            // Statusdatei sichern
            ZUpdaterStatus.Save("Status.xml");

            // temporäre Datei löschen
            if (LöscheTemp)
            {
                // ZUpdater_old.exe is the copy InstallErsetzen moves aside when ZUpdater replaces
                // itself; FileInfo.Delete does not throw for a missing file, so this runs on every
                // call.
                Tools.DeleteFile("ZUpdater_old.exe");
            }
        }

        /// <summary>
        /// %(ZUpdaterDir) becomes empty, leaving a path relative to the current directory, and
        /// leading backslashes are stripped: "%(ZUpdaterDir)\ZUpdater.exe" becomes "\ZUpdater.exe"
        /// and then "ZUpdater.exe".
        /// </summary>
        private string ParsePath(string Path)
        {
            Path = Path.Replace("%(ZUpdaterDir)", "");
            Path = Path.Replace("%(ZusiDir)", ZusiDir);
            while (Path.Length > 0 && Path[0] == '\\')
            {
                Path = Path.Remove(0, 1);
            }
            return Path;
        }

        /// <summary>
        /// For "Ausführen" the archive is unpacked into ZusiDir and each contained .zad (addons,
        /// through ZusiVerwaltung) or .upd (updates) is run; other install types unpack into the
        /// resolved Ziel and keep the files. A Typ other than Addon or Update returns false.
        /// </summary>
        public bool InstallZIP(DataRow DR, string Datei)
        {
            bool execute = (Convert.ToString(DR["InstallTyp"]) == "Ausführen");

            if (Convert.ToString(DR["Typ"]) == "Addon")
            {
                List<string> Files;
                if (execute)
                {
                    Files = Tools.UnpackZip(Datei, ZusiDir);
                }
                else
                {
                    Files = Tools.UnpackZip(Datei, ParsePath(Convert.ToString(DR["Ziel"])));
                }
                if (LöscheTemp)
                {
                    Tools.DeleteFile(Datei);
                }

                // Because of &&, once one package fails the later ones are not run, though their
                // extracted files are still deleted when LöscheTemp is set.
                bool success = true;
                if (execute)
                {
                    foreach (string s in Files)
                    {
                        if (s.Contains(".zad"))
                        {
                            success = success && Tools.ExecuteZADAndWait(s, ZusiDir, StilleInstallation);
                        }
                        if (LöscheTemp)
                        {
                            Tools.DeleteFile(s);
                        }
                    }
                }
                return success;
            }
            else if (Convert.ToString(DR["Typ"]) == "Update")
            {
                List<string> Files = Tools.UnpackZip(Datei, execute ? ZusiDir : ParsePath(Convert.ToString(DR["Ziel"])));
                if (LöscheTemp)
                {
                    Tools.DeleteFile(Datei);
                }

                bool success = true;
                if (execute)
                {
                    foreach (string s in Files)
                    {
                        if (s.Contains(".upd"))
                        {
                            success = success && Tools.ExecuteFileAndWait(s);
                        }
                        if (LöscheTemp)
                        {
                            Tools.DeleteFile(s);
                        }
                    }
                }
                return success;
            }
            return false;
        }

        /// <summary>
        /// The downloaded .upd lies in ZusiDir, so ExecuteFileAndWait runs it with ZusiDir as
        /// working directory.
        /// </summary>
        public bool InstallUPD(DataRow DR, string Datei)
        {
            bool success = Tools.ExecuteFileAndWait(Datei);
            if (LöscheTemp)
            {
                Tools.DeleteFile(Datei);
            }
            return success;
        }

        /// <summary>
        /// Downloaded archives have relative names like "0.zad", which hold no backslash, so the
        /// working directory stays the current one.
        /// </summary>
        public bool InstallZAD(DataRow DR, string Datei)
        {
            bool success = Tools.ExecuteZADAndWait(Datei, ZusiDir, StilleInstallation);
            if (LöscheTemp)
            {
                Tools.DeleteFile(Datei);
            }
            return success;
        }

        /// <summary>
        /// Handles only the row named ZUpdater; any other name returns false. The running
        /// executable is moved to ZUpdater_old.exe, the new one is downloaded to the resolved Ziel
        /// and started, and this process exits; a failed download moves the old file back.
        /// </summary>
        public bool InstallErsetzen(DataRow DR)
        {
            if (Convert.ToString(DR["Name"]) == "ZUpdater")
            {
                Tools.RenameFile("ZUpdater.exe", "ZUpdater_old.exe");
                try
                {
                    Tools.DownloadFile(Convert.ToString(DR["URL"]), ParsePath(Convert.ToString(DR["Ziel"])));
                }
                catch
                {
                    MessageBox.Show("Die Datei „" + Convert.ToString(DR["URL"]) + "“ konnte nicht heruntergeladen werden. Bitte stellen sie sicher, dass der Downloadlink in der Datei „Quellen.xml“ korrekt ist und dass eine Verbindung zum Internet besteht.", "Download fehlgeschlagen");
                    Tools.RenameFile("ZUpdater_old.exe", "ZUpdater.exe");
                    return false;
                }
                Tools.Execute("ZUpdater.exe");
                Environment.Exit(0); // zusi-updater schließen
            }
            return false;
        }

        /// <summary>
        /// Number of rows marked Installieren.
        /// </summary>
        public uint Count()
        {
            uint n = 0;
            foreach (DataRow DR in Updates.Rows)
            {
                if (Convert.ToBoolean(DR["Installieren"]))
                {
                    ++n;
                }
            }
            return n;
        }

        /// <summary>
        /// Starts both consumers first, then queues every selected row and ends with the "ENDE"
        /// marker. Rows of type UPD, ZAD or ZIP go to the downloader. Any other non-"Ausführen" row
        /// goes straight to the installer with an empty path and may be handled before earlier
        /// downloads finish. A selected "Ausführen" row with another file type is not queued.
        /// </summary>
        public void Install()
        {
            Downloader = new Thread(DownloadProc);
            Installer = new Thread(InstallProc);
            Downloader.Start();
            Installer.Start();

            foreach(DataRow DR in Updates.Rows)
            {
                if (Convert.ToBoolean(DR["Installieren"]))
                {
                    string dateiTyp = Convert.ToString(DR["Datei"]);
                    switch (dateiTyp)
                    {
                        case "UPD":
                            DownloadQueue.Push(new Tuple<string, string, DataRow>(Convert.ToString(DR["URL"]), "upd", DR));
                            break;
                        case "ZAD":
                            DownloadQueue.Push(new Tuple<string, string, DataRow>(Convert.ToString(DR["URL"]), "zad", DR));
                            break;
                        case "ZIP":
                            DownloadQueue.Push(new Tuple<string, string, DataRow>(Convert.ToString(DR["URL"]), "zip", DR));
                            break;
                        default:
                            if (Convert.ToString(DR["InstallTyp"]) != "Ausführen")
                            {
                                InstallQueue.Push(new Tuple<string, DataRow>("", DR));
                            }
                            break;
                    }
                }
            }

            DownloadQueue.Push(new Tuple<string, string, DataRow>("ENDE", null, null));
        }

        private void DownloadProc()
        {
            int i = 0;
            Tuple<string, string, DataRow> T = DownloadQueue.Pop();
            while (T.Item1 != "ENDE")
            {
                // Local names count up per item, e.g. "0.zip", "1.upd"; only .upd files go into
                // ZusiDir and the rest into the current directory, and the counter advances even
                // when a download fails.
                string Filename = Convert.ToString(i++) + "." + T.Item2;
                if (T.Item2 == "upd")
                {
                    Filename = ZusiDir + "\\" + Filename;
                }
                try
                {
                    Tools.DownloadFile(T.Item1, Filename);
                }
                catch
                {
                    // A failed item is dropped after the message: it gets no install entry and
                    // raises no OnDownloaded.
                    MessageBox.Show("Die Datei „" + T.Item1 + "“ konnte nicht heruntergeladen werden. Bitte stellen sie sicher, dass der Downloadlink in der Datei „Quellen.xml“ korrekt ist und dass eine Verbindung zum Internet besteht.", "Download fehlgeschlagen");
                    T = DownloadQueue.Pop();
                    continue;
                }
                InstallQueue.Push(new Tuple<string, DataRow>(Filename, T.Item3));
                OnDownloaded(this, null);
                T = DownloadQueue.Pop();
            }

            // Forwarding the marker lets InstallProc stop only after every download has been
            // handed over.
            InstallQueue.Push(new Tuple<string, DataRow>("ENDE", null));
        }

        private delegate void GUIUpdateDelegate(DataRow DR);
        /// <summary>
        /// Runs on the dispatcher thread. It adds the Status row and records the item in
        /// Status.xml, which is reloaded from disk each time so successive installs accumulate; it
        /// then deletes the offered row.
        /// </summary>
        private void GUIUpdate(DataRow DR)
        {
            DataRow DR2 = Status.NewRow();
            DR2["Name"] = DR["Name"];
            DR2["Titel"] = DR["Titel"];
            DR2["Version"] = DR["Version"];
            DR2["Typ"] = DR["Typ"];
            Status.Rows.Add(DR2);
            if (Convert.ToString(DR["Typ"]) == "Addon")
            {
                XmlDocument S = new XmlDocument();
                S.Load("Status.xml");
                XmlElement installRoot = S.DocumentElement["Installiert"]["Zusi2"]["Addons"];
                XmlNode e = S.CreateNode(XmlNodeType.Element, Convert.ToString(DR["Name"]), null);
                e.Attributes.Prepend(S.CreateAttribute("Titel"));
                installRoot.PrependChild(e);
                e.Attributes["Titel"].InnerText = Convert.ToString(DR["Titel"]);
                S.Save("Status.xml");
            }
            else
            {
                XmlDocument S = new XmlDocument();
                S.Load("Status.xml");
                XmlNode Installed = S.DocumentElement["Installiert"]["Zusi2"]["Programmupdates"];
                try
                {
                    Installed[Convert.ToString(DR["Name"])].Attributes["Version"].InnerText = Convert.ToString(Tools.CreateVersionInt(Convert.ToString(DR["Version"])));
                }
                catch
                {
                    XmlNode n = S.CreateNode(XmlNodeType.Element, Convert.ToString(DR["Name"]), null);
                    n.Attributes.Prepend(S.CreateAttribute("Titel"));
                    n.Attributes.Prepend(S.CreateAttribute("Version"));
                    Installed.PrependChild(n);
                    n.Attributes["Titel"].InnerText = Convert.ToString(DR["Titel"]);
                    n.Attributes["Version"].InnerText = Convert.ToString(Tools.CreateVersionInt(Convert.ToString(DR["Version"])));
                }
                S.Save("Status.xml");
            }
            DR.Delete();
        }

        /// <summary>
        /// Dispatches on the Datei column the same way Install does; rows with any other Datei
        /// value go to InstallErsetzen unless they are "Ausführen". OnInstalled fires for every
        /// item, but bookkeeping happens only on success, and DP.Invoke waits until GUIUpdate has
        /// run before the next item is taken.
        /// </summary>
        private void InstallProc()
        {
            Tuple<string, DataRow> TDR = InstallQueue.Pop();
            while (TDR.Item1!="ENDE")
            {
                DataRow DR = TDR.Item2;

                bool success = false;
                string dateiTyp = Convert.ToString(DR["Datei"]);
                switch (dateiTyp)
                {
                    case "UPD":
                        success = InstallUPD(DR, TDR.Item1);
                        break;
                    case "ZAD":
                        success = InstallZAD(DR, TDR.Item1);
                        break;
                    case "ZIP":
                        success = InstallZIP(DR, TDR.Item1);
                        break;
                    default:
                        if (Convert.ToString(DR["InstallTyp"]) != "Ausführen")
                        {
                            success = InstallErsetzen(DR);
                        }
                        break;
                }
                OnInstalled(this, null);
                
                if (success)
                {
                    DP.Invoke(new GUIUpdateDelegate(GUIUpdate), DR);
                }
                TDR = InstallQueue.Pop();
            }
            OnFinished(this, null);
        }

        /// <summary>
        /// Stops both worker threads wherever they are.
        /// </summary>
        public void Close()
        {
            Downloader.Abort();
            Installer.Abort();
        }
        /// <summary>
        /// Writes the current setting fields to Status.xml when the engine is collected, on the
        /// finalizer thread.
        /// </summary>
        ~ZUpdaterEngine()
        {
            SpeichereEinstellungen();
        }

        /// <summary>
        /// If Status.xml cannot be loaded, nothing is saved. Booleans are written as "True"/"False"
        /// for DetectState to read back, and a StilleInstallation element is appended when absent
        /// so the write below has a target.
        /// </summary>
        public void SpeichereEinstellungen()
        {
            XmlDocument S = new XmlDocument();
            try
            {
                S.Load("Status.xml");
            }
            catch
            {
                return;
            }

            S.DocumentElement["Einstellungen"]["LöscheTemp"].InnerText = Convert.ToString(this.LöscheTemp);
            S.DocumentElement["Einstellungen"]["LeseAddons.txt"].InnerText = Convert.ToString(this.LeseAddonsTxt);
            S.DocumentElement["Einstellungen"]["LeseDateiversionen"].InnerText = Convert.ToString(this.LeseDateiversionen);
            S.DocumentElement["Einstellungen"]["Quelle"].InnerText = this.DownloadQuelle;
            S.DocumentElement["Einstellungen"]["Quelle"].Attributes["Download"].InnerText = Convert.ToString(Download);
            if (S.DocumentElement["Einstellungen"]["StilleInstallation"] == null)
            {
                XmlNode n = S.CreateNode(XmlNodeType.Element, "StilleInstallation", null);
                S.DocumentElement["Einstellungen"].AppendChild(n);
            }
            S.DocumentElement["Einstellungen"]["StilleInstallation"].InnerText = Convert.ToString(StilleInstallation);

            S.Save("Status.xml");
        }
    }
}
