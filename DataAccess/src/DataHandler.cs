/*
 * Loads spreadsheet input into one application-wide typed dataset through the Jet OLE DB provider,
 * with one public method per sheet or cell range. Each loader builds a connection string around
 * the given path and fills a scratch table inside the shared dataset. It then copies that table's
 * rows, by column position, into a matching typed table, and drops the scratch table in a finally
 * block before closing the connection. Rows whose copied cells are all empty are skipped. Several
 * loaders first check the first column's header and throw InvalidFileException on a mismatch, and
 * two loaders throw when the sheet itself flags a problem.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace DataAccess
{
    /// <summary>
    /// Every instance works on the same static dataset, so loading through any instance fills the
    /// tables the rest of the program reads. An instance only carries the two connection string
    /// parts.
    /// </summary>
    public class DataHandler
    {
        /// <summary>
        /// Global singleton dataset for entire application
        /// </summary>
        public static CCMData dsCCM
        {
            // There is no setter, so the dataset object stays the same for the life of the process
            // while its tables fill up as the loaders run.
            get { return _dsCCM; }
        }

        /// <summary>
        /// Member holding the global singleton object
        /// </summary>
        private static CCMData _dsCCM = new CCMData();

        /// <summary>
        /// string for connection to the data files: header
        /// </summary>
        private string connString1 = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=";

        /// <summary>
        /// string for connection to the data files: tail
        /// </summary>
        private string connString2 = ";Extended Properties=" + '"' + "Excel 8.0;HDR=Yes;IMEX=1;" + '"';

        #region Load input files

        /// <summary>
        /// Data handler sub-routine for reading global parameters from input file
        /// </summary>
        /// <param name="filename">the name/path of the input file</param>
        public void LoadGlobalParTable(string filename)
        {
            string strConn = connString1 + filename + connString2;
            string tempTableName = null;
            // The connection is created outside the try so the finally block can always reach it
            // and close it, even when Open itself fails.
            System.Data.OleDb.OleDbConnection conExcel = new System.Data.OleDb.OleDbConnection(strConn);
            // oleDt stays null until the scratch table has been looked up, and the finally block
            // uses that to decide whether there is a scratch table to remove.
            DataTable oleDt = null;

            try
            {
                conExcel.Open();
                System.Data.OleDb.OleDbDataAdapter dA = new System.Data.OleDb.OleDbDataAdapter();
                // Because of HDR=Yes, row 1 becomes the column names, so this two-row range yields
                // at most one GlobalPar row.
                dA.SelectCommand = new System.Data.OleDb.OleDbCommand("SELECT * FROM [GlobalParameter$A1:J2]", conExcel);

                tempTableName = "Temp";
                // Fill creates a table with this name inside the shared dataset and appends to it
                // if one already exists. That is why the finally block removes it: LoadFuelTable
                // and LoadVehicleUseTable reuse the name "Temp" and would otherwise see these rows
                // too.
                dA.Fill(_dsCCM, tempTableName);

                oleDt = _dsCCM.Tables[tempTableName];
                bool blnNoContent;
                int j;

                // Each scratch row is copied by position: the n-th GlobalPar column receives the
                // n-th column of the range. The typed table's column order must therefore match
                // the sheet's, and a typed table with more columns than the range would index past
                // the end and throw.
                for (int i = 0; i < oleDt.Rows.Count; i++)
                {
                    DataRow dr = _dsCCM.GlobalPar.NewRow();
                    // blnNoContent starts true and turns false at the first non-empty value.
                    // Example: a row of "", "", "3" is kept, while a row of blanks is dropped.
                    blnNoContent = true;
                    j = 0;

                    foreach (DataColumn dc in _dsCCM.GlobalPar.Columns)
                    {
                        // Blank cells come back as DBNull, whose ToString is an empty string, so
                        // every field is stored as text and blanks become "".
                        dr[dc.ColumnName] = oleDt.Rows[i][j].ToString();
                        j++;
                        blnNoContent = string.IsNullOrEmpty(dr[dc.ColumnName].ToString()) ? blnNoContent : false;
                    }

                    // Skipping blank rows lets the fixed ranges extend past the last filled line
                    // without creating empty records.
                    if (!blnNoContent)
                        _dsCCM.GlobalPar.Rows.Add(dr);
                }
            }
            finally
            {
                // Removal happens only once the scratch table was found, and an exception thrown
                // after that point still clears it.
                if (oleDt != null)
                    _dsCCM.Tables.Remove(tempTableName);
                // Runs on success and failure alike, so the workbook connection is released either
                // way.
                conExcel.Close();
            }
        }

        /// <summary>
        /// Data handler sub-routine for reading target settings from input file
        /// </summary>
        /// <param name="filename">the name/path of the input file</param>
        public void LoadTargetTable(string filename)
        {
            string strConn = connString1 + filename + connString2;
            string tempTableName = null;
            System.Data.OleDb.OleDbConnection conExcel = new System.Data.OleDb.OleDbConnection(strConn);
            DataTable oleDt = null;

            try
            {
                conExcel.Open();
                System.Data.OleDb.OleDbDataAdapter dA = new System.Data.OleDb.OleDbDataAdapter();
                // Header row plus up to 19 target rows across columns A to M.
                dA.SelectCommand = new System.Data.OleDb.OleDbCommand("SELECT * FROM [Target$A1:M20]", conExcel);

                tempTableName = "TargetTemp";
                dA.Fill(_dsCCM, tempTableName);

                oleDt = _dsCCM.Tables[tempTableName];

                // ToLower makes the test case-insensitive, so "Cycle" and "CYCLE" both pass. Any
                // other first header throws before a single row is copied.
                if (oleDt.Columns[0].ColumnName.ToLower() == "cycle")
                {
                    bool blnNoContent;
                    // j is reset at the start of every row below, so this initial value is never
                    // used.
                    int j = 0;

                    // loop rows
                    for (int i = 0; i < oleDt.Rows.Count; i++)
                    {
                        DataRow dr = _dsCCM.Target.NewRow();
                        blnNoContent = true;
                        j = 0;
                        // loop columns
                        foreach (DataColumn dc in _dsCCM.Target.Columns)
                        {
                            // This tests the row's first cell, not the current column. When column
                            // 0 is blank, no field is copied, blnNoContent stays true and the
                            // whole row is dropped even if later cells hold data. Example: a row
                            // "", "5", "x" is skipped.
                            if (!string.IsNullOrEmpty(oleDt.Rows[i][0].ToString()))
                            {
                                dr[dc.ColumnName] = oleDt.Rows[i][j].ToString();
                                j++;
                                blnNoContent = string.IsNullOrEmpty(dr[dc.ColumnName].ToString()) ? blnNoContent : false;
                            }
                        }

                        if (!blnNoContent)
                            _dsCCM.Target.Rows.Add(dr);
                    }
                }
                else
                {
                    // Thrown inside the try, so the finally block still removes TargetTemp and
                    // closes the connection.
                    throw new InvalidFileException("Invalid data File.");
                }
            }
            finally
            {
                if (oleDt != null)
                    _dsCCM.Tables.Remove(tempTableName);
                conExcel.Close();
            }
        }

        /// <summary>
        /// Data handler sub-routine for reading vehicle properties from input file
        /// </summary>
        /// <param name="filename">the name/path of the input file</param>
        public void LoadVehicleTable(string filename)
        {
            string strConn = connString1 + filename + connString2;
            string tempTableName = null;
            System.Data.OleDb.OleDbConnection conExcel = new System.Data.OleDb.OleDbConnection(strConn);
            DataTable oleDt = null;

            // Reports the cycle count on the console before any columns are added.
            Console.Write("# of cycles: {0} ", GlobalPar.NumCycles);

            // Add appropriate columns for each cycle.
            for (int i = 2; i <= GlobalPar.NumCycles; ++i)
            {
                string strColumn = "BaselinePrice";
                strColumn += i;
                // The Contains checks keep a second load from adding a column again, which
                // DataColumnCollection.Add would reject with a duplicate-name error.
                if (!_dsCCM.Vehicle.Columns.Contains(strColumn))
                    _dsCCM.Vehicle.Columns.Add(new DataColumn(strColumn, typeof(string)));
                strColumn = "BaselineMPG";
                strColumn += i;

                if (!_dsCCM.Vehicle.Columns.Contains(strColumn))
                    _dsCCM.Vehicle.Columns.Add(new DataColumn(strColumn, typeof(string)));

                strColumn = "BaselineSales";
                strColumn += i;

                if (!_dsCCM.Vehicle.Columns.Contains(strColumn))
                    _dsCCM.Vehicle.Columns.Add(new DataColumn(strColumn, typeof(string)));

                strColumn = "PredictedMPG";
                strColumn += i;

                if (!_dsCCM.Vehicle.Columns.Contains(strColumn))
                    _dsCCM.Vehicle.Columns.Add(new DataColumn(strColumn, typeof(string)));

                strColumn = "IncrementalCost";
                strColumn += i;

                if (!_dsCCM.Vehicle.Columns.Contains(strColumn))
                    _dsCCM.Vehicle.Columns.Add(new DataColumn(strColumn, typeof(string)));
            }

            try
            {
                conExcel.Open();
                System.Data.OleDb.OleDbDataAdapter dA = new System.Data.OleDb.OleDbDataAdapter();
                // The whole Vehicle sheet is read, so its used area sets the row count. Because
                // the copy is positional and the added columns come after the existing ones, the
                // sheet must carry the per-cycle columns after its base columns, in the same
                // cycle-by-cycle order.
                dA.SelectCommand = new System.Data.OleDb.OleDbCommand("SELECT * FROM [Vehicle$]", conExcel);

                tempTableName = "VehicleTemp";
                dA.Fill(_dsCCM, tempTableName);

                oleDt = _dsCCM.Tables[tempTableName];

                // The first header must read "veh id", ignoring case.
                if (oleDt.Columns[0].ColumnName.ToLower() == "veh id")
                {
                    bool blnNoContent;
                    int j = 0;

                    for (int i = 0; i < oleDt.Rows.Count; i++)
                    {
                        DataRow dr = _dsCCM.Vehicle.NewRow();
                        blnNoContent = true;
                        j = 0;
                        foreach (DataColumn dc in _dsCCM.Vehicle.Columns)
                        {
                            dr[dc.ColumnName] = oleDt.Rows[i][j].ToString();
                            j++;
                            blnNoContent = string.IsNullOrEmpty(dr[dc.ColumnName].ToString()) ? blnNoContent : false;
                        }

                        if (!blnNoContent)
                            _dsCCM.Vehicle.Rows.Add(dr);
                    }
                }
                else
                {
                    // The finally block still runs, so VehicleTemp is removed and the connection
                    // closed.
                    throw new InvalidFileException("Invalid Vehicle File.");
                }
            }
            finally
            {
                if (oleDt != null)
                    _dsCCM.Tables.Remove(tempTableName);
                conExcel.Close();
            }
        }

        /// <summary>
        /// Data handler sub-routine for reading vehicle class relationships from input file
        /// </summary>
        /// <param name="filename">the name/path of the input file</param>
        public void LoadVehClassTable(string filename)
        {
            string strConn = connString1 + filename + connString2;
            string tempTableName = null;
            System.Data.OleDb.OleDbConnection conExcel = new System.Data.OleDb.OleDbConnection(strConn);
            DataTable oleDt = null;

            try
            {
                conExcel.Open();
                System.Data.OleDb.OleDbDataAdapter dA = new System.Data.OleDb.OleDbDataAdapter();
                // Header on row 2 of the Logit sheet, then up to 19 class rows from columns A to
                // D. The VehClass table can have at most four columns for the positional copy to
                // stay inside the range.
                dA.SelectCommand = new System.Data.OleDb.OleDbCommand("SELECT * FROM [Logit$A2:D21]", conExcel);

                // "LogitTemp" is shared by all the Logit loaders and LoadSlopeCheck, so each
                // relies on the previous one having removed it in its finally block.
                tempTableName = "LogitTemp";
                dA.Fill(_dsCCM, tempTableName);

                oleDt = _dsCCM.Tables[tempTableName];
                bool blnNoContent;
                int j;
                for (int i = 0; i < oleDt.Rows.Count; i++)
                {
                    DataRow dr = _dsCCM.VehClass.NewRow();
                    blnNoContent = true;
                    j = 0;
                    foreach (DataColumn dc in _dsCCM.VehClass.Columns)
                    {
                        dr[dc.ColumnName] = oleDt.Rows[i][j].ToString();
                        j++;
                        blnNoContent = string.IsNullOrEmpty(dr[dc.ColumnName].ToString()) ? blnNoContent : false;
                    }

                    if (!blnNoContent)
                        _dsCCM.VehClass.Rows.Add(dr);
                }
            }
            finally
            {
                if (oleDt != null)
                    _dsCCM.Tables.Remove(tempTableName);
                conExcel.Close();
            }
        }

        /// <summary>
        /// Data handler sub-routine for reading level-2 vehicle class relationships from input file
        /// </summary>
        /// <param name="filename">the name/path of the input file</param>
        public void LoadVehLev2Table(string filename)
        {
            string strConn = connString1 + filename + connString2;
            string tempTableName = null;
            System.Data.OleDb.OleDbConnection conExcel = new System.Data.OleDb.OleDbConnection(strConn);
            DataTable oleDt = null;

            try
            {
                conExcel.Open();
                System.Data.OleDb.OleDbDataAdapter dA = new System.Data.OleDb.OleDbDataAdapter();
                // Columns B to D with the header on row 27, giving at most nine rows. None of the
                // Logit range loaders checks a header name.
                dA.SelectCommand = new System.Data.OleDb.OleDbCommand("SELECT * FROM [Logit$B27:D36]", conExcel);

                tempTableName = "LogitTemp";
                dA.Fill(_dsCCM, tempTableName);

                oleDt = _dsCCM.Tables[tempTableName];
                bool blnNoContent;
                int j;
                for (int i = 0; i < oleDt.Rows.Count; i++)
                {
                    DataRow dr = _dsCCM.Lev2.NewRow();
                    blnNoContent = true;
                    j = 0;

                    foreach (DataColumn dc in _dsCCM.Lev2.Columns)
                    {
                        dr[dc.ColumnName] = oleDt.Rows[i][j].ToString();
                        j++;
                        blnNoContent = string.IsNullOrEmpty(dr[dc.ColumnName].ToString()) ? blnNoContent : false;
                    }

                    if (!blnNoContent)
                        _dsCCM.Lev2.Rows.Add(dr);
                }
            }
            finally
            {
                if (oleDt != null)
                    _dsCCM.Tables.Remove(tempTableName);
                conExcel.Close();
            }
        }

        /// <summary>
        /// Data handler sub-routine for reading level-1 vehicle class relationships from input file
        /// </summary>
        /// <param name="filename">the name/path of the input file</param>
        public void LoadVehLev1Table(string filename)
        {
            string strConn = connString1 + filename + connString2;
            string tempTableName = null;
            System.Data.OleDb.OleDbConnection conExcel = new System.Data.OleDb.OleDbConnection(strConn);
            DataTable oleDt = null;

            try
            {
                conExcel.Open();
                System.Data.OleDb.OleDbDataAdapter dA = new System.Data.OleDb.OleDbDataAdapter();
                // Columns B to D with the header on row 40, giving at most three rows.
                dA.SelectCommand = new System.Data.OleDb.OleDbCommand("SELECT * FROM [Logit$B40:D43]", conExcel);

                tempTableName = "LogitTemp";
                dA.Fill(_dsCCM, tempTableName);

                oleDt = _dsCCM.Tables[tempTableName];
                bool blnNoContent;
                int j;
                for (int i = 0; i < oleDt.Rows.Count; i++)
                {
                    DataRow dr = _dsCCM.Lev1.NewRow();
                    blnNoContent = true;
                    j = 0;

                    foreach (DataColumn dc in _dsCCM.Lev1.Columns)
                    {
                        dr[dc.ColumnName] = oleDt.Rows[i][j].ToString();
                        j++;
                        blnNoContent = string.IsNullOrEmpty(dr[dc.ColumnName].ToString()) ? blnNoContent : false;
                    }

                    if (!blnNoContent)
                        _dsCCM.Lev1.Rows.Add(dr);
                }
            }
            finally
            {
                if (oleDt != null)
                    _dsCCM.Tables.Remove(tempTableName);
                conExcel.Close();
            }
        }

        /// <summary>
        /// Data handler sub-routine for reading level-0 vehicle class relationships from input file
        /// </summary>
        /// <param name="filename">the name/path of the input file</param>
        public void LoadVehLev0Table(string filename)
        {
            string strConn = connString1 + filename + connString2;
            string tempTableName = null;
            System.Data.OleDb.OleDbConnection conExcel = new System.Data.OleDb.OleDbConnection(strConn);
            DataTable oleDt = null;

            try
            {
                conExcel.Open();
                System.Data.OleDb.OleDbDataAdapter dA = new System.Data.OleDb.OleDbDataAdapter();
                // Columns B to D with the header on row 45, giving at most two rows.
                dA.SelectCommand = new System.Data.OleDb.OleDbCommand("SELECT * FROM [Logit$B45:D47]", conExcel);

                tempTableName = "LogitTemp";
                dA.Fill(_dsCCM, tempTableName);

                oleDt = _dsCCM.Tables[tempTableName];
                bool blnNoContent;
                int j;
                for (int i = 0; i < oleDt.Rows.Count; i++)
                {
                    DataRow dr = _dsCCM.Lev0.NewRow();
                    blnNoContent = true;
                    j = 0;

                    foreach (DataColumn dc in _dsCCM.Lev0.Columns)
                    {
                        dr[dc.ColumnName] = oleDt.Rows[i][j].ToString();
                        j++;
                        blnNoContent = string.IsNullOrEmpty(dr[dc.ColumnName].ToString()) ? blnNoContent : false;
                    }

                    if (!blnNoContent)
                        _dsCCM.Lev0.Rows.Add(dr);
                }
            }
            finally
            {
                if (oleDt != null)
                    _dsCCM.Tables.Remove(tempTableName);
                conExcel.Close();
            }
        }

        /// <summary>
        /// Data handler sub-routine for reading the ROOT-branch vehicle class relationship from input file
        /// </summary>
        /// <param name="filename">the name/path of the input file</param>
        public void LoadVehRootTable(string filename)
        {
            string strConn = connString1 + filename + connString2;
            string tempTableName = null;
            System.Data.OleDb.OleDbConnection conExcel = new System.Data.OleDb.OleDbConnection(strConn);
            DataTable oleDt = null;

            try
            {
                conExcel.Open();
                System.Data.OleDb.OleDbDataAdapter dA = new System.Data.OleDb.OleDbDataAdapter();
                // Only columns B and C, with the header on row 50, so Root gets at most one row
                // and must have no more than two columns.
                dA.SelectCommand = new System.Data.OleDb.OleDbCommand("SELECT * FROM [Logit$B50:C51]", conExcel);

                tempTableName = "LogitTemp";
                dA.Fill(_dsCCM, tempTableName);

                oleDt = _dsCCM.Tables[tempTableName];
                bool blnNoContent;
                int j;
                for (int i = 0; i < oleDt.Rows.Count; i++)
                {
                    DataRow dr = _dsCCM.Root.NewRow();
                    blnNoContent = true;
                    j = 0;

                    foreach (DataColumn dc in _dsCCM.Root.Columns)
                    {
                        dr[dc.ColumnName] = oleDt.Rows[i][j].ToString();
                        j++;
                        blnNoContent = string.IsNullOrEmpty(dr[dc.ColumnName].ToString()) ? blnNoContent : false;
                    }

                    if (!blnNoContent)
                        _dsCCM.Root.Rows.Add(dr);
                }
            }
            finally
            {
                if (oleDt != null)
                    _dsCCM.Tables.Remove(tempTableName);
                conExcel.Close();
            }
        }

        /// <summary>
        /// Data handler sub-routine for reading fuel info from input file
        /// </summary>
        /// <param name="filename">the name/path of the input file</param>
        public void LoadFuelTable(string filename)
        {
            string strConn = connString1 + filename + connString2;
            string tempTableName = null;
            System.Data.OleDb.OleDbConnection conExcel = new System.Data.OleDb.OleDbConnection(strConn);
            DataTable oleDt = null;

            try
            {
                conExcel.Open();
                System.Data.OleDb.OleDbDataAdapter dA = new System.Data.OleDb.OleDbDataAdapter();
                // Header row plus at most two fuel rows across columns A to U.
                dA.SelectCommand = new System.Data.OleDb.OleDbCommand("SELECT * FROM [Fuel$A1:U3]", conExcel);

                tempTableName = "Temp";
                dA.Fill(_dsCCM, tempTableName);

                oleDt = _dsCCM.Tables[tempTableName];
                // The first header must read "fuel type", ignoring case; otherwise the method
                // throws before copying.
                if (oleDt.Columns[0].ColumnName.ToLower() == "fuel type")
                {
                    bool blnNoContent;
                    int j = 0;

                    //loop rows
                    for (int i = 0; i < oleDt.Rows.Count; i++)
                    {

                        DataRow dr = _dsCCM.Fuel.NewRow();
                        blnNoContent = true;
                        j = 0;
                        // loop columns
                        foreach (DataColumn dc in _dsCCM.Fuel.Columns)
                        {
                            dr[dc.ColumnName] = oleDt.Rows[i][j].ToString();
                            j++;
                            blnNoContent = string.IsNullOrEmpty(dr[dc.ColumnName].ToString()) ? blnNoContent : false;
                        }

                        if (!blnNoContent)
                            _dsCCM.Fuel.Rows.Add(dr);
                    }
                }
                else
                {
                    throw new InvalidFileException("Invalid data File.");
                }
            }
            finally
            {
                if (oleDt != null)
                    _dsCCM.Tables.Remove(tempTableName);
                conExcel.Close();
            }
        }

        /// <summary>
        /// Data handler sub-routine for reading vehicle usage from input file
        /// </summary>
        /// <param name="filename">the name/path of the input file</param>
        public void LoadVehicleUseTable(string filename)
        {
            string strConn = connString1 + filename + connString2;
            string tempTableName = null;
            System.Data.OleDb.OleDbConnection conExcel = new System.Data.OleDb.OleDbConnection(strConn);
            DataTable oleDt = null;

            try
            {
                conExcel.Open();
                System.Data.OleDb.OleDbDataAdapter dA = new System.Data.OleDb.OleDbDataAdapter();
                // The whole sheet is read. The first header must read "age", ignoring case.
                dA.SelectCommand = new System.Data.OleDb.OleDbCommand("SELECT * FROM [VehicleUse$]", conExcel);

                tempTableName = "Temp";
                dA.Fill(_dsCCM, tempTableName);

                oleDt = _dsCCM.Tables[tempTableName];

                if (oleDt.Columns[0].ColumnName.ToLower() == "age")
                {
                    bool blnNoContent;
                    int j = 0;

                    for (int i = 0; i < oleDt.Rows.Count; i++)
                    {
                        DataRow dr = _dsCCM.VehicleUse.NewRow();
                        blnNoContent = true;
                        j = 0;
                        foreach (DataColumn dc in _dsCCM.VehicleUse.Columns)
                        {
                            dr[dc.ColumnName] = oleDt.Rows[i][j].ToString();
                            j++;
                            blnNoContent = string.IsNullOrEmpty(dr[dc.ColumnName].ToString()) ? blnNoContent : false;
                        }

                        if (!blnNoContent)
                            _dsCCM.VehicleUse.Rows.Add(dr);
                    }
                }
                else
                {
                    throw new InvalidFileException("Invalid data File.");
                }
            }
            finally
            {
                if (oleDt != null)
                    _dsCCM.Tables.Remove(tempTableName);
                conExcel.Close();
            }
        }

        /// <summary>
        /// Data handler sub-routine for reading the electric vehicle manufacturer names from the input file; these names
        /// are used for calculations reg electric vehicle production
        /// </summary> 
        /// <param name="filename">the name/path of the input file</param>
        public void LoadManufacturerTable(string filename)
        {
            
            string strConn = connString1 + filename + connString2;
            string tempTableName = null;
            System.Data.OleDb.OleDbConnection conExcel = new System.Data.OleDb.OleDbConnection(strConn);
            DataTable oleDt = null;

            try
            {
                conExcel.Open();
                System.Data.OleDb.OleDbDataAdapter dA = new System.Data.OleDb.OleDbDataAdapter();
                // Single column A with the header on row 1 and up to 2999 names below it. The
                // positional copy means the Manufacturer table can have only one column, or
                // reading index 1 throws.
                dA.SelectCommand = new System.Data.OleDb.OleDbCommand("SELECT * FROM [Manufacturer$A1:A3000]", conExcel);

                tempTableName = "MfrTemp";
                dA.Fill(_dsCCM, tempTableName);

                oleDt = _dsCCM.Tables[tempTableName];
                bool blnNoContent;
                int j;
                for (int i = 0; i < oleDt.Rows.Count; i++)
                {
                    DataRow dr = _dsCCM.Manufacturer.NewRow();
                    blnNoContent = true;
                    j = 0;

                    foreach (DataColumn dc in _dsCCM.Manufacturer.Columns)
                    {
                        dr[dc.ColumnName] = oleDt.Rows[i][j].ToString();
                        j++;
                        blnNoContent = string.IsNullOrEmpty(dr[dc.ColumnName].ToString()) ? blnNoContent : false;
                    }

                    // Blank cells below the last name are dropped here, so a short list adds no
                    // empty rows.
                    if (!blnNoContent)
                        _dsCCM.Manufacturer.Rows.Add(dr);
                }
            }
            finally
            {
                if (oleDt != null)
                    _dsCCM.Tables.Remove(tempTableName);
                conExcel.Close();
            }
        }

        /// <summary>
        /// Data handler sub-routine for reading the logit parameter checks from input file
        /// </summary>
        /// <param name="filename">the name/path of the input file</param>
        public void LoadSlopeCheck(string filename)
        {
            string strConn = connString1 + filename + connString2;
            string tempTableName = null;
            System.Data.OleDb.OleDbConnection conExcel = new System.Data.OleDb.OleDbConnection(strConn);
            DataTable oleDt = null;

            try
            {
                conExcel.Open();
                System.Data.OleDb.OleDbDataAdapter dA = new System.Data.OleDb.OleDbDataAdapter();
                // Column K of the Logit sheet, with the header on row 2 and up to 49 check cells
                // below it.
                dA.SelectCommand = new System.Data.OleDb.OleDbCommand("SELECT * FROM [Logit$k2:k51]", conExcel);

                tempTableName = "LogitTemp";
                dA.Fill(_dsCCM, tempTableName);

                oleDt = _dsCCM.Tables[tempTableName];

                // Works as a flag: it becomes "ERR" once any cell reads exactly "ERR", and it is
                // checked only after all rows are scanned.
                string strError = "";

                bool blnNoContent;
                int j = 0;

                for (int i = 0; i < oleDt.Rows.Count; i++)
                {
                    DataRow dr = _dsCCM.SlopeCheck.NewRow();
                    blnNoContent = true;
                    j = 0;
                    foreach (DataColumn dc in _dsCCM.SlopeCheck.Columns)
                    {
                        dr[dc.ColumnName] = oleDt.Rows[i][j].ToString();
                        // Exact, case-sensitive match on the whole cell text, so "err" or "ERR "
                        // does not set the flag.
                        if (oleDt.Rows[i][j].ToString() == "ERR")
                        {
                            strError = "ERR";
                        }
                        j++;
                        blnNoContent = string.IsNullOrEmpty(dr[dc.ColumnName].ToString()) ? blnNoContent : false;
                    }

                    // Rows are added before the flag is examined, so SlopeCheck holds every
                    // non-blank check row even when the method goes on to throw.
                    if (!blnNoContent)
                        _dsCCM.SlopeCheck.Rows.Add(dr);
                }

                // Nothing more is done when no cell flagged an error.
                if (strError == "")
                {

                }
                else
                {
                    // Thrown inside the try, so LogitTemp is still removed and the connection
                    // closed.
                    throw new InvalidFileException("Invalid slope parameters. Please check 'Logit'input sheet");
                }
            }
            finally
            {
                if (oleDt != null)
                    _dsCCM.Tables.Remove(tempTableName);
                conExcel.Close();
            }
        }

        /// <summary>
        /// Data handler sub-routine for checking the errors in logit parameter input file
        /// </summary>
        /// <param name="filename">the name/path of the input file</param>
        public void LoadInputValidation(string filename)
        {
            string strConn = connString1 + filename + connString2;
            string tempTableName = null;
            System.Data.OleDb.OleDbConnection conExcel = new System.Data.OleDb.OleDbConnection(strConn);
            DataTable oleDt = null;

            try
            {
                conExcel.Open();
                System.Data.OleDb.OleDbDataAdapter dA = new System.Data.OleDb.OleDbDataAdapter();
                // Column D, with the header in D1 and up to 99 cells below it.
                dA.SelectCommand = new System.Data.OleDb.OleDbCommand("SELECT * FROM [InputValidation$d1:d100]", conExcel);

                tempTableName = "InputTemp";
                dA.Fill(_dsCCM, tempTableName);

                oleDt = _dsCCM.Tables[tempTableName];

                string strError = "";

                bool blnNoContent;
                int j = 0;

                for (int i = 0; i < oleDt.Rows.Count; i++)
                {
                    // These rows go into the SlopeCheck table, the same one LoadSlopeCheck fills,
                    // so after both run it holds rows from both sheets.
                    DataRow dr = _dsCCM.SlopeCheck.NewRow();
                    blnNoContent = true;
                    j = 0;
                    foreach (DataColumn dc in _dsCCM.SlopeCheck.Columns)
                    {
                        dr[dc.ColumnName] = oleDt.Rows[i][j].ToString();
                        // Unlike LoadSlopeCheck, any non-empty text counts as an error, so a
                        // passing sheet has only blank cells under the header. Example: one cell
                        // reading "missing price" makes the method throw.
                        if (oleDt.Rows[i][j].ToString() != "")
                        {
                            strError = "ERR";
                        }
                        j++;
                        blnNoContent = string.IsNullOrEmpty(dr[dc.ColumnName].ToString()) ? blnNoContent : false;
                    }

                    if (!blnNoContent)
                        _dsCCM.SlopeCheck.Rows.Add(dr);
                }

                // An empty flag means every cell under the header was blank.
                if (strError == "")
                {

                }
                else
                {
                    throw new InvalidFileException("Invalid input file. Please check error messages in 'InputValidation' sheet");
                }
            }
            finally
            {
                if (oleDt != null)
                    _dsCCM.Tables.Remove(tempTableName);
                conExcel.Close();
            }
        }
 
        #endregion
    }
}
