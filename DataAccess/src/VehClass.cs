/*
 * Builds one vehicle class from the shared dataset and runs a logit share calculation over its
 * vehicles. The constructor reads the class row and creates a Vehicle for each related row. It
 * then totals baseline sales per cycle, sets one price slope on every member, and fills each
 * vehicle's utilities and conditional shares. Update repeats the utility and share steps from the
 * vehicles' current values without changing the slope. Per-cycle arrays are indexed from 1 to
 * NumCycles with slot 0 unused, and CompareTo orders classes by ClassId.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAccess
{
    public class VehClass : IComparable<VehClass>
    {
        private int _classId;
        private string _className;
        private double _elasticity;
        private string _lev2Id;
        public double PriceSlope = 0d;

        /// <summary>
        /// A double, so 1 / ItemCount in the slope formula divides in floating point: four vehicles
        /// give 0.25, not 0.
        /// </summary>
        public double ItemCount = 0d;
        public double MeanPrice = 0d;

        public Lev2 Parent;
        public int ClassId
        {
            get { return _classId; }
            set { _classId = value; }
        }
        public string ClassName
        {
            get { return _className; }
            set { _className = value; }
        }
        public double Elasticity
        {
            get { return _elasticity; }
            set { _elasticity = value; }
        }
        public string Lev2Id
        {
            get { return _lev2Id; }
            set { _lev2Id = value; }
        }

        /// <summary>
        /// Sized when the object is created, so GlobalPar.NumCycles must already be set. A later
        /// change to it does not resize these arrays.
        /// </summary>
        public double[] Constant = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineSales = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineShare = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineConditionalShare = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineUtility = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineExpUtility = new double[GlobalPar.NumCycles + 1];
        public double[] Utility = new double[GlobalPar.NumCycles + 1];
        public double[] ExpUtility = new double[GlobalPar.NumCycles + 1];
        public double[] Sales = new double[GlobalPar.NumCycles + 1];
        public double[] Share = new double[GlobalPar.NumCycles + 1];
        public double[] ConditionalShare = new double[GlobalPar.NumCycles + 1];
        public double[] SalesChange = new double[GlobalPar.NumCycles + 1];

        public List<Vehicle> ChildVehicles = new List<Vehicle>();

        public VehClass(int classId)
        {
            // The vehicles must already be loaded, because the child list is built from the
            // related Vehicle rows. An unknown id gives a class with no vehicles.
            CCMData.VehClassRow drow = DataHandler.dsCCM.VehClass.FindByClassId(classId);

            if (drow != null)
            {
                _classId = classId;
                _className = drow.Name;
                // double.Parse throws on non-numeric text, and a blank cell leaves Elasticity at
                // 0.
                if (!string.IsNullOrEmpty(drow.Elasticity))
                    _elasticity = double.Parse(drow.Elasticity);
                _lev2Id = drow.Lev2Id;
            }

            // An unknown id leaves ItemCount at 0, so the slope and share block below is skipped
            // entirely.
            CCMData.VehicleRow[] drowsChild = drow != null ? drow.GetVehicleRows() : new CCMData.VehicleRow[0];

            foreach (CCMData.VehicleRow r in drowsChild)
            {
                Vehicle veh = new Vehicle();
                veh.GetById(r.VehId);
                ChildVehicles.Add(veh);
            }

            for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                BaselineSales[cycle] = ChildVehicles.Sum(vh => vh.BaselineSales[cycle]);
            ItemCount = ChildVehicles.Count;

            if (ItemCount > 0)
            {
                double sumPrice = 0;
                foreach (Vehicle veh in ChildVehicles)
                {
                    // Sales-weighted mean of cycle-1 prices. Example: prices 20000 and 30000 with
                    // sales 100 and 300 give 11,000,000 / 400 = 27500.
                    sumPrice += veh.BaselinePrice[1] * veh.BaselineSales[1];
                }
                MeanPrice = BaselineSales[1] == 0 ? .00001 : sumPrice / BaselineSales[1];
                // Example: Elasticity -3, MeanPrice 20000 and four vehicles give -3 / (20000 ×
                // 0.75) = -0.0002. A single vehicle gets the fixed -.0001.
                double slope = ItemCount < 2 ? -.0001 : Elasticity / (MeanPrice * (1 - 1 / ItemCount));
                foreach (Vehicle veh in ChildVehicles)
                {
                    veh.PriceSlope = slope;
                }

                Vehicle first = ChildVehicles.First();
                foreach (Vehicle veh in ChildVehicles)
                {
                    for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                    {
                        // Log of sales relative to the first vehicle, so the first gets 0 and
                        // BaselineExpUtility equals sales divided by the first vehicle's sales.
                        veh.Constant[cycle] = Math.Log(veh.BaselineSales[cycle] / first.BaselineSales[cycle]);
                        veh.PriceChange[cycle] = veh.RPE[cycle] - veh.FuelSaving[cycle];
                        veh.BaselineUtility[cycle] = veh.Constant[cycle];
                        veh.BaselineExpUtility[cycle] = Math.Exp(veh.BaselineUtility[cycle]);
                        veh.Utility[cycle] = veh.Constant[cycle] + veh.PriceSlope * (veh.RPE[cycle] - veh.FuelSaving[cycle]);
                        veh.ExpUtility[cycle] = Math.Exp(veh.Utility[cycle]);
                    }
                }

                // A separate pass is needed because each share divides by the sum over all
                // siblings, which needs every ExpUtility already filled.
                foreach (Vehicle veh in ChildVehicles)
                {
                    for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                    {
                        // This reduces to each vehicle's share of class sales: sales of 100 and
                        // 300 give 0.25 and 0.75.
                        veh.BaselineConditionalShare[cycle] = veh.BaselineExpUtility[cycle] / ChildVehicles.Sum(ss => ss.BaselineExpUtility[cycle]);
                        veh.ConditionalShare[cycle] = veh.ExpUtility[cycle] / ChildVehicles.Sum(ss => ss.ExpUtility[cycle]);
                        // The class Share array is still all zeros inside the constructor, so
                        // vehicle Shares stay 0 until Update runs after Share is set.
                        veh.Share[cycle] = veh.ConditionalShare[cycle] * Share[cycle];
                    }
                }
            }
        }

        //Update recalculates the utilities and shares of the child vehicles
        public void Update()
        {
            // First throws InvalidOperationException when the class has no vehicles, so Update
            // needs at least one child.
            Vehicle first = ChildVehicles.First();
            foreach (Vehicle veh in ChildVehicles)
            {
                for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                {
                    veh.Constant[cycle] = Math.Log(veh.BaselineSales[cycle] / first.BaselineSales[cycle]);
                    veh.PriceChange[cycle] = veh.RPE[cycle] - veh.FuelSaving[cycle];
                    veh.BaselineUtility[cycle] = veh.Constant[cycle];
                    veh.BaselineExpUtility[cycle] = Math.Exp(veh.BaselineUtility[cycle]);
                    veh.Utility[cycle] = veh.Constant[cycle] + veh.PriceSlope * (veh.RPE[cycle] - veh.FuelSaving[cycle]);
                    veh.ExpUtility[cycle] = Math.Exp(veh.Utility[cycle]);
                }
            }
            foreach (Vehicle veh in ChildVehicles)
            {
                for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                {
                    veh.BaselineConditionalShare[cycle] = veh.BaselineExpUtility[cycle] / ChildVehicles.Sum(ss => ss.BaselineExpUtility[cycle]);
                    veh.ConditionalShare[cycle] = veh.ExpUtility[cycle] / ChildVehicles.Sum(ss => ss.ExpUtility[cycle]);
                    veh.Share[cycle] = veh.ConditionalShare[cycle] * Share[cycle];
                }
            }
        }
        
        //CompareTo compares ClassIds
        public int CompareTo(VehClass other)
        {
            // other must not be null, since its ClassId is read directly.
            return ClassId.CompareTo(other.ClassId);
        }

    }
}
