/*
 * Loads one vehicle by id from the shared dataset, fills its per-cycle baseline and predicted
 * inputs, and derives emissions, a footprint-based target and discounted fuel costs for each
 * cycle. GetById does all of this in one pass. It copies the row's fields and computes CO2 as 8887
 * divided by MPG. It then picks a car or truck target curve from FleetType and sums fuel costs
 * over pay-period years using Fuel prices, VehicleUse mileage and GlobalPar discount factors.
 * CompareTo orders vehicles by VehId.
 */
using System;

namespace DataAccess
{
    public class Vehicle : IComparable<Vehicle>
    {
        private int _vehId;
        public int VehId
        {
            get { return _vehId; }
            set { _vehId = value; }
        }

        private string _mfr;
        public string Mfr
        {
            get { return _mfr; }
            set { _mfr = value; }
        }

        private string _namePlate;
        public string NamePlate
        {
            get { return _namePlate; }
            set { _namePlate = value; }
        }

        private string _model;
        public string Model
        {
            get { return _model; }
            set { _model = value; }
        }

        private int _classId;
        public int ClassId
        {
            get { return _classId; }
            set { _classId = value; }
        }

        private string _EPAclass;
        public string EPAclass
        {
            get { return _EPAclass; }
            set { _EPAclass = value; }
        }

        private string _fleetType;
        public string FleetType
        {
            get { return _fleetType; }
            set { _fleetType = value; }
        }

        private string _fuelType;
        public string FuelType
        {
            get { return _fuelType; }
            set { _fuelType = value; }
        }

        private double _footPrint;
        public double FootPrint
        {
            get { return _footPrint; }
            set { _footPrint = value; }
        }

        /// <summary>
        /// Per-cycle arrays have NumCycles + 1 slots; cycles run from 1 to NumCycles and slot 0
        /// stays unused.
        /// </summary>
        private double[] _baselinePrice = new double[GlobalPar.NumCycles + 1];
        public double[] BaselinePrice
        {
            get { return _baselinePrice; }
            set { _baselinePrice = value; }
        }

        private double[] _baselineMPG = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineMPG
        {
            get { return _baselineMPG; }
            set { _baselineMPG = value; }
        }

        private double[] _baselineSales = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineSales
        {
            get { return _baselineSales; }
            set { _baselineSales = value; }
        }

        private double[] _MPG = new double[GlobalPar.NumCycles + 1];
        public double[] MPG
        {
            get { return _MPG; }
            set { _MPG = value; }
        }

        private double[] _RPE = new double[GlobalPar.NumCycles + 1];
        public double[] RPE
        {
            get { return _RPE; }
            set { _RPE = value; }
        }

        private double _internalVolume;
        public double InternalVolume
        {
            get { return _internalVolume; }
            set { _internalVolume = value; }
        }

        public double[] BaselineCo2 = new double[GlobalPar.NumCycles + 1];
        public double[] Co2 = new double[GlobalPar.NumCycles + 1];
        public double[] Co2Target = new double[GlobalPar.NumCycles + 1];
        public double[] Constant = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineShare = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineRevenue = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineConditionalShare = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineUtility = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineExpUtility = new double[GlobalPar.NumCycles + 1];
        public double[] Utility = new double[GlobalPar.NumCycles + 1];
        public double[] ExpUtility = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineFuelCost = new double[GlobalPar.NumCycles + 1];
        public double[] FuelCost = new double[GlobalPar.NumCycles + 1];
        public double[] FuelSaving = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineFuelCost2 = new double[GlobalPar.NumCycles + 1];
        public double[] FuelCost2 = new double[GlobalPar.NumCycles + 1];
        public double[] FuelSaving2 = new double[GlobalPar.NumCycles + 1];
        public double[] TotBaselineFuelCost = new double[GlobalPar.NumCycles + 1];
        public double[] TotFuelCost = new double[GlobalPar.NumCycles + 1];
        public double[] TotFuelSaving = new double[GlobalPar.NumCycles + 1];
        public double[] PriceChange = new double[GlobalPar.NumCycles + 1];
        public double[] SalesChange = new double[GlobalPar.NumCycles + 1];
        public double[] Sales = new double[GlobalPar.NumCycles + 1];
        public double[] ConditionalShare = new double[GlobalPar.NumCycles + 1];
        public double[] Share = new double[GlobalPar.NumCycles + 1];
        public double[] Revenue = new double[GlobalPar.NumCycles + 1];
        public double PriceSlope;
        public double RealElasticity;
        public double[] VMT;
        public double totVMT;

        public void GetById(int Id)
        {
            // When no row matches, only the target and fuel-cost steps run. FleetType is null, so
            // the truck curve is used with a FootPrint of 0, and the zero MPGs leave every fuel
            // cost at 0.
            CCMData.VehicleRow foundRow = DataHandler.dsCCM.Vehicle.FindByVehId(Id);
            if (foundRow != null)
            {
                _vehId = Id;
                _mfr = foundRow.Mfr;
                _model = foundRow.Model;
                _classId = foundRow.ClassId;
                _fleetType = foundRow.FleetType;
                // The column name has no cycle suffix, so every cycle from 1 to NumCycles receives
                // the same row value. A blank cell leaves the slot at 0, and non-numeric text
                // makes double.Parse throw.
                for (int cycle = 1; cycle < _baselineSales.Length; cycle++)
                {
                    string f_BaselineSales = "BaselineSales";
                    if (!string.IsNullOrEmpty(foundRow[f_BaselineSales].ToString()))
                    {
                        _baselineSales[cycle] = double.Parse(foundRow[f_BaselineSales].ToString());
                    }

                    string f_BaselinePrice = "BaselinePrice";
                    if (!string.IsNullOrEmpty(foundRow[f_BaselinePrice].ToString()))
                    {
                        _baselinePrice[cycle] = double.Parse(foundRow[f_BaselinePrice].ToString());
                    }

                    string f_BaselineMPG = "BaselineMPG";
                    if (!string.IsNullOrEmpty(foundRow[f_BaselineMPG].ToString()))
                    {
                        _baselineMPG[cycle] = double.Parse(foundRow[f_BaselineMPG].ToString());
                        // Example: 30 MPG gives 8887 / 30 ≈ 296.2. A parsed MPG of 0 gives
                        // positive infinity, since this is floating-point division.
                        BaselineCo2[cycle] = 8887 / _baselineMPG[cycle];
                    }
                }
                for (int cycle = 1; cycle < _MPG.Length; cycle++)
                {
                    // Predicted MPG and incremental cost also repeat a single column value across
                    // all cycles.
                    string f_MPG = "PredictedMPG";
                    if (!string.IsNullOrEmpty(foundRow[f_MPG].ToString()))
                    {
                        _MPG[cycle] = double.Parse(foundRow[f_MPG].ToString());
                        Co2[cycle] = 8887 / _MPG[cycle];
                    }
                }
                for (int cycle = 1; cycle < _RPE.Length; cycle++)
                {
                    string f_RPE = "IncrementalCost";
                    if (!string.IsNullOrEmpty(foundRow[f_RPE].ToString()))
                    {
                        _RPE[cycle] = double.Parse(foundRow[f_RPE].ToString());
                    }
                }
                _fuelType = foundRow.FuelType;
                if (!string.IsNullOrEmpty(foundRow.FootPrint))
                {
                    _footPrint = double.Parse(foundRow.FootPrint);
                }
            }
            if (foundRow != null && !string.IsNullOrEmpty(foundRow.NamePlate))
            {
                _namePlate = foundRow.NamePlate;
            }
            if (foundRow != null && !string.IsNullOrEmpty(foundRow.EPAClass))
            {
                _EPAclass = foundRow.EPAClass;
            }

            for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
            {
                // Any FleetType other than "C", including null, takes the truck curve.
                if (FleetType == "C")
                {
                    // The target is flat at A up to footprint L, flat at B from H upward, and
                    // linear (C × FootPrint + D) in between. Example: with CarL 41 and CarH 56, a
                    // footprint of 45 gives CarC × 45 + CarD.
                    if (FootPrint <= Target.CarL[cycle])
                        Co2Target[cycle] = Target.CarA[cycle];
                    else if (FootPrint >= Target.CarH[cycle])
                        Co2Target[cycle] = Target.CarB[cycle];
                    else Co2Target[cycle] = Target.CarC[cycle] * FootPrint + Target.CarD[cycle];
                }
                else
                {
                    if (FootPrint <= Target.TruckL[cycle])
                        Co2Target[cycle] = Target.TruckA[cycle];
                    else if (FootPrint >= Target.TruckH[cycle])
                        Co2Target[cycle] = Target.TruckB[cycle];
                    else Co2Target[cycle] = Target.TruckC[cycle] * FootPrint + Target.TruckD[cycle];
                }
            }

            Fuel f = new Fuel(FuelType);
            VehicleUse v = new VehicleUse();
            // Cars and trucks use separate per-year mileage arrays. VMT must have an entry for
            // every pay-period year and for every DRx index used below.
            VMT = FleetType == "C" ? v.carVMT : v.truckVMT;
            totVMT = FleetType == "C" ? v.totCarVMT : v.totTruckVMT;
            // Set when either MPG is zero in any cycle; the problem is reported only after all
            // cycles are processed.
            bool flag_MPGzero = false;
            // Cost sums accumulate onto the arrays, so they start from 0 only on a fresh instance;
            // a second GetById call adds onto the earlier totals.
            for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
            {
                for (int pp = 1; pp <= GlobalPar.PayPeriod; pp++)
                {
                    // The guard does not depend on pp, so a cycle either sums all its pay-period
                    // years or none of them. The break leaves that cycle's short-horizon costs at
                    // 0.
                    if (BaselineMPG[cycle] != 0 && MPG[cycle] != 0)
                    {
                        // add up all five years of fuel cost in a cycle
                        BaselineFuelCost[cycle] = BaselineFuelCost[cycle] + f.Price[pp + (cycle - 1) * 5] * 1 / (BaselineMPG[cycle] * GlobalPar.OnRoadDiscount)
                            * VMT[pp] * GlobalPar.DRx[pp];
                        // Cycle c reads price years starting at 5 × (c − 1) + 1, so cycle 2 with
                        // pp 1 reads f.Price[6]. Each year's cost is the price divided by MPG ×
                        // OnRoadDiscount, times that year's VMT and the discount factor DRx[pp].
                        FuelCost[cycle] = FuelCost[cycle] + f.Price[pp + (cycle - 1) * 5] * 1 / (MPG[cycle] * GlobalPar.OnRoadDiscount)
                            * VMT[pp] * GlobalPar.DRx[pp];

                        // The second pair of sums repeats the first with every price lowered by
                        // 0.4 before dividing by MPG.
                        BaselineFuelCost2[cycle] = BaselineFuelCost2[cycle] + (f.Price[pp + (cycle - 1) * 5] - 0.4) * 1 / (BaselineMPG[cycle] * GlobalPar.OnRoadDiscount)
                            * VMT[pp] * GlobalPar.DRx[pp];
                        FuelCost2[cycle] = FuelCost2[cycle] + (f.Price[pp + (cycle - 1) * 5] - 0.4) * 1 / (MPG[cycle] * GlobalPar.OnRoadDiscount)
                            * VMT[pp] * GlobalPar.DRx[pp];
                    }
                    else
                    {
                        flag_MPGzero = true;
                        break;
                    }
                }

                // This loop runs over every DRx year rather than PayPeriod and always uses the
                // 0.4-lowered price with this cycle's MPG. So f.Price needs more than DRx.Length −
                // 1 + 5 × (NumCycles − 1) entries.
                for (int pp = 1; pp < GlobalPar.DRx.Length; pp++)
                {
                    if (BaselineMPG[cycle] != 0 && MPG[cycle] != 0)
                    {
                        // add up five cycles of fuel cost over 25 years
                        TotBaselineFuelCost[cycle] = TotBaselineFuelCost[cycle] + (f.Price[pp + (cycle - 1) * 5] - 0.4) * 1 / (BaselineMPG[cycle] * GlobalPar.OnRoadDiscount)
                            * VMT[pp] * GlobalPar.DRx[pp];
                        TotFuelCost[cycle] = TotFuelCost[cycle] + (f.Price[pp + (cycle - 1) * 5] - 0.4) * 1 / (MPG[cycle] * GlobalPar.OnRoadDiscount)
                            * VMT[pp] * GlobalPar.DRx[pp];
                    }
                }

                // cycle fuel saving (5yr)
                FuelSaving[cycle] = BaselineFuelCost[cycle] - FuelCost[cycle];
                // Savings are baseline cost minus predicted cost. With positive prices, a
                // predicted MPG above baseline gives a positive saving, and a zero-MPG cycle gets
                // 0.
                FuelSaving2[cycle] = BaselineFuelCost2[cycle] - FuelCost2[cycle];
                // 25 yr fuel saving - assume the same MPG over 5 cycles
                TotFuelSaving[cycle] = TotBaselineFuelCost[cycle] - TotFuelCost[cycle];
            }
            // The exception is thrown and caught right here, so it only writes a console line.
            // Callers of GetById see no exception, and the zero-MPG cycles keep their zero costs
            // and savings.
            try
            {
                if (flag_MPGzero == true)
                    throw new System.IO.InvalidDataException("Zero MPG value");
            }
            catch (System.IO.InvalidDataException e)
            {
                Console.WriteLine("Exception: Invalid MPG input: {0}", e.Message);
            }
        }

        public int CompareTo(Vehicle other)
        {
            // Orders vehicles by ascending VehId for sorting; a null other throws
            // NullReferenceException.
            return this.VehId.CompareTo(other.VehId);
        }
    }
}
