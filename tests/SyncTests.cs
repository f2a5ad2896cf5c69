/*
 * Checks, test by test, what one sync of the test school sent to the timetable API, wrote to its
 * files and printed. xUnit builds the FullSync fixture once for this class and gives the same
 * instance to every test. The sync therefore runs a single time, and each test only reads the
 * recorded output, sent lists and files.
 */
using System;
using System.IO;
using System.Linq;
using PelreRa.RBSTimetableAPI;
using Xunit;

// One sync of the test school, with cover, whose steps each test checks.
public class FullSync
{
    public readonly TestSchool School = new TestSchool();
    public readonly SyncRun Run;

    public FullSync()
    {
        Run = Harness.Run(School);
    }
}

public class SyncTests : IClassFixture<FullSync>
{
    static readonly DateTime Monday = TestSchool.Monday, Tuesday = Monday.AddDays(1);
    readonly FullSync sync;
    readonly SyncRun run;

    public SyncTests(FullSync sync)
    {
        this.sync = sync;
        run = sync.Run;
    }

    [Fact]
    public void ReportsAreImportedAndSimsLoggedInto()
    {
        Assert.Contains("Loaded SIMS Reports", run.Output);
        Assert.Contains("Logged in via business objects as: admin", run.Output);
        // The report definition file is read from the school's server folder, where three reports
        // are expected.
        Assert.Equal(3, System.Xml.Linq.XElement.Load(Path.Combine(sync.School.Server, "school.rptdef")).Elements("Report").Count());
    }

    [Fact]
    public void RoomsAreSent()
    {
        Assert.Equal(new[] { "1 R1 Room 1", "2 R2 Room 2" }, run.Sent<Room>("SetRooms").Select(r => r.externalID + " " + r.name + " " + r.description));
    }

    [Fact]
    public void PeriodsSetTheTimetableTypeAndTimeslots()
    {
        Assert.Equal("14 True", run.File("SetTimetableType.txt"));
        // Timeslot numbers start at 0 while external IDs start at 1, and each period maps only to
        // its own ID.
        Assert.Equal(new[] { "0 Period 1 1 1", "1 Period 2 2 2", "2 Period 3 3 3" },
            run.Sent<Timeslot>("SetTimeslots").Select(t => t.number + " " + t.name + " " + t.externalID + " " + string.Join(",", t.mappedExternalIDs)));
    }

    [Fact]
    public void EachComingDateIsMappedToItsDay()
    {
        var terms = run.Sent<Term>("SetTerms");
        // The expected count is the weekdays from today to today plus 100 inclusive, so no weekend
        // date gets a term.
        Assert.Equal(Enumerable.Range(0, 101).Select(d => TestSchool.Today.AddDays(d)).Count(d => d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday), terms.Count);
        Assert.Equal(1, terms.Single(t => t.start == Monday).startDay);
        // Start days count through a 14-day cycle with weekends included. Monday of week A is 1,
        // so the Tuesday eight days later, in week B, is 9.
        Assert.Equal(9, terms.Single(t => t.start == Monday.AddDays(8)).startDay);
        Assert.All(terms, t => Assert.True(t.start == t.end && t.description == "SIMS Calendar Map"));
    }

    [Fact]
    public void TheClassesOfEachTimetableModelAreSent()
    {
        Assert.Equal(new[] { "1 Current", "2 Next" }, run.Sent<Timetable>("SetTimetables").Select(t => t.externalID + " " + t.description));
        // Day values follow the same cycle: Tue B is 9 and Wed A is 3. Each model's classes arrive
        // in a call of their own, keyed by timetable ID.
        Assert.Equal(new[] { "1 1 1 7A/Ma 501", "9 2 2 8B/En 502" }, run.Sent<Class>("SetClasses-1").Select(c => c.day + " " + c.timeslotExternalID + " " + c.roomExternalID + " " + c.classname + " " + c.externalID));
        Assert.Equal(new[] { "3 3 2 9C/Sc 601" }, run.Sent<Class>("SetClasses-2").Select(c => c.day + " " + c.timeslotExternalID + " " + c.roomExternalID + " " + c.classname + " " + c.externalID));
    }

    [Fact]
    public void SuspensionsOfTheSameTimeAreGroupedWithTheirChildGroups()
    {
        Suspension suspension = Assert.Single(run.Sent<Suspension>("SetSuspensions"));
        Assert.Equal(Tuesday.AddHours(9), suspension.startdate);
        Assert.Equal(Tuesday.AddHours(12), suspension.enddate);
        Assert.Equal("1 3 Trip, Exam 1", suspension.startTimeslotExternalID + " " + suspension.endTimeslotExternalID + " " + suspension.description + " " + suspension.externalID);
        // Both rules cover Tuesday 9:00 to 12:00, so they merge into one suspension under the
        // first rule's ID. Each element ID is preceded by the group linked to it: 51 for 50 and 61
        // for 60.
        Assert.Equal(new[] { 51, 50, 61, 60 }, suspension.classExternalIDs);
    }

    [Fact]
    public void HolidaysNotYetOverAreSent()
    {
        // The half-term holiday ended 20 days ago, so only Christmas remains.
        Holiday holiday = Assert.Single(run.Sent<Holiday>("SetHolidays"));
        Assert.Equal("1 Christmas " + TestSchool.Today.AddDays(10) + " " + TestSchool.Today.AddDays(20), holiday.externalID + " " + holiday.description + " " + holiday.start + " " + holiday.end);
    }

    [Fact]
    public void CoverAndEachDayOfAClosureAreSentByPeriod()
    {
        Cover cover = Assert.Single(run.Sent<Cover>("SetCover"));
        Assert.Equal(Tuesday + " 2 1 2 7A/Ma 70", cover.date + " " + cover.timeslotExternalID + " " + cover.oldRoomExternalID + " " + cover.newRoomExternalID + " " + cover.classcode + " " + cover.externalID);
        // The closure runs from Monday 10:00 to Wednesday 10:50. That gives periods 2-3 on Monday,
        // all three on Tuesday and 1-2 on Wednesday, one closure per day.
        Assert.Equal(new[] { Monday + " 2-3", Tuesday + " 1-3", Monday.AddDays(2) + " 1-2" },
            run.Sent<RoomClosure>("SetRoomClosures").OrderBy(c => c.date).Select(c => c.date + " " + c.startTimeslotExternalID + "-" + c.endTimeslotExternalID));
        Assert.All(run.Sent<RoomClosure>("SetRoomClosures"), c => Assert.Equal("1 Flood - Burst pipe 80", c.roomExternalID + " " + c.description + " " + c.externalID));
    }

    [Fact]
    public void TheApiIsToldTheSyncFinished()
    {
        // finished.txt must hold exactly one line, so the finish call was made once.
        Assert.Single(run.File("finished.txt").Trim().Split('\n'));
        Assert.EndsWith("Finished testschool\n", run.Output);
        Assert.Equal(0, run.ExitCode);
    }
}
