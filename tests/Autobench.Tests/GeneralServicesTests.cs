/*
 * Checks the GeneralServices helpers. Errors and audits must pass through SystemLogger's static
 * handlers with their category and severity labels. Alerts watch only marked numeric properties
 * and raise after a hold time. Event, list-parsing, rounding, progress, scan-line, histogram and
 * enum helpers must give the values asserted. The logging tests swap a static handler in and
 * restore it in finally. The image tests reach private routines by reflection.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using GeneralServices;

namespace Autobench.Tests;

/// <summary>
/// Tests in one xUnit collection do not run in parallel, so these handler swaps cannot interleave
/// with the data-layer tests that hook the same handlers.
/// </summary>
[Collection("SystemLogger")]
public class LoggingTests
{
    // Other tests log at the same time, so the handlers keep only this test's messages, and the
    // handler in place before (the database logger's) is put back.
    private static T WaitFor<T>(BlockingCollection<T> seen) =>
        seen.TryTake(out var item, TimeSpan.FromSeconds(5)) ? item : throw new TimeoutException();

    /// <summary>
    /// Every message a test waits for must be in this list. Otherwise the handler drops it and
    /// WaitFor times out after 5 s.
    /// </summary>
    private static readonly string[] Messages = ["pump failed", "no category given", "valve opened", "Open valve", "Zoom"];

    [Fact]
    public void ErrorLoggerHandsTheErrorToTheHandlerWithItsCategoryAndTrace()
    {
        var seen = new BlockingCollection<(string message, Exception ex, string category, string severity)>();
        var previous = SystemLogger.OnLogError;
        SystemLogger.OnLogError = (m, e, c, s) => { if (Messages.Contains(m)) seen.Add((m, e, c, s)); };
        try
        {
            Exception thrown;
            try { throw new InvalidOperationException("boom"); } catch (Exception e) { thrown = e; }

            var console = new StringWriter();
            var original = Console.Out;
            // Console output is redirected only around the call and restored in finally, even if
            // the call throws.
            Console.SetOut(console);
            try { ErrorLogger.Error("pump failed", exception: thrown, category: LogCategories.PUMP); }
            finally { Console.SetOut(original); }
            // Error is expected to give severity "err" and the category's name "PUMP". The console
            // line pairs the message with the exception's message and includes the calling test
            // from the trace.
            Assert.Equal(("pump failed", thrown, "PUMP", "err"), WaitFor(seen));
            Assert.Contains("pump failed : boom", console.ToString());
            Assert.Contains(nameof(ErrorLoggerHandsTheErrorToTheHandlerWithItsCategoryAndTrace), console.ToString());

            // With no category or exception, the handler receives "GENERAL", a null exception and
            // severity "warn".
            ErrorLogger.Warning("no category given");
            Assert.Equal(("no category given", null, "GENERAL", "warn"), WaitFor(seen));
        }
        finally { SystemLogger.OnLogError = previous; }
    }

    [Fact]
    public void AuditLoggerReportsTheSeverityLabelOfEveryAliasOfASeverity()
    {
        var seen = new BlockingCollection<(string message, string category, string severity)>();
        var previous = SystemLogger.OnLogAudit;
        SystemLogger.OnLogAudit = (m, c, s) => { if (Messages.Contains(m)) seen.Add((m, c, s)); };
        try
        {
            AuditLogger.Notice("valve opened", category: LogCategories.VALVE);
            Assert.Equal(("valve opened", "VALVE", "notice"), WaitFor(seen));
        }
        finally { SystemLogger.OnLogAudit = previous; }

        Assert.Equal("info", LoggingSeverity.Info.Description());
        // Medium is described as "notice", the same label Notice produced above. FromDescription
        // maps a label back to its member.
        Assert.Equal("notice", LoggingSeverity.Medium.Description());
        Assert.Equal(LoggingSeverity.Trace, "trace".FromDescription<LoggingSeverity>());
    }

    [Fact]
    public async Task LoggableCommandsAreAuditedAtTheirSeverityAndCategory()
    {
        var seen = new BlockingCollection<(string message, string category, string severity)>();
        var previous = SystemLogger.OnLogAudit;
        SystemLogger.OnLogAudit = (m, c, s) => { if (Messages.Contains(m)) seen.Add((m, c, s)); };
        try
        {
            // With no Category set, the attribute audits under "USER_ACTION". Verbose is reported
            // as "trace".
            await new LoggableAttribute { Message = "Open valve", Severity = LoggingSeverity.Medium }.LogAudit();
            Assert.Equal(("Open valve", "USER_ACTION", "notice"), WaitFor(seen));
            await new LoggableAttribute { Message = "Zoom", Severity = LoggingSeverity.Verbose, Category = "CAMERA" }.LogAudit();
            Assert.Equal(("Zoom", "CAMERA", "trace"), WaitFor(seen));
        }
        finally { SystemLogger.OnLogAudit = previous; }
    }

    [Fact]
    public void SanitizeForLogReplacesIllegalCharactersWithSpaces()
    {
        // ':' and the newline each become a space, and the three dots become a single space, so
        // "a:b\nc..." gives "a b c ". A null input gives an empty string.
        Assert.Equal("a b c ", SystemLogger.SanitizeForLog("a:b\nc..."));
        Assert.Equal(string.Empty, SystemLogger.SanitizeForLog(null));
    }
}

public class AlertTests
{
    /// <summary>
    /// Only Pressure carries the alert attribute. The interface members are empty, because only
    /// property discovery is exercised here.
    /// </summary>
    private class Sensor : IAlertedObject
    {
        [NumericAlertProperty("Pressure (kPa)")] public double Pressure { get; set; }
        public double NotWatched { get; set; }
        public event RaisedAlertEventHandler AlertRaised;
        public void AddAlert(ISystemAlert alarm) { }
        public bool RemoveAlert(ISystemAlert alarm) => false;
        public void CheckAlerts() { }
        public void ClearAlerts() { }
    }

    [Fact]
    public void OnlyMarkedPropertiesCanBeWatched()
    {
        // Exactly one property is found, and its ToString gives the attribute's label, not the
        // property name.
        var watched = Assert.Single(new Sensor().GetNumericAlertableProperties());
        Assert.Equal(nameof(Sensor.Pressure), watched.Property.Name);
        Assert.Equal("Pressure (kPa)", watched.ToString());
    }

    [Fact]
    public void AlertRaisesAboveThresholdOnceHeldAndIsDisplayedOnce()
    {
        var alert = new NumericalAlert { Threshold = 100, HoldTime = 0.2 };
        // A reading equal to the threshold does not count. The first reading above it starts the
        // hold, and only a reading after more than 0.2 s raises the alert.
        Assert.False(alert.AlertCondition(100));
        Assert.False(alert.AlertCondition(150));
        Thread.Sleep(250);
        Assert.True(alert.AlertCondition(150));
        Assert.True(alert.IsRaised);

        // An alert may be displayed once. After AddDisplayedAlert, CanDisplayAlert returns false.
        Assert.True(alert.CanDisplayAlert());
        alert.AddDisplayedAlert();
        Assert.False(alert.CanDisplayAlert());

        alert.IsEnabled = false;
        // A disabled alert never reports its condition, even far above the threshold.
        Assert.False(alert.AlertCondition(500));
        var copy = (NumericalAlert)alert.Clone();
        // The clone keeps the AlertId. Reset on the clone clears its IsRaised.
        copy.Reset();
        Assert.False(copy.IsRaised);
        Assert.Equal(alert.AlertId, copy.AlertId);
    }
}

public class HelperTests
{
    private class Publisher
    {
        public event EventHandler Changed;
        /// <summary>
        /// Only the declaring class can read the event's delegate, so this property exposes whether
        /// any subscriber remains.
        /// </summary>
        public bool HasHandlers => Changed != null;
    }

    [Fact]
    public void RemoveAllEventHandlersDetachesEverySubscriber()
    {
        var publisher = new Publisher();
        publisher.Changed += (_, _) => { };
        EventHelper.RemoveAllEventHandlers(publisher);
        Assert.False(publisher.HasHandlers);
    }

    [Fact]
    public void ListsAreReadFromSeparatedTextOrJson()
    {
        // Commas and semicolons both separate items, surrounding spaces are ignored, and a
        // bracketed form is read as JSON.
        Assert.Equal([1, 2, 3], StringHelper.GetListFromString<int>("1, 2;3"));
        Assert.Equal([4, 5], StringHelper.GetListFromString<int>("[4,5]"));
        // A bad item throws only when the list is enumerated, hence ToList. Blank input throws
        // ArgumentException at once.
        Assert.Throws<FormatException>(() => StringHelper.GetListFromString<int>("a,b").ToList());
        Assert.Throws<ArgumentException>(() => StringHelper.GetListFromString<int>(" "));
    }

    [Fact]
    public void RoundToMultipleRoundsDownAndNeverBelowZero()
    {
        // Values round down to the multiple, so 17 gives 15 and 12.9 gives 10. A negative value
        // gives 0.
        Assert.Equal(15, 17.RoundToMultiple(5));
        Assert.Equal(0, (-7).RoundToMultiple(5));
        Assert.Equal(10, 12.9.RoundToMultiple(5));
    }

    [Fact]
    public void ProgressIsClampedAndItsTaskCapped()
    {
        // A progress of 150 is clamped to 100, and the 40-character task is cut to
        // MAX_TASK_LENGTH.
        var progress = new StandardProgress(150, new string('x', 40));
        Assert.Equal(100, progress.CurrentProgress);
        Assert.Equal(StandardProgress.MAX_TASK_LENGTH, progress.CurrentTask.Length);
    }
}

public class ImageTests
{
    // The scan-line routines are plain byte work; the Bitmap around them needs GDI+, which does not
    // run here, so they are called directly. Rows of 3 pixels, 12-bit samples (shift 4).
    private static byte[] Convert(string routine, int dstStride, ushort[] samples)
    {
        // Each sample becomes two little-endian bytes, so a 3-pixel row is 6 bytes, matching the
        // source stride passed below.
        var src = samples.SelectMany(v => new[] { (byte)v, (byte)(v >> 8) }).ToArray();
        var dst = new byte[dstStride * 2];
        var method = typeof(DirectBitmap).GetMethod(routine, BindingFlags.NonPublic | BindingFlags.Static)!;
        for (int y = 0; y < 2; y++)
            method.Invoke(null, [dst, dstStride, src, 6, (short)4, y]);
        return dst;
    }

    [Fact]
    public void DirectBitmapWritesEveryPixelInTheDestinationLayout()
    {
        ushort[] samples = [0x100, 0x200, 0x300, 0x400, 0x500, 0x600];

        var gray = Convert("ProcessScanLine_GRAY_16", 8, samples);
        // Gray16 output: 0x100 >> 4 = 0x10 lands in the first byte of each 2-byte pixel, and row 1
        // starts at stride 8.
        Assert.Equal(new byte[] { 0x10, 0x20, 0x30 }, new[] { gray[0], gray[2], gray[4] });
        Assert.Equal(new byte[] { 0x40, 0x50, 0x60 }, new[] { gray[8], gray[10], gray[12] });

        var rgb = Convert("ProcessScanLine_RGB_FROM_16", 12, samples);
        // 8-bit RGB uses 3 bytes per pixel, so pixel 1 of row 0 (0x200 >> 4 = 0x20) fills bytes
        // 3–5.
        Assert.Equal(new byte[] { 0x20, 0x20, 0x20 }, rgb[3..6]);

        var rgb48 = Convert("ProcessScanLine_RGB48_FROM_16", 20, samples);
        // Each 16-bit channel of pixel 1 holds 0x2000, which is the sample shifted left by 4.
        Assert.Equal(new byte[] { 0x00, 0x20, 0x00, 0x20, 0x00, 0x20 }, rgb48[6..12]);

        // B, G, R, then alpha, 16 bits each.
        var argb = Convert("ProcessScanLine_ARGB64_FROM_16", 24, samples);
        // Here each channel holds the sample unshifted (0x0200), and alpha is 0xFFFF.
        Assert.Equal(new byte[] { 0x00, 0x02, 0x00, 0x02, 0x00, 0x02, 0xFF, 0xFF }, argb[8..16]);
    }

    [Fact]
    public void NarrowSpanIsCopiedOneBinPerValueAroundTheCentre()
    {
        var source = new ImageStats();
        // Bins 8000–8009 get counts 1–10. The aggregate stats must be filled before compressing,
        // because the compression reads them.
        for (int i = 8000; i < 8010; i++) source.Histogram[i] = i - 7999;
        source.FillAggregateHistogramStats();
        var target = new ImageStats(256);

        // The 10-value span is narrower than the 256 target bins, so each value keeps its own bin,
        // from 124 through 133.
        target.FillCompressedHistogramFromStats(source);

        // The mid value 8004 lands on bin 128.
        Assert.Equal(Enumerable.Range(1, 10).Select(n => (long)n), target.Histogram[124..134]);

        var widest = new ImageStats();
        widest.Histogram[8000] = 1;
        widest.Histogram[8255] = 1;
        widest.FillAggregateHistogramStats();
        var widestTarget = new ImageStats(256);
        // 8000–8255 spans exactly 256 values, so both end counts survive and the total stays 2.
        widestTarget.FillCompressedHistogramFromStats(widest);
        Assert.Equal(2, widestTarget.Histogram.Sum());
    }
}

public class EnumHelperTests
{
    /// <summary>
    /// The enum is byte-based. One member has a Description, and the other has only
    /// Browsable(false).
    /// </summary>
    private enum Level : byte
    {
        [Description("Low level")] Low = 1,
        [Browsable(false)] High = 2,
    }

    [Fact]
    public void EnumsOfAnyBaseTypeAndAttributeAreDescribedAndMatched()
    {
        Assert.Equal("Low level", Level.Low.Description());
        // Without a Description attribute, the member's name is used.
        Assert.Equal("High", Level.High.Description());
        // An int value is matched against the byte-based enum.
        Assert.True(2.EnumContainsValue(typeof(Level)));
        // The text "2" is matched by numeric value, and the Browsable(false) member is still
        // listed by its name.
        Assert.Equal(Level.High, "2".FromDescription<Level>());
        Assert.Equal(2, EnumHelper.GetDescriptionsAndValues<Level>()["High"]);
    }
}
