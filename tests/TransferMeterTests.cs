/*
 * Checks TransferMeter's progress text. It returns null until enough time has passed since the
 * last report, but always reports completion. Speed and time left come from the optional third
 * argument, the bytes actually received. Sizes use 1024-based units.
 */
namespace Launcher.Tests;

public class TransferMeterTests
{
    [Fact]
    public void ReportsAtMostFourTimesASecondAndAlwaysTheEnd()
    {
        var meter = new TransferMeter();
        // The first call gives no text, and a second call gives text only after the 300 ms pause.
        Assert.Null(meter.Describe(1 << 20, 10 << 20));
        Thread.Sleep(300);
        var text = meter.Describe(2 << 20, 10 << 20);
        Assert.Matches(@"^2 МБ из 10 МБ · .+ МБ/с · осталось \d+ с$", text);
        Assert.Null(meter.Describe(3 << 20, 10 << 20));
        // Reaching the total is reported even right after another report, and without speed or
        // time left.
        Assert.Equal("10 МБ из 10 МБ", meter.Describe(10 << 20, 10 << 20));
    }

    [Fact]
    public void SpeedComesFromTheBytesReallyReceived()
    {
        var meter = new TransferMeter();
        meter.Describe(0, 100 << 20, 0);
        Thread.Sleep(300);
        // Half the game was already on disk: 50 MB progressed, but only 1 MB came over the network.
        var text = meter.Describe(50 << 20, 100 << 20, 1 << 20)!;
        Assert.StartsWith("50 МБ из 100 МБ · ", text);
        Assert.Contains(" · осталось ", text);
        // At 1 MB per 0.3 s, the remaining 50 MB takes about 15 s, so an estimate under 5 s would
        // mean the 50 MB of progress was counted as speed.
        Assert.DoesNotMatch(@"осталось [0-4] с$", text);
    }

    [Fact]
    public void SizeUsesTheLargestFittingUnit()
    {
        Assert.Equal("512 Б", TransferMeter.Size(512));
        // 1536 is 1.5 × 1024, and the decimal separator follows the current culture.
        Assert.Matches(@"^1[.,]5 КБ$", TransferMeter.Size(1536));
        Assert.Equal("5 ГБ", TransferMeter.Size(5L << 30));
    }
}
