/*
 * Loads a scenario workbook into the shared DataHandler.dsCCM dataset and the static GlobalPar
 * values, shows its Vehicle and Target tables in two grids, and, when the run picture is clicked,
 * computes nested shares and sales down a tree of Root, Lev0, Lev1, Lev2, VehClass and Vehicle
 * nodes, then writes the results to an .xls workbook through NPOI. A run needs a load first: the
 * run picture is enabled only when the loaded Vehicle table has rows, and it is disabled again
 * when a run ends, so every run follows a fresh load. The output folder comes from a saved user
 * setting that a menu item can change, and output file names are built from the scenario name
 * captured at load time. Two further routines raise one vehicle's or one class's price by 0.01%
 * and record the resulting sales changes as a cross-elasticity matrix. The XSL export and the log
 * viewer use a per-scenario subfolder under that same output setting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Xsl;

using Common;
using DataAccess;
using NPOI.HPSF;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using Row = NPOI.SS.UserModel.IRow;

namespace ClientUI
{
    /// <summary>
    /// Keeps only per-session paths and the scenario name as instance fields; the scenario tables
    /// live in the static DataHandler.dsCCM and GlobalPar, which the handlers below read and write
    /// in turn.
    /// </summary>
    public class frmData : Form
    {
	/// <summary>
	/// Bound to the Vehicle table after a load; read-only with whole-row selection, and
	/// ConfigureGridV hides four of its columns on every bind.
	/// </summary>
	private DataGridView grdV;
	/// <summary>
	/// Serves as the run button: picRun_Click starts the model, and its image and Enabled flag show
	/// whether a loaded scenario is ready (green car, enabled) or not (blue car, disabled).
	/// </summary>
	private PictureBox picRun;
	/// <summary>
	/// Its File menu exposes Open, Output Files To and Exit; the other File and Help entries are
	/// created hidden or disabled.
	/// </summary>
	private MenuStrip mstMain;
	private ToolStripMenuItem mnuF;
	private ToolStripMenuItem mnuFNew;
	private ToolStripMenuItem mnuFOpen;
	private ToolStripSeparator toolStripSep0;
	private ToolStripMenuItem mnuFSave;
	private ToolStripMenuItem mnuFVisualize;
	private ToolStripSeparator toolStripSep1;
	private ToolStripMenuItem mnuFPrint;
	private ToolStripMenuItem mnuFPrintPreview;
	private ToolStripSeparator toolStripSep2;
	private ToolStripMenuItem mnuFExit;
	private ToolStripMenuItem mnuH;
	private ToolStripMenuItem mnuHContent;
	private ToolStripMenuItem mnuHIndex;
	private ToolStripMenuItem mnuHSearch;
	private ToolStripSeparator toolStripSep;
	private ToolStripMenuItem mnuHAbout;
	/// <summary>
	/// Shared by every Open; mnuFOpen_Click resets and reconfigures it each time, so only the
	/// remembered input folder carries over between opens.
	/// </summary>
	private OpenFileDialog ofdD;
	/// <summary>
	/// Its only item is sstP1, which is why the run code can address the status text as
	/// sstS.Items[0].
	/// </summary>
	private StatusStrip sstS;
	/// <summary>
	/// Starts with zero width and no text; the run code sets it to a processing message and then to
	/// a done message.
	/// </summary>
	private ToolStripStatusLabel sstP1;

	/// <summary>
	/// Disposes the components container only when it was created, then lets the base form dispose
	/// its controls.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		// components is not assigned by InitializeComponent here, so this branch is skipped unless
		// something else sets it.
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Builds the layout: menu at the top, run picture at the top right, output-folder label under
	/// the menu, the vehicle grid above the second grid, and the status strip at the bottom. Only
	/// Open, Output Files To and Exit get Click handlers among the menu items. The picture is given
	/// the green image here, but frmData_Load swaps in the blue image and disables it before the
	/// form first appears.
	/// </summary>
	private void InitializeComponent()
	{
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmData));
		this.grdV = new System.Windows.Forms.DataGridView();
		this.mstMain = new System.Windows.Forms.MenuStrip();
		this.mnuF = new System.Windows.Forms.ToolStripMenuItem();
		this.mnuFNew = new System.Windows.Forms.ToolStripMenuItem();
		this.mnuFOpen = new System.Windows.Forms.ToolStripMenuItem();
		this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
		this.outputFileToToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
		this.toolStripSep0 = new System.Windows.Forms.ToolStripSeparator();
		this.mnuFSave = new System.Windows.Forms.ToolStripMenuItem();
		this.mnuFVisualize = new System.Windows.Forms.ToolStripMenuItem();
		this.toolStripSep1 = new System.Windows.Forms.ToolStripSeparator();
		this.mnuFPrint = new System.Windows.Forms.ToolStripMenuItem();
		this.mnuFPrintPreview = new System.Windows.Forms.ToolStripMenuItem();
		this.toolStripSep2 = new System.Windows.Forms.ToolStripSeparator();
		this.mnuFExit = new System.Windows.Forms.ToolStripMenuItem();
		this.mnuH = new System.Windows.Forms.ToolStripMenuItem();
		this.mnuHContent = new System.Windows.Forms.ToolStripMenuItem();
		this.mnuHIndex = new System.Windows.Forms.ToolStripMenuItem();
		this.mnuHSearch = new System.Windows.Forms.ToolStripMenuItem();
		this.toolStripSep = new System.Windows.Forms.ToolStripSeparator();
		this.mnuHAbout = new System.Windows.Forms.ToolStripMenuItem();
		this.picRun = new System.Windows.Forms.PictureBox();
		this.ofdD = new System.Windows.Forms.OpenFileDialog();
		this.sstS = new System.Windows.Forms.StatusStrip();
		this.sstP1 = new System.Windows.Forms.ToolStripStatusLabel();
		this.lblOutputDir = new System.Windows.Forms.Label();
		this.grdL = new System.Windows.Forms.DataGridView();
		((System.ComponentModel.ISupportInitialize)(this.grdV)).BeginInit();
		this.mstMain.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.picRun)).BeginInit();
		this.sstS.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.grdL)).BeginInit();
		this.SuspendLayout();
		// 
		// grdV
		// 
		this.grdV.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.ColumnHeader;
		this.grdV.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
		this.grdV.Location = new System.Drawing.Point(12, 95);
		this.grdV.Name = "grdV";
		this.grdV.ReadOnly = true;
		this.grdV.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
		this.grdV.Size = new System.Drawing.Size(824, 142);
		this.grdV.TabIndex = 3;
		this.grdV.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.grdV_CellContentClick);
		this.grdV.RowHeaderMouseDoubleClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.grdV_RowHeaderMouseDoubleClick);
		// 
		// mstMain
		// 
		this.mstMain.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.mstMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuF,
            this.mnuH});
		this.mstMain.Location = new System.Drawing.Point(0, 0);
		this.mstMain.Name = "mstMain";
		this.mstMain.Size = new System.Drawing.Size(848, 24);
		this.mstMain.TabIndex = 19;
		// 
		// mnuF
		// 
		this.mnuF.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuFNew,
            this.mnuFOpen,
            this.toolStripSeparator1,
            this.outputFileToToolStripMenuItem,
            this.toolStripSep0,
            this.mnuFSave,
            this.mnuFVisualize,
            this.toolStripSep1,
            this.mnuFPrint,
            this.mnuFPrintPreview,
            this.toolStripSep2,
            this.mnuFExit});
		this.mnuF.Name = "mnuF";
		this.mnuF.Size = new System.Drawing.Size(43, 20);
		this.mnuF.Text = "&File";
		// 
		// mnuFNew
		// 
		this.mnuFNew.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.mnuFNew.Image = ((System.Drawing.Image)(resources.GetObject("mnuFNew.Image")));
		this.mnuFNew.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.mnuFNew.Name = "mnuFNew";
		this.mnuFNew.Size = new System.Drawing.Size(171, 22);
		this.mnuFNew.Text = "&New";
		this.mnuFNew.Visible = false;
		// 
		// mnuFOpen
		// 
		this.mnuFOpen.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.mnuFOpen.Image = ((System.Drawing.Image)(resources.GetObject("mnuFOpen.Image")));
		this.mnuFOpen.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.mnuFOpen.Name = "mnuFOpen";
		this.mnuFOpen.Size = new System.Drawing.Size(171, 22);
		this.mnuFOpen.Text = "&Open";
		this.mnuFOpen.Click += new System.EventHandler(this.mnuFOpen_Click);
		// 
		// toolStripSeparator1
		// 
		this.toolStripSeparator1.Name = "toolStripSeparator1";
		this.toolStripSeparator1.Size = new System.Drawing.Size(168, 6);
		// 
		// outputFileToToolStripMenuItem
		// 
		this.outputFileToToolStripMenuItem.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.outputFileToToolStripMenuItem.Name = "outputFileToToolStripMenuItem";
		this.outputFileToToolStripMenuItem.Size = new System.Drawing.Size(171, 22);
		this.outputFileToToolStripMenuItem.Text = "Output Files &To...";
		this.outputFileToToolStripMenuItem.Click += new System.EventHandler(this.outputFileToToolStripMenuItem_Click);
		// 
		// toolStripSep0
		// 
		this.toolStripSep0.Name = "toolStripSep0";
		this.toolStripSep0.Size = new System.Drawing.Size(168, 6);
		this.toolStripSep0.Visible = false;
		// 
		// mnuFSave
		// 
		this.mnuFSave.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.mnuFSave.Image = ((System.Drawing.Image)(resources.GetObject("mnuFSave.Image")));
		this.mnuFSave.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.mnuFSave.Name = "mnuFSave";
		this.mnuFSave.Size = new System.Drawing.Size(171, 22);
		this.mnuFSave.Text = "&Save";
		this.mnuFSave.Visible = false;
		// 
		// mnuFVisualize
		// 
		this.mnuFVisualize.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.mnuFVisualize.Name = "mnuFVisualize";
		this.mnuFVisualize.Size = new System.Drawing.Size(171, 22);
		this.mnuFVisualize.Text = "&Visualize";
		this.mnuFVisualize.Visible = false;
		// 
		// toolStripSep1
		// 
		this.toolStripSep1.Name = "toolStripSep1";
		this.toolStripSep1.Size = new System.Drawing.Size(168, 6);
		this.toolStripSep1.Visible = false;
		// 
		// mnuFPrint
		// 
		this.mnuFPrint.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.mnuFPrint.Image = ((System.Drawing.Image)(resources.GetObject("mnuFPrint.Image")));
		this.mnuFPrint.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.mnuFPrint.Name = "mnuFPrint";
		this.mnuFPrint.Size = new System.Drawing.Size(171, 22);
		this.mnuFPrint.Text = "&Print";
		this.mnuFPrint.Visible = false;
		// 
		// mnuFPrintPreview
		// 
		this.mnuFPrintPreview.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.mnuFPrintPreview.Image = ((System.Drawing.Image)(resources.GetObject("mnuFPrintPreview.Image")));
		this.mnuFPrintPreview.ImageTransparentColor = System.Drawing.Color.Magenta;
		this.mnuFPrintPreview.Name = "mnuFPrintPreview";
		this.mnuFPrintPreview.Size = new System.Drawing.Size(171, 22);
		this.mnuFPrintPreview.Text = "Pre&view";
		this.mnuFPrintPreview.Visible = false;
		// 
		// toolStripSep2
		// 
		this.toolStripSep2.Name = "toolStripSep2";
		this.toolStripSep2.Size = new System.Drawing.Size(168, 6);
		// 
		// mnuFExit
		// 
		this.mnuFExit.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.mnuFExit.Name = "mnuFExit";
		this.mnuFExit.Size = new System.Drawing.Size(171, 22);
		this.mnuFExit.Text = "E&xit";
		this.mnuFExit.Click += new System.EventHandler(this.mnuFExit_Click);
		// 
		// mnuH
		// 
		this.mnuH.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuHContent,
            this.mnuHIndex,
            this.mnuHSearch,
            this.toolStripSep,
            this.mnuHAbout});
		this.mnuH.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.mnuH.Name = "mnuH";
		this.mnuH.Size = new System.Drawing.Size(48, 20);
		this.mnuH.Text = "&Help";
		// 
		// mnuHContent
		// 
		this.mnuHContent.Enabled = false;
		this.mnuHContent.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.mnuHContent.Name = "mnuHContent";
		this.mnuHContent.Size = new System.Drawing.Size(125, 22);
		this.mnuHContent.Text = "&Contents";
		// 
		// mnuHIndex
		// 
		this.mnuHIndex.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.mnuHIndex.Name = "mnuHIndex";
		this.mnuHIndex.Size = new System.Drawing.Size(125, 22);
		this.mnuHIndex.Text = "&Index";
		this.mnuHIndex.Visible = false;
		// 
		// mnuHSearch
		// 
		this.mnuHSearch.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.mnuHSearch.Name = "mnuHSearch";
		this.mnuHSearch.Size = new System.Drawing.Size(125, 22);
		this.mnuHSearch.Text = "&Search";
		this.mnuHSearch.Visible = false;
		// 
		// toolStripSep
		// 
		this.toolStripSep.Name = "toolStripSep";
		this.toolStripSep.Size = new System.Drawing.Size(122, 6);
		// 
		// mnuHAbout
		// 
		this.mnuHAbout.Enabled = false;
		this.mnuHAbout.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.mnuHAbout.Name = "mnuHAbout";
		this.mnuHAbout.Size = new System.Drawing.Size(125, 22);
		this.mnuHAbout.Text = "&About...";
		// 
		// picRun
		// 
		this.picRun.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		this.picRun.Cursor = System.Windows.Forms.Cursors.Hand;
		this.picRun.Image = global::ClientUI.Properties.Resources.green_car;
		this.picRun.Location = new System.Drawing.Point(768, 27);
		this.picRun.Name = "picRun";
		this.picRun.Size = new System.Drawing.Size(68, 64);
		this.picRun.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
		this.picRun.TabIndex = 16;
		this.picRun.TabStop = false;
		this.picRun.Click += new System.EventHandler(this.picRun_Click);
		// 
		// sstS
		// 
		this.sstS.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.sstS.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.sstP1});
		this.sstS.Location = new System.Drawing.Point(0, 417);
		this.sstS.Name = "sstS";
		this.sstS.Size = new System.Drawing.Size(848, 22);
		this.sstS.TabIndex = 21;
		this.sstS.Text = "statusStrip1";
		// 
		// sstP1
		// 
		this.sstP1.Name = "sstP1";
		this.sstP1.Size = new System.Drawing.Size(0, 17);
		// 
		// lblOutputDir
		// 
		this.lblOutputDir.AutoSize = true;
		this.lblOutputDir.Location = new System.Drawing.Point(36, 64);
		this.lblOutputDir.MaximumSize = new System.Drawing.Size(735, 0);
		this.lblOutputDir.MinimumSize = new System.Drawing.Size(10, 0);
		this.lblOutputDir.Name = "lblOutputDir";
		this.lblOutputDir.Size = new System.Drawing.Size(107, 13);
		this.lblOutputDir.TabIndex = 22;
		this.lblOutputDir.Text = "Output Directory:";
		this.lblOutputDir.Click += new System.EventHandler(this.lblOutputDir_Click);
		// 
		// grdL
		// 
		this.grdL.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.ColumnHeader;
		this.grdL.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
		this.grdL.Location = new System.Drawing.Point(12, 254);
		this.grdL.Name = "grdL";
		this.grdL.Size = new System.Drawing.Size(824, 150);
		this.grdL.TabIndex = 23;
		// 
		// frmData
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(848, 439);
		this.Controls.Add(this.grdL);
		this.Controls.Add(this.lblOutputDir);
		this.Controls.Add(this.sstS);
		this.Controls.Add(this.picRun);
		this.Controls.Add(this.grdV);
		this.Controls.Add(this.mstMain);
		this.Font = new System.Drawing.Font("Verdana", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
		this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
		this.MainMenuStrip = this.mstMain;
		this.MaximizeBox = false;
		this.Name = "frmData";
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		this.Text = "Consumer Vehicle Choice Model";
		this.Load += new System.EventHandler(this.frmData_Load);
		((System.ComponentModel.ISupportInitialize)(this.grdV)).EndInit();
		this.mstMain.ResumeLayout(false);
		this.mstMain.PerformLayout();
		((System.ComponentModel.ISupportInitialize)(this.picRun)).EndInit();
		this.sstS.ResumeLayout(false);
		this.sstS.PerformLayout();
		((System.ComponentModel.ISupportInitialize)(this.grdL)).EndInit();
		this.ResumeLayout(false);
		this.PerformLayout();

	}

	/// <summary>
	/// Designer container; null unless assigned elsewhere, which Dispose checks for.
	/// </summary>
	private IContainer components = null;
       
	/// <summary>
	/// Full path of the workbook picked in the Open dialog; empty until a file is chosen, and kept
	/// when a later Open is cancelled.
	/// </summary>
	private string InputFile = "";
	/// <summary>
	/// Copied from GlobalPar.ScenarioName after each load and used to name every output file, so a
	/// load must run before any output method.
	/// </summary>
	private string scenarioName = "";

	/// <summary>
	/// Starting folder for the Open dialog; after a successful pick it becomes that file's folder,
	/// still ending in a backslash.
	/// </summary>
	private string inputPath = Application.StartupPath + @"\Input\";
	/// <summary>
	/// Replaced in frmData_Load and by the output-folder menu with the saved setting plus a
	/// trailing backslash, so callers can append file names directly.
	/// </summary>
	private string outputPath = Application.StartupPath + @"\Output\";
	/// <summary>
	/// Path of the dataset XML; set only by GenerateOutputFiles.
	/// </summary>
	private string xmlFile = "";
	/// <summary>
	/// Per-scenario subfolder under the output setting; assigned only in GenerateOutputFiles, so
	/// DisplayLogFile relies on that method having run first.
	/// </summary>
	private string scenarioPath;

	/// <summary>
	/// Shows the current output folder; refreshed at load and whenever a new folder is picked.
	/// </summary>
	private System.Windows.Forms.Label lblOutputDir;
	private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
	private System.Windows.Forms.ToolStripMenuItem outputFileToToolStripMenuItem;
	/// <summary>
	/// Shows the Target table after a load and the VehOutput table after a run; ConfigureGridL
	/// styles it in both cases.
	/// </summary>
	private System.Windows.Forms.DataGridView grdL;

        #region Constructors

        /// <summary>
        /// Only builds the controls; the title, run-button state and output folder are set later in
        /// frmData_Load.
        /// </summary>
        public frmData()
        {
            InitializeComponent();
        }
        #endregion

        /// <summary>
        /// Runs once before the form is first shown and puts it into its not-ready state with the
        /// saved output folder.
        /// </summary>
        private void frmData_Load(object sender, EventArgs e)
        {
            // AssemblyInfo supplies the Title and Version strings used for the window caption.
            AssemblyInfo pAssembly = new AssemblyInfo();

            // Finds the last dot so the final version part can be dropped; the version string must
            // contain at least one dot for the Substring below.
            int iPos = pAssembly.Version.LastIndexOf(".");

            Text = pAssembly.Title + " - " + pAssembly.Version.Substring(0, iPos);

            // Nothing is loaded yet, so the run picture starts blue and disabled; mnuFOpen_Click
            // is the only place in this form that enables it.
            picRun.Image = global::ClientUI.Properties.Resources.blue_car;
            picRun.Enabled = false;

            // The stored setting has no trailing backslash, so one is added here; the label shows
            // the setting without it.
            outputPath = Properties.Settings.Default.OutputDirectory + "\\";
            lblOutputDir.Text = "Output directory: " + Properties.Settings.Default.OutputDirectory;
        }

        /// <summary>
        /// Loads the chosen workbook into the shared dataset, copies its global parameters into
        /// GlobalPar, binds both grids and enables the run picture only if vehicles were loaded.
        /// </summary>
        private void mnuFOpen_Click(object sender, EventArgs e)
        {
            // Reset clears whatever the dialog held from its last use before it is configured for
            // .xls input.
            ofdD.Reset();
            ofdD.Title = "Open CCM Input File";
            ofdD.Filter = "Excel files (*.xls)|*.xls";
            ofdD.DefaultExt = "xls";
            // Starts in the folder of the last opened file, or the Input folder under the
            // program's folder on the first open.
            ofdD.InitialDirectory = inputPath;
            ofdD.Multiselect = false;
            ofdD.RestoreDirectory = true;
            // A cancelled dialog returns at once, leaving the previously loaded data, grids and
            // run-button state untouched.
            if (ofdD.ShowDialog() == DialogResult.OK)
            {
                InputFile = ofdD.FileName;

                // Keeps the folder including its backslash: for "C:\data\s1.xls" the last
                // backslash is at index 7, so inputPath becomes "C:\data\".
                int iPos = InputFile.LastIndexOf(@"\") + 1;
                inputPath = InputFile.Substring(0, iPos);
            }
            else
                return;
            ofdD.RestoreDirectory = true;

            // Guards the load on a non-empty path; after an OK result the dialog's FileName is the
            // chosen file.
            if (InputFile.Length > 0)
            {
                // Lets the closed dialog finish repainting before the synchronous load blocks the
                // UI thread.
                System.Windows.Forms.Application.DoEvents();
                this.Cursor = Cursors.WaitCursor;

                // On a handled load error BuildDataSet leaves the dataset empty, so the loop below
                // finds no rows and the run picture ends up disabled.
                BuildDataSet(InputFile);

                // Each GlobalPar row overwrites the same static values, so with several rows the
                // last one wins; with none, GlobalPar keeps its previous values.
                foreach (CCMData.GlobalParRow row in DataHandler.dsCCM.GlobalPar.Select())
                {
                    if (row != null)
                    {
                        // This is the name that later becomes scenarioName and every output file
                        // name.
                        GlobalPar.ScenarioName = row.ScenarioName;
                        GlobalPar.PayPeriod = (int)row.PayPeriod;
                        GlobalPar.DiscountRate = row.DiscountRate;
                        GlobalPar.OnRoadDiscount = row.OnRoadDiscount;
                        // Forced to 1 whatever the workbook holds, so every cycle loop in the run
                        // code handles only index 1.
                        GlobalPar.NumCycles = 1;

                       // Starts at 1, so DRx[0] is left as it was; the upper bound is the array's
                       // length, not NumCycles.
                       for (int i = 1; i < GlobalPar.DRx.Length; i++)
                       {
                           // Factor for period i is (1 + r/2) / (1 + r)^i rounded to six places;
                           // with r = 0.03, period 1 gives 1.015 / 1.03 = 0.985437 and period 2
                           // gives 1.015 / 1.0609 = 0.956735.
                           GlobalPar.DRx[i] = System.Math.Round((1 + 0.5 * GlobalPar.DiscountRate) / System.Math.Pow((1 + (GlobalPar.DiscountRate)), i), 6);

                       }

                    }
                }

                // Taken from GlobalPar rather than the row, so after a load with no GlobalPar rows
                // it keeps the earlier scenario's name.
                scenarioName = GlobalPar.ScenarioName;

                // Binding to the live DataTable means later changes to the Vehicle table show up
                // in the grid.
                grdV.DataSource = DataHandler.dsCCM.Vehicle;
                ConfigureGridV();

                // After a run this grid is rebound to VehOutput, so it shows the Target table only
                // until the next run.
                grdL.DataSource = DataHandler.dsCCM.Target;
                ConfigureGridL();


                // The run needs vehicles; an empty or cleared Vehicle table keeps the picture blue
                // and disabled.
                if (DataHandler.dsCCM.Vehicle.Rows.Count > 0)
                {
                    picRun.Image = global::ClientUI.Properties.Resources.green_car;
                    picRun.Enabled = true;
                }
                else
                {
                    picRun.Image = global::ClientUI.Properties.Resources.blue_car;
                    picRun.Enabled = false;
                }
                // Restored only on this path; the cancel path returned before the cursor was
                // changed.
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Closes every open form and ends the message loop.
        /// </summary>
        private void mnuFExit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// This applies one stylesheet to the saved XML. A missing stylesheet or a stylesheet error
        /// shows a message, and no output file is written.
        /// </summary>
        private void TransformXml(string xmlFile, string xslFile, string outFile)
        {
            // Create the XslCompiledTransform and load the stylesheet.
            XslCompiledTransform xslt = new XslCompiledTransform();
            // Load reads and compiles the stylesheet, then Transform reads the saved XML file and
            // writes the result to outFile.
            try
            {
                xslt.Load(xslFile);
                xslt.Transform(xmlFile, outFile);
            }
            catch (FileNotFoundException)
            {
                // Only file-not-found and XSLT errors are caught here; any other exception
                // propagates to the caller.
                MessageBox.Show(xslFile + " was not found!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch(XsltException ex)
            {
                // Shows the XSLT error text, which covers both stylesheet compile errors and
                // errors raised while transforming.
                MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Opens the scenario log in Notepad; the path is scenarioPath plus
        /// "&lt;scenarioName&gt;.log", so GenerateOutputFiles must have set scenarioPath first.
        /// </summary>
        private void DisplayLogFile()
        {
            string logFile = scenarioName + ".log";
            // Process.Start returns once Notepad is launched; this form does not wait for it to
            // close.
            System.Diagnostics.Process.Start("NotePad.exe", scenarioPath + logFile);
        }

        /// <summary>
        /// Saves the whole shared dataset as XML in a per-scenario subfolder, then runs up to three
        /// stylesheets over it, each controlled by an appSettings flag.
        /// </summary>
        private void GenerateOutputFiles()
        {
            // For the output setting "D:\out" and scenario "Base" this gives "D:\out\Base\"; this
            // method does not create that folder, so it must already exist for WriteXml.
            scenarioPath = Properties.Settings.Default.OutputDirectory + "\\" + scenarioName + "\\";
            xmlFile = scenarioPath + scenarioName + ".xml";

            // IgnoreSchema writes the rows only, giving the stylesheets plain data elements to
            // match.
            DataHandler.dsCCM.WriteXml(xmlFile, XmlWriteMode.IgnoreSchema);

            // Each flag must be exactly "y"; "Y", any other text or a missing key (null) skips
            // that output.
            string result = ConfigurationManager.AppSettings.Get("results");
            string vhfinal = ConfigurationManager.AppSettings.Get("vh-final");
            string vhsteps = ConfigurationManager.AppSettings.Get("vh-steps");

            string outFile;
            string xslFile;
            // With "Base" this writes "D:\out\Base\Base.xls" using "D:\out\results.xsl"; the
            // stylesheets come from the output folder itself, not from the scenario subfolder.
            if (result == "y")
            {
                outFile = scenarioPath + scenarioName + ".xls";
                // The three outputs differ only in stylesheet and file suffix (none, -vh1, -vh2),
                // so each can be turned on or off independently.
                xslFile = outputPath + "results.xsl";
                TransformXml(xmlFile, xslFile, outFile);
            }
            if (vhfinal == "y")
            {
                outFile = scenarioPath + scenarioName + "-vh1.xls";
                xslFile = outputPath + "vh-final.xsl";
                TransformXml(xmlFile, xslFile, outFile);
            }
            if (vhsteps == "y")
            {
                outFile = scenarioPath + scenarioName + "-vh2.xls";
                xslFile = outputPath + "vh-steps.xsl";
                TransformXml(xmlFile, xslFile, outFile);
            }
        }

        private void grdV_RowHeaderMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e)
        {

        }

        /// <summary>
        /// Fills the shared dataset from one workbook by calling the table loaders one after
        /// another.
        /// </summary>
        private void BuildDataSet(string scenarioFile)
        {
            // The shared dataset is cleared first so a second open does not add rows on top of the
            // previous scenario. Each loader reads the same workbook. The order is kept because
            // later tables may be checked against earlier ones. A failed load clears it again, so
            // no run can start on part of a workbook.
            DataHandler.dsCCM.Clear();
            // A fresh loader per call; the tables that the grids and the run code read afterwards
            // are on the static DataHandler.dsCCM.
            DataHandler dh = new DataHandler();
            try
            {
                // GlobalPar is loaded first, ahead of the tables that mnuFOpen_Click and the run
                // code use.
                dh.LoadGlobalParTable(scenarioFile);
                dh.LoadSlopeCheck(scenarioFile);
                dh.LoadInputValidation(scenarioFile);
                dh.LoadVehicleTable(scenarioFile);
                dh.LoadTargetTable(scenarioFile);
                dh.LoadVehClassTable(scenarioFile);
                dh.LoadVehLev2Table(scenarioFile);
                dh.LoadVehLev1Table(scenarioFile);
                dh.LoadVehLev0Table(scenarioFile);
                dh.LoadVehRootTable(scenarioFile);
                dh.LoadFuelTable(scenarioFile);
                dh.LoadVehicleUseTable(scenarioFile);
                dh.LoadManufacturerTable(scenarioFile);
            }
            catch (InvalidFileException ex)
            {
                // Each handled error clears the dataset again, discarding tables that loaded
                // before the failure, then shows the exception text.
                DataHandler.dsCCM.Clear();
                MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            catch (InvalidConstraintException ex)
            {
                DataHandler.dsCCM.Clear();
                MessageBox.Show(ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (OleDbException)
            {
                // Provider errors get a fixed message instead of the provider's text; exceptions
                // of other types are not caught here and reach the Open handler as they are.
                DataHandler.dsCCM.Clear();
                MessageBox.Show("Invalid Input File!", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Styles the vehicle grid's headers, hides a fixed block of columns and selects the first
        /// row; it runs after every bind because binding regenerates the columns.
        /// </summary>
        private void ConfigureGridV()
        {
            // A new style object per call; the grid keeps a reference to it as its header default.
            DataGridViewCellStyle headerStyle = new DataGridViewCellStyle();
            headerStyle.BackColor = Color.DarkGray;
            headerStyle.ForeColor = Color.White;
            headerStyle.Font = new Font("Verdana", 8f, FontStyle.Bold);
            grdV.ColumnHeadersDefaultCellStyle = headerStyle;

            // Every column is made visible first so that, after this bind, exactly columns 6 to 9
            // are hidden.
            for (int i = 0; i < grdV.Columns.Count; i++)
            {
                grdV.Columns[i].Visible = true;
            }

            // Hides the four columns at positions 6, 7, 8 and 9 of the Vehicle table's column
            // order, so that table needs at least ten columns.
            for (int i = 6; i < 10; i++)
            {
                grdV.Columns[i].Visible = false;
            }
            // With an empty table, row 0 is the grid's new-row line, so this does not throw.
            grdV.Rows[0].Selected = true;

        }

        /// <summary>
        /// Styles the second grid the same way for both tables it shows, giving every column a
        /// fixed width.
        /// </summary>
        private void ConfigureGridL()
        {
            DataGridViewCellStyle headerStyle = new DataGridViewCellStyle();
            headerStyle.BackColor = Color.DarkGray;
            headerStyle.ForeColor = Color.White;
            headerStyle.Font = new Font("Verdana", 8f, FontStyle.Bold);
            grdL.ColumnHeadersDefaultCellStyle = headerStyle;

            // Width 60 is in pixels and replaces the width chosen by the ColumnHeader auto-size
            // mode set in the designer.
            for (int i = 0; i < grdL.Columns.Count; i++)
            {
                grdL.Columns[i].Visible = true;
                grdL.Columns[i].Width = 60;
            }

            // Assumes the bound table yields at least one grid row.
            grdL.Rows[0].Selected = true;

        }

        /// <summary>
        /// Lets the user pick a new output folder, saves it in the user settings so the next start
        /// uses it, and updates outputPath and the label at once.
        /// </summary>
        private void outputFileToToolStripMenuItem_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog fb = new FolderBrowserDialog();

            // Cancelling leaves the setting, outputPath and the label unchanged.
            if (fb.ShowDialog() == DialogResult.OK)
            {
                // Writes the previous folder to the console output, which is visible only when a
                // console is attached.
                Console.WriteLine(Properties.Settings.Default.OutputDirectory);
                // Save persists the choice, so frmData_Load picks it up on the next start.
                Properties.Settings.Default.OutputDirectory = fb.SelectedPath;
                Properties.Settings.Default.Save();

                // scenarioPath is not touched here; it is rebuilt from the setting the next time
                // GenerateOutputFiles runs.
                outputPath = Properties.Settings.Default.OutputDirectory + "\\";
                lblOutputDir.Text = "Output directory: " + Properties.Settings.Default.OutputDirectory;

            }



        }

        private void grdV_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {

        }

        /// <summary>
        /// Runs the demand calculation for the loaded scenario, aggregates by manufacturer and for
        /// the whole tree, writes a two-sheet workbook, fills VehOutput for the second grid and
        /// disables itself until the next load.
        /// </summary>
        private void picRun_Click(object sender, EventArgs e)
        {
            // The work below is synchronous on the UI thread, so the wait cursor and status text
            // are all the user sees until it ends.
            this.Cursor = Cursors.WaitCursor;
            sstS.Items[0].Text = "Processing .... ";
            // Repaints the status strip before the long work starts; without it the processing
            // text would not appear until the run finished.
            System.Windows.Forms.Application.DoEvents();

            // Called with the output folder before any workbook is written there.
            IOManager.CreateDirectory(outputPath);

            // set the framework for the demand model

            Root thisRoot = new Root();

            // These lists flatten the tree level by level; the calculations below walk them in
            // order instead of recursing.
            List<Lev0> thisFirstLevel = new List<Lev0>();
            List<Lev1> thisSecondLevel = new List<Lev1>();
            List<Lev2> thisThirdLevel = new List<Lev2>();
            List<VehClass> thisFourthLevel = new List<VehClass>();
            List<Vehicle> thisFifthLevel = new List<Vehicle>();

            // Replaces the empty list with the Root's own Lev0 list, so edits to it would change
            // the tree.
            thisFirstLevel = thisRoot.ChildLev0;
            // Only Lev1 nodes under the first Lev0 are collected, so every lower level below comes
            // from that one branch.
            thisSecondLevel = thisRoot.ChildLev0.First().ChildLev1;

            // Each pass appends a node's children in parent order, so a level's list follows the
            // order of the level above.
            foreach (Lev1 second in thisSecondLevel)
            {
                thisThirdLevel.AddRange(second.ChildLev2);
            }

            foreach (Lev2 third in thisThirdLevel)
            {
                thisFourthLevel.AddRange(third.ChildVehClasses);
            }

            foreach (VehClass fourth in thisFourthLevel)
            {
                thisFifthLevel.AddRange(fourth.ChildVehicles);
            }

            // Nodes are found by their Id text; a Lev0 with Id "Buy" must exist, or the next line
            // throws a NullReferenceException.
            Lev0 noBuy = thisRoot.ChildLev0.Find(n => n.Lev0Id == "No Buy");
            Lev0 buy = thisRoot.ChildLev0.Find(n => n.Lev0Id == "Buy");

            // Passenger is searched under the Buy node, while Cargo and Ultra Prestige are
            // searched under the first Lev0; a missing one is null and fails when its aggregate
            // rows are written.
            Lev1 pax = buy.ChildLev1.Find(n => n.Lev1Id == "Passenger");
            Lev1 cargo = thisRoot.ChildLev0.First().ChildLev1.Find(n => n.Lev1Id == "Cargo");
            Lev1 prestige = thisRoot.ChildLev0.First().ChildLev1.Find(n => n.Lev1Id == "Ultra Prestige");

            // calculate sales for each choice set

            foreach (Lev1 ss in thisSecondLevel)
            {
                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    // Sales = market size × buy share × this node's share; with 1,000,000 buyers,
                    // a buy share of 0.9 and a share of 0.4 this gives 360,000.
                    ss.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] *  ss.Share[i];
                }

            }

            foreach (Lev2 third in thisThirdLevel)
            {

                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    // Turns the conditional share into an unconditional one through the parent
                    // Lev1 found by Id: 0.25 × 0.4 = 0.1, then 1,000,000 × 0.9 × 0.1 = 90,000; a
                    // Lev2 whose Lev1Id matches no parent throws here.
                    third.Share[i] = third.ConditionalShare[i] * thisSecondLevel.Find(n1 => n1.Lev1Id == third.Lev1Id).Share[i]; 
                    third.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * third.Share[i];
                }

            }

            foreach (VehClass fourth in thisFourthLevel)
            {
                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    // Same step one level down: a conditional share of 0.5 under that 0.1 gives
                    // 0.05 and sales of 45,000. Lev2 shares must already be set, which the loop
                    // above ensures.
                    fourth.Share[i] = fourth.ConditionalShare[i] * thisThirdLevel.Find(n1 => n1.Lev2Id == fourth.Lev2Id).Share[i];
                    fourth.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * fourth.Share[i];

                    // Relative change from baseline: 45,000 against a baseline of 50,000 gives
                    // -0.1. A zero baseline gives infinity or NaN, since this is double division.
                    fourth.SalesChange[i] = fourth.Sales[i] / fourth.BaselineSales[i] - 1;
                }

            }
            // Sorting uses VehClass's own comparison and comes after the class shares are set;
            // vehicles below look classes up by ClassId, so their results do not depend on this
            // order, but the aggregate sheet lists classes in it.
            thisFourthLevel.Sort();
            foreach (Vehicle fifth in thisFifthLevel)
            {
                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    // Baseline share is measured against the Buy node's baseline sales, not
                    // against the market size.
                    fifth.BaselineShare[i] = fifth.BaselineSales[i] / buy.BaselineSales[i];
                    // Revenue at baseline price and baseline sales; the figure after the price
                    // change is computed below.
                    fifth.BaselineRevenue[i] = fifth.BaselinePrice[i] * fifth.BaselineSales[i];
                    // A vehicle conditional share of 0.2 under a class share of 0.05 gives 0.01,
                    // which leads to sales of 9,000 on the next line.
                    fifth.Share[i] = fifth.ConditionalShare[i] * thisFourthLevel.Find(n1 => n1.ClassId == fifth.ClassId).Share[i];
                    fifth.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * fifth.Share[i];
                   
                    // New revenue adds the price increment RPE to the baseline price: (30,000 +
                    // 1,000) × 9,000 = 279,000,000.
                    fifth.Revenue[i] = (fifth.BaselinePrice[i] + fifth.RPE[i]) * fifth.Sales[i];

                    fifth.SalesChange[i] = fifth.Sales[i] / fifth.BaselineSales[i] - 1;
                }
                // Uses cycle 1 whatever NumCycles is; a slope of -0.0001, a price of 30,000 and a
                // baseline share of 0.02 give -3 × 0.98 = -2.94.
                fifth.RealElasticity = fifth.PriceSlope * fifth.BaselinePrice[1] * (1 - fifth.BaselineShare[1]);
            }

            // Fixes the row order of the Raw Output sheet and of the VehOutput rows built at the
            // end.
            thisFifthLevel.Sort();

            // get the vh-final output

            List<Manufacturer> thisManufacturer = new List<Manufacturer>();

            // One Manufacturer per row of the Manufacturer table, in table order, which is also
            // the order of the manufacturer rows on the aggregate sheet.
            foreach (CCMData.ManufacturerRow row in DataHandler.dsCCM.Manufacturer)
            {
                // Built from the name alone; the vehicles it lists are matched to the tree's
                // vehicles by VehId below.
                Manufacturer thisMfr = new Manufacturer(row.MfrName);
                thisManufacturer.Add(thisMfr);
            }

            foreach (Manufacturer mfr in thisManufacturer)
            {
                foreach (Vehicle ss in mfr.ChildVehicles)
                {
                    // Takes the computed values from the tree vehicle with the same VehId; a
                    // vehicle unknown to the tree yields null and the copy below throws.
                    Vehicle baseVeh = thisFifthLevel.Find(vv => vv.VehId == ss.VehId);
                    for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                    {
                        // Copies each cycle's baseline and new sales, MPG and CO2, plus VMT and
                        // the CO2 target, onto the manufacturer's vehicle.
                        ss.BaselineSales[i] = baseVeh.BaselineSales[i];
                        ss.Sales[i] = baseVeh.Sales[i];

                        ss.BaselineMPG[i] = baseVeh.BaselineMPG[i];
                        ss.MPG[i] = baseVeh.MPG[i];

                        ss.BaselineCo2[i] = baseVeh.BaselineCo2[i];
                        ss.Co2[i] = baseVeh.Co2[i];

                        ss.VMT[i] = baseVeh.VMT[i];
                        ss.Co2Target[i] = baseVeh.Co2Target[i];
                    }
                }

                // Must run after the copy loop above, because every sum reads the copied values.
                for (int cycle = 1; cycle <= DataAccess.GlobalPar.NumCycles; cycle++)
                {
                    // Plain sums of baseline and new sales over the manufacturer's vehicles.
                    mfr.BaselineSales[cycle] = mfr.ChildVehicles.Sum(vh => vh.BaselineSales[cycle]);
                    mfr.Sales[cycle] = mfr.ChildVehicles.Sum(vh => vh.Sales[cycle]);
                    // Sales-weighted harmonic mean: 100 sales at 20 mpg and 100 at 40 mpg give 200
                    // / (5 + 2.5) = 26.67 mpg. A manufacturer without vehicles gets 0/0, which is
                    // NaN.
                    mfr.BaselineMeanMPG[cycle] = mfr.ChildVehicles.Sum(ss => ss.BaselineSales[cycle]) / mfr.ChildVehicles.Sum(ss => ss.BaselineSales[cycle] / ss.BaselineMPG[cycle]);
                    // Keeps baseline sales as weights but uses the new MPG, isolating the MPG
                    // change from the sales change.
                    mfr.OMEGAMeanMPG[cycle] = mfr.ChildVehicles.Sum(ss => ss.BaselineSales[cycle]) / mfr.ChildVehicles.Sum(ss => ss.BaselineSales[cycle] / ss.MPG[cycle]);
                    // New sales with new MPG, the third column of the aggregate sheet's MPG rows.
                    mfr.MeanMPG[cycle] = mfr.ChildVehicles.Sum(ss => ss.Sales[cycle]) / mfr.ChildVehicles.Sum(ss => ss.Sales[cycle] / ss.MPG[cycle]);


                    // Sales-weighted arithmetic mean: 100 sales at 300 and 300 at 200 give (30,000
                    // + 60,000) / 400 = 225.
                    mfr.BaselineMeanCO2[cycle] = mfr.ChildVehicles.Sum(vh => vh.BaselineCo2[cycle] * vh.BaselineSales[cycle]) / mfr.ChildVehicles.Sum(vh => vh.BaselineSales[cycle]);
                    mfr.OMEGAMeanCO2[cycle] = mfr.ChildVehicles.Sum(vh => vh.Co2[cycle] * vh.BaselineSales[cycle]) / mfr.ChildVehicles.Sum(vh => vh.BaselineSales[cycle]);

                    mfr.MeanCO2[cycle] = mfr.ChildVehicles.Sum(vh => vh.Co2[cycle] * vh.Sales[cycle]) / mfr.ChildVehicles.Sum(vh => vh.Sales[cycle]);

                    // Same weighting with each vehicle's sales multiplied by its totVMT, so
                    // vehicles with more travel count more.
                    mfr.BaselineVMTCO2[cycle] = mfr.ChildVehicles.Sum(vh => vh.BaselineCo2[cycle] * vh.BaselineSales[cycle]* vh.totVMT ) / mfr.ChildVehicles.Sum(vh => vh.BaselineSales[cycle]* vh.totVMT );
                    mfr.OMEGAVMTCO2[cycle] = mfr.ChildVehicles.Sum(vh => vh.Co2[cycle] * vh.BaselineSales[cycle] * vh.totVMT) / mfr.ChildVehicles.Sum(vh => vh.BaselineSales[cycle] * vh.totVMT);


                    mfr.VMTCO2[cycle] = mfr.ChildVehicles.Sum(vh => vh.Co2[cycle] * vh.Sales[cycle] * vh.totVMT) / mfr.ChildVehicles.Sum(vh => vh.Sales[cycle]*vh.totVMT );

                    // The CO2 target uses the new sales times totVMT as weights, matching the
                    // VMTCO2 figure above.
                    mfr.CO2Target[cycle] = mfr.ChildVehicles.Sum(vh => vh.Co2Target[cycle] * vh.Sales[cycle] * vh.totVMT) / mfr.ChildVehicles.Sum(vh => vh.Sales[cycle] * vh.totVMT);
                }
            }

            //get aggregate output

            for (int cycle = 1; cycle <= DataAccess.GlobalPar.NumCycles; cycle++)
            {
                // Each vehicle contributes its per-vehicle fuel-saving difference times its new
                // sales; the total is only written to the console here.
                double fuelSavingDifference = thisFifthLevel.Sum(ss => (ss.TotFuelSaving[cycle] - ss.FuelSaving2[cycle]) * ss.Sales[cycle]);

                Console.Write("fuelsaving difference     " + fuelSavingDifference);
                // Numerator: consumer surplus change per vehicle times root sales, plus the
                // fuel-saving term, plus 5% of the change in industry revenue from baseline to new
                // prices and sales.
                thisRoot.DeltaSS[cycle] = thisRoot.DeltaCS2[cycle] * thisRoot.Sales[cycle] + thisFifthLevel.Sum(ss => (ss.TotFuelSaving[cycle] - ss.FuelSaving2[cycle]) * ss.Sales[cycle]) + 0.05 * (thisFifthLevel.Sum(ss => ss.Sales[cycle] * (ss.BaselinePrice[cycle] + ss.RPE[cycle]) - ss.BaselineSales[cycle] * ss.BaselinePrice[cycle]));
                
                //Onroad Discount Added;
                
                thisRoot.DeltaSS[cycle] = thisRoot.DeltaSS[cycle] / thisRoot.Sales[cycle];

                // The three revenue figures for the aggregate sheet: baseline price and sales,
                // raised price with baseline sales, and raised price with new sales.
                thisRoot.BaselineRevenue[cycle] = thisFifthLevel.Sum(ss => ss.BaselineSales[cycle] * ss.BaselinePrice[cycle]);
                thisRoot.OMEGARevenue[cycle] = thisFifthLevel.Sum(ss => ss.BaselineSales[cycle] * (ss.BaselinePrice[cycle] + ss.RPE[cycle]));
                thisRoot.Revenue[cycle] = thisFifthLevel.Sum(ss => ss.Sales[cycle] * (ss.BaselinePrice[cycle] + ss.RPE[cycle]));
                // Same harmonic and weighted means as the manufacturer figures, taken over every
                // vehicle in the tree.
                thisRoot.BaselineMeanMPG[cycle] = thisFifthLevel.Sum(ss => ss.BaselineSales[cycle]) / thisFifthLevel.Sum(ss => ss.BaselineSales[cycle] / ss.BaselineMPG[cycle]);
                thisRoot.OMEGAMeanMPG[cycle] = thisFifthLevel.Sum(ss => ss.BaselineSales[cycle]) / thisFifthLevel.Sum(ss => ss.BaselineSales[cycle] / ss.MPG[cycle]);
                thisRoot.MeanMPG[cycle] = thisFifthLevel.Sum(ss => ss.Sales[cycle]) / thisFifthLevel.Sum(ss => ss.Sales[cycle] / ss.MPG[cycle]);
                thisRoot.BaselineMeanCO2[cycle] = thisFifthLevel.Sum(ss => ss.BaselineSales[cycle]*ss.BaselineCo2[cycle]) / thisFifthLevel.Sum(ss => ss.BaselineSales[cycle]);
                thisRoot.OMEGAMeanCO2[cycle] = thisFifthLevel.Sum(ss => ss.BaselineSales[cycle]*ss.Co2[cycle]) / thisFifthLevel.Sum(ss => ss.BaselineSales[cycle]);
                thisRoot.MeanCO2[cycle] = thisFifthLevel.Sum(ss => ss.Sales[cycle]* ss.Co2[cycle]) / thisFifthLevel.Sum(ss => ss.Sales[cycle]);
            }

            // HSSFWorkbook writes the binary .xls format, matching the .xls name used when the
            // file is saved.
            var pWorkBook = new HSSFWorkbook();

            //=== these properties will be displayed as the file properties
            // can be seen through Excel -- File -- Properties
            DocumentSummaryInformation dsi = PropertySetFactory.CreateDocumentSummaryInformation();
            dsi.Company = "DORDELOR";
            pWorkBook.DocumentSummaryInformation = dsi;

            SummaryInformation si = PropertySetFactory.CreateSummaryInformation();
            si.Subject = "CCM Output";
            pWorkBook.SummaryInformation = si;
            //===

            var pSheet = pWorkBook.CreateSheet("Raw Output");

            #region custom styles
            // Create cell styles

            HSSFDataFormat format = (HSSFDataFormat)pWorkBook.CreateDataFormat();

            // Shared styles: whole numbers, one decimal, six decimals, percent with four and with
            // one decimal, and an italic underlined 10-point style for section headings.
            HSSFCellStyle intCellStyle = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            // "0" is one of Excel's built-in formats, so it is taken from the built-in table
            // rather than registered like the others.
            intCellStyle.DataFormat = HSSFDataFormat.GetBuiltinFormat("0");

            HSSFCellStyle decCellStyle = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            decCellStyle.DataFormat = format.GetFormat("0.0");

            HSSFCellStyle decCellStyle6 = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            decCellStyle6.DataFormat = format.GetFormat("0.000000");

            HSSFCellStyle pctCellStyle = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            pctCellStyle.DataFormat = format.GetFormat("0.0000%");

            HSSFCellStyle pctCellStyle1 = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            pctCellStyle1.DataFormat = format.GetFormat("0.0%");

            // The font belongs to the workbook and is attached to the heading style below.
            HSSFFont pFont1 = (HSSFFont)pWorkBook.CreateFont();
            pFont1.IsItalic = true;
            pFont1.Underline = FontUnderlineType.Single;
            pFont1.FontHeightInPoints = 10;

            HSSFCellStyle pStyle = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            pStyle.SetFont(pFont1);

            #endregion

            // create data header

            int iCols = 0;

            // Row counter for the aggregate sheet; the Raw Output sheet uses each vehicle's list
            // position instead.
            int nR = 0;

            // Header layout: nine descriptive columns, then five baseline columns per cycle, six
            // result columns per cycle, one SalesChange column per cycle and a blank; with
            // NumCycles = 1 these occupy columns 0–8, 9–13, 14–19, 20 and 21.
            Row row0 = pSheet.CreateRow(0);

            row0.CreateCell(iCols++).SetCellValue("vehicle ID");

            // Widths are in 1/256 of a character and are set before iCols++, so 3072 makes the
            // manufacturer column, index 1, 12 characters wide.
            pSheet.SetColumnWidth(iCols, 3072);
            row0.CreateCell(iCols++).SetCellValue("manufacturer");

         

            row0.CreateCell(iCols++).SetCellValue("nameplate");
            pSheet.SetColumnWidth(iCols, 4608);
            row0.CreateCell(iCols++).SetCellValue("model");
            row0.CreateCell(iCols++).SetCellValue("fleet type");
            pSheet.SetColumnWidth(iCols, 3072);
            row0.CreateCell(iCols++).SetCellValue("vehicle class");
            pSheet.SetColumnWidth(iCols, 5120);
            row0.CreateCell(iCols++).SetCellValue("EPA class");
            pSheet.SetColumnWidth(iCols, 5120);
            row0.CreateCell(iCols++).SetCellValue("generalized cost coefficient");
            row0.CreateCell(iCols++).SetCellValue("elasticity");


            // The data loops below use the same cycle count and cell order, which keeps every
            // value under its header.
            for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                #region autosize column
                pSheet.SetColumnWidth(iCols, 4864);
                row0.CreateCell(iCols++).SetCellValue("baseline price");
                pSheet.SetColumnWidth(iCols, 4864);
                row0.CreateCell(iCols++).SetCellValue("baseline mpg");
                pSheet.SetColumnWidth(iCols, 4864);
                row0.CreateCell(iCols++).SetCellValue("baseline sales");
                pSheet.SetColumnWidth(iCols, 4864);
                row0.CreateCell(iCols++).SetCellValue("baseline share");
                pSheet.SetColumnWidth(iCols, 5376);
                row0.CreateCell(iCols++).SetCellValue("baseline revenue");

                #endregion
            }

            // The six new-result headers follow all baseline blocks, not interleaved with them per
            // cycle.
            for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                #region autosize column
                pSheet.SetColumnWidth(iCols, 3328);
                row0.CreateCell(iCols++).SetCellValue("sales");
                pSheet.SetColumnWidth(iCols, 3328);
                row0.CreateCell(iCols++).SetCellValue("share");
                pSheet.SetColumnWidth(iCols, 3328);
                row0.CreateCell(iCols++).SetCellValue("MPG");
                pSheet.SetColumnWidth(iCols, 5632);
                row0.CreateCell(iCols++).SetCellValue("Incremental Cost");
                pSheet.SetColumnWidth(iCols, 5632);
                row0.CreateCell(iCols++).SetCellValue("Net price change");
                pSheet.SetColumnWidth(iCols, 3840);
                row0.CreateCell(iCols++).SetCellValue("revenue");

                #endregion

            }

            // One sales-change column per cycle after all result blocks.
            for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                pSheet.SetColumnWidth(iCols, 4864);
                row0.CreateCell(iCols++).SetCellValue("SalesChange");
            }

            // Trailing blank header cell; each data row ends with a matching blank cell.
            row0.CreateCell(iCols++).SetCellValue(" ");
            // Every vehicle in the flattened tree gets one row, in the sorted order set above.
            foreach (Vehicle pVeh in thisFifthLevel)
            {
                iCols = 0;
                // Row number is the vehicle's list position plus one, leaving row 0 for the
                // header.
                Row row = pSheet.CreateRow(thisFifthLevel.IndexOf(pVeh) + 1);

                row.CreateCell(iCols++).SetCellValue(pVeh.VehId);
                row.CreateCell(iCols++).SetCellValue(pVeh.Mfr);
                row.CreateCell(iCols++).SetCellValue(pVeh.NamePlate);
                row.CreateCell(iCols++).SetCellValue(pVeh.Model);
                row.CreateCell(iCols++).SetCellValue(pVeh.FleetType);
                row.CreateCell(iCols++).SetCellValue(pVeh.ClassId);
               
                row.CreateCell(iCols++).SetCellValue(pVeh.EPAclass);

                // The price slope is shown with six decimals and the derived elasticity with one.
                var celPricePerf = row.CreateCell(iCols++);
                celPricePerf.SetCellValue(pVeh.PriceSlope);
                celPricePerf.CellStyle = decCellStyle6;

                var celElasticity = row.CreateCell(iCols++);
                celElasticity.SetCellValue(pVeh.RealElasticity);
                celElasticity.CellStyle = decCellStyle;

                // Baseline block: price, MPG, sales, share and revenue per cycle, in header order.
                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                   var celBaselinePrice = row.CreateCell(iCols++);
                   celBaselinePrice.SetCellValue(pVeh.BaselinePrice[i]);
                   celBaselinePrice.CellStyle = intCellStyle;

                   var celMpg = row.CreateCell(iCols++);
                   celMpg.SetCellValue(pVeh.BaselineMPG[i]);
                   celMpg.CellStyle = decCellStyle;

                   var celSales = row.CreateCell(iCols++);
                   celSales.SetCellValue(pVeh.BaselineSales[i]);
                   celSales.CellStyle = intCellStyle;

                   var celShare = row.CreateCell(iCols++);
                   celShare.SetCellValue(pVeh.BaselineShare[i]);
                   celShare.CellStyle = pctCellStyle;

                   var celBaselineRevenue = row.CreateCell(iCols++);
                   celBaselineRevenue.SetCellValue(pVeh.BaselineRevenue[i]);
                   celBaselineRevenue.CellStyle = intCellStyle;

                }

                // Result block: sales, share, MPG, the price increment RPE, price change and
                // revenue per cycle.
                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    var celSales = row.CreateCell(iCols++);
                    celSales.SetCellValue(pVeh.Sales[i]);
                    celSales.CellStyle = intCellStyle;

                    var celShare0 = row.CreateCell(iCols++);
                    celShare0.SetCellValue(pVeh.Share[i]);
                    celShare0.CellStyle = pctCellStyle;

                    var celMpg0 = row.CreateCell(iCols++);
                    celMpg0.SetCellValue(pVeh.MPG[i]);
                    celMpg0.CellStyle = decCellStyle;

                    var celRPE = row.CreateCell(iCols++);
                    celRPE.SetCellValue(pVeh.RPE[i]);
                    celRPE.CellStyle = intCellStyle;

                    var celPriceChange = row.CreateCell(iCols++);
                    celPriceChange.SetCellValue(pVeh.PriceChange[i]);
                    celPriceChange.CellStyle = intCellStyle;

                    var celRevenue = row.CreateCell(iCols++);
                    celRevenue.SetCellValue(pVeh.Revenue[i]);
                    celRevenue.CellStyle = intCellStyle;



                }

               
                // Sales change is shown as a percentage with one decimal, so -0.1 appears as
                // -10.0%.
                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {

                    var celSalesChange = row.CreateCell(iCols++);
                    celSalesChange.SetCellValue(pVeh.SalesChange[i]);
                    celSalesChange.CellStyle = pctCellStyle1;
                }

                // Closing blank cell matching the header's trailing blank.
                row.CreateCell(iCols++).SetCellValue("");
            }

            #region aggregate output


            // Counters restart for the second sheet; the Raw Output sheet is already complete.
            iCols = 0;
            nR = 0;

            // Layout: column 0 holds row labels and each cycle gets three value columns, baseline,
            // after the price change with baseline sales, and after the price change with new
            // sales.
            var pAggregateSheet = pWorkBook.CreateSheet("Aggregate Output");
          
            
            // Widths in 1/256 of a character: 15360 is 60 characters for labels and 8448 is 33 for
            // the long scenario headers.
            pAggregateSheet.SetColumnWidth(0, 15360);
            pAggregateSheet.SetColumnWidth(1, 3840);
            pAggregateSheet.SetColumnWidth(2, 8448);
            pAggregateSheet.SetColumnWidth(3, 8448);

            // AutoSizeColumn here runs before any cells exist on this sheet.
            pAggregateSheet.AutoSizeColumn(0);
            pAggregateSheet.AutoSizeColumn(1);

            iCols = 0;
            nR = 0;

            // Header row: column 0 is left empty so the three column headers sit above the value
            // columns.
            Row rowh = pAggregateSheet.CreateRow(nR++);

            // Starts at column 1 so the headers line up with the values written after each row
            // label.
            iCols = 1;

            // Three headers per cycle; with NumCycles = 1 they land in columns 1, 2 and 3.
            for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                rowh.CreateCell(iCols++).SetCellValue("baseline");

                rowh.CreateCell(iCols++).SetCellValue("After OMEGA & Before CVCM");

                rowh.CreateCell(iCols++).SetCellValue("After OMEGA & After CVCM");
            }


            // Section heading row in the italic underlined style.
            Row rowl = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            var celPerf0 = rowl.CreateCell(iCols++);
            celPerf0.CellStyle = pStyle;
            celPerf0.SetCellValue("Consumer Surplus, Total Sales, Revenue, Fleet MPG and Emissions");

            Row rowDeltaCS = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            // Consumer surplus has one figure per cycle, written under the third header only.
            rowDeltaCS.CreateCell(iCols++).SetCellValue("Consumer Surplus Change Per Veh");

            for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                // Skipping two columns puts the value in the third column of its cycle block,
                // column 3 when NumCycles = 1.
                iCols++;
                iCols++;

                var celDeltaCS = rowDeltaCS.CreateCell(iCols++);
                celDeltaCS.CellStyle = intCellStyle;
                celDeltaCS.SetCellValue(thisRoot.DeltaCS2[i]);
            }

            Row rowDeltaTotCS = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            // Total surplus change follows the same single-value layout as the row above.
            rowDeltaTotCS.CreateCell(iCols++).SetCellValue("Total Consumer Surplus Change");

            for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                iCols++;
                iCols++;
                var cel9 = rowDeltaTotCS.CreateCell(iCols++);
                cel9.CellStyle = intCellStyle;
                cel9.SetCellValue(thisRoot.DeltaTotalCS[i]);
            }

            Row rowTotSales = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            // Sales rows write three values per cycle, filling columns 1–3 when NumCycles = 1.
            rowTotSales.CreateCell(iCols++).SetCellValue("Total Sales");

            for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                // Baseline sales go in both the first and the second column; only the third shows
                // the new sales.
                var cel3 = rowTotSales.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(thisRoot.BaselineSales[i]);
                
                // Second column repeats baseline sales, the same pattern the manufacturer,
                // vehicle-type and class sales rows use.
                cel3 = rowTotSales.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(thisRoot.BaselineSales[i]);
                
                cel3 = rowTotSales.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(thisRoot.Sales[i]);
            }


            Row rowRevenue = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            // Revenue rows show the three root revenue figures computed in the aggregate loop.
            rowRevenue.CreateCell(iCols++).SetCellValue("Predicted Industry Revenue");

            for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                var cel3 = rowRevenue.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(thisRoot.BaselineRevenue[i]);
                // Middle column: baseline sales at the raised price.
                cel3 = rowRevenue.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(thisRoot.OMEGARevenue[i]);
                cel3 = rowRevenue.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(thisRoot.Revenue[i]);
            }



            Row rowMpg = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            // Uses the root's harmonic mean MPG figures, with one decimal.
            rowMpg.CreateCell(iCols++).SetCellValue("Predicted Harmonic Average MPG");

            for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                var cel3 = rowMpg.CreateCell(iCols++);
                cel3.CellStyle = decCellStyle;
                cel3.SetCellValue(thisRoot.BaselineMeanMPG[i]);
                cel3 = rowMpg.CreateCell(iCols++);
                cel3.CellStyle = decCellStyle;
                cel3.SetCellValue(thisRoot.OMEGAMeanMPG[i]);
                cel3 = rowMpg.CreateCell(iCols++);
                cel3.CellStyle = decCellStyle;
                cel3.SetCellValue(thisRoot.MeanMPG[i]);
            }


            Row rowCO2 = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            // Sales-weighted mean CO2 at baseline, with the new CO2 on baseline sales, and with
            // the new CO2 on new sales.
            rowCO2.CreateCell(iCols++).SetCellValue("Predicted Average CO2");

            for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                var cel3 = rowCO2.CreateCell(iCols++);
                cel3.CellStyle = decCellStyle;
                cel3.SetCellValue(thisRoot.BaselineMeanCO2[i]);
                cel3 = rowCO2.CreateCell(iCols++);
                cel3.CellStyle = decCellStyle;
                cel3.SetCellValue(thisRoot.OMEGAMeanCO2[i]);
                cel3 = rowCO2.CreateCell(iCols++);
                cel3.CellStyle = decCellStyle;
                cel3.SetCellValue(thisRoot.MeanCO2[i]);
            }


            // A blank row separates the whole-industry block from the manufacturer block.
            Row rowblank = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            rowblank.CreateCell(iCols++).SetCellValue(" ");

            Row rowManu = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            var celPerf = rowManu.CreateCell(iCols++);
            celPerf.CellStyle = pStyle;
            celPerf.SetCellValue("Sales, Average MPG and Emissions of Each Manufacturer");


            // Four groups of manufacturer rows follow (sales, MPG, CO2, VMT-weighted CO2), each
            // listing manufacturers in table order and separated by blank rows.
            foreach (Manufacturer mfr in thisManufacturer)
            {
                Row rowManfCS = pAggregateSheet.CreateRow(nR++);
                iCols = 0;

                rowManfCS.CreateCell(iCols++).SetCellValue(mfr.Name + " Sales");

                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    var cel3 = rowManfCS.CreateCell(iCols++);
                    cel3.CellStyle = intCellStyle;
                    cel3.SetCellValue(mfr.BaselineSales[i]);
                    
                    // Same repeated-baseline pattern as the total sales row.
                    cel3 = rowManfCS.CreateCell(iCols++);
                    cel3.CellStyle = intCellStyle;
                    cel3.SetCellValue(mfr.BaselineSales[i]);
                    
                    cel3 = rowManfCS.CreateCell(iCols++);
                    cel3.CellStyle = intCellStyle;
                    cel3.SetCellValue(mfr.Sales[i]);

                }
            }

            // Reuses the rowManu variable for each blank separator row; only the row counter
            // decides where rows go.
            rowManu = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            rowManu.CreateCell(iCols++).SetCellValue(" ");

            // MPG group: baseline, baseline sales with new MPG, and new sales with new MPG per
            // manufacturer.
            foreach (Manufacturer mfr in thisManufacturer)
            {
                Row rowManfmpg = pAggregateSheet.CreateRow(nR++);
                iCols = 0;

                rowManfmpg.CreateCell(iCols++).SetCellValue(mfr.Name + " Average MPG");

                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    var cel3 = rowManfmpg.CreateCell(iCols++);
                    cel3.CellStyle = decCellStyle;
                    cel3.SetCellValue(mfr.BaselineMeanMPG[i]);
                    
                    cel3 = rowManfmpg.CreateCell(iCols++);
                    cel3.CellStyle = decCellStyle;
                    cel3.SetCellValue(mfr.OMEGAMeanMPG[i]);
                    
                    cel3 = rowManfmpg.CreateCell(iCols++);
                    cel3.CellStyle = decCellStyle;
                    cel3.SetCellValue(mfr.MeanMPG[i]);
                
                }
            }

            rowManu = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            rowManu.CreateCell(iCols++).SetCellValue(" ");

            // CO2 group uses the sales-weighted means computed per manufacturer.
            foreach (Manufacturer mfr in thisManufacturer)
            {
                Row rowManfCo2 = pAggregateSheet.CreateRow(nR++);
                iCols = 0;

                rowManfCo2.CreateCell(iCols++).SetCellValue(mfr.Name + " Average CO2");

                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    var cel3 = rowManfCo2.CreateCell(iCols++);
                    cel3.CellStyle = decCellStyle;
                    cel3.SetCellValue(mfr.BaselineMeanCO2[i]);
                    cel3 = rowManfCo2.CreateCell(iCols++);
                    cel3.CellStyle = decCellStyle;
                    cel3.SetCellValue(mfr.OMEGAMeanCO2[i]);
                    cel3 = rowManfCo2.CreateCell(iCols++);
                    cel3.CellStyle = decCellStyle;
                    cel3.SetCellValue(mfr.MeanCO2[i]);
                
                }
            }

            rowManu = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            rowManu.CreateCell(iCols++).SetCellValue(" ");

            // VMT-weighted group uses the means whose weights include totVMT.
            foreach (Manufacturer mfr in thisManufacturer)
            {
                Row rowManfCo2VMT = pAggregateSheet.CreateRow(nR++);
                iCols = 0;

                // The row label is the manufacturer name plus a fixed suffix.
                rowManfCo2VMT.CreateCell(iCols++).SetCellValue(mfr.Name + " VMT weighted Average CO2");

                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    var cel3 = rowManfCo2VMT.CreateCell(iCols++);
                    cel3.CellStyle = decCellStyle;
                    cel3.SetCellValue(mfr.BaselineVMTCO2[i]);
                    
                    cel3 = rowManfCo2VMT.CreateCell(iCols++);
                    cel3.CellStyle = decCellStyle;
                    cel3.SetCellValue(mfr.OMEGAVMTCO2[i]);
                    
                    cel3 = rowManfCo2VMT.CreateCell(iCols++);
                    cel3.CellStyle = decCellStyle;
                    cel3.SetCellValue(mfr.VMTCO2[i]);
                

                }
            }

            rowManu = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            rowManu.CreateCell(iCols++).SetCellValue(" ");

            Row rowPass = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            var celPerf2 = rowPass.CreateCell(iCols++);
            celPerf2.CellStyle = pStyle;
            celPerf2.SetCellValue("Sales of Passenger Vehicles,Cargo Vehicles, and Ultra Prestige");

            Row rowpaxSales = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            // These rows read the nodes found by Id at the start; a missing Passenger, Cargo or
            // Ultra Prestige node throws on its row.
            rowpaxSales.CreateCell(iCols++).SetCellValue("Passenger Vehicle Sales");

            for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                var cel3 = rowpaxSales.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(pax.BaselineSales[i]);
                
                // Middle column repeats baseline sales, as in the other sales rows.
                cel3 = rowpaxSales.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(pax.BaselineSales[i]);
                
                cel3 = rowpaxSales.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(pax.Sales[i]);
            }




            // Cargo was searched under the first Lev0, not under the Buy node.
            Row rowCargoSales = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            rowCargoSales.CreateCell(iCols++).SetCellValue("Cargo Vehicle Sales");

            for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                var cel3 = rowCargoSales.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(cargo.BaselineSales[i]);
                
                cel3 = rowCargoSales.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(cargo.BaselineSales[i]);
                
                cel3 = rowCargoSales.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(cargo.Sales[i]);
            }

            Row rowPreSales = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            // Ultra Prestige is likewise searched under the first Lev0.
            rowPreSales.CreateCell(iCols++).SetCellValue("Ultra Prestige Sales");

            for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                var cel3 = rowPreSales.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(prestige.BaselineSales[i]);
                
                cel3 = rowPreSales.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(prestige.BaselineSales[i]);
                
                cel3 = rowPreSales.CreateCell(iCols++);
                cel3.CellStyle = intCellStyle;
                cel3.SetCellValue(prestige.Sales[i]);
            }

            rowManu = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            rowManu.CreateCell(iCols++).SetCellValue(" ");

            Row rowCls = pAggregateSheet.CreateRow(nR++);

            iCols = 0;

            var celPerf3 = rowCls.CreateCell(iCols++);
            celPerf3.CellStyle = pStyle;
            celPerf3.SetCellValue("Sales of Each Vehicle Class");


            // One row per vehicle class in the sorted class order.
            foreach (VehClass cls in thisFourthLevel)
            {
                Row rowClassSales = pAggregateSheet.CreateRow(nR++);
                iCols = 0;


                // Label is the class name plus " Sales"; the values follow the three-column
                // pattern.
                rowClassSales.CreateCell(iCols++).SetCellValue(cls.ClassName + " Sales");

                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    var cel3 = rowClassSales.CreateCell(iCols++);
                    cel3.CellStyle = intCellStyle;
                    cel3.SetCellValue(cls.BaselineSales[i]);
                    
                    cel3 = rowClassSales.CreateCell(iCols++);
                    cel3.CellStyle = intCellStyle;
                    cel3.SetCellValue(cls.BaselineSales[i]);
                    
                    cel3 = rowClassSales.CreateCell(iCols++);
                    cel3.CellStyle = intCellStyle;
                    cel3.SetCellValue(cls.Sales[i]);

                }
            }

            #endregion

            // Saved in the output folder as a fixed prefix plus the scenario name and ".xls".
            string fileName = outputPath + "CCM_Output_" + scenarioName + ".xls";
            // FileMode.Create replaces an existing file of that name; a file held open by another
            // program makes this throw.
            var pFile = new FileStream(fileName, FileMode.Create);

            // The whole workbook, both sheets, is written in one call.
            pWorkBook.Write(pFile);
            pFile.Close();


            // Adds string columns Sales2 up to SalesN for cycles past the first when missing; with
            // NumCycles = 1 the loop adds nothing.
            for (int i = 2; i <= DataAccess.GlobalPar.NumCycles; i++)
            {
                string str = "Sales";
                str += i;
                // The Contains check keeps a repeated run from adding the same column twice.
                if (!DataAccess.DataHandler.dsCCM.VehOutput.Columns.Contains(str)) DataAccess.DataHandler.dsCCM.VehOutput.Columns.Add(str, typeof(string));

            }

            // One VehOutput row per vehicle, in sorted order; the table is emptied only by a new
            // load, which must come before another run.
            foreach (Vehicle pVeh in thisFifthLevel)
            {
                // NewVehOutputRow creates a row with the table's columns but does not add it;
                // Rows.Add below does.
                CCMData.VehOutputRow pRow = DataAccess.DataHandler.dsCCM.VehOutput.NewVehOutputRow();

                pRow.VehId = pVeh.VehId;
                pRow.ClassId = pVeh.ClassId;

                for (int j = 1; j < pVeh.Sales.Length; j++)
                {
                    // Rounded to whole units; Math.Round rounds halves to the even neighbour by
                    // default, so 2.5 becomes 2 and 3.5 becomes 4.
                    pRow["BaselineSales"] = System.Math.Round(pVeh.BaselineSales[j], 0);
                   
                    pRow["Sales"] = System.Math.Round(pVeh.Sales[j], 0);

                }

                // Adding the row makes it visible through the grid binding set below.
                DataAccess.DataHandler.dsCCM.VehOutput.Rows.Add(pRow);
            }

            // Rebinding replaces the Target table view with the run results.
            grdL.DataSource = DataAccess.DataHandler.dsCCM.VehOutput;
            ConfigureGridL();

            // Status and cursor are reset only when the run completes; an exception leaves the
            // processing text and wait cursor.
            sstS.Items[0].Text = "Done.";
            this.Cursor = Cursors.Default;
            // Back to blue and disabled, so another run needs a new load.
            picRun.Image = global::ClientUI.Properties.Resources.blue_car;
            picRun.Enabled = false;

        }

        private void lblOutputDir_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Repeats the base calculation, then raises each vehicle's price in turn by 0.01% and
        /// records every vehicle's resulting sales change, giving a vehicle-by-vehicle
        /// cross-elasticity matrix that is written to a workbook.
        /// </summary>
        private void Simulation()
        {
            // Same synchronous pattern as the run handler, with DoEvents so the status text paints
            // first.
            this.Cursor = Cursors.WaitCursor;
            sstS.Items[0].Text = "Processing .... ";
            System.Windows.Forms.Application.DoEvents();

            // Called with the output folder before the text file and the workbook are written.
            IOManager.CreateDirectory(outputPath);

            // set the framework for the demand model

            Root thisRoot = new Root();

            List<Lev0> thisFirstLevel = new List<Lev0>();
            List<Lev1> thisSecondLevel = new List<Lev1>();
            List<Lev2> thisThirdLevel = new List<Lev2>();
            List<VehClass> thisFourthLevel = new List<VehClass>();
            List<Vehicle> thisFifthLevel = new List<Vehicle>();

            // Tree flattening matches picRun_Click: Lev1 nodes come from the first Lev0 only.
            thisFirstLevel = thisRoot.ChildLev0;
            // Each lower level is gathered from these Lev1 nodes in the loops below.
            thisSecondLevel = thisRoot.ChildLev0.First().ChildLev1;

            foreach (Lev1 second in thisSecondLevel)
            {
                thisThirdLevel.AddRange(second.ChildLev2);
            }

            foreach (Lev2 third in thisThirdLevel)
            {
                thisFourthLevel.AddRange(third.ChildVehClasses);
            }

            foreach (VehClass fourth in thisFourthLevel)
            {
                thisFifthLevel.AddRange(fourth.ChildVehicles);
            }

            // Buy must exist, since vehicle baseline shares divide by its baseline sales.
            Lev0 noBuy = thisRoot.ChildLev0.Find(n => n.Lev0Id == "No Buy");
            Lev0 buy = thisRoot.ChildLev0.Find(n => n.Lev0Id == "Buy");

            Lev1 pax = buy.ChildLev1.Find(n => n.Lev1Id == "Passenger");
            Lev1 cargo = thisRoot.ChildLev0.First().ChildLev1.Find(n => n.Lev1Id == "Cargo");
            Lev1 prestige = thisRoot.ChildLev0.First().ChildLev1.Find(n => n.Lev1Id == "Ultra Prestige");

            // calculate sales for each choice set

            foreach (Lev1 ss in thisSecondLevel)
            {
                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    ss.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * ss.Share[i];
                }

            }

            foreach (Lev2 third in thisThirdLevel)
            {

                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    // Conditional shares are chained down the tree exactly as in picRun_Click.
                    third.Share[i] = third.ConditionalShare[i] * thisSecondLevel.Find(n1 => n1.Lev1Id == third.Lev1Id).Share[i];
                    third.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * third.Share[i];
                }

            }

            foreach (VehClass fourth in thisFourthLevel)
            {
                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    fourth.Share[i] = fourth.ConditionalShare[i] * thisThirdLevel.Find(n1 => n1.Lev2Id == fourth.Lev2Id).Share[i];
                    fourth.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * fourth.Share[i];
                    fourth.SalesChange[i] = fourth.Sales[i] / fourth.BaselineSales[i] - 1;
                }

            }

            // Class order after sorting is what the vehicle lookups below search, though they
            // match by ClassId.
            thisFourthLevel.Sort();

            foreach (Vehicle fifth in thisFifthLevel)
            {
                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                  
                    // Baseline share against the Buy node's baseline sales, as in the run handler.
                    fifth.BaselineShare[i] = fifth.BaselineSales[i] / buy.BaselineSales[i];
                    // Uses the cycle 1 baseline price for every cycle, which matches using [i]
                    // while NumCycles is 1.
                    fifth.BaselineRevenue[i] = fifth.BaselinePrice[1] * fifth.BaselineSales[i];

                    fifth.Share[i] = fifth.ConditionalShare[i] * thisFourthLevel.Find(n1 => n1.ClassId == fifth.ClassId).Share[i];
                    fifth.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * fifth.Share[i];

                    // Revenue also uses the cycle 1 baseline price plus the cycle's RPE.
                    fifth.Revenue[i] = (fifth.BaselinePrice[1] + fifth.RPE[i]) * fifth.Sales[i];

                    fifth.SalesChange[i] = fifth.Sales[i] / fifth.BaselineSales[i] - 1;
                }
                fifth.RealElasticity = fifth.PriceSlope * fifth.BaselinePrice[1] * (1 - fifth.BaselineShare[1]);
            }

            // Matrix rows and columns follow this sorted order: index k is the k-th vehicle here.
            thisFifthLevel.Sort();

            // simulate each vehicle class cross price elasticity

            int i0 = 1;
            // i0 counts perturbed vehicles (matrix row) and j0 counts affected vehicles (matrix
            // column), both from 1, so row and column 0 stay zero.
            int j0 = 1;

            // Holds (n + 1)² doubles for n vehicles; 1,000 vehicles need about 8 MB.
            double[,] ElasticityMatrix = new double[thisFifthLevel.Count + 1, thisFifthLevel.Count + 1];
            
            foreach (Vehicle v in thisFifthLevel)
            {
                // Relative price step of 0.01%: a 30,000 baseline price gives an RPE of 3 in cycle
                // 1.
                double priceIncrease = 0.0001;

                //change v's variable

                v.RPE[1] = priceIncrease * v.BaselinePrice[1];

                //Update variable for all classes

                foreach (VehClass fourth in thisFourthLevel)
                {
                    // Updates run from the classes up through Lev2, Lev1 and Lev0 to the Root, so
                    // each level is updated after the levels below it.
                    fourth.Update();
                }

                foreach (Lev2 third in thisThirdLevel)
                {
                    third.Update();
                }

                foreach (Lev1 ss in thisSecondLevel)
                {
                    ss.Update();
                }

                foreach (Lev0 hh in thisFirstLevel)
                {
                    hh.Update();
                }

                // Root is updated last, after every Lev0, before the sales below are recomputed
                // from its market size and buy share.
                thisRoot.Update();



                //recalculate sales for each choice set

                foreach (Lev1 ss in thisSecondLevel)
                {
                    // Sales are recomputed top-down with the same formulas as the base pass so
                    // they reflect the raised price.
                    for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                    {
                        ss.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * ss.Share[i];
                    }

                }

                foreach (Lev2 third in thisThirdLevel)
                {

                    for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                    {
                        third.Share[i] = third.ConditionalShare[i] * thisSecondLevel.Find(n1 => n1.Lev1Id == third.Lev1Id).Share[i];
                        third.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * third.Share[i];
                    }

                }

                foreach (VehClass fourth in thisFourthLevel)
                {
                    for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                    {
                        fourth.Share[i] = fourth.ConditionalShare[i] * thisThirdLevel.Find(n1 => n1.Lev2Id == fourth.Lev2Id).Share[i];
                        fourth.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * fourth.Share[i];
                        fourth.SalesChange[i] = fourth.Sales[i] / fourth.BaselineSales[i] - 1;
                    }

                }

                // Every vehicle is recomputed, not just the perturbed one, because its price
                // change moves all shares through the tree.
                foreach (Vehicle fifth in thisFifthLevel)
                {
                    for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                    {
                        fifth.BaselineShare[i] = fifth.BaselineSales[i] / buy.BaselineSales[i];
                        // This pass uses the cycle's own baseline price, unlike the base pass
                        // above, which used the cycle 1 price.
                        fifth.BaselineRevenue[i] = fifth.BaselinePrice[i] * fifth.BaselineSales[i];

                        fifth.Share[i] = fifth.ConditionalShare[i] * thisFourthLevel.Find(n1 => n1.ClassId == fifth.ClassId).Share[i];
                        fifth.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * fifth.Share[i];

                        fifth.Revenue[i] = (fifth.BaselinePrice[i] + fifth.RPE[i]) * fifth.Sales[i];

                        fifth.SalesChange[i] = fifth.Sales[i] / fifth.BaselineSales[i] - 1;
                    }

                    fifth.RealElasticity = fifth.PriceSlope * fifth.BaselinePrice[1] * (1 - fifth.BaselineShare[1]);
                }

                // Column index restarts for each perturbed vehicle.
                j0 = 1;

                foreach (Vehicle fifth in thisFifthLevel)
                {
                    // Sales change divided by the price step: a sales change of -0.0003 gives -3.
                    // SalesChange is measured against baseline sales, not against the pre-step
                    // sales.
                    ElasticityMatrix[i0, j0] = fifth.SalesChange[1] / priceIncrease;

                    j0++;
                }

                // The next row belongs to the next vehicle; the RPE reset below undoes this step
                // before the next vehicle is raised.
                i0++;

                //reset the vehicle levl variable

                v.RPE[1] = 0;

            }

            //write the cross price elasticity to file

            string eleFileName = outputPath + "CrossPriceElasticity.txt";
            // This run writes only the heading line to the text file; the matrix itself goes into
            // the workbook.
            string str0 = "Cross Elasticity Matrix" + Environment.NewLine;
            // WriteAllText creates or overwrites the file each run.
            File.WriteAllText(eleFileName, str0);

            // A fresh workbook with one sheet; its styles mirror the run handler's, except the
            // fine-decimal style shows four places here.
            var pWorkBook = new HSSFWorkbook();


            //=== these properties will be displayed as the file properties
            // can be seen through Excel -- File -- Properties
            DocumentSummaryInformation dsi = PropertySetFactory.CreateDocumentSummaryInformation();
            dsi.Company = "DORDELOR";
            pWorkBook.DocumentSummaryInformation = dsi;

            SummaryInformation si = PropertySetFactory.CreateSummaryInformation();
            si.Subject = "CCM Simulation Output";
            pWorkBook.SummaryInformation = si;
            //===

            var pSheet = pWorkBook.CreateSheet("Simulation Output");

            #region custom styles
            // Create cell styles

            HSSFDataFormat format = (HSSFDataFormat)pWorkBook.CreateDataFormat();

            HSSFCellStyle intCellStyle = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            intCellStyle.DataFormat = HSSFDataFormat.GetBuiltinFormat("0");

            HSSFCellStyle decCellStyle = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            decCellStyle.DataFormat = format.GetFormat("0.0");

            HSSFCellStyle decCellStyle6 = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            // Four decimals here, against six in the run handler's workbook.
            decCellStyle6.DataFormat = format.GetFormat("0.0000");

            HSSFCellStyle pctCellStyle = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            pctCellStyle.DataFormat = format.GetFormat("0.0000%");

            HSSFCellStyle pctCellStyle1 = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            pctCellStyle1.DataFormat = format.GetFormat("0.0%");

            HSSFFont pFont1 = (HSSFFont)pWorkBook.CreateFont();
            pFont1.IsItalic = true;
            pFont1.Underline = FontUnderlineType.Single;
            pFont1.FontHeightInPoints = 10;

            HSSFCellStyle pStyle = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            pStyle.SetFont(pFont1);

            #endregion

            // create data header

            int iCols = 0;

            // Header: nine vehicle columns, a blank, the vehicle ID again, then matrix columns
            // numbered 1 to 200.
            Row row0 = pSheet.CreateRow(0);

            row0.CreateCell(iCols++).SetCellValue("vehicle ID");

            pSheet.SetColumnWidth(iCols, 3072);
            row0.CreateCell(iCols++).SetCellValue("manufacturer");



            row0.CreateCell(iCols++).SetCellValue("nameplate");
            pSheet.SetColumnWidth(iCols, 4608);
            row0.CreateCell(iCols++).SetCellValue("model");
            row0.CreateCell(iCols++).SetCellValue("fleet type");
            pSheet.SetColumnWidth(iCols, 3072);
            row0.CreateCell(iCols++).SetCellValue("vehicle class");
            pSheet.SetColumnWidth(iCols, 5120);
            row0.CreateCell(iCols++).SetCellValue("EPA class");
            pSheet.SetColumnWidth(iCols, 5120);
            row0.CreateCell(iCols++).SetCellValue("generalized cost coefficient");
            // The elasticity column holds the own-price figure computed from the slope, separate
            // from the matrix values.
            row0.CreateCell(iCols++).SetCellValue("elasticity");

            // Blank column separating the vehicle details from the matrix block.
            row0.CreateCell(iCols++).SetCellValue(" ");

            // Repeats the vehicle ID right before the matrix so each row is labelled next to its
            // values.
            row0.CreateCell(iCols++).SetCellValue("vehicle ID");

            // Exactly 200 numbered columns are written whatever the vehicle count. The read below
            // stops at the vehicle count, the matrix's last column, when that is under 200.
            for (int i = 1; i <= 200; i++)
            {
                pSheet.SetColumnWidth(iCols, 2048);
                row0.CreateCell(iCols++).SetCellValue(i);
            }

            // Matrix row for the current vehicle, starting at 1 like the perturbation counter i0.
            int matrixRow = 1;

            foreach (Vehicle pVeh in thisFifthLevel)
            {
                iCols = 0;
                // Spreadsheet row = sorted position + 1, matching matrixRow for the same vehicle.
                Row row = pSheet.CreateRow(thisFifthLevel.IndexOf(pVeh) + 1);

                row.CreateCell(iCols++).SetCellValue(pVeh.VehId);
                row.CreateCell(iCols++).SetCellValue(pVeh.Mfr);
                row.CreateCell(iCols++).SetCellValue(pVeh.NamePlate);
                row.CreateCell(iCols++).SetCellValue(pVeh.Model);
                row.CreateCell(iCols++).SetCellValue(pVeh.FleetType);
                row.CreateCell(iCols++).SetCellValue(pVeh.ClassId);

                row.CreateCell(iCols++).SetCellValue(pVeh.EPAclass);

                var celPricePerf = row.CreateCell(iCols++);
                celPricePerf.SetCellValue(pVeh.PriceSlope);
                celPricePerf.CellStyle = decCellStyle6;

                var celElasticity = row.CreateCell(iCols++);
                celElasticity.SetCellValue(pVeh.RealElasticity);
                celElasticity.CellStyle = decCellStyle;

                row.CreateCell(iCols++).SetCellValue("");

                // Matrix values start in column 11, so matrix column k sits in spreadsheet column
                // 10 + k.
                row.CreateCell(iCols++).SetCellValue(pVeh.VehId);

                // With 3 vehicles only columns 1–3 are written; past 200 vehicles the extra
                // columns are left out.
                for (int col = 1; col <= Math.Min(200, thisFifthLevel.Count); col++)
                {

                    var celCrossElasticity = row.CreateCell(iCols++);
                    // matrixRow advances with the sorted list, so spreadsheet row n shows matrix
                    // row n for the same vehicle.
                    celCrossElasticity.SetCellValue(ElasticityMatrix[matrixRow, col]);
                    celCrossElasticity.CellStyle = decCellStyle6;
                }

                // Advances in step with the foreach, keeping the row-to-vehicle pairing.
                matrixRow++;

            }

            // Saved next to the run workbook with its own prefix and the scenario name; an
            // existing file is replaced.
            string fileName = outputPath + "Simulation_Output_" + scenarioName + ".xls";
            var pFile = new FileStream(fileName, FileMode.Create);

            pWorkBook.Write(pFile);
            pFile.Close();

            sstS.Items[0].Text = "Done.";
            this.Cursor = Cursors.Default;

        }

        /// <summary>
        /// Same calculation as Simulation, but each step raises the prices of every vehicle in one
        /// class together and records each class's sales change, giving a class-by-class matrix
        /// written to a text file and a workbook.
        /// </summary>
        private void SimulationClass()
        {
            this.Cursor = Cursors.WaitCursor;
            sstS.Items[0].Text = "Processing .... ";
            System.Windows.Forms.Application.DoEvents();

            IOManager.CreateDirectory(outputPath);

            // set the framework for the demand model

            Root thisRoot = new Root();

            List<Lev0> thisFirstLevel = new List<Lev0>();
            List<Lev1> thisSecondLevel = new List<Lev1>();
            List<Lev2> thisThirdLevel = new List<Lev2>();
            List<VehClass> thisFourthLevel = new List<VehClass>();
            List<Vehicle> thisFifthLevel = new List<Vehicle>();

            thisFirstLevel = thisRoot.ChildLev0;
            thisSecondLevel = thisRoot.ChildLev0.First().ChildLev1;

            foreach (Lev1 second in thisSecondLevel)
            {
                thisThirdLevel.AddRange(second.ChildLev2);
            }

            foreach (Lev2 third in thisThirdLevel)
            {
                thisFourthLevel.AddRange(third.ChildVehClasses);
            }

            foreach (VehClass fourth in thisFourthLevel)
            {
                thisFifthLevel.AddRange(fourth.ChildVehicles);
            }

            // Buy is looked up here too because vehicle baseline shares divide by its baseline
            // sales.
            Lev0 noBuy = thisRoot.ChildLev0.Find(n => n.Lev0Id == "No Buy");
            Lev0 buy = thisRoot.ChildLev0.Find(n => n.Lev0Id == "Buy");

            Lev1 pax = buy.ChildLev1.Find(n => n.Lev1Id == "Passenger");
            Lev1 cargo = thisRoot.ChildLev0.First().ChildLev1.Find(n => n.Lev1Id == "Cargo");
            Lev1 prestige = thisRoot.ChildLev0.First().ChildLev1.Find(n => n.Lev1Id == "Ultra Prestige");

            // calculate sales for each choice set

            foreach (Lev1 ss in thisSecondLevel)
            {
                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    ss.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * ss.Share[i];
                }

            }

            foreach (Lev2 third in thisThirdLevel)
            {

                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    third.Share[i] = third.ConditionalShare[i] * thisSecondLevel.Find(n1 => n1.Lev1Id == third.Lev1Id).Share[i];
                    third.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * third.Share[i];
                }

            }

            foreach (VehClass fourth in thisFourthLevel)
            {
                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {
                    fourth.Share[i] = fourth.ConditionalShare[i] * thisThirdLevel.Find(n1 => n1.Lev2Id == fourth.Lev2Id).Share[i];
                    fourth.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * fourth.Share[i];
                    fourth.SalesChange[i] = fourth.Sales[i] / fourth.BaselineSales[i] - 1;
                }

            }

            thisFourthLevel.Sort();

            foreach (Vehicle fifth in thisFifthLevel)
            {
                for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                {

                    fifth.BaselineShare[i] = fifth.BaselineSales[i] / buy.BaselineSales[i];
                    fifth.BaselineRevenue[i] = fifth.BaselinePrice[1] * fifth.BaselineSales[i];

                    fifth.Share[i] = fifth.ConditionalShare[i] * thisFourthLevel.Find(n1 => n1.ClassId == fifth.ClassId).Share[i];
                    fifth.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * fifth.Share[i];

                    fifth.Revenue[i] = (fifth.BaselinePrice[1] + fifth.RPE[i]) * fifth.Sales[i];

                    fifth.SalesChange[i] = fifth.Sales[i] / fifth.BaselineSales[i] - 1;
                }
                fifth.RealElasticity = fifth.PriceSlope * fifth.BaselinePrice[1] * (1 - fifth.BaselineShare[1]);
            }

            thisFifthLevel.Sort();

            // simulate each vehicle class cross price elasticity

            int i0 = 1;
            int j0 = 1;

            // Sized by class count plus one but indexed by ClassId below, so every ClassId must
            // lie between 0 and the class count; with 5 classes the ids 1–5 fit.
            double[,] ElasticityMatrix = new double[thisFourthLevel.Count + 1, thisFourthLevel.Count + 1];

            // One perturbation per class, in sorted class order.
            foreach (VehClass v in thisFourthLevel)
            {
                // Every vehicle in the class is raised by the same 0.01% of its own baseline
                // price.
                double priceIncrease = 0.0001;

                //change v's variable

                foreach (Vehicle fifth in v.ChildVehicles)
                {
                    // Only cycle 1 is changed, and only cycle 1 sales change is read below.
                    fifth.RPE[1] = priceIncrease * fifth.BaselinePrice[1];
                }

                //Update variable for all classes

                foreach (VehClass fourth in thisFourthLevel)
                {
                    // Update order matches Simulation: classes up to the Root.
                    fourth.Update();
                }

                foreach (Lev2 third in thisThirdLevel)
                {
                    third.Update();
                }

                foreach (Lev1 ss in thisSecondLevel)
                {
                    ss.Update();
                }

                foreach (Lev0 hh in thisFirstLevel)
                {
                    hh.Update();
                }

                thisRoot.Update();



                //recalculate sales for each choice set

                foreach (Lev1 ss in thisSecondLevel)
                {
                    for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                    {
                        ss.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * ss.Share[i];
                    }

                }

                foreach (Lev2 third in thisThirdLevel)
                {

                    for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                    {
                        third.Share[i] = third.ConditionalShare[i] * thisSecondLevel.Find(n1 => n1.Lev1Id == third.Lev1Id).Share[i];
                        third.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * third.Share[i];
                    }

                }

                foreach (VehClass fourth in thisFourthLevel)
                {
                    for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                    {
                        fourth.Share[i] = fourth.ConditionalShare[i] * thisThirdLevel.Find(n1 => n1.Lev2Id == fourth.Lev2Id).Share[i];
                        fourth.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * fourth.Share[i];
                        fourth.SalesChange[i] = fourth.Sales[i] / fourth.BaselineSales[i] - 1;
                    }

                }

                foreach (Vehicle fifth in thisFifthLevel)
                {
                    for (int i = 1; i <= DataAccess.GlobalPar.NumCycles; i++)
                    {
                        fifth.BaselineShare[i] = fifth.BaselineSales[i] / buy.BaselineSales[i];
                        fifth.BaselineRevenue[i] = fifth.BaselinePrice[i] * fifth.BaselineSales[i];

                        fifth.Share[i] = fifth.ConditionalShare[i] * thisFourthLevel.Find(n1 => n1.ClassId == fifth.ClassId).Share[i];
                        fifth.Sales[i] = thisRoot.MarketSize[i] * thisRoot.Share_Buy[i] * fifth.Share[i];

                        fifth.Revenue[i] = (fifth.BaselinePrice[i] + fifth.RPE[i]) * fifth.Sales[i];

                        fifth.SalesChange[i] = fifth.Sales[i] / fifth.BaselineSales[i] - 1;
                    }

                    fifth.RealElasticity = fifth.PriceSlope * fifth.BaselinePrice[1] * (1 - fifth.BaselineShare[1]);
                }

                // After recomputing, each class's sales change fills one cell of the perturbed
                // class's row.
                foreach (VehClass fourth in thisFourthLevel)
                {

                    // Row is the perturbed class's id, column the affected class's id; a class
                    // sales change of -0.0002 gives -2.
                    ElasticityMatrix[v.ClassId, fourth.ClassId]= fourth.SalesChange[1]/priceIncrease;
                 
                }

                //reset the vehicle levl variable

                  foreach (Vehicle fifth in v.ChildVehicles)
                {
                    // Resets every vehicle of the class to a zero increment so the next class
                    // starts from baseline prices.
                    fifth.RPE[1] =0;
                }

            }

            //write the cross price elasticity to file

            string eleFileName = outputPath + "CrossPriceElasticity.txt";
            // Heading line first, then the matrix is appended row by row.
            string str0 = "Cross Elasticity Matrix" + Environment.NewLine;
            // Overwrites the file from the earlier run before appending.
            File.WriteAllText(eleFileName, str0);

            i0 = 1;
            j0 = 1;

            // Reads rows and columns 1 to the class count, which lines up with the ClassId
            // indexing when the ids are 1 to that count.
            i0 = 1;

            // One text line per matrix row.
            while (i0 <= thisFourthLevel.Count)
            {

                j0 = 1;

                // Values in a row are separated by four spaces.
                while (j0 <= thisFourthLevel.Count)

                {
                    // Each value is written with ToString in the current culture, so the decimal
                    // separator follows the machine's settings.
                    File.AppendAllText(eleFileName, ElasticityMatrix[i0, j0].ToString());


                    // Each append opens and closes the file, so n classes mean about 2n² file
                    // opens.
                    File.AppendAllText(eleFileName, "    ");

                    j0++;

                }

                // Rows end with "\n" only, not Environment.NewLine.
                File.AppendAllText(eleFileName, "\n");

                i0++;
            }

            // Separate workbook for the class matrix, with the same styles as Simulation.
            var pWorkBook = new HSSFWorkbook();

            //=== these properties will be displayed as the file properties
            // can be seen through Excel -- File -- Properties
            DocumentSummaryInformation dsi = PropertySetFactory.CreateDocumentSummaryInformation();
            dsi.Company = "DORDELOR";
            pWorkBook.DocumentSummaryInformation = dsi;

            SummaryInformation si = PropertySetFactory.CreateSummaryInformation();
            si.Subject = "CCM Simulation Output";
            pWorkBook.SummaryInformation = si;
            //===

            var pSheet = pWorkBook.CreateSheet("Simulation Output");

            #region custom styles
            // Create cell styles

            HSSFDataFormat format = (HSSFDataFormat)pWorkBook.CreateDataFormat();

            HSSFCellStyle intCellStyle = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            intCellStyle.DataFormat = HSSFDataFormat.GetBuiltinFormat("0");

            HSSFCellStyle decCellStyle = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            decCellStyle.DataFormat = format.GetFormat("0.0");

            HSSFCellStyle decCellStyle6 = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            // Four decimals, as in Simulation.
            decCellStyle6.DataFormat = format.GetFormat("0.0000");

            HSSFCellStyle pctCellStyle = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            pctCellStyle.DataFormat = format.GetFormat("0.0000%");

            HSSFCellStyle pctCellStyle1 = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            pctCellStyle1.DataFormat = format.GetFormat("0.0%");

            HSSFFont pFont1 = (HSSFFont)pWorkBook.CreateFont();
            pFont1.IsItalic = true;
            pFont1.Underline = FontUnderlineType.Single;
            pFont1.FontHeightInPoints = 10;

            HSSFCellStyle pStyle = (HSSFCellStyle)pWorkBook.CreateCellStyle();
            pStyle.SetFont(pFont1);

            #endregion

            // create data header

            int iCols = 0;

            // Header: two label columns, then one column per class showing its ClassId in sorted
            // order.
            Row row0 = pSheet.CreateRow(0);

            // Width 5120 is 20 characters, for the class name column.
            pSheet.SetColumnWidth(iCols, 5120);
            row0.CreateCell(iCols++).SetCellValue("EPA class");
            // Second label column holds the ClassId in the data rows.
            row0.CreateCell(iCols++).SetCellValue("vehicle class");

            // Column headers follow sorted class order, the same order the data loop uses for its
            // cells.
            foreach (VehClass v in thisFourthLevel)
            {
                pSheet.SetColumnWidth(iCols, 2048);
                row0.CreateCell(iCols++).SetCellValue(v.ClassId);
            }

          

            

            // One data row per class in sorted order, so row k + 1 belongs to the k-th class.
            foreach (VehClass v in thisFourthLevel)
            {
                iCols = 0;
                // IndexOf gives the class's sorted position; adding one skips the header row.
                Row row = pSheet.CreateRow(thisFourthLevel.IndexOf(v) + 1);

                // Column 0 shows the class name and column 1 its id.
                row.CreateCell(iCols++).SetCellValue(v.ClassName);
                row.CreateCell(iCols++).SetCellValue(v.ClassId);
                // Inner loop walks the same sorted list as the header, so each value sits under
                // the matching class id.
                foreach (VehClass k in thisFourthLevel)
                {
                    var celCrossElasticity = row.CreateCell(iCols++);
                    // Cells are read by ClassId pairs, the same indexing used when the matrix was
                    // filled.
                    celCrossElasticity.SetCellValue(ElasticityMatrix[v.ClassId, k.ClassId]);
                    celCrossElasticity.CellStyle = decCellStyle6;

                }

            }

            // Saved with its own prefix and the scenario name; an existing file is replaced.
            string fileName = outputPath + "SimulationClass_Output_" + scenarioName + ".xls";
            var pFile = new FileStream(fileName, FileMode.Create);

            pWorkBook.Write(pFile);
            pFile.Close();

            sstS.Items[0].Text = "Done.";
            this.Cursor = Cursors.Default;

        }


    }
}
