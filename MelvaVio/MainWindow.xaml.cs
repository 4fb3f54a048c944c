using HardwareInterfaces.HAL.Pumps;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using CalsaLin;

namespace MelvaVio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One pump object is shared by every MainWindow and is created when the class is first
        /// used, before any window exists. Every bound control reads from this same instance. Its
        /// Units are given as HardwareAbstraction gives them, so that its display values follow a
        /// change of units.
        /// </summary>
        private static readonly neMESYS pump = new neMESYS(null) { Units = new Units() };

        /// <summary>
        /// This gives the same static instance that the window binds to.
        /// </summary>
        internal neMESYS Pump
        {
            get { return pump; }
        }

        public MainWindow()
        {
            // Any exception from building the window or binding it is shown and not rethrown. The
            // window still opens, with only the steps done before the failure.
            try
            {
                InitializeComponent();

                SetDataContexts();
                // The units box offers the volume units (which flows are shown in, too); the
                // sensor box the Peldenor USB transducers found and not yet held.
                CmbUnits.ItemsSource = Units.VolumeUnitsList.Keys;
                CmbUnits.SelectedItem = pump.Units.VolumeUnitsSelected;
                CmbPressureSensor.ItemsSource = PeldenorPressureSensor.AvailableOmegas;
                // The pump's notified values go to its own logs (flow, flow and pressure setpoints),
                // which the chart's series show.
                pump.PropertyChanged += (s, e) => pump.AddLog(e.PropertyName, pump.GetLogMeasurement(e.PropertyName));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        // A method for explicitly setting the DataContext of interface elements
        private void SetDataContexts()
        {
            // The window's own DataContext is never set, so controls do not inherit the pump. A
            // new control bound to it needs its own line here.
            L_PumpsFound.DataContext = pump;
            L_PumpName.DataContext = pump;
            L_Pressure.DataContext = pump;
            L_Flow.DataContext = pump;
            L_FillLevel.DataContext = pump;
            L_SyringeDiameter.DataContext = pump;
            L_SyringeStroke.DataContext = pump;
            L_VolumeMax.DataContext = pump;
            L_FlowMax.DataContext = pump;
            L_Status.DataContext = pump;
            L_SetFlow.DataContext = pump;
            L_Operation.DataContext = pump;

            L_Pressure1.DataContext = pump;
            L_Flow1.DataContext = pump;
            L_FillLevel1.DataContext = pump;
            L_Status1.DataContext = pump;
            L_SetFlow1.DataContext = pump;
            L_Operation1.DataContext = pump;
            TB_UserMaxFlow1.DataContext = pump;
            TB_UserSetPressure1.DataContext = pump;
            TB_UserP1.DataContext = pump;
            TB_UserI1.DataContext = pump;
            TB_UserD1.DataContext = pump;
            CB_AutoTune1.DataContext = pump;

            L_Pressure2.DataContext = pump;
            L_Flow2.DataContext = pump;
            L_FillLevel2.DataContext = pump;
            L_PumpedVolume2.DataContext = pump;
            L_Status2.DataContext = pump;
            L_SetFlow2.DataContext = pump;
            L_Operation2.DataContext = pump;
            TB_UserMaxFlow2.DataContext = pump;
            TB_UserSetPressure2.DataContext = pump;
            TB_UserMinVolume2.DataContext = pump;
            TB_UserMaxFill2.DataContext = pump;

            L_PumpingTime.DataContext = pump;
            L_PumpingTime1.DataContext = pump;

            L_Pressure3.DataContext = pump;
            L_Flow3.DataContext = pump;
            L_FlowMax3.DataContext = pump;
            L_SetFlow3.DataContext = pump;
            L_Operation3.DataContext = pump;
            TB_UserMaxFill3.DataContext = pump;
            TB_UserFlowLimit3.DataContext = pump;
            TB_UserPressureLimit3.DataContext = pump;

            L_PressureSensorSN.DataContext = pump;

            L_FlowUnits1.DataContext = pump;
            L_FlowUnits2.DataContext = pump;
            L_FlowUnits3.DataContext = pump;
            L_FlowUnits4.DataContext = pump;
            L_FlowUnits5.DataContext = pump;
            L_FlowUnits6.DataContext = pump;
            L_VolumeUnits1.DataContext = pump;
            L_VolumeUnits2.DataContext = pump;
            L_VolumeUnits3.DataContext = pump;
            L_VolumeUnits4.DataContext = pump;

            PressureChart.DataContext = pump;
        }


        private void BtnConnect_Click(object sender, RoutedEventArgs e)
        {
            // Opens the first pump on the bus that no other object holds, as PumpFactory does with
            // the name chosen there; a pump open already stays connected.
            bool connected = pump.Connected || pump.ConnectPump(neMESYS.ConnectedCetonis.FirstOrDefault());
            if (!connected)
            {
                MessageBox.Show($"Did not connect to pump?");
                return;
            }      
        }

        private void BtnFill_Click(object sender, RoutedEventArgs e)
        {
            pump.Fill();


        }

        private void BtnPump_Click(object sender, RoutedEventArgs e)
        {
            pump.Pump();
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            pump.Stop();
        }

        private void WindowClose(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stop is sent before Disconnect so that it goes out while the connection is still
            // open.
            pump.Stop();
            pump.Disconnect();
        }

        private void BtnRefMove_Click(object sender, RoutedEventArgs e)
        {
            pump.ExecuteReferenceMove();
        }

        private void BtnResetPID_Click(object sender, RoutedEventArgs e)
        {
            pump.PID?.ResetPID();
        }

        private void CmbUnits_Change(object sender, EventArgs e)
        {
            pump.Units.VolumeUnitsSelected = (string)CmbUnits.SelectedItem;
        }

        private void CmbPressureSensor_Choose(object sender, SelectionChangedEventArgs e)
        {
            // As PressureSensorFactory connects a Peldenor and HardwareAbstraction starts it: the
            // sensor streams its pressure to the pump, which turns pressure control on and gets a
            // PID.
            var sensor = new PeldenorPressureSensor((string)CmbPressureSensor.SelectedItem);
            if (!sensor.HaveSensor)
            {
                MessageBox.Show($"Did not connect to pressure sensor {CmbPressureSensor.SelectedItem}?");
                return;
            }
            sensor.SetUidispatcher(Dispatcher);
            sensor.StartStreaming();
            pump.PressureSensor = sensor;
        }

        private void BrowseBtnClick(object sender, RoutedEventArgs e)
        {
            BrowseFilePath();
        }

        internal void BrowseFilePath()
        {
            // Configure save file dialog box
            string driveLetter = System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
            string folder = "EvleLio";
            // GetPathRoot keeps the trailing separator, so "C:\" plus the folder gives
            // "C:\EvleLio".
            string directory = driveLetter + folder;
            // This does nothing if the folder already exists, so the dialog always has a real
            // starting folder.
            System.IO.Directory.CreateDirectory(directory);
            var dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.InitialDirectory = directory;
            dialog.Title = "Select a Directory";
            dialog.Filter = "Directory|*.log";
            // The time is in UTC and uses hyphens because file names cannot contain colons. The
            // result has the form PumpLog-yyyy-MM-ddTHH-mm-ss.log.
            dialog.FileName = "PumpLog-" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss") + ".log";


            // Show save file dialog box
            bool? result = dialog.ShowDialog();

            // Process save file dialog box results
            if (result == true)
            {
                // Get the selected file name
                string filePath = dialog.FileName;

                // Check if the file's directory exists
                if (!Directory.Exists(System.IO.Path.GetDirectoryName(filePath)))
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filePath));
                }

                // Put the selected file name in the textbox
                txtboxfile.Text = filePath;
            }
        }
    }
}
