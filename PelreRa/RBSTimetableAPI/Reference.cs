// Service reference to the Room Booking System timetable API: the contract, its data contracts and the client.
// The endpoint is configured in App.config (client endpoint "BasicHttpBinding_ITimetable").
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace PelreRa.RBSTimetableAPI
{
    /// <summary>
    /// Each property's name is its element name on the wire, because no DataMember sets a Name.
    /// With no Order set, the serializer writes members in alphabetical order. Renaming a property,
    /// a class or the CLR namespace changes the contract the service expects, since the default
    /// data contract namespace is derived from the CLR namespace.
    /// </summary>
    [DataContract]
    public class Room
    {
        [DataMember] public string name { get; set; }
        [DataMember] public string description { get; set; }
        /// <summary>
        /// The room key is an int. Class.roomExternalID, RoomClosure.roomExternalID and Cover's old
        /// and new room IDs use the same int type.
        /// </summary>
        [DataMember] public int externalID { get; set; }
    }

    [DataContract]
    public class Timeslot
    {
        [DataMember] public string name { get; set; }
        [DataMember] public int number { get; set; }
        /// <summary>
        /// Unlike Room, the timeslot key is a string. It matches the string timeslot ID fields of
        /// Class, Suspension, Cover and RoomClosure.
        /// </summary>
        [DataMember] public string externalID { get; set; }
        /// <summary>
        /// A null list is sent as a nil element, not as an empty one, so the service receives
        /// either null or an empty list.
        /// </summary>
        [DataMember] public List<string> mappedExternalIDs { get; set; }
    }

    [DataContract]
    public class Term
    {
        [DataMember] public string description { get; set; }
        [DataMember] public DateTime start { get; set; }
        [DataMember] public DateTime end { get; set; }
        [DataMember] public int startDay { get; set; }
    }

    [DataContract]
    public class Holiday
    {
        [DataMember] public string description { get; set; }
        [DataMember] public DateTime start { get; set; }
        [DataMember] public DateTime end { get; set; }
        [DataMember] public int externalID { get; set; }
    }

    [DataContract]
    public class Timetable
    {
        [DataMember] public int externalID { get; set; }
        [DataMember] public string description { get; set; }
        [DataMember] public DateTime start { get; set; }
        /// <summary>
        /// Unlike Term and Holiday, end is nullable, and a null end is sent as a nil element.
        /// </summary>
        [DataMember] public DateTime? end { get; set; }
    }

    [DataContract]
    public class Class
    {
        [DataMember] public int day { get; set; }
        [DataMember] public string timeslotExternalID { get; set; }
        [DataMember] public int roomExternalID { get; set; }
        [DataMember] public string classname { get; set; }
        [DataMember] public int externalID { get; set; }
        /// <summary>
        /// TimeSpan values are written as xs:duration text; for example, 9 hours 15 minutes becomes
        /// PT9H15M. A null value is sent as nil.
        /// </summary>
        [DataMember] public TimeSpan? startTime { get; set; }
        [DataMember] public TimeSpan? endTime { get; set; }
    }

    [DataContract]
    public class Suspension
    {
        [DataMember] public DateTime startdate { get; set; }
        [DataMember] public DateTime enddate { get; set; }
        [DataMember] public string startTimeslotExternalID { get; set; }
        [DataMember] public string endTimeslotExternalID { get; set; }
        [DataMember] public int externalID { get; set; }
        [DataMember] public string description { get; set; }
        /// <summary>
        /// Holds int IDs, the same type as Class.externalID.
        /// </summary>
        [DataMember] public List<int> classExternalIDs { get; set; }
    }

    [DataContract]
    public class Cover
    {
        [DataMember] public int oldRoomExternalID { get; set; }
        [DataMember] public int newRoomExternalID { get; set; }
        [DataMember] public DateTime date { get; set; }
        [DataMember] public TimeSpan? startTime { get; set; }
        [DataMember] public TimeSpan? endTime { get; set; }
        /// <summary>
        /// Being int?, an unset day number is sent as nil rather than as 0.
        /// </summary>
        [DataMember] public int? rbsDayNum { get; set; }
        [DataMember] public string timeslotExternalID { get; set; }
        [DataMember] public string classcode { get; set; }
        [DataMember] public int externalID { get; set; }
    }

    [DataContract]
    public class RoomClosure
    {
        [DataMember] public DateTime date { get; set; }
        [DataMember] public int roomExternalID { get; set; }
        [DataMember] public TimeSpan? startTime { get; set; }
        [DataMember] public TimeSpan? endTime { get; set; }
        [DataMember] public int? rbsDayNum { get; set; }
        [DataMember] public string startTimeslotExternalID { get; set; }
        [DataMember] public string endTimeslotExternalID { get; set; }
        [DataMember] public string description { get; set; }
        [DataMember] public int externalID { get; set; }
    }

    /// <summary>
    /// The client endpoint's contract attribute in App.config must match this ConfigurationName,
    /// not the CLR name PelreRa.RBSTimetableAPI.ITimetable. Otherwise ClientBase finds no endpoint
    /// for the contract.
    /// </summary>
    [ServiceContract(ConfigurationName = "RBSTimetableAPI.ITimetable")]
    public interface ITimetable
    {
        /// <summary>
        /// No operation sets Name or IsOneWay. So each wire operation name equals the method name,
        /// case included, and even the void operations wait for the service's reply.
        /// </summary>
        [OperationContract] string testWaitSeconds(int seconds);
        [OperationContract] Dictionary<string, string> GetSettings();
        [OperationContract] string SetRooms(List<Room> rooms);
        [OperationContract] string SetTimetableType(int numDays, bool includesWeekend);
        [OperationContract] string SetTimeslots(List<Timeslot> timeslots);
        [OperationContract] string SetTerms(List<Term> terms);
        [OperationContract] string SetTimetables(List<Timetable> timetables);
        [OperationContract] string SetClasses(int timetableExternalID, List<Class> classes);
        [OperationContract] string SetHolidays(List<Holiday> holidays);
        [OperationContract] string SetSuspensions(List<Suspension> suspensions);
        [OperationContract] string SetCover(List<Cover> covers);
        [OperationContract] string SetRoomClosures(List<RoomClosure> closures);
        [OperationContract] void sendMessage(string message);
        [OperationContract] void finished();
        [OperationContract] void setClientVersion(string version);
        [OperationContract] string getLatestVersion();
        [OperationContract] string getConfigAppLatestVersion();
        [OperationContract] DateTime getReportLatestModifiedTime();
    }

    /// <summary>
    /// Every method forwards to Channel, which ClientBase creates on first use and opens
    /// automatically. Each call blocks until the reply arrives or the binding's send timeout
    /// elapses. The instance owns the channel: Close it when done, or Abort it after a
    /// communication failure, because Close on a faulted client throws.
    /// </summary>
    public class TimetableClient : ClientBase<ITimetable>, ITimetable
    {
        /// <summary>
        /// The parameterless base constructor looks up the endpoint in configuration by the
        /// contract's ConfigurationName. It throws InvalidOperationException if no endpoint, or
        /// more than one, is configured for that contract.
        /// </summary>
        public TimetableClient() { }

        public string testWaitSeconds(int seconds) { return Channel.testWaitSeconds(seconds); }
        public Dictionary<string, string> GetSettings() { return Channel.GetSettings(); }
        public string SetRooms(List<Room> rooms) { return Channel.SetRooms(rooms); }
        public string SetTimetableType(int numDays, bool includesWeekend) { return Channel.SetTimetableType(numDays, includesWeekend); }
        public string SetTimeslots(List<Timeslot> timeslots) { return Channel.SetTimeslots(timeslots); }
        public string SetTerms(List<Term> terms) { return Channel.SetTerms(terms); }
        public string SetTimetables(List<Timetable> timetables) { return Channel.SetTimetables(timetables); }
        /// <summary>
        /// Unlike the other Set calls, this one sends a key beside its list: timetableExternalID,
        /// which has the int type of Timetable.externalID.
        /// </summary>
        public string SetClasses(int timetableExternalID, List<Class> classes) { return Channel.SetClasses(timetableExternalID, classes); }
        public string SetHolidays(List<Holiday> holidays) { return Channel.SetHolidays(holidays); }
        public string SetSuspensions(List<Suspension> suspensions) { return Channel.SetSuspensions(suspensions); }
        public string SetCover(List<Cover> covers) { return Channel.SetCover(covers); }
        public string SetRoomClosures(List<RoomClosure> closures) { return Channel.SetRoomClosures(closures); }
        public void sendMessage(string message) { Channel.sendMessage(message); }
        public void finished() { Channel.finished(); }
        public void setClientVersion(string version) { Channel.setClientVersion(version); }
        public string getLatestVersion() { return Channel.getLatestVersion(); }
        public string getConfigAppLatestVersion() { return Channel.getConfigAppLatestVersion(); }
        public DateTime getReportLatestModifiedTime() { return Channel.getReportLatestModifiedTime(); }
    }
}
