using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PelreRa.RBSTimetableAPI;
using Xunit;

// Syncs that the school's data or the remote settings change.
public class SyncRunTests
{
    /// <summary>
    /// Tuesday is the day after TestSchool's Monday. Many of the school's events and closures fall
    /// on these two days.
    /// </summary>
    static readonly DateTime Monday = TestSchool.Monday, Tuesday = Monday.AddDays(1);

    [Fact]
    public void AWrongSimsPasswordStopsTheSync()
    {
        // The login fails, so the sync stops before its first Set call.
        SyncRun run = Harness.Run(new TestSchool { Password = "wrong" });
        Assert.Contains("Could not login to SIMS with the username and password provided.", run.Output);
        Assert.Equal(1, run.ExitCode);
        Assert.False(run.Sent("SetRooms"));
    }

    [Fact]
    public void WithoutRoomsTheSyncStopsWithThePermissionsMessage()
    {
        TestSchool school = new TestSchool();
        // Removing every Room stops the sync before it sends the timeslots.
        school.Data.Elements("Room").Remove();
        SyncRun run = Harness.Run(school);
        Assert.Contains("Please check the SIMS user account has 'Third Party Reporter' permissions.", run.Output);
        Assert.Equal(1, run.ExitCode);
        Assert.False(run.Sent("SetTimeslots"));
    }

    [Fact]
    public void HalfPeriodModeSendsTheAAndBHalvesOfEachPeriod()
    {
        SyncRun run = Harness.Run(new TestSchool(halfPeriodMode: true), "Run SIMS Client=true");
        Assert.Contains("Half Period Mode (Cover Settings) - Yes", run.Output);
        // Three periods become six timeslots, each split into its A and B halves.
        Assert.Equal(new[] { "Period 1a", "Period 1b", "Period 2a", "Period 2b", "Period 3a", "Period 3b" }, run.Sent<Timeslot>("SetTimeslots").Select(t => t.name));
    }

    [Fact]
    public void ASaturdayAfterFridayLeavesSundayOutOfTheDayOrderAndAPeriodWithoutADayIsLoggedWhileDebugging()
    {
        TestSchool school = new TestSchool();
        // Day events (EventTypeID 1) after the fifth move up one place, so a Saturday can take
        // DisplayOrder 6 straight after Friday.
        foreach (XElement day in school.Data.Elements("Event").Where(e => (int)e.Element("EventTypeID") == 1 && (int)e.Element("DisplayOrder") > 5).ToList())
        {
            day.SetElementValue("DisplayOrder", (int)day.Element("DisplayOrder") + 1);
        }
        school.Add("Event", "EventId", 11, "EventTypeID", 1, "Description", "Sat A", "DisplayOrder", 6);
        school.Add("EventInstance", "EventInstanceId", 1, "EventId", 11, "Start", Monday.AddDays(5));
        // a period on the Sunday, which has no timetable day
        school.Add("Event", "EventId", 99, "EventTypeID", 2, "Description", "Sun A:1", "DefaultStartTime", "9:00:00", "DefaultEndTime", "9:50:00");
        // Tag marks the instance as a period, dated on the Sunday with no day event.
        school.Add("EventInstance", "EventInstanceId", 2, "EventId", 99, "Start", Monday.AddDays(6).AddHours(9), "End", Monday.AddDays(6).AddHours(9).AddMinutes(50), "Tag", 1);
        SyncRun run = Harness.Run(school, "Run SIMS Client=true\nDebug Periods=true");
        // Terms from Friday to the following Monday get start days 5, 6 and 8. No term starts on
        // the Sunday.
        Assert.Equal(new[] { 5, 6, 8 }, run.Sent<Term>("SetTerms").Where(t => t.start >= Monday.AddDays(4) && t.start <= Monday.AddDays(7)).Select(t => t.startDay));
        Assert.Contains("dayName from periodID: unknown", run.Log);
        // The Sunday period adds no timeslot; the school's three periods stay three.
        Assert.Equal(3, run.Sent<Timeslot>("SetTimeslots").Count);
    }

    [Fact]
    public void TimetableModelsAreSentWhenChangedOrForced()
    {
        TestSchool school = new TestSchool();
        SyncRun changed = Harness.Run(school, "Run SIMS Client=true");
        // With fresh models, both timetables and the classes of each are sent.
        Assert.Equal(2, changed.Sent<Timetable>("SetTimetables").Count);
        Assert.True(changed.Sent("SetClasses-1") && changed.Sent("SetClasses-2"));

        SyncRun unchanged = Harness.Run("Run SIMS Client=true", "", false, new[] { Harness.System(school) });
        // With the first run's models kept and unchanged, no models are sent and classes go only
        // for timetable 1.
        Assert.False(unchanged.Sent("SetTimetables"));
        Assert.True(unchanged.Sent("SetClasses-1"));
        Assert.False(unchanged.Sent("SetClasses-2"));

        // Force Timetable Sync sends the models again even though nothing changed.
        SyncRun forced = Harness.Run("Run SIMS Client=true\nForce Timetable Sync=true", "", false, new[] { Harness.System(school) });
        Assert.Equal(2, forced.Sent<Timetable>("SetTimetables").Count);
        Assert.True(forced.Sent("SetClasses-2"));
    }

    [Fact]
    public void TimetableModelsThatFailToSendAreSentByTheNextSync()
    {
        TestSchool school = new TestSchool();
        school.Save();
        string unwritable = Path.Combine(Api.Folder, "SetTimetables.xml");
        try
        {
            SyncRun failed = Harness.Run("Run SIMS Client=true", "", true, new[] { Harness.System(school) }, prepare: () => Directory.CreateDirectory(unwritable));
            Assert.Contains("Error sending timetable models", failed.Output);
            Assert.Equal(1, failed.ExitCode);
        }
        finally
        {
            // Removed in finally, so later runs can write the file again.
            Directory.Delete(unwritable);
        }
        // The next run keeps the stored models, yet it still sends both. The failed send did not
        // count them as sent.
        SyncRun next = Harness.Run("Run SIMS Client=true", "", false, new[] { Harness.System(school) });
        Assert.Equal(2, next.Sent<Timetable>("SetTimetables").Count);
    }

    [Fact]
    public void MultipleTimetablesSendClassesSuspensionsCoverAndClosuresByTime()
    {
        TestSchool school = new TestSchool();
        // a suspension outside the periods, logged while debugging
        school.Add("SuspensionRule", "RuleID", 3, "RuleType", "SUS", "ElementID", 50, "ElementDescription", "Assembly", "FromDate", Tuesday.AddHours(13), "ToDate", Tuesday.AddHours(14));
        // Multiple Timetables sends no SetTimeslots. Classes, cover and closures then carry their
        // own times.
        SyncRun run = Harness.Run(school, Harness.Full + "\nMultiple Timetables=true\nDebug Suspension Rules=true");
        Assert.False(run.Sent("SetTimeslots"));
        Assert.Equal(new[] { "Trip, Exam", "Assembly" }, run.Sent<Suspension>("SetSuspensions").Select(s => s.description));
        Assert.Equal(new[] { "1 09:00:00-09:50:00", "9 10:00:00-10:50:00" }, run.Sent<Class>("SetClasses-1").Select(c => c.day + " " + c.startTime + "-" + c.endTime));
        Cover cover = Assert.Single(run.Sent<Cover>("SetCover"));
        Assert.Equal(Tuesday + " 2 10:00:00-10:50:00", cover.date + " " + cover.rbsDayNum + " " + cover.startTime + "-" + cover.endTime);
        // A closure over three days is split per day. The first day runs to 23:59:59, a middle day
        // covers the whole day, and the last day starts at 00:00:00.
        Assert.Equal(new[] { Monday + " 1 10:00:00-23:59:59", Tuesday + " 2 00:00:00-23:59:59", Monday.AddDays(2) + " 3 00:00:00-10:50:00" },
            run.Sent<RoomClosure>("SetRoomClosures").OrderBy(c => c.date).Select(c => c.date + " " + c.rbsDayNum + " " + c.startTime + "-" + c.endTime));
    }

    [Fact]
    public void AClosureOverSeveralDaysIsSentForEachSegmentOfTheTimetable()
    {
        TestSchool school = new TestSchool();
        // periods 1 and 2 are one segment, period 3 another
        foreach (XElement period in school.Data.Elements("EventInstance").Where(i => i.Element("Tag") != null))
        {
            period.Add(new XElement("segment_id", ((DateTime)period.Element("Start")).Hour == 11 ? 2 : 1));
        }
        // This closure runs from Monday 11:00 to Tuesday 9:50, so it gives Monday period 3 and
        // Tuesday period 1, one entry per segment.
        school.Add("Closure", "absence_closure_id", 81, "resource_id", 2, "start_date", Monday.AddHours(11), "end_date", Tuesday.AddHours(9).AddMinutes(50), "IsAbsent", false, "Description", "Leak");
        SyncRun run = Harness.Run(school, Harness.Full, "/coveronly");
        Assert.Equal(new[] { "80 Monday 2-2", "80 Monday 3-3", "80 Tuesday 1-2", "80 Tuesday 3-3", "80 Wednesday 1-2", "81 Monday 3-3", "81 Tuesday 1-1" },
            run.Sent<RoomClosure>("SetRoomClosures").Select(c => c.externalID + " " + c.date.DayOfWeek + " " + c.startTimeslotExternalID + "-" + c.endTimeslotExternalID).OrderBy(c => c));
    }

    [Fact]
    public void ACoverDayThatFailsToLoadSendsNoCoverAndFailsTheSync()
    {
        TestSchool school = new TestSchool();
        // a closure that the database cannot read makes Tuesday's timetable changes fail to load
        school.Add("Closure", "absence_closure_id", "unreadable", "resource_id", 2, "start_date", Tuesday.AddHours(9), "end_date", Tuesday.AddHours(10), "IsAbsent", false, "Description", "Leak");
        SyncRun run = Harness.Run(school, Harness.Full, "/coveronly");
        Assert.Contains("Cover/closure data will not be synced and this sync will be marked as failed.", run.Output);
        Assert.Equal(1, run.ExitCode);
        Assert.False(run.Sent("SetCover") || run.Sent("SetRoomClosures"));
    }

    [Fact]
    public void CoverOnlyRunsOnlySuspensionsAndCover()
    {
        SyncRun run = Harness.Run(new TestSchool(), Harness.Full, "/coveronly");
        Assert.True(run.Sent("SetSuspensions") && run.Sent("SetCover") && run.Sent("SetRoomClosures"));
        // run.Sent is passed as a predicate, so no listed operation may have been sent.
        Assert.DoesNotContain(new[] { "SetRooms", "SetTimeslots", "SetTerms", "SetTimetables", "SetClasses-1", "SetHolidays" }, run.Sent);
    }

    [Fact]
    public void ARemotelyDisabledClientSendsNothing()
    {
        SyncRun run = Harness.Run(new TestSchool(), "Run Cover=true");
        Assert.Contains("SIMS Client is remotely disabled from running", run.Output);
        Assert.False(run.Sent("SetRooms") || run.Sent("SetCover"));
        Assert.NotEmpty(run.File("finished.txt"));
    }

    [Fact]
    public void RemotelyDisabledCoverIsNotSent()
    {
        SyncRun run = Harness.Run(new TestSchool(), "Run SIMS Client=true");
        Assert.Contains("Cover is remotely disabled from running", run.Output);
        Assert.True(run.Sent("SetRooms"));
        Assert.False(run.Sent("SetCover"));
    }

    [Fact]
    public void CoverIsSentForTheCoverDaysAhead()
    {
        TestSchool school = new TestSchool();
        school.AddCover(71, Tuesday.AddDays(7).AddHours(10));
        // The setting is the days from Today to Tuesday plus one. For example, if Tuesday is one
        // day after Today, it is 2, so cover 70 on Tuesday is inside the window and cover 71 a
        // week later is not.
        SyncRun run = Harness.Run(school, Harness.Full + "\nCover Days Ahead=" + ((Tuesday - TestSchool.Today).Days + 1));
        Assert.Equal(70, Assert.Single(run.Sent<Cover>("SetCover")).externalID);
    }

    [Fact]
    public void TheTestTimeoutSysnameTriesCallsOf110To390Seconds()
    {
        TestSchool school = new TestSchool();
        school.Save();
        // The child is given 300 seconds, since the calls under the testTimeout sysname include
        // one of 390 seconds that fails.
        SyncRun run = Harness.Run("", "", true, new[] { Harness.System(school, "testTimeout") }, timeoutSeconds: 300);
        Assert.StartsWith("Trying call for 110 seconds: ", run.Output.Split('\n').First(l => l.StartsWith("Trying call")));
        // The 390-second call is made on a second attempt and fails, but the run still finishes.
        Assert.Contains("Trying call for 390 seconds (attempt 2): Error making call for 390 seconds:", run.Output);
        Assert.Contains("Error making call for 390 seconds:", run.Log);
        Assert.Contains("Finished testTimeout", run.Output);
    }
}
