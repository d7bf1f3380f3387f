/*
 * Builds one node of a hierarchical logit share model from its dataset row: it creates a Lev2
 * child for each linked row, sums their baseline sales per cycle and calibrates the children so
 * their shares within this node can be computed. The constructor and Update run the same steps in
 * the same order: a sales-weighted mean price, a price slope per child, per-child constants and
 * utilities from log-sums over each child's ChildVehClasses, then each child's conditional share
 * among its siblings. Update reuses the BaselineSales and ItemCount fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAccess
{
    public class Lev1
    {
        private string _lev1Id;
        public string Lev1Id
        {
            get { return _lev1Id; }
            set { _lev1Id = value; }
        }

        private double _elasticity;
        public double Elasticity
        {
            get { return _elasticity; }
            set { _elasticity = value; }
        }

        private double _priceSlope;
        public double PriceSlope
        {
            get { return _priceSlope; }
            set { _priceSlope = value; }
        }

        private string _lev0Id;
        public string Lev0Id
        {
            get { return _lev0Id; }
            set { _lev0Id = value; }
        }

        /// <summary>
        /// Per-cycle arrays hold NumCycles + 1 slots; cycles run from 1 to NumCycles and slot 0 is
        /// never written here.
        /// </summary>
        public double[] BaselineSales = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineShare = new double[GlobalPar.NumCycles + 1];
        public double[] Constant = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineUtility = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineExpUtility = new double[GlobalPar.NumCycles + 1];
        public double[] Utility = new double[GlobalPar.NumCycles + 1];
        public double[] ExpUtility = new double[GlobalPar.NumCycles + 1];
        public double[] Share = new double[GlobalPar.NumCycles + 1];
        public double[] ConditionalShare = new double[GlobalPar.NumCycles + 1];
        public double[] Sales = new double[GlobalPar.NumCycles + 1];
        public double MeanPrice;
        /// <summary>
        /// Kept as a double so 1 / ItemCount in the slope formula divides in floating point: 4
        /// children give 0.25, not integer 0.
        /// </summary>
        public double ItemCount;
        public List<Lev2> ChildLev2 = new List<Lev2>();
        public Lev0 Parent;
        public Lev1(string id)
        {
            // With no matching row the ids stay null, no children are made, BaselineSales stays 0,
            // and an ItemCount of 0 skips all calibration.
            CCMData.Lev1Row foundRow = DataHandler.dsCCM.Lev1.FindByLev1Id(id);
            if (foundRow != null)
            {
                _lev1Id = id;
                // A blank Elasticity stays 0; non-numeric text makes double.Parse throw.
                if (!string.IsNullOrEmpty(foundRow.Elasticity))
                    _elasticity = double.Parse(foundRow.Elasticity);
                _lev0Id = foundRow.Lev0Id;
            }
            CCMData.Lev2Row[] childRows = foundRow != null ? foundRow.GetLev2Rows() : new CCMData.Lev2Row[0];
            foreach (CCMData.Lev2Row cr in childRows)
            {
                Lev2 l2 = new Lev2(cr.Lev2Id);
                ChildLev2.Add(l2);
            }
            // parent baseline sales
            for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
            {
                BaselineSales[cycle] = ChildLev2.Sum(x => x.BaselineSales[cycle]);
            }
            ItemCount = ChildLev2.Count;
            if (ItemCount > 0)
            {
                double totalRevenue = 0;
                foreach (Lev2 l2 in ChildLev2)
                {
                    // Only cycle-1 baseline sales weight the mean price. Example: prices 20000 and
                    // 30000 with sales 100 and 300 give 11,000,000 / 400 = 27500; a zero total
                    // falls back to 0.00001.
                    totalRevenue += l2.MeanPrice * l2.BaselineSales[1];
                }
                MeanPrice = BaselineSales[1] == 0 ? 0.00001 : totalRevenue / BaselineSales[1];
                // set price slope in child
                foreach (Lev2 l2 in ChildLev2)
                {
                    // A single child copies its first vehicle class's slope, which makes the
                    // log-sum coefficient below exactly 1; otherwise all children share one slope.
                    // Example: Elasticity -2, MeanPrice 25000 and 4 children give -2 / (25000 ×
                    // 0.75) ≈ -0.000107.
                    l2.PriceSlope = ItemCount < 2 ? l2.ChildVehClasses.First().PriceSlope : Elasticity / (MeanPrice * (1 - 1 / ItemCount));
                }
                // Every slope is set before this loop because each constant reads the first
                // child's slope. Each child needs at least one vehicle class, as First() throws on
                // an empty list.
                Lev2 firstLev2Child = ChildLev2.First();
                foreach (Lev2 l2 in ChildLev2)
                {
                    for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                    {
                        // The constant cancels the child's own log-sum and anchors on the first
                        // child, so BaselineUtility becomes the first child's weighted log-sum,
                        // minus the log of its sales, plus the log of this child's sales. Baseline
                        // exp utilities are therefore proportional to baseline sales: the first
                        // child's constant is 0, and a child with 200 sales against the first
                        // child's 100 gets twice its value.
                        l2.Constant[cycle] = firstLev2Child.PriceSlope / firstLev2Child.ChildVehClasses.First().PriceSlope * Math.Log(firstLev2Child.ChildVehClasses.Sum(vv => vv.BaselineExpUtility[cycle])) - Math.Log(firstLev2Child.BaselineSales[cycle])
                            - l2.PriceSlope / l2.ChildVehClasses.First().PriceSlope * Math.Log(l2.ChildVehClasses.Sum(vv => vv.BaselineExpUtility[cycle])) + Math.Log(l2.BaselineSales[cycle]);
                        l2.BaselineUtility[cycle] = l2.Constant[cycle] + l2.PriceSlope / l2.ChildVehClasses.First().PriceSlope * Math.Log(l2.ChildVehClasses.Sum(vv => vv.BaselineExpUtility[cycle]));
                        l2.BaselineExpUtility[cycle] = Math.Exp(l2.BaselineUtility[cycle]);
                        // Utility keeps the calibrated constant but takes the vehicle classes'
                        // current ExpUtility, so it departs from baseline only as they do.
                        l2.Utility[cycle] = l2.Constant[cycle] + l2.PriceSlope / l2.ChildVehClasses.First().PriceSlope * Math.Log(l2.ChildVehClasses.Sum(vv => vv.ExpUtility[cycle]));
                        l2.ExpUtility[cycle] = Math.Exp(l2.Utility[cycle]);
                    }
                }
                // Shares need a separate pass because each denominator uses every sibling's
                // ExpUtility; the shares within the node sum to 1. A non-first child with zero
                // baseline sales gets a negative-infinity constant and a share of 0.
                foreach (Lev2 l2 in ChildLev2)
                {
                    for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                    {
                        l2.ConditionalShare[cycle] = l2.ExpUtility[cycle] / ChildLev2.Sum(ss => ss.ExpUtility[cycle]);
                    }
                }
            }
        }

        public void Update()
        {
            if (ItemCount > 0)
            {
                double totalRevenue = 0;
                foreach (Lev2 l2 in ChildLev2)
                {
                    totalRevenue += l2.MeanPrice * l2.BaselineSales[1];
                }
                MeanPrice = BaselineSales[1] == 0 ? 0.00001 : totalRevenue / BaselineSales[1];
                // set price slope in child
                foreach (Lev2 l2 in ChildLev2)
                {
                    l2.PriceSlope = ItemCount < 2 ? l2.ChildVehClasses.First().PriceSlope : Elasticity / (MeanPrice * (1 - 1 / ItemCount));
                }
                Lev2 firstLev2Child = ChildLev2.First();
                foreach (Lev2 l2 in ChildLev2)
                {
                    for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                    {
                        l2.Constant[cycle] = firstLev2Child.PriceSlope / firstLev2Child.ChildVehClasses.First().PriceSlope * Math.Log(firstLev2Child.ChildVehClasses.Sum(vv => vv.BaselineExpUtility[cycle])) - Math.Log(firstLev2Child.BaselineSales[cycle])
                            - l2.PriceSlope / l2.ChildVehClasses.First().PriceSlope * Math.Log(l2.ChildVehClasses.Sum(vv => vv.BaselineExpUtility[cycle])) + Math.Log(l2.BaselineSales[cycle]);
                        l2.BaselineUtility[cycle] = l2.Constant[cycle] + l2.PriceSlope / l2.ChildVehClasses.First().PriceSlope * Math.Log(l2.ChildVehClasses.Sum(vv => vv.BaselineExpUtility[cycle]));
                        l2.BaselineExpUtility[cycle] = Math.Exp(l2.BaselineUtility[cycle]);
                        l2.Utility[cycle] = l2.Constant[cycle] + l2.PriceSlope / l2.ChildVehClasses.First().PriceSlope * Math.Log(l2.ChildVehClasses.Sum(vv => vv.ExpUtility[cycle]));
                        l2.ExpUtility[cycle] = Math.Exp(l2.Utility[cycle]);
                    }
                }
                foreach (Lev2 l2 in ChildLev2)
                {
                    for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                    {
                        l2.ConditionalShare[cycle] = l2.ExpUtility[cycle] / ChildLev2.Sum(ss => ss.ExpUtility[cycle]);
                    }
                }
            }
        }
    }
}
