/*
 * Calibrates and evaluates a logit choice model at the top of a Lev0/Lev1 hierarchy. The
 * constructor reads an elasticity and per-cycle market sizes from the CCM dataset, builds a Lev0
 * child for each Lev0 row under the "Root" row, and sums their baseline sales per cycle. It then
 * sets one shared price slope, calibrates child constants, turns current utilities into shares and
 * sales, and derives consumer-surplus changes. Update repeats everything after the data load,
 * reusing the stored baseline sales and market sizes, so it reflects changed child prices and Lev1
 * utilities.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAccess
{ // Begin namespace: DataAccess
  public class Root // Begin class: Root
  { // Begin class scope
    private double _elasticity; // Local field to hold _elasticity's value
    public double MeanPrice;    // Sales-weighted mean price
    /// <summary>
    /// Five slots, filled at indexes 1 to 4 from MarketSize1 to MarketSize4; index 0 stays 0.
    /// </summary>
    private double[] _marketSize = new double[5]; // Local field to hold _marketSize's value
    public double ItemCount; // Total number of Lev0 items contained within Root
    /// <summary>
    /// Per-cycle arrays have NumCycles + 1 slots so a cycle number is used directly as the index;
    /// slot 0 is never written here.
    /// </summary>
    public double[] BaselineSales = new double[GlobalPar.NumCycles + 1];
    public double[] BaselineShare_Buy = new double[GlobalPar.NumCycles + 1];
    public double[] Sales = new double[GlobalPar.NumCycles + 1];
    public double[] Share_Buy = new double[GlobalPar.NumCycles + 1];
    public double[] DeltaCS = new double[GlobalPar.NumCycles + 1];
    public double[] DeltaCS2 = new double[GlobalPar.NumCycles + 1];
    public double[] DeltaSS = new double[GlobalPar.NumCycles + 1];
    public double[] DeltaTotalCS = new double[GlobalPar.NumCycles + 1];
    public double[] BaselineRevenue = new double[GlobalPar.NumCycles + 1];
    public double[] OMEGARevenue = new double[GlobalPar.NumCycles + 1];
    public double[] Revenue = new double[GlobalPar.NumCycles + 1];
    public double[] BaselineMeanMPG = new double[GlobalPar.NumCycles + 1];
    public double[] OMEGAMeanMPG = new double[GlobalPar.NumCycles + 1];
    public double[] MeanMPG = new double[GlobalPar.NumCycles + 1];
    public double[] BaselineMeanCO2 = new double[GlobalPar.NumCycles + 1];
    public double[] OMEGAMeanCO2 = new double[GlobalPar.NumCycles + 1];
    public double[] MeanCO2 = new double[GlobalPar.NumCycles + 1];
    public List<Lev0> ChildLev0 = new List<Lev0>(); // Child layer items (Lev0)

    // Price elasticity used to derive the price slope
    public double Elasticity
    { // Begin property
      get { return _elasticity; }
      set { _elasticity = value; }
    } // End property

    // Vehicle market size by cycle
    public double[] MarketSize
    { // Begin property
      get { return _marketSize; }
      set { _marketSize = value; }
    } // End property

    public Root() // Begin Constructor
    { // Begin constructor scope
      // Load data vectors
      CCMData.RootRow root_row = DataHandler.dsCCM.Root.FindByRootId("Root");
      if (root_row != null)
      {
        _elasticity = root_row.Elasticity;
      }

      // Every GlobalPar row is visited, so a later row's non-empty value overwrites an earlier
      // one, while an empty string leaves the earlier value (0 if none); double.Parse throws on
      // text that is not a number.
      CCMData.GlobalParRow[] globalpars = (CCMData.GlobalParRow[])DataHandler.dsCCM.GlobalPar.Select();
      foreach (var gp in globalpars)
      {
        if (gp != null)
        {
          if (!string.IsNullOrEmpty(gp.MarketSize1))
            _marketSize[1] = double.Parse(gp.MarketSize1);
          if (!string.IsNullOrEmpty(gp.MarketSize2))
            _marketSize[2] = double.Parse(gp.MarketSize2);
          if (!string.IsNullOrEmpty(gp.MarketSize3))
            _marketSize[3] = double.Parse(gp.MarketSize3);
          if (!string.IsNullOrEmpty(gp.MarketSize4))
            _marketSize[4] = double.Parse(gp.MarketSize4);
        }
      }

      // Children come only from Lev0 rows linked to the row found with id "Root".
      CCMData.Lev0Row[] lev0_rows = root_row.GetLev0Rows();
      foreach (var lev0_row in lev0_rows)
      {
        var lev0 = new Lev0(lev0_row.Lev0Id);
        ChildLev0.Add(lev0);
      }

      for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
      {
        BaselineSales[cycle] = ChildLev0.Sum(x => x.BaselineSales[cycle]);
        // Baseline buy share is total baseline sales over market size, e.g. 400 of 1000 gives 0.4.
        BaselineShare_Buy[cycle] = BaselineSales[cycle] / MarketSize[cycle];
      }
      // Count of Lev0 items
      ItemCount = ChildLev0.Count;

      if (ItemCount > 0)
      { // Begin outer if
        // Begin calculations


        //Calculate Price Slope
        double mean_price_numerator = 0;
        foreach (Lev0 lev0 in ChildLev0)
        {
          mean_price_numerator += lev0.MeanPrice * lev0.BaselineSales[1];
        }
        // Sales-weighted mean over cycle 1; with zero cycle-1 sales it is forced to 0.00001 so the
        // slope below does not divide by zero.
        MeanPrice = BaselineSales[1] == 0 ? 0.00001 : mean_price_numerator / BaselineSales[1];
        foreach (Lev0 lev0 in ChildLev0)
        {
          // Every child gets the same slope, built from cycle 1 only: elasticity / (mean price ×
          // (1 − buy share)), e.g. −1 / (25000 × 0.6) ≈ −6.67e−5.
          lev0.PriceSlope = _elasticity / (MeanPrice * (1 - BaselineSales[1] / MarketSize[1]));
        }


        // Constant
        foreach (Lev0 lev0 in ChildLev0)
        {
          // "No Buy" is the reference alternative: utility 0 and exp-utility 1 in each cycle, with
          // no constant to calibrate.
          if (lev0.Lev0Id == "No Buy")
          {
            for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
            {
              lev0.Constant[cycle] = 0.0;
              lev0.BaselineUtility[cycle] = 0.0;
              lev0.BaselineExpUtility[cycle] = 1.0;
              lev0.Utility[cycle] = 0.0;
              lev0.ExpUtility[cycle] = 1.0;
            }
            continue;
          }
          else
          {
            for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
            {
              // The constant cancels the scaled log-sum of the Lev1 baseline exp-utilities, so
              // baseline utility becomes log(s/(1−s)) of the baseline buy share; s = 0.4 gives ≈
              // −0.405 and exp ≈ 0.667, which against No Buy's 1 yields 0.667/1.667 = 0.4. First()
              // throws if a child has no Lev1 items.
              lev0.Constant[cycle] = Math.Log(BaselineShare_Buy[cycle]) - Math.Log(1 - BaselineShare_Buy[cycle]) -
                                     (lev0.PriceSlope / lev0.ChildLev1.First().PriceSlope) *
                                     Math.Log(lev0.ChildLev1.Sum(ss => ss.BaselineExpUtility[cycle]));
              lev0.BaselineUtility[cycle] = lev0.Constant[cycle] +
                                            (lev0.PriceSlope / lev0.ChildLev1.First().PriceSlope) *
                                            Math.Log(lev0.ChildLev1.Sum(ss => ss.BaselineExpUtility[cycle]));
              lev0.BaselineExpUtility[cycle] = Math.Exp(lev0.BaselineUtility[cycle]);

              // Same constant but the current Lev1 exp-utilities, so utility moves by the slope
              // ratio times the change in the Lev1 log-sum.
              lev0.Utility[cycle] = lev0.Constant[cycle] +
                                    (lev0.PriceSlope / lev0.ChildLev1.First().PriceSlope) *
                                    Math.Log(lev0.ChildLev1.Sum(ss => ss.ExpUtility[cycle]));
              lev0.ExpUtility[cycle] = Math.Exp(lev0.Utility[cycle]);
            } // END cycles
          } // END Lev0 != "No Buy"
        }

        // Now get correct share of market
        foreach (Lev0 lev0 in ChildLev0)
        {
          for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
          {
            // Logit share across all Lev0 siblings, No Buy included; the denominator is re-summed
            // for each child and cycle.
            lev0.Share[cycle] = lev0.ExpUtility[cycle] / ChildLev0.Sum(ss => ss.ExpUtility[cycle]);
            lev0.Sales[cycle] = MarketSize[cycle] * lev0.Share[cycle];
            // Only the child with id "Buy" feeds the root's Sales and Share_Buy; without one they
            // keep their previous values.
            if (lev0.Lev0Id == "Buy")
            {
              Sales[cycle] = lev0.Sales[cycle];
              Share_Buy[cycle] = lev0.Share[cycle];
            }
          }
        }

        for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
        {
          // Uses the first child's slope, which equals all others after the slope loop; with a
          // negative slope, a rise in log-sum from ln(1.667) to ln(2.0) (≈ 0.182) gives ≈ 0.182 /
          // 6.67e−5 ≈ 2734.
          DeltaCS[cycle] = -1.0 / ChildLev0.First().PriceSlope *
                           ((Math.Log(ChildLev0.Sum(ss => ss.ExpUtility[cycle]))) -
                            (Math.Log(ChildLev0.Sum(ss => ss.BaselineExpUtility[cycle]))));
          // Per-buyer change: dividing by buy share, which gives infinity or NaN in double
          // arithmetic when the share is 0; multiplying by Buy sales then gives the total.
          DeltaCS2[cycle] = DeltaCS[cycle] / Share_Buy[cycle];
          DeltaTotalCS[cycle] = DeltaCS2[cycle] * Sales[cycle];
        }
      } // Bottom of outer if
    } // End constructor scope
    // END Constructor

    /// <summary>
    /// Updates system with latest price settings
    /// </summary>
    public void Update()
    { // Begin update method
      // Begin outer if
      if (ItemCount > 0)
      { // Begin if #01
        // Begin calculations


        //Calculate Mean Price
        double mean_price_numerator = 0;
        // Weights still come from cycle-1 baseline sales, so only changes to the children's
        // MeanPrice move the result.
        foreach (Lev0 lev0 in ChildLev0)
        {
          mean_price_numerator += lev0.MeanPrice * lev0.BaselineSales[1];
        }
        MeanPrice = BaselineSales[1] == 0 ? 0.00001 : mean_price_numerator / BaselineSales[1];

        //Calculate Price Slope
        foreach (Lev0 lev0 in ChildLev0)
        {
          // Recomputed because MeanPrice may have changed; the market size and baseline sales are
          // those stored by the constructor.
          lev0.PriceSlope = _elasticity / (MeanPrice * (1 - BaselineSales[1] / MarketSize[1]));
        }


        // Constant
        foreach (Lev0 lev0 in ChildLev0)
        {
          // No Buy is reset to its fixed reference values in every cycle before the others are
          // recalibrated.
          if (lev0.Lev0Id == "No Buy")
          {
            for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
            {
              lev0.Constant[cycle] = 0.0;
              lev0.BaselineUtility[cycle] = 0.0;
              lev0.BaselineExpUtility[cycle] = 1.0;
              lev0.Utility[cycle] = 0.0;
              lev0.ExpUtility[cycle] = 1.0;
            }
            continue;
          }
          else
          {

            for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
            {
              // Constants and baseline utilities are recalibrated against the new slope ratio so
              // baseline shares still match the stored baseline buy share.
              lev0.Constant[cycle] = Math.Log(BaselineShare_Buy[cycle]) - Math.Log(1 - BaselineShare_Buy[cycle]) -
                                     (lev0.PriceSlope / lev0.ChildLev1.First().PriceSlope) *
                                     Math.Log(lev0.ChildLev1.Sum(ss => ss.BaselineExpUtility[cycle]));
              lev0.BaselineUtility[cycle] = lev0.Constant[cycle] +
                                            (lev0.PriceSlope / lev0.ChildLev1.First().PriceSlope) *
                                            Math.Log(lev0.ChildLev1.Sum(ss => ss.BaselineExpUtility[cycle]));
              lev0.BaselineExpUtility[cycle] = Math.Exp(lev0.BaselineUtility[cycle]);

              // Current utility picks up whatever Lev1 ExpUtility values were set before this
              // call.
              lev0.Utility[cycle] = lev0.Constant[cycle] +
                                    (lev0.PriceSlope / lev0.ChildLev1.First().PriceSlope) *
                                    Math.Log(lev0.ChildLev1.Sum(ss => ss.ExpUtility[cycle]));
              lev0.ExpUtility[cycle] = Math.Exp(lev0.Utility[cycle]);
            } // END cycles
          } // END Lev0 != "No Buy"
        }

        // Now get correct share of market
        foreach (Lev0 lev0 in ChildLev0)
        {
          for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
          {
            // Shares and sales are rebuilt from the new exp-utilities; root Sales and Share_Buy
            // follow the "Buy" child.
            lev0.Share[cycle] = lev0.ExpUtility[cycle] / ChildLev0.Sum(ss => ss.ExpUtility[cycle]);
            lev0.Sales[cycle] = MarketSize[cycle] * lev0.Share[cycle];
            if (lev0.Lev0Id == "Buy")
            {
              Sales[cycle] = lev0.Sales[cycle];
              Share_Buy[cycle] = lev0.Share[cycle];
            }
          }
        }


        // Surplus change is measured against the recalibrated baseline log-sum, using the same
        // formula as the constructor.
        for (int cycle = 1; cycle <= GlobalPar.NumCycles; cycle++)
        {
          DeltaCS[cycle] = -1.0 / ChildLev0.First().PriceSlope *
                           ((Math.Log(ChildLev0.Sum(ss => ss.ExpUtility[cycle]))) -
                            (Math.Log(ChildLev0.Sum(ss => ss.BaselineExpUtility[cycle]))));
          DeltaCS2[cycle] = DeltaCS[cycle] / Share_Buy[cycle];
          DeltaTotalCS[cycle] = DeltaCS2[cycle] * Sales[cycle];
        }
      } // Bottom of if #01

    } // End update method
  } // End class scope
} // End namespace: DataAccess
