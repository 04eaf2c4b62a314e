/*
 * Connects the window's controls to a ZUpdaterEngine. Construction asks the user to confirm a
 * warning, then creates the engine with this window's dispatcher, subscribes progress handlers to
 * Tools and engine events, and copies the engine's options into the text box and check boxes. The
 * change handlers write user edits back to the engine. Installieren_Click locks some controls,
 * sizes both counting bars and starts the install, and the engine's finished event unlocks them
 * again. Events can arrive off the UI thread, so each handler re-invokes itself through the
 * control's dispatcher when CheckAccess fails.
 */
using System;
using System.Windows;
using System.Net;
using System.Windows.Controls;
using System.Data;

namespace ZUpdater
{
    public partial class MainWindow : Window
    {
        ZUpdaterEngine Engine;

        public MainWindow()
        {
            try {
                if (MessageBox.Show("Liebe Nutzer,\n\nder inoffizielle Updater für ZUSI, „ZUpdater“, befindet sich noch im Beta-Stadium und könnte Fehler enthalten. Der Programmautor übernimmt für Schäden, die das Programm verursacht, keine Haftung. Die Benutzung geschieht auf eigene Gefahr!\n\nBei Fragen wenden Sie sich bitte per PN an den Nutzer „Updater-Autor“ im Zusi-Forum.", "Achtung!", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                {
                    // Anything but OK ends the process with exit code -2 before the engine or any
                    // control exists.
                    Environment.Exit(-2);
                }
                // The engine is created before InitializeComponent because the text box and check
                // box handlers dereference Engine and can fire while the XAML is loaded.
                Engine = new ZUpdaterEngine(this.Dispatcher);
                InitializeComponent();
                Tools.OnDownloadStarted += new Tools.DownloadEventHandler(DownloadStarted);
                Tools.WC.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(DownloadProgress);
                Engine.DetectState();
                Engine.OnDownloaded += new ZUpdaterEngine.DownloadedEventHandler(Downloaded_Handler);
                Engine.OnInstalled += new ZUpdaterEngine.InstalledEventHandler(Installed_Handler);
                Engine.OnFinished += new ZUpdaterEngine.FinishedEventHandler(Fertig_Handler);
                // Assigning these controls can raise their change handlers below, which write the
                // same values back to the engine.
                textBox1.Text = Engine.DownloadQuelle;
                checkBox1.IsChecked = Engine.LöscheTemp;
                checkBox2.IsChecked = Engine.Download;
                checkBox3.IsChecked = Engine.LeseAddonsTxt;
                checkBox4.IsChecked = Engine.LeseDateiversionen;
                checkBox5.IsChecked = Engine.StilleInstallation;
                // The label names the action that pressing the button performs: reset when is4G is
                // already true, activate otherwise.
                button5.Content =    (Engine.is4G) ? "/LARGEADRESSAWARE zurücksetzen" : "/LARGEADRESSAWARE aktivieren";

                // Both grids show the engine's views directly, so the menu handlers below change
                // the displayed rows by editing UpdateView.
                UpdateList.ItemsSource = Engine.UpdateView;
                StatusList.ItemsSource = Engine.StatusView;
            } catch (Exception ex) {
                // Any failure during startup shows the message and stack trace and exits with -2,
                // the same code used when the warning is declined.
                MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "Fehler!", MessageBoxButton.OK);
                System.Environment.Exit(-2);
            }
        }

        private void UpdateList_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
        }

        private void Schliessen_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void DownloadStarted(object sender, EventArgs e)
        {
            // Invoke calls this same method again on the UI thread, passing sender plus e in the
            // argument array; there CheckAccess is true and the bar resets to 0. The invoke is
            // synchronous, so the caller waits until the UI has updated.
            if (DownloadProgress1.Dispatcher.CheckAccess())
            {
                DownloadProgress1.Value = 0;
            }
            else
            {
                DownloadProgress1.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Tools.DownloadEventHandler(DownloadStarted), sender, new object[] { e });
            }
        }

        private void DownloadProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            if (DownloadProgress1.Dispatcher.CheckAccess())
            {
                DownloadProgress1.Value = e.ProgressPercentage;
            }
            else
            {
                DownloadProgress1.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new DownloadProgressChangedEventHandler(DownloadProgress), sender, new object[] { e });
            }
        }

        private void Downloaded_Handler(object sender, EventArgs e)
        {
            if (DownloadProgress2.Dispatcher.CheckAccess())
            {
                // Each download event adds one, so with a maximum of 5 set in Installieren_Click
                // the bar is full after five events.
                DownloadProgress2.Value++;
            }
            else
            {
                DownloadProgress2.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ZUpdaterEngine.DownloadedEventHandler(Downloaded_Handler), sender, new object[] { e });
            }
        }

        private void Installed_Handler(object sender, EventArgs e)
        {
            if (InstallProgress.Dispatcher.CheckAccess())
            {
                InstallProgress.Value++;
            }
            else
            {
                InstallProgress.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ZUpdaterEngine.InstalledEventHandler(Installed_Handler), sender, new object[] { e });
            }
        }

        private void Fertig_Handler(object sender, EventArgs e)
        {
            // Undoes the locks set in Installieren_Click; only checkBox1 among the options is
            // locked and unlocked.
            if (checkBox1.Dispatcher.CheckAccess())
            {
                checkBox1.IsEnabled = true;
                InstallButton.IsEnabled = true;
                UpdateList.Columns[0].IsReadOnly = false;
            }
            else
            {
                checkBox1.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new ZUpdaterEngine.FinishedEventHandler(Fertig_Handler), sender, new object[] { e });
            }
        }

        private void Installieren_Click(object sender, RoutedEventArgs e)
        {
            checkBox1.IsEnabled = false;
            InstallButton.IsEnabled = false;
            // The first grid column becomes read-only so the rows cannot be edited while the
            // install runs.
            UpdateList.Columns[0].IsReadOnly = true;
            // Both bars take Engine.Count() as their maximum and start at 0; the download and
            // install handlers each add one per event.
            UInt32 Count = Engine.Count();
            DownloadProgress2.Maximum = Count;
            DownloadProgress2.Value = 0;
            InstallProgress.Maximum = Count;
            InstallProgress.Value = 0;
            Engine.Install();
        }

        private void MenuItem_Alle_Click(object sender, RoutedEventArgs e)
        {
            foreach (DataRowView r in Engine.UpdateView) {
                r["Installieren"] = true;
            }
        }

        private void MenuItem_Invert_Click(object sender, RoutedEventArgs e)
        {
            foreach (DataRowView r in Engine.UpdateView) {
                // Convert.ToBoolean reads the stored cell value, so each row's flag flips: true
                // becomes false and false becomes true.
                r["Installieren"] = !Convert.ToBoolean(r["Installieren"]);
            }
        }

        private void MenuItem_Nichts_Click(object sender, RoutedEventArgs e)
        {
            foreach (DataRowView r in Engine.UpdateView) {
                r["Installieren"] = false;
            }
        }

        private void textBox1_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every text change, so the engine always holds the current text; it is saved
            // only by button1.
            Engine.DownloadQuelle = textBox1.Text;
        }

        private void checkBox2_Checked(object sender, RoutedEventArgs e)
        {
            // The handler reads the box's current state rather than assuming checked, so it stays
            // correct if it is also attached to the unchecked event.
            Engine.Download = (bool)checkBox2.IsChecked;
        }

        private void checkBox3_Checked(object sender, RoutedEventArgs e)
        {
            Engine.LeseAddonsTxt = (bool)checkBox3.IsChecked;
        }

        private void checkBox4_Checked(object sender, RoutedEventArgs e)
        {
            Engine.LeseDateiversionen = (bool)checkBox4.IsChecked;
        }

        private void checkBox1_Checked(object sender, RoutedEventArgs e)
        {
            Engine.LöscheTemp = (bool)checkBox1.IsChecked;
        }

        private void checkBox5_Checked(object sender, RoutedEventArgs e)
        {
            Engine.StilleInstallation = (bool)checkBox5.IsChecked;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Engine.Close();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Settings are saved first, then the state is detected again.
            Engine.SpeichereEinstellungen();
            Engine.DetectState();
        }

        private void button5_Click(object sender, RoutedEventArgs e)
        {
            // The label is rebuilt from is4G as read after Setze4G, so it shows the state the
            // engine reports.
            Engine.Setze4G(!Engine.is4G);
            button5.Content = (Engine.is4G) ? "/LARGEADRESSAWARE zurücksetzen" : "/LARGEADRESSAWARE aktivieren";

        }
    }
}
