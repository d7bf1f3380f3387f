/*
 * Holds a scenario workbook in memory as thirteen tables: global parameters, vehicles, targets,
 * fuel prices, vehicle use, manufacturers, outputs, and a five-level nesting of Root, Lev0, Lev1,
 * Lev2 and VehClass. Each table's constructor lays out its columns through the shared Define
 * helper, and each row class reads those columns by name through typed getters. The dataset
 * constructor adds every table, then links each nesting level to the next, and vehicles to their
 * class and manufacturer, through named relations. The GetXxxRows methods walk those relations
 * from parent to child. Getters cast the stored value directly, so a DBNull value throws when
 * read.
 */
using System;
using System.Data;

namespace DataAccess
{
    /// <summary>
    /// Typed dataset holding the scenario workbook's tables. DataHandler copies sheet cells into
    /// these tables by position, so each table's column order is the workbook's column order.
    /// Relations carry no foreign-key constraint, because Vehicle is loaded before VehClass and
    /// Manufacturer.
    /// </summary>
    public class CCMData : DataSet
    {
        public CCMData()
        {
            DataSetName = "CCMData";
            // The tables already exist here because the property initializers below run before
            // this constructor body. They must join the dataset before any relation is added,
            // since a relation can only link tables of its own dataset.
            Tables.AddRange(new DataTable[] {
                GlobalPar, SlopeCheck, Vehicle, Target, VehClass, Lev2, Lev1, Lev0, Root, Fuel,
                VehicleUse, Manufacturer, VehOutput });
            // A relation pairs rows by equal column values, and parent and child column must share
            // a data type or Add throws; so ClassId is Int32 on both VehClass and Vehicle, and the
            // level ids are strings on both sides. The names given here are the keys the
            // GetXxxRows methods pass to GetChildRows, so renaming one here breaks its getter.
            Relations.Add("VehClass_Vehicle", VehClass.Columns["ClassId"], Vehicle.Columns["ClassId"], false);
            // Vehicle.Mfr holds the manufacturer name itself, so a vehicle whose Mfr text matches
            // no MfrName has no parent and appears in no manufacturer's GetVehicleRows result.
            Relations.Add("Manufacturer_Vehicle", Manufacturer.Columns["MfrName"], Vehicle.Columns["Mfr"], false);
            Relations.Add("Lev2_VehClass", Lev2.Columns["Lev2Id"], VehClass.Columns["Lev2Id"], false);
            Relations.Add("Lev1_Lev2", Lev1.Columns["Lev1Id"], Lev2.Columns["Lev1Id"], false);
            Relations.Add("Lev0_Lev1", Lev0.Columns["Lev0Id"], Lev1.Columns["Lev0Id"], false);
            // This completes the chain Root, Lev0, Lev1, Lev2, VehClass, Vehicle, which
            // GetLev0Rows, GetLev1Rows, GetLev2Rows, GetVehClassRows and GetVehicleRows walk one
            // step each.
            Relations.Add("Root_Lev0", Root.Columns["RootId"], Lev0.Columns["RootId"], false);
        }

        /// <summary>
        /// The properties are get-only, so each table instance lives as long as the dataset and
        /// every reference to it stays valid.
        /// </summary>
        public GlobalParDataTable GlobalPar { get; } = new GlobalParDataTable();
        public SlopeCheckDataTable SlopeCheck { get; } = new SlopeCheckDataTable();
        public VehicleDataTable Vehicle { get; } = new VehicleDataTable();
        public TargetDataTable Target { get; } = new TargetDataTable();
        public VehClassDataTable VehClass { get; } = new VehClassDataTable();
        public Lev2DataTable Lev2 { get; } = new Lev2DataTable();
        public Lev1DataTable Lev1 { get; } = new Lev1DataTable();
        public Lev0DataTable Lev0 { get; } = new Lev0DataTable();
        public RootDataTable Root { get; } = new RootDataTable();
        public FuelDataTable Fuel { get; } = new FuelDataTable();
        public VehicleUseDataTable VehicleUse { get; } = new VehicleUseDataTable();
        public ManufacturerDataTable Manufacturer { get; } = new ManufacturerDataTable();
        public VehOutputDataTable VehOutput { get; } = new VehOutputDataTable();

        /// <summary>
        /// Adds the columns in order: a plain name is a string column, "Name:Type" a typed one. A
        /// keyed table has its first column as primary key.
        /// </summary>
        private static void Define(DataTable table, string name, bool keyed, params string[] columns)
        {
            // Tables.Contains and Tables[name] look tables up by this name, so an
            // OleDbDataAdapter.Fill given the same srcTable appends into this typed table instead
            // of adding a plain one.
            table.TableName = name;
            foreach (string column in columns)
            {
                // Example: "ClassId:Int32" splits into ClassId and Int32 and becomes an int column
                // through System.Int32, while "Name" has one part and becomes a string column.
                // Only a short name that follows "System." can be given, so a type outside that
                // namespace cannot be named this way.
                string[] parts = column.Split(':');
                table.Columns.Add(parts[0], parts.Length > 1 ? Type.GetType("System." + parts[1]) : typeof(string));
            }
            // Setting PrimaryKey adds a unique constraint and disallows DBNull in that column, so
            // adding a second row with the same key, or one with no key, throws. It is also the
            // index that Rows.Find in the FindByXxx methods searches.
            if (keyed)
                table.PrimaryKey = new DataColumn[] { table.Columns[0] };
        }

        public class GlobalParDataTable : TypedTableBase<GlobalParRow>
        {
            public GlobalParDataTable()
            {
                // Only PayPeriod, DiscountRate and OnRoadDiscount are typed Double; ScenarioName
                // and the four market sizes are strings. The row getters cast to match, so
                // changing a type here means changing its getter's cast too.
                Define(this, "GlobalPar", false, "ScenarioName", "PayPeriod:Double", "DiscountRate:Double", "OnRoadDiscount:Double",
                    "MarketSize1", "MarketSize2", "MarketSize3", "MarketSize4");
            }
            /// <summary>
            /// These two overrides make NewRow and every added row a GlobalParRow, which the typed
            /// table's rows and the casts to the row class depend on. Every table below overrides
            /// the same pair for its own row class.
            /// </summary>
            protected override Type GetRowType() { return typeof(GlobalParRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new GlobalParRow(builder); }
        }

        public class GlobalParRow : DataRow
        {
            internal GlobalParRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Each getter casts the stored object straight to its type, so a DBNull value, such as
            /// one from an empty cell, throws InvalidCastException instead of yielding null or
            /// zero.
            /// </summary>
            public string ScenarioName { get { return (string)this["ScenarioName"]; } }
            public double PayPeriod { get { return (double)this["PayPeriod"]; } }
            public double DiscountRate { get { return (double)this["DiscountRate"]; } }
            public double OnRoadDiscount { get { return (double)this["OnRoadDiscount"]; } }
            public string MarketSize1 { get { return (string)this["MarketSize1"]; } }
            public string MarketSize2 { get { return (string)this["MarketSize2"]; } }
            public string MarketSize3 { get { return (string)this["MarketSize3"]; } }
            public string MarketSize4 { get { return (string)this["MarketSize4"]; } }
        }

        public class SlopeCheckDataTable : TypedTableBase<SlopeCheckRow>
        {
            /// <summary>
            /// SlopeCheck has the single string column Check, and SlopeCheckRow adds no getters, so
            /// its value is read through the plain row indexer.
            /// </summary>
            public SlopeCheckDataTable() { Define(this, "SlopeCheck", false, "Check"); }
            protected override Type GetRowType() { return typeof(SlopeCheckRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new SlopeCheckRow(builder); }
        }

        public class SlopeCheckRow : DataRow
        {
            internal SlopeCheckRow(DataRowBuilder builder) : base(builder) { }
        }

        public class VehicleDataTable : TypedTableBase<VehicleRow>
        {
            public VehicleDataTable()
            {
                // VehId is the key. ClassId is Int32 to match VehClass for the VehClass_Vehicle
                // relation. BaselinePrice through IncrementalCost are strings with no typed getter
                // and are reached through the row indexer, as the tests do for FootPrint.
                Define(this, "Vehicle", true, "VehId:Int32", "Mfr", "NamePlate", "Model", "FleetType", "ClassId:Int32", "EPAClass",
                    "FuelType", "FootPrint", "BaselinePrice", "BaselineMPG", "BaselineSales", "PredictedMPG", "IncrementalCost");
            }
            /// <summary>
            /// Rows.Find searches the primary key and returns null when no row has that id, and
            /// casting null gives null, so callers must check the result before use.
            /// </summary>
            public VehicleRow FindByVehId(int VehId) { return (VehicleRow)Rows.Find(VehId); }
            protected override Type GetRowType() { return typeof(VehicleRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new VehicleRow(builder); }
        }

        public class VehicleRow : DataRow
        {
            internal VehicleRow(DataRowBuilder builder) : base(builder) { }
            public int VehId { get { return (int)this["VehId"]; } }
            public string Mfr { get { return (string)this["Mfr"]; } }
            public string NamePlate { get { return (string)this["NamePlate"]; } }
            public string Model { get { return (string)this["Model"]; } }
            public string FleetType { get { return (string)this["FleetType"]; } }
            public int ClassId { get { return (int)this["ClassId"]; } }
            public string EPAClass { get { return (string)this["EPAClass"]; } }
            public string FuelType { get { return (string)this["FuelType"]; } }
            public string FootPrint { get { return (string)this["FootPrint"]; } }
        }

        public class TargetDataTable : TypedTableBase<TargetRow>
        {
            public TargetDataTable()
            {
                // Target is keyed on the integer Cycle; the twelve other columns are strings, one
                // for each car and truck letter class A, B, C, D, L and H.
                Define(this, "Target", true, "Cycle:Int32", "CarA", "CarB", "CarC", "CarD", "CarL", "CarH",
                    "TruckA", "TruckB", "TruckC", "TruckD", "TruckL", "TruckH");
            }
            public TargetRow FindByCycle(int Cycle) { return (TargetRow)Rows.Find(Cycle); }
            protected override Type GetRowType() { return typeof(TargetRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new TargetRow(builder); }
        }

        public class TargetRow : DataRow
        {
            internal TargetRow(DataRowBuilder builder) : base(builder) { }
            public int Cycle { get { return (int)this["Cycle"]; } }
            public string CarA { get { return (string)this["CarA"]; } }
            public string CarB { get { return (string)this["CarB"]; } }
            public string CarC { get { return (string)this["CarC"]; } }
            public string CarD { get { return (string)this["CarD"]; } }
            public string CarL { get { return (string)this["CarL"]; } }
            public string CarH { get { return (string)this["CarH"]; } }
            public string TruckA { get { return (string)this["TruckA"]; } }
            public string TruckB { get { return (string)this["TruckB"]; } }
            public string TruckC { get { return (string)this["TruckC"]; } }
            public string TruckD { get { return (string)this["TruckD"]; } }
            public string TruckL { get { return (string)this["TruckL"]; } }
            public string TruckH { get { return (string)this["TruckH"]; } }
        }

        public class VehClassDataTable : TypedTableBase<VehClassRow>
        {
            /// <summary>
            /// Lev2Id is a string here so it matches Lev2.Lev2Id for the Lev2_VehClass relation;
            /// Elasticity stays a string, as on every level except Root.
            /// </summary>
            public VehClassDataTable() { Define(this, "VehClass", true, "ClassId:Int32", "Name", "Elasticity", "Lev2Id"); }
            public VehClassRow FindByClassId(int ClassId) { return (VehClassRow)Rows.Find(ClassId); }
            protected override Type GetRowType() { return typeof(VehClassRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new VehClassRow(builder); }
        }

        public class VehClassRow : DataRow
        {
            internal VehClassRow(DataRowBuilder builder) : base(builder) { }
            public int ClassId { get { return (int)this["ClassId"]; } }
            public string Name { get { return (string)this["Name"]; } }
            public string Elasticity { get { return (string)this["Elasticity"]; } }
            public string Lev2Id { get { return (string)this["Lev2Id"]; } }
            /// <summary>
            /// GetChildRows returns the Vehicle rows whose ClassId equals this row's, or an empty
            /// array when there are none. The cast to VehicleRow[] works because VehicleDataTable's
            /// GetRowType makes the relation build its result array of that row type.
            /// </summary>
            public VehicleRow[] GetVehicleRows() { return (VehicleRow[])GetChildRows("VehClass_Vehicle"); }
        }

        public class Lev2DataTable : TypedTableBase<Lev2Row>
        {
            public Lev2DataTable() { Define(this, "Lev2", true, "Lev2Id", "Elasticity", "Lev1Id"); }
            /// <summary>
            /// String keys compare by the table's CaseSensitive setting, which follows the
            /// dataset's and is false by default, so Find matches an id that differs only in letter
            /// case.
            /// </summary>
            public Lev2Row FindByLev2Id(string Lev2Id) { return (Lev2Row)Rows.Find(Lev2Id); }
            protected override Type GetRowType() { return typeof(Lev2Row); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new Lev2Row(builder); }
        }

        public class Lev2Row : DataRow
        {
            internal Lev2Row(DataRowBuilder builder) : base(builder) { }
            public string Lev2Id { get { return (string)this["Lev2Id"]; } }
            public string Elasticity { get { return (string)this["Elasticity"]; } }
            public string Lev1Id { get { return (string)this["Lev1Id"]; } }
            /// <summary>
            /// Returns the VehClass rows whose Lev2Id equals this row's Lev2Id, or an empty array
            /// when none match.
            /// </summary>
            public VehClassRow[] GetVehClassRows() { return (VehClassRow[])GetChildRows("Lev2_VehClass"); }
        }

        public class Lev1DataTable : TypedTableBase<Lev1Row>
        {
            public Lev1DataTable() { Define(this, "Lev1", true, "Lev1Id", "Elasticity", "Lev0Id"); }
            public Lev1Row FindByLev1Id(string Lev1Id) { return (Lev1Row)Rows.Find(Lev1Id); }
            protected override Type GetRowType() { return typeof(Lev1Row); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new Lev1Row(builder); }
        }

        public class Lev1Row : DataRow
        {
            internal Lev1Row(DataRowBuilder builder) : base(builder) { }
            public string Lev1Id { get { return (string)this["Lev1Id"]; } }
            public string Elasticity { get { return (string)this["Elasticity"]; } }
            public string Lev0Id { get { return (string)this["Lev0Id"]; } }
            public Lev2Row[] GetLev2Rows() { return (Lev2Row[])GetChildRows("Lev1_Lev2"); }
        }

        public class Lev0DataTable : TypedTableBase<Lev0Row>
        {
            public Lev0DataTable() { Define(this, "Lev0", true, "Lev0Id", "Elasticity", "RootId"); }
            public Lev0Row FindByLev0Id(string Lev0Id) { return (Lev0Row)Rows.Find(Lev0Id); }
            protected override Type GetRowType() { return typeof(Lev0Row); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new Lev0Row(builder); }
        }

        public class Lev0Row : DataRow
        {
            internal Lev0Row(DataRowBuilder builder) : base(builder) { }
            public string Lev0Id { get { return (string)this["Lev0Id"]; } }
            public string Elasticity { get { return (string)this["Elasticity"]; } }
            public Lev1Row[] GetLev1Rows() { return (Lev1Row[])GetChildRows("Lev0_Lev1"); }
        }

        public class RootDataTable : TypedTableBase<RootRow>
        {
            /// <summary>
            /// Root is the only level whose Elasticity is a Double column, so RootRow's getter
            /// casts to double while the lower levels return strings.
            /// </summary>
            public RootDataTable() { Define(this, "Root", true, "RootId", "Elasticity:Double"); }
            public RootRow FindByRootId(string RootId) { return (RootRow)Rows.Find(RootId); }
            protected override Type GetRowType() { return typeof(RootRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new RootRow(builder); }
        }

        public class RootRow : DataRow
        {
            internal RootRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// An empty Elasticity cell leaves DBNull here, and this cast then throws.
            /// </summary>
            public double Elasticity { get { return (double)this["Elasticity"]; } }
            public Lev0Row[] GetLev0Rows() { return (Lev0Row[])GetChildRows("Root_Lev0"); }
        }

        public class FuelDataTable : TypedTableBase<FuelRow>
        {
            public FuelDataTable()
            {
                // Define adds only FuelType, and the loop then appends PriceYear1 to PriceYear20.
                // That gives 21 columns with FuelType at index 0 and year n at index n, the order
                // a positional copy must follow.
                Define(this, "Fuel", false, "FuelType");
                for (int year = 1; year <= 20; year++)
                    Columns.Add("PriceYear" + year, typeof(string));
            }
            protected override Type GetRowType() { return typeof(FuelRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new FuelRow(builder); }
        }

        public class FuelRow : DataRow
        {
            internal FuelRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// The prices are strings, and FuelRow has no getter for FuelType, so the fuel name is
            /// read through the indexer.
            /// </summary>
            public string PriceYear1 { get { return (string)this["PriceYear1"]; } }
            public string PriceYear2 { get { return (string)this["PriceYear2"]; } }
            public string PriceYear3 { get { return (string)this["PriceYear3"]; } }
            public string PriceYear4 { get { return (string)this["PriceYear4"]; } }
            public string PriceYear5 { get { return (string)this["PriceYear5"]; } }
            public string PriceYear6 { get { return (string)this["PriceYear6"]; } }
            public string PriceYear7 { get { return (string)this["PriceYear7"]; } }
            public string PriceYear8 { get { return (string)this["PriceYear8"]; } }
            public string PriceYear9 { get { return (string)this["PriceYear9"]; } }
            public string PriceYear10 { get { return (string)this["PriceYear10"]; } }
            public string PriceYear11 { get { return (string)this["PriceYear11"]; } }
            public string PriceYear12 { get { return (string)this["PriceYear12"]; } }
            public string PriceYear13 { get { return (string)this["PriceYear13"]; } }
            public string PriceYear14 { get { return (string)this["PriceYear14"]; } }
            public string PriceYear15 { get { return (string)this["PriceYear15"]; } }
            public string PriceYear16 { get { return (string)this["PriceYear16"]; } }
            public string PriceYear17 { get { return (string)this["PriceYear17"]; } }
            public string PriceYear18 { get { return (string)this["PriceYear18"]; } }
            public string PriceYear19 { get { return (string)this["PriceYear19"]; } }
            public string PriceYear20 { get { return (string)this["PriceYear20"]; } }
        }

        public class VehicleUseDataTable : TypedTableBase<VehicleUseRow>
        {
            /// <summary>
            /// VehicleUse has no key, so duplicate ages are allowed and rows keep the order they
            /// were added in; Age has no typed getter.
            /// </summary>
            public VehicleUseDataTable() { Define(this, "VehicleUse", false, "Age", "CarVMT", "TruckVMT", "CarSVR", "TruckSVR"); }
            protected override Type GetRowType() { return typeof(VehicleUseRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new VehicleUseRow(builder); }
        }

        public class VehicleUseRow : DataRow
        {
            internal VehicleUseRow(DataRowBuilder builder) : base(builder) { }
            public string CarVMT { get { return (string)this["CarVMT"]; } }
            public string TruckVMT { get { return (string)this["TruckVMT"]; } }
            public string CarSVR { get { return (string)this["CarSVR"]; } }
            public string TruckSVR { get { return (string)this["TruckSVR"]; } }
        }

        public class ManufacturerDataTable : TypedTableBase<ManufacturerRow>
        {
            /// <summary>
            /// Manufacturer holds only the keyed name, so a name listed twice throws when added.
            /// Its rows are the parents in Manufacturer_Vehicle.
            /// </summary>
            public ManufacturerDataTable() { Define(this, "Manufacturer", true, "MfrName"); }
            public ManufacturerRow FindByMfrName(string MfrName) { return (ManufacturerRow)Rows.Find(MfrName); }
            protected override Type GetRowType() { return typeof(ManufacturerRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new ManufacturerRow(builder); }
        }

        public class ManufacturerRow : DataRow
        {
            internal ManufacturerRow(DataRowBuilder builder) : base(builder) { }
            public string MfrName { get { return (string)this["MfrName"]; } }
            /// <summary>
            /// Returns the Vehicle rows whose Mfr text equals this MfrName, or an empty array when
            /// none match.
            /// </summary>
            public VehicleRow[] GetVehicleRows() { return (VehicleRow[])GetChildRows("Manufacturer_Vehicle"); }
        }

        public class VehOutputDataTable : TypedTableBase<VehOutputRow>
        {
            /// <summary>
            /// VehOutput is not keyed, so one VehId may appear in several rows; BaselineSales and
            /// Sales are strings with no typed accessor.
            /// </summary>
            public VehOutputDataTable() { Define(this, "VehOutput", false, "VehId:Int32", "ClassId:Int32", "BaselineSales", "Sales"); }
            /// <summary>
            /// This only builds a detached row with this table's columns, all DBNull until set; the
            /// row joins the table once it is passed to Rows.Add.
            /// </summary>
            public VehOutputRow NewVehOutputRow() { return (VehOutputRow)NewRow(); }
            protected override Type GetRowType() { return typeof(VehOutputRow); }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) { return new VehOutputRow(builder); }
        }

        public class VehOutputRow : DataRow
        {
            internal VehOutputRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// These properties are write-only: they fill a row being built, and the values are
            /// read back through the indexer.
            /// </summary>
            public int VehId { set { this["VehId"] = value; } }
            public int ClassId { set { this["ClassId"] = value; } }
        }
    }
}
