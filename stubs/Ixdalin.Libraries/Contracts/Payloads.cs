// Stand-in for the maker's contracts library (Ixdalin.MessageBroker.Contracts): the payloads that
// travel on the bus, with the members that the service reads and writes.
using System;
using System.Collections.Generic;

namespace Ixdalin.MessageBroker.Contracts.Payloads
{
    public class OssSoAuthorization
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<AuthorizedDoor> Doors { get; set; } = new List<AuthorizedDoor>();
        public List<AuthorizedDoorGroup> DoorGroups { get; set; } = new List<AuthorizedDoorGroup>();
    }

    public class AuthorizedDoor
    {
        public Guid DoorId { get; set; }
        public Guid? ScheduleId { get; set; }
        public bool IsToggleEnabled { get; set; }
    }

    public class AuthorizedDoorGroup
    {
        public Guid DoorGroupId { get; set; }
        public Guid? ScheduleId { get; set; }
        public bool IsToggleEnabled { get; set; }
    }

    public class AuthorizationInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class CredentialHolderAuthorization
    {
        public Guid Id { get; set; }
        public string CredentialHolderId { get; set; }
        public List<Guid> AuthorizationIds { get; set; } = new List<Guid>();
        public DateTime? ValidFrom { get; set; }
        public DateTime? ValidUntil { get; set; }
        public int CardValidityHours { get; set; }
    }

    public class DoorsAndDoorGroupsForAuthorizationsInfo
    {
        public int NumberOfDoorsAndDoorGroups { get; set; }
        public int MaxNumberOfDoorsAndDoorGroupsPerCard { get; set; }
    }

    public class Door
    {
        public Guid Id { get; set; }
        public ushort OssSoId { get; set; }
        public int SiteId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public TimeSpan DefaultUnlockTime { get; set; }
        public TimeSpan ExtendedUnlockTime { get; set; }
    }

    public class DoorGroup
    {
        public Guid Id { get; set; }
        public ushort OssSoId { get; set; }
        public int SiteId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public List<Guid> DoorIds { get; set; } = new List<Guid>();
    }

    public class Updater
    {
        public int Id { get; set; }
        public string IPAddress { get; set; }
        public int Port { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    public class Schedule
    {
        public Guid Id { get; set; }
        public List<ScheduleWeekModel> WeekModels { get; set; } = new List<ScheduleWeekModel>();
    }

    public class ScheduleWeekModel
    {
        /// <summary>
        /// Bit 0 is Monday, through bit 6 for Sunday.
        /// </summary>
        public int DaysOfWeek { get; set; }
        public List<ScheduleTimePeriod> TimePeriods { get; set; } = new List<ScheduleTimePeriod>();
    }

    public class ScheduleTimePeriod
    {
        public TimeSpan From { get; set; }
        public TimeSpan To { get; set; }
    }

    public enum CardTechnologyType
    {
        NotSet = 0,
        Mifare = 1,
    }

    public class Site
    {
        public Guid Id { get; set; }
        public int SiteId { get; set; }
        public int CardValidityHours { get; set; }
        public CardTechnologyType CardTechnologyType { get; set; }
        public int DataFileSize { get; set; }
        public string ApplicationId { get; set; }
        public string Key { get; set; }
        public int StampLength { get; set; }
        public string Stamp { get; set; }
    }

    public class SiteInfo
    {
        public Guid Id { get; set; }
        public int CardValidityHours { get; set; }
        public bool IsConfigured { get; set; }
    }

    public class ImportError
    {
        public ImportError(string errorType, string details)
        {
            ErrorType = errorType;
            Details = details;
        }

        public string ErrorType { get; }
        public string Details { get; }
    }

    public class OssSoLicenseValues
    {
        public int LicensedDoors { get; set; }
        public int DoorsInUse { get; set; }
    }

    public enum OssSoCardState
    {
        Active = 0,
        Blocked = 1,
        Lost = 2,
        Expired = 3,
    }

    public class OssSoCard
    {
        public string CodeData { get; set; }
        public string CredentialHolderId { get; set; }
        public OssSoCardState CardState { get; set; }
        public bool HasExtendedUnlockTime { get; set; }
    }

    public class UserContext
    {
    }
}
