using System;
using System.Collections.Generic;
using ExtensionMethods;
using PelreRa.RBSTimetableAPI;
using TPLoginProcess;
using Xunit;

// The rules that the jobs rest on, called in the program itself.
public class RulesTests
{
    /// <summary>
    /// The cases cover colon-separated names and space-separated names with a trailing time.
    /// </summary>
    [Theory]
    [InlineData("Mon A:1", "Mon A", "1")]
    [InlineData("1Mon:3", "1Mon", "3")]
    [InlineData("wk2 mon p3 09:00", "wk2 mon", "p3")]
    [InlineData("D1:4", "D1", "4")]
    public void DayAndPeriodAreReadFromTheSimsPeriodName(string simsPeriod, string day, string period)
    {
        Assert.Equal(day, Harness.Call("getSIMSDayName", simsPeriod));
        Assert.Equal(new[] { period }, Harness.Call("getSIMSPeriodID", simsPeriod, false));
    }

    [Fact]
    public void HalfPeriodModeSplitsPeriodsIntoTheirAAndBHalves()
    {
        // With half period mode on, a whole period "1" gives both halves. With true as the second
        // argument, "1a" keeps its half unless forcedNonHalfPeriodMode is also set, which gives
        // back "1".
        Harness.Set("SIMShalfPeriodMode", true);
        try
        {
            Assert.Equal(new[] { "1a", "1b" }, Harness.Call("getSIMSPeriodID", "Mon A:1", false));
            Assert.Equal(new[] { "1a" }, Harness.Call("getSIMSPeriodID", "Mon A:1a", true));
            Harness.Set("forcedNonHalfPeriodMode", true);
            Assert.Equal(new[] { "1" }, Harness.Call("getSIMSPeriodID", "Mon A:1a", true));
        }
        finally
        {
            Harness.Set("SIMShalfPeriodMode", false);
            Harness.Set("forcedNonHalfPeriodMode", false);
        }
    }

    [Fact]
    public void AllChildrenOfACircularGroupAreFound()
    {
        // A cycle 1 → 2 → 3 → 1. Starting from 3, the search ends and returns every member,
        // including 3 itself.
        var groups = new Dictionary<int, List<int>> { { 1, new List<int> { 2 } }, { 2, new List<int> { 3 } }, { 3, new List<int> { 1 } } };
        Assert.Equal(new HashSet<int> { 1, 2, 3 }, new HashSet<int>((List<int>)Harness.Call("GetAllChildren", groups, 3)));
    }

    /// <summary>
    /// A trailing backslash is doubled and a quote gets a backslash. A backslash before a quote is
    /// doubled before the quote is escaped, and null gives an empty string.
    /// </summary>
    [Theory]
    [InlineData(@"C:\SIMS\", @"C:\SIMS\\")]
    [InlineData(@"pass""word", @"pass\""word")]
    [InlineData(@"a\""b", @"a\\\""b")]
    [InlineData(null, "")]
    public void ArgumentsAreEscapedForTheReportTools(string value, string escaped)
    {
        Assert.Equal(escaped, Harness.Call("escapeArgument", value));
    }

    [Theory]
    [InlineData("className", "7A/Ma")]
    [InlineData("classNameInitial", "7A/Ma AB")]
    [InlineData("classNameTeacherName", "7A/Ma Mr A Brown")]
    [InlineData("teacherName", "Mr A Brown")]
    [InlineData("teacherInitials", "AB")]
    public void TheClasscodeFormatNamesTheClass(string format, string classname)
    {
        TestSchool school = new TestSchool();
        school.Save();
        // getTimetable reads through the SIMS login, so the test logs in first and logs out in
        // finally.
        Assert.True(TPLoginHelper.login(TestSchool.User, school.Password, school.Server, TestSchool.Database));
        Harness.Set("classCodeFormat", format);
        try
        {
            // The arguments are the date, a day-name-to-number map with "Mon A" as day 1, null,
            // and a map from the period's event to its day name.
            object[] args = { TestSchool.Today, new Dictionary<string, int> { { "Mon A", 1 } }, null, new Dictionary<int, string> { { TestSchool.PeriodEvent("Mon A", 1), "Mon A" } } };
            Class c = Assert.Single((List<Class>)Harness.Call("getTimetable", args));
            Assert.Equal(classname, c.classname);
        }
        finally
        {
            // Restores the default format so later tests see the usual class names.
            Harness.Set("classCodeFormat", "className");
            TPLoginHelper.SIMSLogout();
        }
    }

    [Fact]
    public void NextWeekDayIsTheFirstDateOnOrAfterTheDateOnThatWeekday()
    {
        DateTime today = DateTime.Today;
        Assert.Equal(today, today.NextWeekDay(today.DayOfWeek));
        // For example, if today is Wednesday (3), then (3 + 6) % 7 = 2 is Tuesday, six days ahead.
        Assert.Equal(today.AddDays(6), today.NextWeekDay((DayOfWeek)(((int)today.DayOfWeek + 6) % 7)));
    }
}
