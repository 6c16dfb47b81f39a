/*
 * Drives a window that reads line statistics from a modem and then shows, copies or uploads them.
 * A click in HandleChange creates a Sagem or Bbox2 modem. The action method applies any user name,
 * password or host typed in, hides the modem choice and hands the modem to a BackgroundWorker.
 * DoWork connects and reads a ModemData off the UI thread. RunWorkerCompleted stores the result in
 * the data field, then either fills the labels and marks the profile images by comparing speeds,
 * or shows the error element. The upload and clipboard buttons use that stored data and do nothing
 * while it is null.
 */
using System;
using System.Net;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Windows.Controls;
using System.ComponentModel;
using Newtonsoft.Json;
using Modems;

namespace VDSL2Tool
{
    public partial class MainWindow
    {
        //global variables
        private ModemData data;
        /// <summary>
        /// One worker serves every read; action checks IsBusy, so a click while a read is running
        /// is ignored.
        /// </summary>
        private BackgroundWorker modemWorker = new BackgroundWorker();

        public MainWindow()
        {
            // Init window
            InitializeComponent();

            // Background Worker - what should worker do
            modemWorker.WorkerSupportsCancellation = false;
            modemWorker.WorkerReportsProgress = false;
            modemWorker.DoWork += modemWorker_DoWork;
            modemWorker.RunWorkerCompleted += modemWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// Runs on a worker thread, so it only talks to the modem and must not touch controls; its
        /// e.Result reaches the completion handler.
        /// </summary>
        private void modemWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Define IModem
            IModem modem = (IModem)e.Argument;
            // Define Modem Info
            ModemData result = null;
            // Connect to Modem
            if (modem.Connect())
            {
                // When Connect returns false, Read is never called and the result stays null,
                // which the completion handler shows as a failure. Exceptions from Connect or Read
                // are not caught here, so the worker delivers them through e.Error.
                result = modem.Read();
            }

            // Output
            e.Result = result;
        }

        /// <summary>
        /// This handler runs on the UI thread, so it can touch controls directly. An exception
        /// thrown in DoWork arrives in e.Error and is shown as a failure.
        /// </summary>
        private void modemWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // hide Progress
            prgBar.Visibility = Visibility.Hidden;

            // get result
            data = e.Error == null ? (ModemData)e.Result : null;

            // set values
            if (data != null)
            {
                //Show more
                cvsResult.Visibility = Visibility.Visible;

                // set results
                lblDownSpeed.Content = String.Format("{0} Kbps", data.downstream);
                lblUpSpeed.Content = String.Format("{0} Kbps", data.upstream);
                lblDownMax.Content = String.Format("{0} Kbps", data.calcmaxdownstream);
                lblUpMax.Content = String.Format("{0} Kbps", data.calcmaxupstream);
                lblDistance.Content = String.Format("{0} m", data.distanceAVG);
                lblAttenuation.Content = String.Format("{0} dB", data.att);
                lblTraining.Content = String.Format("{0} dB", data.training);

                // Each image stands for one profile, given as a downstream/upstream pair in Kbps.
                // It gets the ok image only when both measured speeds lie within 400 of that pair;
                // otherwise its Source is cleared. For example, downstream 12250 with upstream 980
                // matches the 12000/1000 check but not the 16500/2000 one.
                img121.Source = inRange(data.downstream, 12000) && inRange(data.upstream, 1000) ? getImage(true) : null;
                img162.Source = inRange(data.downstream, 16500) && inRange(data.upstream, 2000) ? getImage(true) : null;
                img202.Source = inRange(data.downstream, 20000) && inRange(data.upstream, 2000) ? getImage(true) : null;
                img306.Source = inRange(data.downstream, 30000) && inRange(data.upstream, 6000) ? getImage(true) : null;
                img1610.Source = inRange(data.downstream, 16500) && inRange(data.upstream, 10000) ? getImage(true) : null;
                img406.Source = inRange(data.downstream, 40000) && inRange(data.upstream, 6000) ? getImage(true) : null;
                img506.Source = inRange(data.downstream, 50000) && inRange(data.upstream, 6000) ? getImage(true) : null;
                img252.Source = inRange(data.downstream, 25000) && inRange(data.upstream, 2000) ? getImage(true) : null;
                img302.Source = inRange(data.downstream, 30000) && inRange(data.upstream, 2000) ? getImage(true) : null;

                // The second group uses the same range test, but a match shows the err image
                // instead of the ok image.
                img1205.Source = inRange(data.downstream, 12000) && inRange(data.upstream, 500) ? getImage(false) : null;
                img1005.Source = inRange(data.downstream, 10000) && inRange(data.upstream, 500) ? getImage(false) : null;
                img705.Source = inRange(data.downstream, 7000) && inRange(data.upstream, 500) ? getImage(false) : null;
                img141.Source = inRange(data.downstream, 14500) && inRange(data.upstream, 1000) ? getImage(false) : null;
                img905.Source = inRange(data.downstream, 9000) && inRange(data.upstream, 500) ? getImage(false) : null;
                img256.Source = inRange(data.downstream, 25000) && inRange(data.upstream, 6000) ? getImage(false) : null;
                img206.Source = inRange(data.downstream, 20000) && inRange(data.upstream, 6000) ? getImage(false) : null;
                img144.Source = inRange(data.downstream, 14500) && inRange(data.upstream, 4000) ? getImage(false) : null;
                img168.Source = inRange(data.downstream, 16500) && inRange(data.upstream, 8000) ? getImage(false) : null;
                img146.Source = inRange(data.downstream, 14500) && inRange(data.upstream, 6000) ? getImage(false) : null;
                img124.Source = inRange(data.downstream, 12000) && inRange(data.upstream, 4000) ? getImage(false) : null;
            }
            else
            {
                // show failure
                error.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds a new BitmapImage from a pack URI into the application's own Images resources on
        /// every call; true picks ok.png and false picks err.png.
        /// </summary>
        private BitmapImage getImage(bool ok)
        {
            if (ok)
            {
                return new BitmapImage(new Uri("pack://application:,,,/VDSL2Tool;component/Images/ok.png"));
            }
            else
            {
                return new BitmapImage(new Uri("pack://application:,,,/VDSL2Tool;component/Images/err.png"));
            }
        }

        private bool inRange(int value, int wanted)
        {
            // The window is inclusive and runs 400 either side: with wanted 20000, values from
            // 19600 through 20400 return true and 19599 returns false.
            if (value >= wanted - 400 && value <= wanted + 400)
            {
                return true;
            }
            return false;
        }

        private void action(IModem modem)
        {
            // While a read is still running, the controls are left as they are and the modem
            // passed in is dropped.
            if (!modemWorker.IsBusy)
            {
                //show progress
                prgBar.Visibility = Visibility.Visible;

                //hide buttons and textboxes
                grdModem.Visibility = Visibility.Collapsed;
                pnlModem.Visibility = Visibility.Collapsed;

                //Eventual custom username / password / IP
                if (txtUsername.Text.Length > 0)
                {
                    modem.SetUser(txtUsername.Text);
                }
                if (txtPassword.Text.Length > 0)
                {
                    modem.SetPass(txtPassword.Text);
                }
                if (txtIP.Text.Length > 0)
                {
                    modem.SetHost(txtIP.Text);
                }

                //work
                modemWorker.RunWorkerAsync(modem);
            }
        }

        /// <summary>
        /// One handler serves every button and compares sender with each button in turn; a click
        /// comes from one button, so only that button's block runs.
        /// </summary>
        private void HandleChange(object sender, RoutedEventArgs e)
        {
            // show info page
            if (sender == btnInfo)
            {
                Process.Start("http://vd.example/");
            }
            // Sagem
            if (sender == btnSagem)
            {
                action(new Sagem());
            }
            // Bbox2
            if (sender == btnBbox)
            {
                action(new Bbox2());
            }
            // Redo
            if (sender == btnRedo)
            {
                //hide all
                cvsResult.Visibility = Visibility.Collapsed;
                // Going back to the modem choice keeps the data field. Upload and clipboard still
                // use the last successful read until a new read finishes and replaces it, with
                // null after a failure.
                error.Visibility = Visibility.Collapsed;
                
                //show buttons/modems
                grdModem.Visibility = Visibility.Visible;
                pnlModem.Visibility = Visibility.Visible;
            }
            // Upload
            if (sender == btnUpload)
            {
                // The stored reading is serialized to JSON and sent as a POST body. The request
                // and the response are handled synchronously on the UI thread, so the window waits
                // until the server answers or the request fails.
                if (data != null)
                {
                    //serialize
                    string json = JsonConvert.SerializeObject(data);
                    //create request
                    HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("http://vd.example/vdsl2tool/post.php");
                    //add required info
                    httpWebRequest.ContentType = "text/json";
                    httpWebRequest.Method = "POST";
                    try
                    {
                        // write data to request
                        using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                        {
                            streamWriter.Write(json);
                            streamWriter.Flush();
                            streamWriter.Close();
                        }
                        //execute
                        HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                        using (StreamReader streamReader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            string result = streamReader.ReadToEnd();
                            // Only a response body of exactly OK counts as success; any other
                            // text, including OK with trailing whitespace or a newline, is
                            // reported as a failure.
                            if (result == "OK")
                            {
                                MessageBox.Show("Data upload succesfull, see http://vd.example/vdsl2tool/", "Data uploaded", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            else
                            {
                                MessageBox.Show("Data upload failed", "Data fail", MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                    catch (WebException)
                    {
                        // The server was unreachable, timed out or answered with an error status.
                        MessageBox.Show("Data upload failed", "Data fail", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            // Clipboard
            if (sender == btnClipboard)
            {
                if (data != null)
                {
                    // Builds a text block wrapped in BBCode-style [code] tags, with tab-separated
                    // downstream and upstream columns, and replaces the clipboard text with it.
                    string output = "[code]" + Environment.NewLine;
                    output += " __________________________________________________" + Environment.NewLine;
                    output += "/                                                  \\" + Environment.NewLine;
                    output += "| VDSL2Tool 3.0 | © Tom Smith | http://vd.example/ |" + Environment.NewLine;
                    output += "\\__________________________________________________/" + Environment.NewLine;
                    output += "\t\t\t\tdownstream\t\t\tupstream" + Environment.NewLine;
                    output += string.Format("Line:\t\t\t{0} kbps\t\t\t{1} kbps", data.downstream, data.upstream) + Environment.NewLine;
                    output += string.Format("Max: \t\t\t{0} kbps\t\t\t{1} kbps", data.calcmaxdownstream, data.calcmaxupstream) + Environment.NewLine;
                    // The profile is written only in this text; none of the window's labels show
                    // it.
                    output += string.Format("Profile: \t\t{0}", data.profile) + Environment.NewLine;
                    output += string.Format("Distance:\t\t{0} m", data.distanceAVG) + Environment.NewLine;
                    output += string.Format("Training:\t\t{0} dB", data.training) + Environment.NewLine;
                    output += string.Format("Attenuation:\t{0} dB", data.att) + Environment.NewLine;
                    output += "[/code]" + Environment.NewLine;
                    Clipboard.SetText(output);
                }
            }

        }
    }
}
