/*
 * Checks the model's derived numbers against the sample workbook: discount factors, fuel price
 * extension, vehicle use, CO2 targets, class price slopes and shares, the calibration of each
 * nesting level, and the root's buy share. The constructor opens the sample before every test,
 * because xUnit builds a new instance for each one. The Sample collection keeps these tests from
 * running in parallel with others that share the loaded dataset, which the CO2 test writes into.
 */
using System;
using System.Linq;
using DataAccess;
using Xunit;

namespace Tests
{
    /// <summary>The rules the run rests on, over the sample that the fixture opened.</summary>
    [Collection("Sample")]
    public class ModelTests
    {
        public ModelTests()
        {
            Sample.Open();
        }

        [Fact]
        public void DiscountFactorsAreMidYearFromYearOne()
        {
            // Discount rate 0.03: (1 + 0.015) / 1.03^i.
            Assert.Equal(37, GlobalPar.DRx.Length);
            // Slot 0 holds 0 and the run's years start at 1, so the 37 slots cover years 0 to 36.
            Assert.Equal(0.0, GlobalPar.DRx[0]);
            // Exact equality: 1.015 / 1.03 = 0.98543689..., so the factors are expected rounded to
            // six places. Year 2 gives 1.015 / 1.0609 = 0.956735.
            Assert.Equal(0.985437, GlobalPar.DRx[1]);
            Assert.Equal(0.956735, GlobalPar.DRx[2]);
        }

        [Fact]
        public void FuelPricesExtendYearTwentyAndAnUnknownFuelIsRejected()
        {
            double[] price = new Fuel("Gasoline").Price;
            // There are 41 slots for years 0 to 40. Past the twenty years the Fuel table holds,
            // years 21 to 30 are expected at 4.02 and years 31 to 40 at 4.04.
            Assert.Equal(41, price.Length);
            Assert.Equal(3.05, price[1]);
            Assert.Equal(4.0, price[20]);
            Assert.Equal(4.02, price[21], 9);
            Assert.Equal(4.02, price[30], 9);
            Assert.Equal(4.04, price[31], 9);
            Assert.Equal(4.04, price[40], 9);
            // A fuel name with no row in the Fuel table must throw InvalidFileException with this
            // exact message.
            Assert.Equal("Invalid fuel file.", Assert.Throws<InvalidFileException>(() => new Fuel("Hydrogen")).Message);
        }

        [Fact]
        public void VehicleUseIsMilesTimesSurvivalAndItsTotal()
        {
            VehicleUse use = new VehicleUse();
            Assert.Equal(37, use.carVMT.Length);
            // Year-1 car use is 15000 miles times a survival rate of 0.973; the totals are checked
            // to six places.
            Assert.Equal(15000 * 0.973, use.carVMT[1], 9);
            Assert.Equal(4073 * 0.1, use.truckVMT[36], 9);
            Assert.Equal(177572.2306, use.totCarVMT, 6);
            Assert.Equal(210697.875, use.totTruckVMT, 6);
        }

        [Theory]
        [InlineData(101, "40", 200.0)]
        [InlineData(101, "42", 4.7 * 42 + 0.4)]
        [InlineData(101, "60", 270.0)]
        [InlineData(105, "40", 245.0)]
        [InlineData(105, "45", 4.0 * 45 + 60)]
        [InlineData(105, "80", 375.0)]
        public void CO2TargetFollowsTheFootprintCurveOfItsFleet(int vehId, string footprint, double target)
        {
            // 101 is a car (bounds 41 and 56), 105 a truck (bounds 41 and 74).
            DataHandler.dsCCM.Vehicle.FindByVehId(vehId)["FootPrint"] = footprint;
            // The FootPrint string was written straight into the shared dataset row, so the
            // Vehicle built here reads the changed value. For car 101, footprint 42 lies within
            // its bounds and gives 4.7 × 42 + 0.4 = 197.8, while 40 and 60 lie outside and give
            // 200 and 270.
            Vehicle vehicle = new Vehicle();
            vehicle.GetById(vehId);
            Assert.Equal(target, vehicle.Co2Target[1], 9);
        }

        [Fact]
        public void ClassPriceSlopeAndConditionalShares()
        {
            // Class 6 holds a single vehicle, whose slope is expected to be exactly -0.0001.
            Assert.Equal(-0.0001, new VehClass(6).ChildVehicles.Single().PriceSlope);

            // Class 1: prices 20000 and 21000, sales 400000 and 300000, elasticity -3.
            VehClass small = new VehClass(1);
            // The sales-weighted mean price is (8e9 + 6.3e9) / 700000 ≈ 20428.57, so each slope is
            // -3 / 10214.29 ≈ -0.000294.
            double meanPrice = (20000.0 * 400000 + 21000.0 * 300000) / 700000;
            Assert.All(small.ChildVehicles, v => Assert.Equal(-3 / (meanPrice * 0.5), v.PriceSlope, 12));
            Assert.Equal(1.0, small.ChildVehicles.Sum(v => v.ConditionalShare[1]), 12);
            // The first vehicle's baseline conditional share is 400000 / 700000 = 4/7.
            Assert.Equal(4.0 / 7, small.ChildVehicles.First().BaselineConditionalShare[1], 12);
        }

        [Fact]
        public void CalibrationReproducesBaselineSharesAtEveryLevel()
        {
            Lev0 buy = new Lev0("Buy");
            Assert.Equal(new[] { "Passenger", "Cargo", "Ultra Prestige" }, buy.ChildLev1.Select(l => l.Lev1Id));
            foreach (Lev1 lev1 in buy.ChildLev1)
            {
                // At each level, a child's baseline share of its parent's sales must equal its
                // baseline exp-utility over the sum of its siblings', to nine places.
                Assert.Equal(lev1.BaselineSales[1] / buy.BaselineSales[1], lev1.BaselineExpUtility[1] / buy.ChildLev1.Sum(l => l.BaselineExpUtility[1]), 9);
                foreach (Lev2 lev2 in lev1.ChildLev2)
                {
                    Assert.Equal(lev2.BaselineSales[1] / lev1.BaselineSales[1], lev2.BaselineExpUtility[1] / lev1.ChildLev2.Sum(l => l.BaselineExpUtility[1]), 9);
                    foreach (VehClass vehClass in lev2.ChildVehClasses)
                        Assert.Equal(vehClass.BaselineSales[1] / lev2.BaselineSales[1], vehClass.BaselineExpUtility[1] / lev2.ChildVehClasses.Sum(c => c.BaselineExpUtility[1]), 9);
                }
            }
        }

        [Fact]
        public void AnUnknownIdGivesANodeWithNoChildren()
        {
            // Ids with no rows give nodes with zero items instead of throwing.
            Assert.Equal(0, new Lev0("Hold").ItemCount);
            Assert.Equal(0, new Lev2("Coupe").ItemCount);
            Assert.Equal(0, new VehClass(99).ItemCount);
        }

        [Fact]
        public void RootBuyShareIsCalibratedAgainstNoBuy()
        {
            Root root = new Root();
            Lev0 buy = root.ChildLev0.Single(l => l.Lev0Id == "Buy");
            Lev0 noBuy = root.ChildLev0.Single(l => l.Lev0Id == "No Buy");

            // 2340000 / 16000000 = 0.14625. With No Buy's exp utility fixed at 1, Buy's baseline
            // exp utility B must satisfy B / (B + 1) = 0.14625, so B ≈ 0.1713.
            Assert.Equal(2340000.0 / 16000000, root.BaselineShare_Buy[1], 12);
            Assert.Equal(0.0, noBuy.Utility[1]);
            Assert.Equal(1.0, noBuy.ExpUtility[1]);
            Assert.Equal(root.BaselineShare_Buy[1], buy.BaselineExpUtility[1] / (buy.BaselineExpUtility[1] + 1), 12);
            Assert.Equal(1.0, buy.Share[1] + noBuy.Share[1], 12);
            Assert.Equal(buy.Share[1], root.Share_Buy[1]);
            // Total sales are the 16000000 market times the run's buy share, and that share must
            // differ from the baseline.
            Assert.Equal(16000000 * root.Share_Buy[1], root.Sales[1], 6);
            Assert.NotEqual(root.BaselineShare_Buy[1], root.Share_Buy[1]);
        }
    }
}
