/*
 * Builds the programmer's Windows Forms controls and holds the settings for one device operation.
 * ControlsClass creates every control in its constructor, arranges them in one-row
 * TableLayoutPanels stacked down the window, and passes button clicks out through delegate fields
 * the owner assigns. Its helper methods read and write controls from any thread by marshalling the
 * call onto the UI thread. DeviceInfoClass turns the text chosen in the operation, board and
 * endpoint combos into flag and offset fields. That text must match its string comparisons
 * exactly, or no branch applies.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Management;
using System.Windows.Forms;


//*********************************************************************************
namespace IOTModuleProgrammer_dotNETFramework
{
    /// <summary>
    /// Creates the controls but never adds them to a form; the owner adds the panels and the log
    /// box. It must be built on the UI thread, because the thread that creates a control's handle
    /// is the one the Invoke-based helpers marshal back to.
    /// </summary>
    internal class ControlsClass
    {
        public TableLayoutPanel tableLayout_OpSelect;
        public Label label_SelectCOM;
        public ComboBox comboBox_COM;
        public Label label_SelectOp;
        public ComboBox comboBox_Operation;
        public Label label_SelectBoard;
        public ComboBox comboBox_Board;
        public Button button_Start;

        public TableLayoutPanel tableLayout_Settings;
        public Label label_SN;
        public TextBox textBox_SN;
        public Label label_AWS;
        public ComboBox comboBox_AWS;
        public Label label_ForceMAC;
        public TextBox textBox_MAC;
        public Label label_BinOffset;
        public TextBox textBox_BinOffset;

        public TableLayoutPanel tableLayout_LoadApp;
        public Label label_AppBin;
        public Button button_LoadAppBin;
        public TextBox textBox_AppBinFileName;

        public TableLayoutPanel tableLayout_LoadCert;
        public Label label_CertBin;
        public Button button_LoadCert;
        public TextBox textBox_CertBinFileName;

        public TextBox textBox_Log;

        public TableLayoutPanel tableLayout_BottomTools;
        public ProgressBar progressBar_Process;
        public Label label_ReadMAC;
        public TextBox textBox_ReadMAC;


        /// <summary>
        /// Parameterless callback type; the owner attaches its own actions without seeing WinForms
        /// event arguments.
        /// </summary>
        public delegate void OnClickEvent();
        /// <summary>
        /// Start with null, so a click does nothing until the owner assigns a handler after
        /// construction.
        /// </summary>
        public OnClickEvent button_Start_onClick;
        public OnClickEvent button_LoadApp_onClick;
        public OnClickEvent button_LoadCert_onClick;


        // Constructor for Controls class
        public ControlsClass()
        {

            //
            tableLayout_OpSelect = new TableLayoutPanel();
            // The operation row is built in the same order as its columns, so each control's
            // position in Controls.Add decides its cell.
            label_SelectCOM = new Label();
            label_SelectCOM.Text = "Select COM";
            label_SelectCOM.AutoSize = true;
            comboBox_COM = new ComboBox();
            // Refreshing on DropDown rebuilds the list and keeps the port the operator chose
            // while it is still there.
            comboBox_COM.DropDown += new System.EventHandler(this.ComboBox_COM_DropDown);
            // Runs only after comboBox_COM exists, because RefreshCOM reads and clears it; at this
            // point nothing is selected, so the first port, if any, is picked.
            RefreshCOM();
            label_SelectOp = new Label();
            label_SelectOp.Text = "Select operation";
            label_SelectOp.AutoSize = true;
            comboBox_Operation = new ComboBox();
            // FillOperationsCombo selects index 0 and sets the width to 300; the next line then
            // makes it 330, so the final width is 330.
            FillOperationsCombo();
            comboBox_Operation.Width = 330;
            label_SelectBoard = new Label();
            label_SelectBoard.Text = "Select board";
            label_SelectBoard.AutoSize = true;
            comboBox_Board = new ComboBox();
            // The handler is attached now, but the board items are filled only near the end of the
            // constructor. Selecting "AT" fires this handler, and it writes textBox_BinOffset,
            // which does not exist yet at this point.
            comboBox_Board.SelectedIndexChanged += new System.EventHandler(this.ComboBox_Board_SelectedIndexChanged);
            button_Start = new Button();
            button_Start.Text = "START";
            button_Start.AutoSize = true;
            button_Start.Click += new System.EventHandler(this.Button_Start_Click);

            // The 30-pixel height cap keeps the AutoSize panel to a single row strip, so each
            // panel's Location places it 30 pixels below the previous one.
            tableLayout_OpSelect.MaximumSize = new System.Drawing.Size(1000, 30);
            tableLayout_OpSelect.AutoScroll = false;
            tableLayout_OpSelect.AutoSize = true;
            // Seven AutoSize columns for the seven controls added below. Adding an eighth control
            // without raising the column count would push it into a new row that the height cap
            // clips.
            tableLayout_OpSelect.ColumnCount = 7;
            tableLayout_OpSelect.RowCount = 1;
            tableLayout_OpSelect.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_OpSelect.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_OpSelect.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_OpSelect.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_OpSelect.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_OpSelect.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_OpSelect.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_OpSelect.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            tableLayout_OpSelect.Location = new Point(10, 10);
            // Add
            tableLayout_OpSelect.Controls.Add(label_SelectCOM);
            // With no explicit cell given, TableLayoutPanel fills cells left to right, so the
            // order of these Add calls is the on-screen order.
            tableLayout_OpSelect.Controls.Add(comboBox_COM);
            tableLayout_OpSelect.Controls.Add(label_SelectOp);
            tableLayout_OpSelect.Controls.Add(comboBox_Operation);
            tableLayout_OpSelect.Controls.Add(label_SelectBoard);
            tableLayout_OpSelect.Controls.Add(comboBox_Board);
            tableLayout_OpSelect.Controls.Add(button_Start);



            //
            tableLayout_Settings = new TableLayoutPanel();
            label_SN = new Label();
            label_SN.Text = "Serial Number";
            label_SN.AutoSize = true;
            // The default serial is eight zeros, then the two-digit year and unpadded week number,
            // then "0001". Week 9 gives a 15-character serial and week 40 gives 16, so the length
            // is not fixed.
            textBox_SN = new TextBox();
            textBox_SN.Text = "00000000";
            textBox_SN.Text += GetWeekAndYear();
            textBox_SN.Text += "0001";
            textBox_SN.Width = 200;
            label_AWS = new Label();
            label_AWS.Text = "AWS Endpoint";
            label_AWS.AutoSize = true;
            comboBox_AWS = new ComboBox();
            FillAWSCombo();
            label_ForceMAC = new Label();
            label_ForceMAC.Text = "Force MAC";
            label_ForceMAC.AutoSize = true;
            textBox_MAC = new TextBox();
            textBox_MAC.Text = "";
            textBox_MAC.Width = 150;
            label_BinOffset = new Label();
            label_BinOffset.Text = "App binary offset";
            label_BinOffset.AutoSize = true;
            textBox_BinOffset = new TextBox();
            // Matches the value the board handler writes for "AT", which FillBoardsCombo selects
            // as the initial board.
            textBox_BinOffset.Text = "0x1000";
            textBox_BinOffset.Width = 88;

            tableLayout_Settings.MaximumSize = new System.Drawing.Size(1000, 30);
            tableLayout_Settings.AutoScroll = false;
            tableLayout_Settings.AutoSize = true;
            // Eight columns for the four label/input pairs added below, in pair order.
            tableLayout_Settings.ColumnCount = 8;
            tableLayout_Settings.RowCount = 1;
            tableLayout_Settings.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_Settings.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_Settings.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_Settings.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_Settings.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_Settings.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_Settings.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_Settings.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_Settings.RowStyles.Add(new RowStyle(SizeType.Absolute, 10));
            tableLayout_Settings.Location = new Point(10, 40);
            // Add
            tableLayout_Settings.Controls.Add(label_SN);
            tableLayout_Settings.Controls.Add(textBox_SN);
            tableLayout_Settings.Controls.Add(label_AWS);
            tableLayout_Settings.Controls.Add(comboBox_AWS);
            tableLayout_Settings.Controls.Add(label_ForceMAC);
            tableLayout_Settings.Controls.Add(textBox_MAC);
            tableLayout_Settings.Controls.Add(label_BinOffset);
            tableLayout_Settings.Controls.Add(textBox_BinOffset);



            //
            tableLayout_LoadApp = new TableLayoutPanel();
            label_AppBin = new Label();
            label_AppBin.Text = "App binary file";
            button_LoadAppBin = new Button();
            button_LoadAppBin.Text = "load";
            button_LoadAppBin.AutoSize = true;
            button_LoadAppBin.Click += new System.EventHandler(this.Button_LoadAppBin_Click);
            // The read-only field shows the chosen file path, so only code writes it. TabStop
            // false makes the Tab key skip it.
            textBox_AppBinFileName = new TextBox();
            textBox_AppBinFileName.Text = "";
            textBox_AppBinFileName.Width = 710;
            textBox_AppBinFileName.ReadOnly = true;
            textBox_AppBinFileName.BorderStyle = BorderStyle.Fixed3D;
            textBox_AppBinFileName.TabStop = false;

            tableLayout_LoadApp.MaximumSize = new System.Drawing.Size(1000, 30);
            tableLayout_LoadApp.AutoScroll = false;
            tableLayout_LoadApp.AutoSize = true;
            tableLayout_LoadApp.ColumnCount = 3;
            tableLayout_LoadApp.RowCount = 1;
            tableLayout_LoadApp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_LoadApp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_LoadApp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_LoadApp.RowStyles.Add(new RowStyle(SizeType.Absolute, 10));
            tableLayout_LoadApp.Location = new Point(10, 70);
            // Add
            tableLayout_LoadApp.Controls.Add(label_AppBin);
            tableLayout_LoadApp.Controls.Add(button_LoadAppBin);
            tableLayout_LoadApp.Controls.Add(textBox_AppBinFileName);





            //
            tableLayout_LoadCert = new TableLayoutPanel();
            label_CertBin = new Label();
            label_CertBin.Text = "Certificate binary file";
            button_LoadCert = new Button();
            button_LoadCert.Text = "load";
            // Forwards to button_LoadCert_onClick through Button_LoadCert_Click, in the same way
            // as the app-binary load button.
            button_LoadCert.Click += new System.EventHandler(this.Button_LoadCert_Click);
            textBox_CertBinFileName = new TextBox();
            textBox_CertBinFileName.Text = "";
            textBox_CertBinFileName.Width = 710;
            textBox_CertBinFileName.ReadOnly = true;
            textBox_CertBinFileName.BorderStyle = BorderStyle.Fixed3D;
            textBox_CertBinFileName.TabStop = false;

            tableLayout_LoadCert.MaximumSize = new System.Drawing.Size(1000, 30);
            tableLayout_LoadCert.AutoScroll = false;
            tableLayout_LoadCert.AutoSize = true;
            tableLayout_LoadCert.ColumnCount = 3;
            tableLayout_LoadCert.RowCount = 1;
            tableLayout_LoadCert.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_LoadCert.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_LoadCert.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_LoadCert.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            tableLayout_LoadCert.Location = new Point(10, 100);
            // Add
            tableLayout_LoadCert.Controls.Add(label_CertBin);
            tableLayout_LoadCert.Controls.Add(button_LoadCert);
            tableLayout_LoadCert.Controls.Add(textBox_CertBinFileName);





            //
            textBox_Log = new TextBox();
            textBox_Log.Text = "";
            // The read-only, multi-line log grows through UpdateTextBox, which appends one line
            // per call.
            textBox_Log.Multiline = true;
            textBox_Log.ScrollBars = ScrollBars.Vertical;
            textBox_Log.Width = 900;
            textBox_Log.Height = 350;
            textBox_Log.Location = new Point(10, 130);
            textBox_Log.BackColor = System.Drawing.Color.Black;
            textBox_Log.ForeColor = System.Drawing.Color.GreenYellow;
            // A fixed-width font keeps tool output columns lined up.
            textBox_Log.Font = new Font("Consolas", 8);
            textBox_Log.ReadOnly = true;






            //
            tableLayout_BottomTools = new TableLayoutPanel();
            label_ReadMAC = new Label();
            label_ReadMAC.Text = "READ MAC:";
            label_ReadMAC.AutoSize = true;
            textBox_ReadMAC = new TextBox();
            textBox_ReadMAC.Text = "";
            textBox_ReadMAC.Width = 150;
            textBox_ReadMAC.ReadOnly = true;
            progressBar_Process = new ProgressBar();
            progressBar_Process.Width = 670;
            progressBar_Process.Value = 0;
            progressBar_Process.Minimum = 0;
            // UpdateProgressBar callers must pass values from 0 to 100. A value outside this range
            // makes the Value setter throw, and the helper catches and logs that exception.
            progressBar_Process.Maximum = 100;

            tableLayout_BottomTools.MaximumSize = new System.Drawing.Size(1000, 30);
            tableLayout_BottomTools.AutoScroll = false;
            tableLayout_BottomTools.AutoSize = true;
            tableLayout_BottomTools.ColumnCount = 3;
            tableLayout_BottomTools.RowCount = 1;
            tableLayout_BottomTools.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_BottomTools.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_BottomTools.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableLayout_BottomTools.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            tableLayout_BottomTools.Location = new Point(10, 500);
            // Add
            tableLayout_BottomTools.Controls.Add(label_ReadMAC);
            tableLayout_BottomTools.Controls.Add(textBox_ReadMAC);
            tableLayout_BottomTools.Controls.Add(progressBar_Process);





            // Filled here, after textBox_BinOffset exists. Setting SelectedItem raises
            // SelectedIndexChanged, and the handler writes that text box.
            FillBoardsCombo();
            // These calls must come after every Controls.Add, since they only visit the controls a
            // panel already holds.
            AlignLabelsInTableLayout(tableLayout_OpSelect);
            AlignLabelsInTableLayout(tableLayout_Settings);
            AlignLabelsInTableLayout(tableLayout_LoadApp);
            AlignLabelsInTableLayout(tableLayout_LoadCert);
            AlignLabelsInTableLayout(tableLayout_BottomTools);


            // Also the default for delegate fields. Any handler the owner assigns must be set
            // after the constructor returns, or this line would clear it.
            button_Start_onClick = null;
            button_LoadApp_onClick = null;
            button_LoadCert_onClick = null;
        }
        //---------------- end constructor


        private void Button_LoadCert_Click(object sender, System.EventArgs e)
        {
            // The null-conditional call ignores clicks while no handler is assigned.
            button_LoadCert_onClick?.Invoke();
        }

        private void Button_LoadAppBin_Click(object sender, System.EventArgs e)
        {
            button_LoadApp_onClick?.Invoke();
        }

        private void ComboBox_Board_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Reads the item as a string and compares it by value. Any board other than "AT",
            // including no selection, falls into the else branch.
            string sBoard = (sender as ComboBox).SelectedItem as string;

            if (sBoard == "AT")
            {
                // Same offsets DeviceInfoClass.SetBoardType uses: 0x1000 for "AT" and 0x0000 for
                // the other three boards. The user may still edit the box afterwards.
                textBox_BinOffset.Text = "0x1000";
            }
            else
            {
                textBox_BinOffset.Text = "0x0000";
            }
        }


        private void ComboBox_COM_DropDown(System.Object sender, System.EventArgs e)
        {
            // Runs just before the list opens, so its contents reflect the ports present at that
            // moment.
            RefreshCOM();
        }
        

        private void Button_Start_Click(object sender, System.EventArgs e)
        {
            button_Start_onClick?.Invoke();
        }



        // COM
        void RefreshCOM()
        {
            // The list is rebuilt each time the drop-down opens so that ports plugged in after
            // start appear; the chosen port stays selected, else the first, or none when no port
            // exists.
            string chosen = comboBox_COM.SelectedItem as string;
            // Clears any leftover edit text, so an empty port list does not keep showing a name
            // that is gone.
            comboBox_COM.Text = "";
            comboBox_COM.Items.Clear();
            // Items are added in the same order as this array, so an index into portNames is also
            // an index into the combo items.
            string[] portNames = System.IO.Ports.SerialPort.GetPortNames();
            foreach (string i in portNames)
            {
                comboBox_COM.Items.Add(i);
            }
            if (comboBox_COM.Items.Count > 0)
            {
                // IndexOf returns -1 when the previous choice is null or unplugged, and Max turns
                // that into 0. With ports COM1 and COM3, a previous COM3 gives index 1, and a
                // previous COM5 gives 0, which selects COM1.
                comboBox_COM.SelectedIndex = Math.Max(0, Array.IndexOf(portNames, chosen));
                return;
            }
            comboBox_COM.SelectedItem = null;
        }
        // Operations
        void FillOperationsCombo()
        {
            // Each string here must equal one tested in DeviceInfoClass.SetOperations. Renaming an
            // entry on only one side leaves that operation with every flag false.
            comboBox_Operation.Items.Clear();
            comboBox_Operation.Items.Add("Program App and Certificate (generate)");
            comboBox_Operation.Items.Add("Program App and Certificate (existing)");
            comboBox_Operation.Items.Add("Program App Only");
            comboBox_Operation.Items.Add("Program Certificate Only (generate)");
            comboBox_Operation.Items.Add("Program Certificate Only (existing)");
            comboBox_Operation.Items.Add("Program Custom Binary (no erase)");
            comboBox_Operation.Items.Add("Read entire chip");
            comboBox_Operation.Items.Add("Read certificates");
            comboBox_Operation.Items.Add("Read MAC");
            comboBox_Operation.Items.Add("Erase entire chip");
            comboBox_Operation.Items.Add("Generate Certificates Only");
            comboBox_Operation.Items.Add("Merge App and Certificate (both existing)");
            // Preselects the first operation, so SelectedItem is never null before the user picks
            // one.
            comboBox_Operation.SelectedIndex = 0;
            comboBox_Operation.Width = 300;
        }
        // Boards
        void FillBoardsCombo()
        {
            comboBox_Board.Items.Clear();
            comboBox_Board.Items.Add("AT");
            comboBox_Board.Items.Add("EPP");
            comboBox_Board.Items.Add("Voice");
            comboBox_Board.Items.Add("Robot");
            // Selecting by value needs an exact match with an added item; "AT" selects index 0 and
            // raises the board handler.
            comboBox_Board.SelectedItem = "AT";
        }
        // AWS
        void FillAWSCombo()
        {
            comboBox_AWS.Items.Clear();
            comboBox_AWS.Items.Add("DEV");
            comboBox_AWS.Items.Add("TEST");
            comboBox_AWS.Items.Add("PROD");
            // Preselects the first endpoint; these three names are the ones DeviceInfoClass.SetAWS
            // recognises.
            comboBox_AWS.SelectedItem = "DEV";
        }
        // Align labels
        // Method to align the labels in a TableLayoutPanel to the center.
        void AlignLabelsInTableLayout(TableLayoutPanel tableLayoutPanel)
        {
            // Loop through each control in the TableLayoutPanel
            foreach (Control control in tableLayoutPanel.Controls)
            {
                // Check if the control is a Label
                if (control is Label label)
                {
                    // Set the label's anchor to None to center it
                    label.Anchor = AnchorStyles.None;
                }
            }
        }




        /// <summary>
        /// Returns the two-digit year followed by the week of the year, taken from the en-US
        /// calendar, week rule and first day of week. The week number is not zero-padded.
        /// </summary>
        string GetWeekAndYear()
        {
            // Uses the U.S. English culture.
            System.Globalization.CultureInfo ci =
                new System.Globalization.CultureInfo("en-US");

            // Calendar used by the culture.
            System.Globalization.Calendar myCal = ci.Calendar;

            // CalendarWeekRule value of the culture.
            System.Globalization.CalendarWeekRule myCWR =
                ci.DateTimeFormat.CalendarWeekRule;

            // FirstDayOfWeek value of the culture.
            DayOfWeek myFirstDOW =
                ci.DateTimeFormat.FirstDayOfWeek;

            // These console lines only trace the calendar settings; nothing else reads them, and
            // only the return value feeds the serial number.
            Console.WriteLine("The CalendarWeekRule used for the en-US culture is {0}.", myCWR);
            Console.WriteLine("The FirstDayOfWeek used for the en-US culture is {0}.", myFirstDOW);

            // Displays the calendar week of year for the current date .
            Console.WriteLine("Therefore, the current week is Week {0} of the current year.",
                myCal.GetWeekOfYear(DateTime.Now, myCWR, myFirstDOW));

            // Retrieves the last day of the current year.
            DateTime LastDayOfYear = new DateTime(DateTime.Now.Year, 12, 31);

            // Displays the result of the number of weeks of the year represented by the last day of the current year.
            Console.WriteLine("There are {0} weeks in the current year ({1}).",
                myCal.GetWeekOfYear(LastDayOfYear, myCWR, myFirstDOW),
                LastDayOfYear.Year);

            // Reads DateTime.Now here and again a moment earlier in the trace output, so the two
            // readings can fall on either side of midnight. The returned value uses this second
            // reading.
            return DateTime.Now.ToString("yy") + myCal.GetWeekOfYear(DateTime.Now, myCWR, myFirstDOW).ToString();
        }


        // This delegate enables asynchronous calls for setting
        // the text property on a TextBox control.
        private delegate void SafeCallDelegateTextBoxSetText(TextBox control, string val);
        /// <summary>
        /// Each delegate matches the signature of one helper below, so a helper can pass itself to
        /// Control.Invoke and re-enter on the UI thread.
        /// </summary>
        private delegate string SafeCallDelegateTextBoxGetText(TextBox control);
        private delegate object SafeCallDelegateComboBoxGetSelectedItem(ComboBox control);
        private delegate void SafeCallDelegateButtonSetText(Button control, string val);
        private delegate void SafeCallDelegateProgressBarSetVal(ProgressBar control, int val);

        // Write text into the log control
        public void UpdateTextBox(TextBox control, string val)
        {
            // Every helper follows the same pattern: off the UI thread, Invoke runs the same
            // method synchronously on the control's thread, then the direct branch does the work.
            // Any exception, including one from Invoke, is written to the console and not
            // rethrown.
            try
            {
                if (control.InvokeRequired)
                {
                    SafeCallDelegateTextBoxSetText d = new SafeCallDelegateTextBoxSetText(UpdateTextBox);
                    control.Invoke(d, new object[] { control, val });
                }
                else 
                {
                    // Appends rather than replaces, adding a newline after each message so every
                    // call makes one log line.
                    control.AppendText(val + Environment.NewLine);
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e);
            }
        }

        // Write text into the control
        public void SetTextBox(TextBox control, string val)
        {
            try
            {
                if (control.InvokeRequired)
                {
                    SafeCallDelegateTextBoxSetText d = new SafeCallDelegateTextBoxSetText(SetTextBox);
                    control.Invoke(d, new object[] { control, val });
                }
                else 
                {
                    // Replaces the whole text and adds a trailing newline, unlike
                    // SetTextBoxNoCRLF.
                    control.Text = val + Environment.NewLine;
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e);
            }
        }

        // Write text into the control with no CRLF
        public void SetTextBoxNoCRLF(TextBox control, string val)
        {
            try
            {
                if (control.InvokeRequired)
                {
                    SafeCallDelegateTextBoxSetText d = new SafeCallDelegateTextBoxSetText(SetTextBoxNoCRLF);
                    control.Invoke(d, new object[] { control, val });
                }
                else 
                {
                    // Replaces the text exactly as given.
                    control.Text = val;
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e);
            }
        }

        // Set button textto the control
        public void SetButtonText(Button control, string val)
        {
            try
            {
                if (control.InvokeRequired)
                {
                    SafeCallDelegateButtonSetText d = new SafeCallDelegateButtonSetText(SetButtonText);
                    control.Invoke(d, new object[] { control, val });
                }
                else 
                {
                    // Button text set from a worker thread goes through the Invoke branch.
                    control.Text = val;
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e);
            }
        }

        // Read text string from text control
        public string ReadTextBox(TextBox control)
        {
            try
            {
                if (control.InvokeRequired)
                {
                    SafeCallDelegateTextBoxGetText d = new SafeCallDelegateTextBoxGetText(ReadTextBox);
                    // Control.Invoke blocks until the UI thread has run the read, so the caller
                    // gets the current text.
                    return control.Invoke(d, new object[] { control }) as string;
                }
                else
                {
                    return control.Text;
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e);
                // On failure the caller gets an empty string rather than an exception, so it
                // cannot tell an error from an empty box.
                return "";
            }
        }

        // Read item string from combo box control
        public object ComboGetSelectedItem(ComboBox control)
        {
            try
            {
                if (control.InvokeRequired)
                {
                    SafeCallDelegateComboBoxGetSelectedItem d = new SafeCallDelegateComboBoxGetSelectedItem(ComboGetSelectedItem);
                    return control.Invoke(d, new object[] { control }) as string;
                }
                else
                {
                    // Returns the selected item object, or null when nothing is selected.
                    return control.SelectedItem;
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e);
                // A failed read also returns null, the same value as no selection.
                return null;
            }
        }

        // Set progress bar val
        public void UpdateProgressBar(ProgressBar control, int val)
        {
            try
            {
                if (control.InvokeRequired)
                {
                    SafeCallDelegateProgressBarSetVal d = new SafeCallDelegateProgressBarSetVal(UpdateProgressBar);
                    control.Invoke(d, new object[] { control, val });
                }
                else
                {
                    // Values outside the bar's range throw here and are only logged, so the bar
                    // keeps its previous value.
                    control.Value = val;
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e);
            }
        }

    }


    /// <summary>
    /// Holds the choices for one run as plain public fields. The Set methods turn combo text into
    /// flags and offsets, and the rest are written by code outside this class.
    /// </summary>
    internal class DeviceInfoClass
    {
        /// <summary>
        /// Port name text such as "COM3", as listed by SerialPort.GetPortNames.
        /// </summary>
        public string com;
        public string mac;
        public string serial_number;
        public string operation;
        public string aws_endpoint;
        public string aws_endpoint_addr;
        public string board;
        public string bin_offset;
        public string cert_offset;
        public string nvs_bin_size;
        public string app_bin_path;
        public string cert_bin_path;
        public string cert_gen_path;
        public string csv_name;
        public string nvs_bin_name;
        public string readout_path;
        public string merge_path;
        /// <summary>
        /// Cleared by every SetOperations call, so a MAC read in one run does not carry into the
        /// next.
        /// </summary>
        public bool flag_mac_read;
        /// <summary>
        /// Initialised to 0. Nothing in this class sets it afterwards.
        /// </summary>
        public int val_exit_code;


        /// <summary>
        /// Each flag marks one step of the chosen operation. SetOperations clears them all, then
        /// sets only the steps its matching branch lists.
        /// </summary>
        public bool op_read_mac;
        public bool op_force_mac;
        public bool op_erase;
        public bool op_prog_app_bin;
        public bool op_prog_cert_bin;
        public bool op_gen_cert;
        public bool op_prog_cert;
        public bool op_readout_all;
        public bool op_readout_cert;
        public bool op_merge_bin;


        /// <summary>
        /// nvs_bin_name, cert_gen_path, readout_path and merge_path get no value here and stay null
        /// until assigned. nvs_bin_name is set by SetBoardType for one of the four known boards.
        /// </summary>
        public DeviceInfoClass()
        {
            com = "COM0";
            mac = "00-00-00-00-00-00";
            serial_number = "";
            operation = "";
            aws_endpoint = "";
            aws_endpoint_addr = "";
            board = "";
            bin_offset = "0x1000";
            // SetBoardType replaces this for all four known boards, for example with 0x1B000 for
            // "AT".
            cert_offset = "0x3B000";
            nvs_bin_size = "0x3000";    // Size of NVS bin to be generated
            app_bin_path = "";
            cert_bin_path = "";
            csv_name = "_nvs_ext.csv";
            flag_mac_read = false;
            val_exit_code = 0;
            op_read_mac = false;
            op_force_mac = false;
            op_erase = false;
            op_prog_app_bin = false;
            op_prog_cert_bin = false;
            op_gen_cert = false;
            op_prog_cert = false;
            op_readout_all = false;
            op_readout_cert = false;
            op_merge_bin = false;
        }

        /// <summary>
        /// Resets the MAC, the MAC-read flag and every operation flag, then sets the flags for the
        /// one operation whose text matches op. An unmatched string leaves all flags false, with
        /// operation still holding that text.
        /// </summary>
        public void SetOperations(string op)
        {
            flag_mac_read = false;
            // A forced MAC from an earlier run is wiped here too, so SetForcedMAC must be called
            // after this method.
            mac = "00-00-00-00-00-00";
            operation = op;
            op_read_mac = false;
            op_force_mac = false;
            op_erase = false;
            op_prog_app_bin = false;
            op_prog_cert_bin = false;
            op_gen_cert = false;
            op_prog_cert = false;
            op_readout_all = false;
            op_readout_cert = false;
            op_merge_bin = false;

            // The strings must match FillOperationsCombo exactly, including case and the text in
            // parentheses.
            if (operation == "Program App and Certificate (generate)")
            {
                op_read_mac = true;
                op_erase = true;
                op_prog_app_bin = true;
                op_gen_cert = true;
                op_prog_cert = true;
                // Each branch returns after setting its flags, so at most one branch applies per
                // call.
                return;
            }
            // Uses an existing certificate binary (op_prog_cert_bin) instead of generating one.
            // For this reason it does not need to read the MAC.
            if (operation == "Program App and Certificate (existing)")
            {
                op_erase = true;
                op_prog_app_bin = true;
                op_prog_cert_bin = true;
                return;
            }
            if (operation == "Program App Only")
            {
                op_erase = true;
                op_prog_app_bin = true;
                return;
            }
            if (operation == "Program Certificate Only (generate)")
            {
                op_read_mac = true;
                op_gen_cert = true;
                op_prog_cert = true;
                return;
            }
            if (operation == "Program Certificate Only (existing)")
            {
                op_prog_cert_bin = true;
                return;
            }
            // Same flag as the app-only branch but without op_erase, so the target is not erased
            // first.
            if (operation == "Program Custom Binary (no erase)")
            {
                op_prog_app_bin = true;
                return;
            }
            if (operation == "Read entire chip")
            {
                op_readout_all = true;
                return;
            }
            if (operation == "Read certificates")
            {
                op_readout_cert = true;
                return;
            }
            if (operation == "Read MAC")
            {
                op_read_mac = true;
                return;
            }
            if (operation == "Erase entire chip")
            {
                op_erase = true;
                return;
            }
            // Reads the MAC and generates certificates but sets no program flag, so nothing is
            // written to the device.
            if (operation == "Generate Certificates Only")
            {
                op_read_mac = true;
                op_gen_cert = true;
                return;
            }
            if (operation == "Merge App and Certificate (both existing)")
            {
                op_merge_bin = true;
                return;
            }
        }

        /// <summary>
        /// Sets offsets, NVS size and CSV and binary names for a known board. An unknown name
        /// changes only the board field and keeps the previous offsets.
        /// </summary>
        public void SetBoardType(string in_board)
        {
            board = in_board;
            if (board == "AT")
            {
                bin_offset = "0x1000";
                // 0x3000 is 12 KiB, three 4 KiB pages. Starting at 0x1B000, the NVS region ends at
                // 0x1E000.
                nvs_bin_size = "0x3000";    // 0x3000 hex rounded to 4K page;
                cert_offset = "0x1B000";
                csv_name = "_nvs_ext.csv";
                nvs_bin_name = "_nvs_ext.bin";
                return;
            }
            if (board == "EPP")
            {
                bin_offset = "0x0000";
                nvs_bin_size = "0x3000";    // 0x3000 hex rounded to 4K page;
                cert_offset = "0x1B000";
                csv_name = "_nvs_ext.csv";
                nvs_bin_name = "_nvs_ext.bin";
                return;
            }
            if (board == "Voice")
            {
                bin_offset = "0x0000";
                // 0x10000 is 64 KiB, sixteen 4 KiB pages. With cert_offset 0x3F0000, the region
                // ends exactly at 0x400000.
                nvs_bin_size = "0x10000";   // 0x10000 hex rounded to 4K page;
                cert_offset = "0x3F0000";
                csv_name = "_VOICE_nvs_ext.csv";
                nvs_bin_name = "_VOICE_nvs_ext.bin";
                return;
            }
            if (board == "Robot")
            {
                // Same sizes and offsets as "EPP"; only the CSV and binary names differ.
                bin_offset = "0x0000";
                nvs_bin_size = "0x3000";    // 0x3000 hex rounded to 4K page;
                cert_offset = "0x1B000";
                csv_name = "_ROBOT_nvs_ext.csv";
                nvs_bin_name = "_ROBOT_nvs_ext.bin";
                return;
            }
        }

        /// <summary>
        /// Maps the endpoint name to its host address. A name other than the three listed leaves
        /// aws_endpoint_addr at its previous value.
        /// </summary>
        public void SetAWS(string in_aws)
        {
            aws_endpoint = in_aws;
            if (aws_endpoint == "DEV")
            {
                aws_endpoint_addr = "dev-endpoint.iot.example";
                return;
            }
            if (aws_endpoint == "TEST")
            {
                aws_endpoint_addr = "test-endpoint.iot.example";
                return;
            }
            if (aws_endpoint == "PROD")
            {
                aws_endpoint_addr = "prod-endpoint.iot.example";
                return;
            }
        }

        /// <summary>
        /// An empty string changes nothing, so the read-MAC choice from SetOperations stands.
        /// Because SetOperations resets the MAC fields, this call must follow it.
        /// </summary>
        public void SetForcedMAC(string in_mac)
        {
            if (in_mac != "")
            {
                op_force_mac = true;
                // A forced MAC replaces reading it from the device. For "Generate Certificates
                // Only", op_read_mac becomes false while op_gen_cert stays true, and mac holds the
                // given text unchecked.
                op_read_mac = false;
                mac = in_mac;
            }
        }
    }

}
