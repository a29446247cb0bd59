/*
 * Checks the order of hook calls and events that a migrator drives, and what it saves and logs for
 * each pending update. Also checks how it stops on a failing update and how ReportsUpdate rewrites
 * a report's field list. TestMigrator and Step record every hook call and event as strings in the
 * static Trace, and Record.Save collects saved records in the static Saved list. Both lists are
 * cleared in the test class constructor, which xUnit runs before each test. The tests compare
 * these lists and the collected log messages with the expected sequences.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using CommonLib;
using Update2VersionBase;
using Xunit;

public class Record : IVersionsHolder
{
    /// <summary>
    /// Static so the tests can see which records the migrator saved; it is cleared before each
    /// test.
    /// </summary>
    public static List<Record> Saved = new List<Record>();
    public string Version { get; set; }
    public string Comments { get; set; }
    public int UpdateType { get; set; }
    public void Save() { Saved.Add(this); }
}

public class Step : Update
{
    /// <summary>
    /// The expected traces show Version equals the class name, so A yields the single command "A
    /// cmd".
    /// </summary>
    public override IEnumerable<string> GetDBCommands4Update() { return new[] { Version + " cmd" }; }
    /// <summary>
    /// Returns its own type, so the types trace names the update that is running.
    /// </summary>
    public override IEnumerable<Type> GetDBTypes4Update() { return new[] { GetType() }; }
    public override void FreeStyleUpdate() { MigratorTests.Trace.Add("free " + Version); comments.AppendLine("free " + Version); }
}
public class A : Step { }
public class B : Step { }
public class C : Step { }
public class Boom : Step
{
    /// <summary>
    /// Throws before tracing, so the trace has no "free Boom" entry.
    /// </summary>
    public override void FreeStyleUpdate() { throw new InvalidOperationException("boom"); }
}

// The store of passed versions is the context: an array of version names.
public class TestMigrator : MigratorBase<Record>
{
    public TestMigrator(ISimpleLogger logger, params IUpdate[] updates) : base(logger)
    {
        Versions.AddRange(updates);
        OnStart += n => MigratorTests.Trace.Add("start " + n);
        OnBackup += v => MigratorTests.Trace.Add("backup " + v);
        OnOneDone += () => MigratorTests.Trace.Add("done");
        OnFinish += () => MigratorTests.Trace.Add("finish");
    }
    protected override IEnumerable<Record> getPassedUpdates(object context) { return ((string[])context).Select(v => new Record { Version = v }); }
    /// <summary>
    /// Traced to check that it runs once per update, after the backup event and before the command
    /// batch.
    /// </summary>
    protected override void PrepareUpdate(object context) { MigratorTests.Trace.Add("prepare"); }
    protected override void ExecuteDBCommandsBatch(ICommentable log, List<string> commands) { MigratorTests.Trace.Add("commands " + string.Join(",", commands)); }
    protected override void UpdateDBByTypesBatch(ICommentable log, IEnumerable<Type> types) { MigratorTests.Trace.Add("types " + string.Join(",", types.Select(t => t.Name))); }
}

public class MigratorTests : ISimpleLogger
{
    public static List<string> Trace = new List<string>();
    readonly List<string> logged = new List<string>();
    void ISimpleLogger.Log(string message) { logged.Add(message); }

    /// <summary>
    /// xUnit creates a new instance for each test, so this resets the static lists before each one.
    /// </summary>
    public MigratorTests() { Trace.Clear(); Record.Saved.Clear(); }

    [Fact]
    public void Migrate_RunsPendingUpdatesInOrder_SavesAndLogsEach()
    {
        B b = new B { UpdateType = 7 };
        // A is already passed, so only B and C run, in registration order, and OnStart receives 2.
        new TestMigrator(this, new A(), b, new C()).Migrate(new[] { "A" });

        Assert.Equal(new[] { "start 2",
            "backup B", "prepare", "commands B cmd", "types B", "free B", "done",
            "backup C", "prepare", "commands C cmd", "types C", "free C", "done", "finish" }, Trace);
        Assert.Equal(new[] { "B", "C" }, Record.Saved.Select(r => r.Version));
        // UpdateType is copied from the update into the saved record.
        Assert.Equal(7, Record.Saved[0].UpdateType);
        string nl = Environment.NewLine;
        // A marker follows each phase, and the free-style text comes just before the last marker.
        Assert.Equal("Done commands" + nl + "Done types update" + nl + "free B" + nl + "FreeStyleUpdate is done" + nl, b.Comments.ToString());
        // The saved comments wrap the update's comments in start and end banners that name the
        // version.
        Assert.Equal("----------Start B-----------------" + nl + b.Comments + nl + "-------------End B----------------" + nl, Record.Saved[0].Comments);
        Assert.Equal(2, logged.Count);
        // Each update's log message begins with its saved comments.
        Assert.StartsWith(Record.Saved[0].Comments, logged[0]);
    }

    [Fact]
    public void Migrate_FailingUpdate_ThrowsItsVersion_StopsAndStillFinishesAndLogs()
    {
        // An empty context means nothing has passed, so A, Boom and C are all pending.
        Exception e = Assert.Throws<Exception>(() => new TestMigrator(this, new A(), new Boom(), new C()).Migrate(new string[0]));

        Assert.Equal("Boom", e.Message);
        Assert.Equal("boom", e.InnerException.Message);
        Assert.Equal(new[] { "A" }, Record.Saved.Select(r => r.Version));
        Assert.DoesNotContain("backup C", Trace);
        // Skipping "start 3" and A's six entries leaves Boom's steps up to the throw, then
        // "finish"; no "done" is raised for Boom.
        Assert.Equal(new[] { "backup Boom", "prepare", "commands Boom cmd", "types Boom", "finish" }, Trace.Skip(7));
        // The second log message, which follows A's, carries the inner exception's text.
        Assert.Contains("boom", logged[1]);
    }

    [Fact]
    public void Migrate_NothingPending_RunsNothing()
    {
        // Both versions are passed, listed in an order unlike registration, so not even OnStart
        // fires.
        new TestMigrator(this, new A(), new B()).Migrate(new[] { "B", "A" });

        Assert.Empty(Trace);
        Assert.Empty(Record.Saved);
        Assert.Empty(logged);
    }

    [Fact]
    public void UpdateReport_ReplacesOnlyTheFields()
    {
        string file = Path.GetTempFileName();
        // The rd prefix is declared because the rewrite adds rd:TypeName elements.
        File.WriteAllText(file, "<Report xmlns:rd=\"urn:rd\">\n<DataSet>\n<Fields>\n<Field Name=\"Old\"/>\n</Fields>\n</DataSet>\n</Report>\n");
        DataTable dt = new DataTable();
        dt.Columns.Add("Id", typeof(int));
        dt.Columns.Add("Name", typeof(string));

        ReportsUpdate.UpdateReport(dt, file);

        // Only the content of Fields changes: the old field and its surrounding newlines are
        // replaced by one Field per column, typed by the column's full type name. The rest of the
        // text is kept exactly.
        Assert.Equal("<Report xmlns:rd=\"urn:rd\">\n<DataSet>\n<Fields>"
            + "<Field Name=\"Id\"><DataField>Id</DataField><rd:TypeName>System.Int32</rd:TypeName></Field>"
            + "<Field Name=\"Name\"><DataField>Name</DataField><rd:TypeName>System.String</rd:TypeName></Field>"
            + "</Fields>\n</DataSet>\n</Report>\n", File.ReadAllText(file));
        File.Delete(file);
    }
}
