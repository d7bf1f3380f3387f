/*
 * Builds one top-level node of a nested demand model from its dataset row and calibrates its Lev1
 * children so that logit shares built from utility reproduce their baseline sales. The constructor
 * reads the elasticity and creates one Lev1 per child row. It then sums the children's baseline
 * sales into this node and runs the calibration: a sales-weighted mean price, each child's price
 * slope, per-child constants and utilities, then shares. Update reruns the calibration on the same
 * children without reloading data or re-summing BaselineSales. Per-cycle arrays are sized
 * NumCycles + 1, and every loop here runs from cycle 1 to NumCycles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAccess
{
    //_____________________________________________________________
    //Lev0 Class
    //_____________________________________________________________
    public class Lev0
    {
        //I. Members and Properties___________________
        #region Members and Properties
        private string _lev0Id;
        public string Lev0Id
        {
            get { return _lev0Id; }
            set { _lev0Id = value; }
        }

        /// <summary>
        /// Stays 0 when no row is found or the field is empty; Double.Parse throws on text that is
        /// not a number in the current culture.
        /// </summary>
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

        //calibration properties
        public double[] Constant = new double[GlobalPar.NumCycles + 1];
        /// <summary>
        /// Per cycle, the sum of the children's BaselineSales, filled once in the constructor and
        /// not recomputed by Update.
        /// </summary>
        public double[] BaselineSales = new double[GlobalPar.NumCycles + 1];
        public double ItemCount;
        /// <summary>
        /// Children's mean prices weighted by their cycle 1 baseline sales, or 0.00001 when this
        /// node's cycle 1 sales are zero.
        /// </summary>
        public double MeanPrice;
        public double[] BaselineShare = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineUtility = new double[GlobalPar.NumCycles + 1];
        public double[] BaselineExpUtility = new double[GlobalPar.NumCycles + 1];
        public double[] Utility = new double[GlobalPar.NumCycles + 1];
        public double[] ExpUtility = new double[GlobalPar.NumCycles + 1];
        public double[] Share = new double[GlobalPar.NumCycles + 1];
        public double[] Sales = new double[GlobalPar.NumCycles + 1];
        #endregion
        
        //II. Childrens_____________________
        #region Childrens
        public List<Lev1> ChildLev1 = new List<Lev1>();
        #endregion


        //III. Constructers and Destructers
        //__________________________________
        #region Constructers and Destructers
        public Lev0(string id)
        {

            //0. Get the record with specific key [id]
            //________________________________________
            CCMData.Lev0Row rowLev0 = DataHandler.dsCCM.Lev0.FindByLev0Id(id);

            //Store information to Lev0 Members
            //_________________________________
            if (rowLev0 != null)
            {
                // The id is stored only when the row exists, so a missing row leaves Lev0Id null.
                _lev0Id = id;

                //elasticity
                if (!string.IsNullOrEmpty(rowLev0.Elasticity))
                {
                    _elasticity = Double.Parse(rowLev0.Elasticity);
                }

            }


            //Constract Children
            //9. Children are selected from the master database____
            //______________________________________________________
            CCMData.Lev1Row[] myLev1Rows = rowLev0 != null ? rowLev0.GetLev1Rows() : new CCMData.Lev1Row[0];
            // A missing row gives an empty array, so there are no children, ItemCount is 0, every
            // BaselineSales entry is 0 and calibration is skipped.
            foreach (CCMData.Lev1Row r in myLev1Rows)
            {
                Lev1 child = new Lev1(r.Lev1Id);
                ChildLev1.Add(child);
            }


            //Calibration: The Parent get its performance from its children
            //______________________________________________

            //0. Get the annual baseline sales of the category_________
            //_________________________________________________________
            for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
            {
                // Example: two children with 30 and 70 baseline sales in a cycle give 100 for that
                // cycle.
                this.BaselineSales[cycle] = ChildLev1.Sum(o => o.BaselineSales[cycle]);
            }

            //1. Get the mean price of the category__________________
            //________________________________________________________
            this.ItemCount = ChildLev1.Count;
            if (ItemCount > 0)
            {
                // Only cycle 1 sales are used as weights. Example: prices 2 and 4 with sales 30
                // and 70 give (60 + 280) / 100 = 3.4.
                double counter = 0;
                foreach (Lev1 l in ChildLev1)
                {
                    counter = counter + l.MeanPrice * l.BaselineSales[1];
                }
                // The small positive value keeps the price slope formula below from dividing by
                // zero.
                if (BaselineSales[1] == 0) { this.MeanPrice = 0.00001; }
                else { this.MeanPrice = counter / BaselineSales[1]; }

                //2. Get the price sensitivity of Lev1 [PirceSlope]________
                //__________________________________________________________

                foreach (Lev1 l in ChildLev1)
                {
                    // A single child copies its first Lev2 child's slope; First throws if that
                    // child has no Lev2 children. Otherwise the slope is elasticity / (mean price
                    // × (1 − 1/n)), with double division since ItemCount is a double. Example:
                    // elasticity −2, mean 3.4 and n = 2 give −2 / 1.7 ≈ −1.176.
                    if (ItemCount < 2) { l.PriceSlope = l.ChildLev2.First().PriceSlope; }
                    else { l.PriceSlope = Elasticity / (this.MeanPrice * (1 - 1 / this.ItemCount)); }

                }


                //3. Calibrated Demand Function
                //______________________________________________________
                if (ItemCount > 0)
                {
                    // The first child is the reference, and its own constant works out to 0
                    // because both bracketed terms are equal for it.
                    Lev1 aSampleLev1 = ChildLev1.First();
                    foreach (Lev1 l in ChildLev1)
                    {
                        for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                        {
                            // With r = own slope / first Lev2 slope, C = [r_s·ln ΣLev2 exp_s − ln
                            // S_s] − [r·ln ΣLev2 exp − ln S]. Baseline utility then equals ln S
                            // plus a term shared by all children. The reference's terms come from
                            // its Lev2 children, not its own arrays, so overwriting them in this
                            // loop does not change later children. A zero baseline sales value
                            // gives a log of negative infinity.
                            l.Constant[cycle] = (aSampleLev1.PriceSlope / aSampleLev1.ChildLev2.First().PriceSlope) * Math.Log(aSampleLev1.ChildLev2.Sum(o => o.BaselineExpUtility[cycle])) - Math.Log(aSampleLev1.BaselineSales[cycle])
                                 - ((l.PriceSlope / l.ChildLev2.First().PriceSlope) * Math.Log(l.ChildLev2.Sum(o => o.BaselineExpUtility[cycle])) - Math.Log(l.BaselineSales[cycle]));
                            l.BaselineUtility[cycle] = l.Constant[cycle] + (l.PriceSlope / l.ChildLev2.First().PriceSlope) * Math.Log(l.ChildLev2.Sum(o => o.BaselineExpUtility[cycle]));
                            l.BaselineExpUtility[cycle] = Math.Exp(l.BaselineUtility[cycle]);
                            // Uses the Lev2 children's current ExpUtility rather than their
                            // baseline, so a change in the children's utility moves this child
                            // away from its baseline utility.
                            l.Utility[cycle] = l.Constant[cycle] + (l.PriceSlope / l.ChildLev2.First().PriceSlope) * Math.Log(l.ChildLev2.Sum(o => o.ExpUtility[cycle]));
                            l.ExpUtility[cycle] = Math.Exp(l.Utility[cycle]);
                        }
                    }

                    //4. Get the brand share
                    //_______________________________
                    foreach (Lev1 l in ChildLev1)
                    {
                        // Computed only for cycle 1; a zero cycle 1 total gives NaN or infinity.
                        l.BaselineShare[1] = l.BaselineSales[1] / BaselineSales[1];
                        // Because each exp(baseline utility) is proportional to baseline sales,
                        // this logit share should equal the sales share; a gap over 0.0001 only
                        // prints a message and calibration carries on.
                        double tester = l.BaselineExpUtility[1] / ChildLev1.Sum(ss => ss.BaselineExpUtility[1]);
                        if (Math.Abs(tester - l.BaselineShare[1]) > 0.0001) { Console.Write(" Calibration Validation Error :Base year share of Lev1 is not replicated! \n"); }


                        for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                        {

                            // A logit share over all children for each cycle; the conditional
                            // share and the share hold the same value at this level.
                            l.ConditionalShare[cycle] = l.ExpUtility[cycle] / ChildLev1.Sum(ss => ss.ExpUtility[cycle]);
                            l.Share[cycle] = l.ConditionalShare[cycle];
                        }

                    }


                }
            }
        }
        #endregion

        //V. Update Calibration__________________
        //_______________________________________
        #region Updater
        public void Update()
        {
            // Reads the current values of the children's MeanPrice, Lev2 PriceSlope and Lev2
            // ExpUtility. Changes to them are picked up only if made before this call. ItemCount,
            // BaselineSales and Elasticity keep their constructor values.
            if (ItemCount > 0)
            {
                //1. Get the mean price of the category__________________
                //________________________________________________________
                double counter = 0;
                foreach (Lev1 l in ChildLev1)
                {
                    counter = counter + l.MeanPrice * l.BaselineSales[1];
                }
                if (BaselineSales[1] == 0) { MeanPrice = 0.00001; }
                else { MeanPrice = counter / BaselineSales[1]; }

                //2. Get the price sensitivity of Lev1 [PirceSlope]________
                //__________________________________________________________

                foreach (Lev1 l in ChildLev1)
                {
                    // Same slope rule as in the constructor, so a changed MeanPrice changes every
                    // child's slope when there are two or more children.
                    if (ItemCount < 2) { l.PriceSlope = l.ChildLev2.First().PriceSlope; }
                    else { l.PriceSlope = Elasticity / (MeanPrice * (1 - 1 / ItemCount)); }

                }



                //3. Calibrated Demand Function
                //______________________________________________________
                if (ItemCount > 0)
                {
                    Lev1 aSampleLev1 = ChildLev1.First();
                    foreach (Lev1 l in ChildLev1)
                    {
                        for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                        {
                            // Constants are refitted with the new slopes so baseline utility still
                            // reproduces baseline sales shares.
                            l.Constant[cycle] = (aSampleLev1.PriceSlope / aSampleLev1.ChildLev2.First().PriceSlope) * Math.Log(aSampleLev1.ChildLev2.Sum(o => o.BaselineExpUtility[cycle])) - Math.Log(aSampleLev1.BaselineSales[cycle])
                                 - ((l.PriceSlope / l.ChildLev2.First().PriceSlope) * Math.Log(l.ChildLev2.Sum(o => o.BaselineExpUtility[cycle])) - Math.Log(l.BaselineSales[cycle]));
                            l.BaselineUtility[cycle] = l.Constant[cycle] + (l.PriceSlope / l.ChildLev2.First().PriceSlope) * Math.Log(l.ChildLev2.Sum(o => o.BaselineExpUtility[cycle]));
                            l.BaselineExpUtility[cycle] = Math.Exp(l.BaselineUtility[cycle]);
                            // The current utility is based on the Lev2 children's present
                            // ExpUtility, so it reflects any changes made below since the last
                            // calibration.
                            l.Utility[cycle] = l.Constant[cycle] + (l.PriceSlope / l.ChildLev2.First().PriceSlope) * Math.Log(l.ChildLev2.Sum(o => o.ExpUtility[cycle]));
                            l.ExpUtility[cycle] = Math.Exp(l.Utility[cycle]);
                        }
                    }

                    //4. Get the brand share
                    //_______________________________
                    foreach (Lev1 l in ChildLev1)
                    {
                        l.BaselineShare[1] = l.BaselineSales[1] / BaselineSales[1];
                        double tester = l.BaselineExpUtility[1] / ChildLev1.Sum(ss => ss.BaselineExpUtility[1]);
                        // The same 0.0001 share check as in the constructor; it prints a message
                        // and does not stop the update.
                        if (Math.Abs(tester - l.BaselineShare[1]) > 0.0001) { Console.Write(" Calibration Validation Error :Base year share of Lev1 is not replicated! \n"); }

                        for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
                        {

                            l.ConditionalShare[cycle] = l.ExpUtility[cycle] / ChildLev1.Sum(ss => ss.ExpUtility[cycle]);
                            // The share is overwritten for every cycle on each call.
                            l.Share[cycle] = l.ConditionalShare[cycle];
                        }
                    }
                }
            }

        }



        #endregion
    }
}
