/*
 * Declares the entry-user-management records the entity model exposes: an add-user result, a user,
 * an access schedule, a weekly access time and a time interval. Each class carries an
 * EntityDataType id of the form "entryUserManagement:Name", and its EntityProperty members become
 * the properties of that type. A user holds a schedule, and the schedule holds an access type, a
 * weekly access time and a time interval.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Definitions {
  /// <summary>
  /// Result of attempting to add a user to the driver's user manager
  /// </summary>
  [EntityDataType(Id = "entryUserManagement" + ":" + "AddUserResult")]
  public class EntryUserManagementAddUserResult {
    /// <summary>
    /// Both values are set once by the constructor and are read-only outside the class.
    /// </summary>
    [EntityProperty] public string                          UserId                      { get; private set; }
    [EntityProperty] public EntryUserManagementErrorCode    ErrorCode                   { get; private set; }
    public EntryUserManagementAddUserResult(string userId, EntryUserManagementErrorCode errorCode) {
      UserId        =    userId;
      ErrorCode     =    errorCode;  
    }
  } 

  /// <summary>
  /// Access Schedule
  /// </summary>
  [EntityDataType(Id = "entryUserManagement" + ":" + "Schedule")]
  public class EntryUserManagementSchedule {
    /// <summary>
    /// All three parts are stored as given; none is checked for null or against AccessType.
    /// </summary>
    [EntityProperty] public EntryUserManagementAccessType       AccessType                { get; private set; }
    [EntityProperty] public EntryUserManagementWeeklyAccessTime WeeklyAccessSchedule      { get; private set; }
    [EntityProperty] public EntryUserManagementTimeInterval     TimeInterval              { get; private set; }
    public EntryUserManagementSchedule (EntryUserManagementAccessType accessType, EntryUserManagementWeeklyAccessTime weeklyAccessSchedule, EntryUserManagementTimeInterval timeInterval)
    {
            AccessType              = accessType;
            WeeklyAccessSchedule    = weeklyAccessSchedule;
            TimeInterval            = timeInterval;         
    } 
  }

  /// <summary>
  /// Access Time Interval
  /// </summary>
  [EntityDataType(Id = "entryUserManagement" + ":" + "TimeInterval")]
  public class EntryUserManagementTimeInterval {
    /// <summary>
    /// Kept as strings with no check on format or order, unlike the weekly schedule, which uses
    /// minute counts.
    /// </summary>
    [EntityProperty] public string                StartTime                               { get; private set; }
    [EntityProperty] public string                StopTime                                { get; private set; }
    public EntryUserManagementTimeInterval (string startTime, string stopTime)
    {
            StartTime = startTime;
            StopTime  = stopTime;
    } 
  }

  /// <summary>
  /// User
  /// </summary>
  [EntityDataType(Id = "entryUserManagement" + ":" + "User")]
  public class EntryUserManagementUser {
    /// <summary>
    /// Unlike the other records, these setters are public, so a user can be edited after
    /// construction.
    /// </summary>
    [EntityProperty] public string                          UserId                          { get; set; }
    [EntityProperty] public string                          Name                            { get; set; }
    [EntityProperty] public bool?                           Enabled                         { get; set; }
    [EntityProperty] public EntryUserManagementSchedule     AccessSchedule                  { get; set; }

    /// <summary>
    /// Not an EntityProperty, so the PIN is not part of the entity data type. It is internal and
    /// the constructor never sets it, so only code in this assembly can give it a value.
    /// </summary>
    internal string pin { get; set; }
    public EntryUserManagementUser(string userId, string name, bool? enabled, EntryUserManagementSchedule accessSchedule) {
      UserId                        = userId;
      Name                          = name;
      Enabled                       = enabled;   
      AccessSchedule                = accessSchedule;  
    } 
  }

  /// <summary>
  /// Access Schedule In Weekdays
  /// </summary>
  [EntityDataType(Id = "entryUserManagement" + ":" + "WeeklyAccessTime")]
  public class EntryUserManagementWeeklyAccessTime {
    /// <summary>
    /// The caller's collection is stored as it is passed in.
    /// </summary>
    [EntityProperty] public System.Collections.Generic.ICollection<DayOfWeek>     ActiveDays            { get; private set; }
    /// <summary>
    /// Minute counts are held as long. Nothing checks that start precedes stop or that either value
    /// fits within one day.
    /// </summary>
    [EntityProperty] public long                                                  StartTimeInMinutes    { get; private set; }
    [EntityProperty] public long                                                  StopTimeInMinutes     { get; private set; }
    public EntryUserManagementWeeklyAccessTime (System.Collections.Generic.ICollection<DayOfWeek> activeDays, long startTimeInMinutes, long stopTimeInMinutes)
    {
            ActiveDays              = activeDays;
            StartTimeInMinutes      = startTimeInMinutes;
            StopTimeInMinutes       = stopTimeInMinutes;
    } 
  }
}

namespace SOLNOTEC.SDK.Definitions {
  public enum EntryUserManagementErrorCode {
    None,
    UserExists,
    InvalidPin,
    PinInUse,
    UserLimitReached,
    Failed
  }

  public enum EntryUserManagementAccessType {
    Always,
    Weekly,
    TimeInterval,
    Never
  }
}
