// Rules of route scoring and loss detection that BOOST rests on.
using System.Collections.Generic;
using Xunit;

// Tests share the process environment and the program's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelsaFen.Tests
{
    public class RouteRulesTests
    {
        [Fact]
        public void SampleTakesMedianDelayArrivalJitterAndLoss()
        {
            // Three replies to four probes: the median of 10, 30, 20 is 20; arrival jitter is the
            // mean of |30−10| and |20−30|, i.e. 15; one lost of four is 25.
            var sample = BoostPathSample.From("nl", new List<double> { 10, 30, 20 }, 4);
            Assert.Equal(20, sample.Delay);
            Assert.Equal(15, sample.Jitter);
            Assert.Equal(25, sample.Loss);
            Assert.True(sample.Usable);
            // Cost is delay + 1.5·jitter + 12·loss: 20 + 22.5 + 300 = 342.5.
            Assert.Equal(20 + 15 * 1.5 + 25 * 12, sample.Cost);
        }

        [Fact]
        public void SampleWithoutRepliesIsUnusableAndSortsLast()
        {
            // No replies leave no delay, and an infinite cost puts the path after every usable
            // one.
            var sample = BoostPathSample.From("nl", new List<double>(), 4);
            Assert.Null(sample.Delay);
            Assert.False(sample.Usable);
            Assert.Equal(double.PositiveInfinity, sample.Cost);
        }

        [Fact]
        public void HistoryPenaltyIsWeakenedUntilThreeWindows()
        {
            var history = new LinkHistory { Loss = 5, Jitter = 10, P95 = 80, Median = 40, Windows = 3 };
            Assert.Equal(15.5, history.Penalty, 6);
            history.Windows = 1;
            // With one window instead of three the penalty is a third as heavy.
            Assert.Equal(15.5 / 3, history.Penalty, 6);
            var sample = new BoostPathSample { Delay = 40, Jitter = 4, Loss = 2, History = history };
            // Base cost 40 + 4·1.5 + 2·12 = 70, plus the weakened history penalty.
            Assert.Equal(70 + 15.5 / 3, sample.Cost, 6);
        }

        [Fact]
        public void GapUnfilledPast180IsLossButFilledOrFarJumpIsNot()
        {
            var gaps = new SequenceGaps();
            Assert.False(gaps.Observe(1, 0));
            // Jumping from 1 to 4 leaves 2 and 3 missing; 2 arrives at 20, but 3 is still missing
            // at 200, more than 180 after the gap opened, so that step counts as loss.
            Assert.False(gaps.Observe(4, 10));
            Assert.False(gaps.Observe(2, 20));
            Assert.True(gaps.Observe(5, 200));
            var far = new SequenceGaps();
            far.Observe(1, 0);
            // A jump from 1 to 40 is a far jump; its gap is never reported as loss, even 500
            // later.
            far.Observe(40, 10);
            Assert.False(far.Observe(41, 500));
        }
    }
}
