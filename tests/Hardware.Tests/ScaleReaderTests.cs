/*
 * Checks ScaleReader in isolation. Parse turns one reply string into a weight in the requested
 * unit or throws InvalidDataException. Poll, fed by a scripted read function and a fake clock,
 * keeps reading until it has a settled weight or its time runs out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelvaTor.Hardware;
using Xunit;

public class ScaleReaderTests
{
    [Fact]
    public void ParseReadsWeightAndConvertsGramsToKg()
    {
        ScaleValue v = ScaleReader.Parse("ST GS +1.250 kg", ScaleReader.DefaultPattern, "Kg");
        Assert.Equal(1.25, v.Value, 6);
        // A reply of 750 g becomes 0.75 kg, and in the next case a null pattern still reads the
        // comma in 12,5 as a decimal separator.
        Assert.Equal(0.75, ScaleReader.Parse("750 g", ScaleReader.DefaultPattern, "Kg").Value, 6);
        Assert.Equal(12.5, ScaleReader.Parse("ST,GS,12,5", null, "Kg").Value, 6);
    }

    [Theory]
    [InlineData("US,GS 1.25kg")]
    [InlineData("1.0 kg 2.0 kg")]
    [InlineData("weight?")]
    public void ParseRefusesUnstableAmbiguousOrUnreadableReplies(string raw)
    {
        Assert.Throws<InvalidDataException>(() => ScaleReader.Parse(raw, ScaleReader.DefaultPattern, "Kg"));
    }

    // A fake serial line: each read hands on the next chunk, and the clock moves 40 ms a wait.
    static ScaleValue PollOver(IEnumerable<string> chunks, bool continuous, int timeoutMs = 2000)
    {
        // The wait callback only adds to the clock, so timeouts pass in simulated time without
        // sleeping, and once the queue empties each read returns an empty string.
        var queue = new Queue<string>(chunks); long clock = 0;
        return ScaleReader.Poll(() => queue.Count > 0 ? queue.Dequeue() : "", ms => clock += ms, () => clock, timeoutMs, 100, ScaleReader.DefaultPattern, "Kg", continuous);
    }

    [Fact]
    public void ContinuousPollWaitsUntilTwoEqualReadings()
    {
        ScaleValue v = PollOver(new[] { "\u00021.100 kg\r", "\u00021.200 kg\r", "\u00021.200 kg\r" }, true);
        Assert.Equal(1.2, v.Value, 6);
    }

    [Fact]
    public void PollFailsWithRawReplyWhenReadingsNeverSettleOrNothingArrives()
    {
        // None of the three readings repeats, so within 500 ms Poll gives up with the
        // consistent-weight message; with no chunks at all the failure is a TimeoutException
        // instead.
        var ex = Assert.Throws<InvalidDataException>(() => PollOver(new[] { "1.1 kg\r", "1.2 kg\r", "1.3 kg\r" }, true, 500));
        Assert.Contains("iki tutarlı ağırlık", ex.Message);
        Assert.Throws<TimeoutException>(() => PollOver(new string[0], false, 300));
    }
}
