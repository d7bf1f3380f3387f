/*
 * Builds one tier of a nested share model from the CCM data set. It loads a Lev2 row by id,
 * creates a VehClass for each of its vehicle class rows and keeps only those with items. It then
 * sums their baseline sales per cycle and calibrates each class's price slope, constant and
 * utility against the first kept class. Cycle arrays are sized NumCycles + 1 and use only indexes
 * 1 to NumCycles, so index 0 stays zero. Update reruns the calibration on the same children and
 * writes class shares scaled by this object's own Share array, which this class reads but never
 * assigns.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAccess
{
    public class Lev2
    {
        private string _lev2Id;
        public string Lev2Id
        {
            get { return _lev2Id; }
            set { this._lev2Id = value; }
        }

        private double _elasticity;
        public double Elasticity
        {
            get { return _elasticity; }
            set { this._elasticity = value; }
        }

        private double _priceSlope;
        public double PriceSlope
        {
            get { return _priceSlope; }
            set { this._priceSlope = value; }
        }

        private string _lev1Id;
        public string Lev1Id
        {
            get { return _lev1Id; }
            set { this._lev1Id = value; }
        }

        public double[] Constant = new double[GlobalPar.NumCycles + 1];

        public double[] BaselineSales = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineUtility = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineExpUtility = new double[GlobalPar.NumCycles + 1];

        public double[] Utility = new double[GlobalPar.NumCycles + 1];
        public double[] ExpUtility = new double[GlobalPar.NumCycles + 1];
        public double[] Share = new double[GlobalPar.NumCycles + 1];
        public double[] ConditionalShare = new double[GlobalPar.NumCycles + 1];
        public double[] Sales = new double[GlobalPar.NumCycles + 1];
        
        public double ItemCount;
        public double MeanPrice;
        public Lev1 Parent;
        public List<VehClass> ChildVehClasses = new List<VehClass>();

        public Lev2(string id)
        {
            // If no row matches the id, the id and elasticity stay at their defaults and the loop
            // below sees an empty array, so the object ends up with no children and ItemCount 0.
            CCMData.Lev2Row item = DataHandler.dsCCM.Lev2.FindByLev2Id(id);
            if (item != null)
            {
                this._lev2Id = id;
                if (!string.IsNullOrEmpty(item.Elasticity))
                {
                    this._elasticity = double.Parse(item.Elasticity);
                }
                this._lev1Id = item.Lev1Id;
            }

            foreach (CCMData.VehClassRow vc_item in item != null ? item.GetVehClassRows() : new CCMData.VehClassRow[0])
            {
                VehClass ve = new VehClass(vc_item.ClassId);
                // Classes whose ItemCount is zero are dropped, so they add nothing to sums,
                // ItemCount or the share denominators.
                if (ve.ItemCount > 0)
                    this.ChildVehClasses.Add(ve);
            }

            for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                this.BaselineSales[cycle] =
                    this.ChildVehClasses.Sum(vh => vh.BaselineSales[cycle]);

            // ItemCount is a double, so 1 / ItemCount below is a fraction rather than integer
            // division.
            this.ItemCount = this.ChildVehClasses.Count();
            if (this.ItemCount > 0)
            {
                double PriceSum = 0;
                foreach (VehClass ve in this.ChildVehClasses)
                    PriceSum += ve.MeanPrice * ve.BaselineSales[1];

                // This is a mean weighted by cycle-1 baseline sales. For example, classes priced
                // 10 and 20 with sales 30 and 10 give (300 + 200) / 40 = 12.5.
                this.MeanPrice = this.BaselineSales[1] == 0 ? 0.00001 : PriceSum / (this.BaselineSales[1]);

                // With one class, 1 - 1 / ItemCount is zero, so the slope is copied from the
                // class's first vehicle, which makes the slope ratio below exactly 1. Otherwise,
                // for example, elasticity -2, mean price 20000 and 4 classes give -2 / (20000 *
                // 0.75) ≈ -0.000133.
                foreach (VehClass ve in this.ChildVehClasses)
                    ve.PriceSlope = ItemCount < 2
                        ? ve.ChildVehicles.First().PriceSlope
                        : this.Elasticity / (this.MeanPrice * (1 - 1 / ItemCount));

                VehClass refClass = this.ChildVehClasses.First();
                foreach (VehClass ve in this.ChildVehClasses)
                {
                    for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                    {
                        // Let s be the class slope over its first vehicle's slope. The constant is
                        // chosen so that BaselineUtility becomes s_ref·ln(ref vehicle sum) −
                        // ln(ref sales) + ln(own sales). The reference class's own constant is
                        // therefore 0.
                        ve.Constant[cycle] = (refClass.PriceSlope /
                            refClass.ChildVehicles.First().PriceSlope) *
                            Math.Log(refClass.ChildVehicles.Sum(vv => vv.BaselineExpUtility[cycle])) -
                            Math.Log(refClass.BaselineSales[cycle]) - (ve.PriceSlope /
                            ve.ChildVehicles.First().PriceSlope) *
                            Math.Log(ve.ChildVehicles.Sum(vv => vv.BaselineExpUtility[cycle])) +
                            Math.Log(ve.BaselineSales[cycle]);

                        // Because of that constant, exp(BaselineUtility) is proportional to each
                        // class's baseline sales. For example, sales of 30 and 10 reproduce
                        // baseline splits of 0.75 and 0.25.
                        ve.BaselineUtility[cycle] = ve.Constant[cycle] +
                            (ve.PriceSlope / ve.ChildVehicles.First().PriceSlope) *
                            Math.Log(ve.ChildVehicles.Sum(vv => vv.BaselineExpUtility[cycle]));

                        ve.BaselineExpUtility[cycle] = Math.Exp(ve.BaselineUtility[cycle]);

                        // Here the current vehicle ExpUtility is used instead of the baseline, so
                        // changes at vehicle level move the class utilities away from the
                        // calibrated baseline.
                        ve.Utility[cycle] = ve.Constant[cycle] +
                            (ve.PriceSlope / ve.ChildVehicles.First().PriceSlope) *
                            Math.Log(ve.ChildVehicles.Sum(vv => vv.ExpUtility[cycle]));

                        ve.ExpUtility[cycle] = Math.Exp(ve.Utility[cycle]);

                        // Within this pass, the denominator mixes classes already updated with
                        // classes not yet reached, so this value is provisional.
                        ve.ConditionalShare[cycle] = ve.ExpUtility[cycle] /
                            ChildVehClasses.Sum(ss => ss.ExpUtility[cycle]);

                        ve.Share[cycle] =
                            ve.ConditionalShare[cycle] * this.Share[cycle];
                    }
                }
                // A second pass runs after every class's ExpUtility is final, so the conditional
                // shares for each cycle sum to 1.
                foreach (VehClass ve in this.ChildVehClasses)
                {
                    for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                    {
                        ve.ConditionalShare[cycle] = ve.ExpUtility[cycle] /
                            ChildVehClasses.Sum(ss => ss.ExpUtility[cycle]);

                        ve.Share[cycle] =
                            ve.ConditionalShare[cycle] * this.Share[cycle];
                    }
                }
            }

        }

        /// <summary>
        /// Recalibrates using the children, baseline sales and ItemCount fixed at construction, but
        /// with the children's current MeanPrice and ExpUtility values. It does nothing when there
        /// are no children. Call it after the vehicle-level values or this object's Share have
        /// changed.
        /// </summary>
        public void Update()
        {
            if (this.ItemCount > 0)
            {
                double PriceSum = 0;
                foreach (VehClass ve in this.ChildVehClasses)
                    PriceSum += ve.MeanPrice * ve.BaselineSales[1];

                // When cycle-1 baseline sales are zero, a small positive value stands in for the
                // mean price so the slope formula does not divide by zero.
                this.MeanPrice = this.BaselineSales[1] == 0 ? 0.00001 : PriceSum / (this.BaselineSales[1]);

                foreach (VehClass ve in this.ChildVehClasses)
                    ve.PriceSlope = ItemCount < 2
                        ? ve.ChildVehicles.First().PriceSlope
                        : this.Elasticity / (this.MeanPrice * (1 - 1 / ItemCount));

                VehClass refClass = this.ChildVehClasses.First();
                foreach (VehClass ve in this.ChildVehClasses)
                {
                    for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                    {
                        ve.Constant[cycle] = (refClass.PriceSlope /
                            refClass.ChildVehicles.First().PriceSlope) *
                            Math.Log(refClass.ChildVehicles.Sum(vv => vv.BaselineExpUtility[cycle])) -
                            Math.Log(refClass.BaselineSales[cycle]) - (ve.PriceSlope /
                            ve.ChildVehicles.First().PriceSlope) *
                            Math.Log(ve.ChildVehicles.Sum(vv => vv.BaselineExpUtility[cycle])) +
                            Math.Log(ve.BaselineSales[cycle]);

                        ve.BaselineUtility[cycle] = ve.Constant[cycle] +
                            (ve.PriceSlope / ve.ChildVehicles.First().PriceSlope) *
                            Math.Log(ve.ChildVehicles.Sum(vv => vv.BaselineExpUtility[cycle]));

                        ve.BaselineExpUtility[cycle] = Math.Exp(ve.BaselineUtility[cycle]);

                        ve.Utility[cycle] = ve.Constant[cycle] +
                            (ve.PriceSlope / ve.ChildVehicles.First().PriceSlope) *
                            Math.Log(ve.ChildVehicles.Sum(vv => vv.ExpUtility[cycle]));

                        ve.ExpUtility[cycle] = Math.Exp(ve.Utility[cycle]);

                        ve.ConditionalShare[cycle] = ve.ExpUtility[cycle] /
                            ChildVehClasses.Sum(ss => ss.ExpUtility[cycle]);

                        ve.Share[cycle] =
                            ve.ConditionalShare[cycle] * this.Share[cycle];
                    }
                }
                // As in the constructor, this pass recomputes the shares once all ExpUtility
                // values for the classes are current.
                foreach (VehClass ve in this.ChildVehClasses)
                {
                    for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                    {
                        ve.ConditionalShare[cycle] = ve.ExpUtility[cycle] /
                            ChildVehClasses.Sum(ss => ss.ExpUtility[cycle]);

                        ve.Share[cycle] =
                            ve.ConditionalShare[cycle] * this.Share[cycle];
                    }
                }
            }
        }
    }
}
