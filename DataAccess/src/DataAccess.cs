/*
 * Loads scenario inputs from the shared dataset DataHandler.dsCCM into objects: global parameters
 * with a table of discount factors, fuel price series, per-cycle target values, vehicle-use
 * weights, and manufacturers with their vehicles. GlobalPar and Target read the dataset once, in
 * static constructors, so they keep whatever it holds when first touched; Fuel, VehicleUse and
 * Manufacturer read it each time one is constructed. Target and Manufacturer size their arrays
 * from GlobalPar.NumCycles, so GlobalPar's static constructor always runs before theirs. Most
 * arrays are indexed from 1 by year, cycle or row, with slot 0 left at zero.
 */
namespace DataAccess
{
    using System;
    using Common;

    /// <summary>
    /// Thrown by Fuel when no fuel row matches the requested type.
    /// </summary>
    public class InvalidFileException : ApplicationException
    {
        public InvalidFileException(string msg) : base(msg)
        {
        }
    }

    public class GlobalPar
    {
        private static string _scenarioName;
        private static int _payPeriod;
        private static double _discountRate;
        private static double _onRoadDiscount;
        private static int _numCycles;
        /// <summary>
        /// Discount factor per year for indexes 1 to 36; index 0 is never assigned.
        /// </summary>
        private static double[] _DRx;

        /// <summary>
        /// Runs once, on the first use of any GlobalPar member, including the NumCycles reads made
        /// by Target and Manufacturer.
        /// </summary>
        static GlobalPar()
        {
            CCMData ds = DataHandler.dsCCM;
            CCMData.GlobalParRow[] rowArray = (CCMData.GlobalParRow[]) ds.GlobalPar.Select();
            // If several GlobalPar rows exist, the last non-null row wins. If there are none,
            // every field keeps its default and DRx stays all zero until File > Open fills it.
            _DRx = new double[37];
            foreach (CCMData.GlobalParRow row in rowArray)
            {
                if (row != null)
                {
                    _scenarioName = row.ScenarioName;
                    _payPeriod = (int) row.PayPeriod;
                    _discountRate = row.DiscountRate;
                    _onRoadDiscount = row.OnRoadDiscount;
                    // NumCycles is set to 1 whenever a row is read. With no rows it stays 0, and
                    // Target and Manufacturer arrays then have only slot 0.
                    _numCycles = 1;
                    // _DRx must already be allocated, since its length bounds this loop, and
                    // DiscountRate already holds this row's rate. With a rate of 0.03, year 1
                    // gives 1.015 / 1.03 = 0.985437 and year 2 gives 1.015 / 1.0609 = 0.956735.
                    for (int i = 1; i < DRx.Length; i++)
                    {
                        _DRx[i] = Math.Round((1.0 + (0.5 * DiscountRate)) / Math.Pow(1.0 + DiscountRate, i), 6);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the array itself, so a caller that writes into it changes the factors seen by
        /// every other reader.
        /// </summary>
        public static double[] DRx
        {
            get
            {
                return _DRx;
            }
        }

        /// <summary>
        /// Setting DiscountRate later does not rebuild DRx; the table keeps the rate read by the
        /// static constructor.
        /// </summary>
        public static double DiscountRate
        {
            get
            {
                return _discountRate;
            }
            set
            {
                _discountRate = value;
            }
        }

        public static double OnRoadDiscount
        {
            get
            {
                return _onRoadDiscount;
            }
            set
            {
                _onRoadDiscount = value;
            }
        }

        public static int NumCycles
        {
            get
            {
                return _numCycles;
            }
            set
            {
                _numCycles = value;
            }
        }

        public static int PayPeriod
        {
            get
            {
                return _payPeriod;
            }
            set
            {
                _payPeriod = value;
            }
        }

        public static string ScenarioName
        {
            get
            {
                return _scenarioName;
            }
            set
            {
                _scenarioName = value;
            }
        }
    }

    public class Fuel
    {
        private string _fuelType;
        private double[] _price;

        /// <summary>
        /// Uses the first Fuel row whose FuelType equals type, and a null type searches for an
        /// empty one. If none matches, it logs and throws InvalidFileException; double.Parse throws
        /// FormatException on any price text it cannot read in the current culture.
        /// </summary>
        public Fuel(string type)
        {
            CCMData ds = DataHandler.dsCCM;
            // Doubling single quotes keeps a quote inside the type as part of the string literal
            // in the DataTable filter expression.
            string rowFilter = "[FuelType]= '" + (type ?? string.Empty).Replace("'", "''") + "' ";
            CCMData.FuelRow[] rowArray = (CCMData.FuelRow[]) ds.Fuel.Select(rowFilter);
            if (rowArray.Length > 0)
            {
                CCMData.FuelRow row = rowArray[0];
                this._fuelType = type;
                // Years past 20 have no column, so they reuse year 20's price with a fixed uplift:
                // a year-20 price of 3.00 gives 3.015 for years 21 to 30 and 3.03 for years 31 to
                // 40.
                double priceYears21To30 = double.Parse(row.PriceYear20) * 1.005;
                double priceYears31To40 = double.Parse(row.PriceYear20) * 1.01;
                // The array has 41 entries. Index 0 is zero and index n holds the price for year
                // n, for n from 1 to 40.
                this._price = new double[] { 
                    0.0, double.Parse(row.PriceYear1), double.Parse(row.PriceYear2), double.Parse(row.PriceYear3), double.Parse(row.PriceYear4), double.Parse(row.PriceYear5), double.Parse(row.PriceYear6), double.Parse(row.PriceYear7), double.Parse(row.PriceYear8), double.Parse(row.PriceYear9), 
                    double.Parse(row.PriceYear10), double.Parse(row.PriceYear11), double.Parse(row.PriceYear12), double.Parse(row.PriceYear13), double.Parse(row.PriceYear14), double.Parse(row.PriceYear15), double.Parse(row.PriceYear16), double.Parse(row.PriceYear17), double.Parse(row.PriceYear18), double.Parse(row.PriceYear19), 
                    double.Parse(row.PriceYear20), priceYears21To30, priceYears21To30, priceYears21To30, priceYears21To30, priceYears21To30, priceYears21To30, priceYears21To30, priceYears21To30, priceYears21To30, 
                    priceYears21To30, priceYears31To40, priceYears31To40, priceYears31To40, priceYears31To40, priceYears31To40, priceYears31To40, priceYears31To40, priceYears31To40, priceYears31To40, 
                    priceYears31To40
                 };
            }
            else
            {
                Common.TraceLogger.l.TraceError("\r\tERROR: Unrecognized Fuel Type \"" + type + "\" in GetByType\r");
                throw new InvalidFileException("Invalid fuel file.");
            }
        }

        public string FuelType
        {
            get
            {
                return this._fuelType;
            }
            set
            {
                this._fuelType = value;
            }
        }

        public double[] Price
        {
            get
            {
                return this._price;
            }
            set
            {
                this._price = value;
            }
        }
    }

    /// <summary>
    /// Holds, per cycle, the values parsed from Target rows for the car and truck columns A, B, C,
    /// D, L and H.
    /// </summary>
    internal class Target
    {
        private static int cycle;
        public static double[] CarA;
        public static double[] CarB;
        public static double[] CarC;
        public static double[] CarD;
        public static double[] CarL;
        public static double[] CarH;
        public static double[] TruckA;
        public static double[] TruckB;
        public static double[] TruckC;
        public static double[] TruckD;
        public static double[] TruckL;
        public static double[] TruckH;

        /// <summary>
        /// Each array gets NumCycles + 1 slots, using the count GlobalPar has when this runs, and a
        /// later change to NumCycles does not resize them. A cycle with no Target row keeps zeros
        /// in every array, and a column text that double.Parse cannot read throws.
        /// </summary>
        static Target()
        {
            CarA = new double[GlobalPar.NumCycles + 1];
            CarB = new double[GlobalPar.NumCycles + 1];
            CarC = new double[GlobalPar.NumCycles + 1];
            CarD = new double[GlobalPar.NumCycles + 1];
            CarL = new double[GlobalPar.NumCycles + 1];
            CarH = new double[GlobalPar.NumCycles + 1];
            TruckA = new double[GlobalPar.NumCycles + 1];
            TruckB = new double[GlobalPar.NumCycles + 1];
            TruckC = new double[GlobalPar.NumCycles + 1];
            TruckD = new double[GlobalPar.NumCycles + 1];
            TruckL = new double[GlobalPar.NumCycles + 1];
            TruckH = new double[GlobalPar.NumCycles + 1];
            CCMData ds = DataHandler.dsCCM;
            // Cycles are numbered from 1, so slot i holds cycle i.
            for (int i = 1; i <= GlobalPar.NumCycles; i++)
            {
                CCMData.TargetRow row = ds.Target.FindByCycle(i);
                if (row != null)
                {
                    // After the loop, Cycle holds the number of the last cycle that had a row, or
                    // 0 if none did.
                    cycle = row.Cycle;
                    CarA[i] = double.Parse(row.CarA);
                    CarB[i] = double.Parse(row.CarB);
                    CarC[i] = double.Parse(row.CarC);
                    CarD[i] = double.Parse(row.CarD);
                    CarL[i] = double.Parse(row.CarL);
                    CarH[i] = double.Parse(row.CarH);
                    TruckA[i] = double.Parse(row.TruckA);
                    TruckB[i] = double.Parse(row.TruckB);
                    TruckC[i] = double.Parse(row.TruckC);
                    TruckD[i] = double.Parse(row.TruckD);
                    TruckL[i] = double.Parse(row.TruckL);
                    TruckH[i] = double.Parse(row.TruckH);
                }
            }
        }

        public static int Cycle
        {
            get
            {
                return cycle;
            }
            set
            {
                cycle = value;
            }
        }
    }

    /// <summary>
    /// Builds a weight per VehicleUse row as miles times survival rate, separately for cars and
    /// trucks, and sums each series.
    /// </summary>
    public class VehicleUse
    {
        private double[] _carVMT;
        private double[] _truckVMT;
        private double _totCarVMT;
        private double _totTruckVMT;

        public VehicleUse()
        {
            CCMData ds = DataHandler.dsCCM;
            CCMData.VehicleUseRow[] rowArray = (CCMData.VehicleUseRow[]) ds.VehicleUse.Select();
            this._carVMT = new double[rowArray.Length + 1];
            this._truckVMT = new double[rowArray.Length + 1];
            // The index starts at 1 and advances only for non-null rows, so slots left over at the
            // end stay zero.
            int index = 1;
            foreach (CCMData.VehicleUseRow row in rowArray)
            {
                // A missing or empty value counts as zero, so a row that lacks either its miles or
                // its survival figure adds nothing.
                double carMiles = 0.0;
                double carSurvival = 0.0;
                double truckMiles = 0.0;
                double truckSurvival = 0.0;
                if (row != null)
                {
                    if (!string.IsNullOrEmpty(row.CarVMT))
                    {
                        carMiles = double.Parse(row.CarVMT);
                    }
                    if (!string.IsNullOrEmpty(row.TruckVMT))
                    {
                        truckMiles = double.Parse(row.TruckVMT);
                    }
                    if (!string.IsNullOrEmpty(row.CarSVR))
                    {
                        carSurvival = double.Parse(row.CarSVR);
                    }
                    if (!string.IsNullOrEmpty(row.TruckSVR))
                    {
                        truckSurvival = double.Parse(row.TruckSVR);
                    }
                    // For example, CarVMT "12000" with CarSVR "0.9" stores 10800.
                    this._carVMT[index] = carMiles * carSurvival;
                    this._truckVMT[index] = truckMiles * truckSurvival;
                    index++;
                }
            }
            // The totals are summed once, from index 1. Replacing carVMT or truckVMT through the
            // setters does not update them.
            this._totCarVMT = 0.0;
            index = 1;
            while (index < this._carVMT.Length)
            {
                this._totCarVMT += this._carVMT[index];
                index++;
            }
            this._totTruckVMT = 0.0;
            index = 1;
            while (index < this._truckVMT.Length)
            {
                this._totTruckVMT += this._truckVMT[index];
                index++;
            }
        }

        public double[] carVMT
        {
            get
            {
                return this._carVMT;
            }
            set
            {
                this._carVMT = value;
            }
        }

        public double[] truckVMT
        {
            get
            {
                return this._truckVMT;
            }
            set
            {
                this._truckVMT = value;
            }
        }

        public double totCarVMT
        {
            get
            {
                return this._totCarVMT;
            }
        }

        public double totTruckVMT
        {
            get
            {
                return this._totTruckVMT;
            }
        }
    }

    /// <summary>
    /// Only Name and ChildVehicles are filled here; every per-cycle array starts at zero.
    /// </summary>
    public class Manufacturer
    {
        /// <summary>
        /// Each instance sizes these arrays as NumCycles + 1 when it is created, matching Target's
        /// cycle-numbered arrays.
        /// </summary>
        public double[] BaselineMeanCO2 = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineMeanMPG = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineSales = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineVMTCO2 = new double[GlobalPar.NumCycles + 1];
        public double[] CarCO2 = new double[GlobalPar.NumCycles + 1];
        public double[] CarSales = new double[GlobalPar.NumCycles + 1];
        /// <summary>
        /// Filled by the constructor, one entry per vehicle row linked to this manufacturer.
        /// </summary>
        public System.Collections.Generic.List<Vehicle> ChildVehicles = new System.Collections.Generic.List<Vehicle>();
        public double[] CO2Target = new double[GlobalPar.NumCycles + 1];
        public double[] MeanCO2 = new double[GlobalPar.NumCycles + 1];
        public double[] MeanMPG = new double[GlobalPar.NumCycles + 1];
        private string _name;
        public double[] OMEGAMeanCO2 = new double[GlobalPar.NumCycles + 1];
        public double[] OMEGAMeanMPG = new double[GlobalPar.NumCycles + 1];
        public double[] OMEGAVMTCO2 = new double[GlobalPar.NumCycles + 1];
        public double[] Sales = new double[GlobalPar.NumCycles + 1];
        public double[] TruckCO2 = new double[GlobalPar.NumCycles + 1];
        public double[] TruckSales = new double[GlobalPar.NumCycles + 1];
        public double[] VMTCO2 = new double[GlobalPar.NumCycles + 1];

        public Manufacturer(string name)
        {
            CCMData.ManufacturerRow row = DataHandler.dsCCM.Manufacturer.FindByMfrName(name);
            if (row != null)
            {
                this._name = name;
            }
            // An unknown name leaves Name unset and gives a manufacturer with no vehicles.
            CCMData.VehicleRow[] rowArray = row != null ? row.GetVehicleRows() : new CCMData.VehicleRow[0];
            // Each vehicle row becomes a new Vehicle loaded by its VehId, added in the order
            // GetVehicleRows returns them.
            foreach (CCMData.VehicleRow vehicleRow in rowArray)
            {
                Vehicle vehicle = new Vehicle();
                vehicle.GetById(vehicleRow.VehId);
                this.ChildVehicles.Add(vehicle);
            }
        }

        public string Name
        {
            get
            {
                return this._name;
            }
            set
            {
                this._name = value;
            }
        }
    }
}
