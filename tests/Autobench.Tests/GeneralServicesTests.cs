using System.Collections.Concurrent;
using GeneralServices;

namespace Autobench.Tests;

[Collection("SystemLogger")]
public class LoggingTests
{
    // Other tests log at the same time, so the handlers keep only this test's messages, and the
    // handler in place before (the database logger's) is put back.
    private static T WaitFor<T>(BlockingCollection<T> seen) =>
        seen.TryTake(out var item, TimeSpan.FromSeconds(5)) ? item : throw new TimeoutException();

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
            Console.SetOut(console);
            try { ErrorLogger.Error("pump failed", exception: thrown, category: LogCategories.PUMP); }
            finally { Console.SetOut(original); }
            Assert.Equal(("pump failed", thrown, "PUMP", "err"), WaitFor(seen));
            Assert.Contains("pump failed : boom", console.ToString());
            Assert.Contains(nameof(ErrorLoggerHandsTheErrorToTheHandlerWithItsCategoryAndTrace), console.ToString());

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
        Assert.Equal("a b c ", SystemLogger.SanitizeForLog("a:b\nc..."));
        Assert.Equal(string.Empty, SystemLogger.SanitizeForLog(null));
    }
}

public class AlertTests
{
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
        var watched = Assert.Single(new Sensor().GetNumericAlertableProperties());
        Assert.Equal(nameof(Sensor.Pressure), watched.Property.Name);
        Assert.Equal("Pressure (kPa)", watched.ToString());
    }

    [Fact]
    public void AlertRaisesAboveThresholdOnceHeldAndIsDisplayedOnce()
    {
        var alert = new NumericalAlert { Threshold = 100, HoldTime = 0.2 };
        Assert.False(alert.AlertCondition(100));
        Assert.False(alert.AlertCondition(150));
        Thread.Sleep(250);
        Assert.True(alert.AlertCondition(150));
        Assert.True(alert.IsRaised);

        Assert.True(alert.CanDisplayAlert());
        alert.AddDisplayedAlert();
        Assert.False(alert.CanDisplayAlert());

        alert.IsEnabled = false;
        Assert.False(alert.AlertCondition(500));
        var copy = (NumericalAlert)alert.Clone();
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
        Assert.Equal([1, 2, 3], StringHelper.GetListFromString<int>("1, 2;3"));
        Assert.Equal([4, 5], StringHelper.GetListFromString<int>("[4,5]"));
        Assert.Throws<FormatException>(() => StringHelper.GetListFromString<int>("a,b").ToList());
        Assert.Throws<ArgumentException>(() => StringHelper.GetListFromString<int>(" "));
    }

    [Fact]
    public void RoundToMultipleRoundsDownAndNeverBelowZero()
    {
        Assert.Equal(15, 17.RoundToMultiple(5));
        Assert.Equal(0, (-7).RoundToMultiple(5));
        Assert.Equal(10, 12.9.RoundToMultiple(5));
    }

    [Fact]
    public void ProgressIsClampedAndItsTaskCapped()
    {
        var progress = new StandardProgress(150, new string('x', 40));
        Assert.Equal(100, progress.CurrentProgress);
        Assert.Equal(StandardProgress.MAX_TASK_LENGTH, progress.CurrentTask.Length);
    }
}
