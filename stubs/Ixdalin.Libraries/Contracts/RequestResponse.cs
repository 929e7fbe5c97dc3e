// Stand-in for the maker's contracts library (Ixdalin.MessageBroker.Contracts): the request,
// response, command and fact messages, with the members that the service and its peers read.
using System;
using System.Collections.Generic;
using Ixdalin.MessageBroker.Contracts.Payloads;

namespace Ixdalin.MessageBroker.Contracts.RequestResponse
{
    public interface IErrorResponse
    {
        int ErrorCode { get; }
        string ErrorMessage { get; }
    }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Authorizations
{
    public interface IAuthorizationsRequest { Guid? Id { get; } }
    public interface IAddAuthorizationRequest { OssSoAuthorization Authorization { get; } }
    public interface IUpdateAuthorizationRequest { OssSoAuthorization Authorization { get; } }
    public interface IDeleteAuthorizationRequest { Guid Id { get; } }
    public interface IAuthorizationsResponse { IReadOnlyList<OssSoAuthorization> Authorizations { get; } }
    public interface IAuthorizationModifiedResponse { OssSoAuthorization Authorization { get; } }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.CredentialHolders
{
    public interface ICredentialHolderAuthorizationsRequest
    {
        Guid? Id { get; }
        string CredentialHolderId { get; }
    }

    public interface IAddCredentialHolderAuthorizationsRequest { Payloads.CredentialHolderAuthorization CredentialHolderAuthorization { get; } }
    public interface IUpdateCredentialHolderAuthorizationsRequest { Payloads.CredentialHolderAuthorization CredentialHolderAuthorization { get; } }

    public interface IDeleteCredentialHolderAuthorizationsRequest
    {
        Guid Id { get; }
        string CredentialHolderId { get; }
    }

    public interface IDoorsAndDoorGroupsForAuthorizationsInfoRequest { IReadOnlyList<Guid> AuthorizationIds { get; } }

    public interface ICredentialHolderAuthorizationsResponse
    {
        IReadOnlyList<Payloads.CredentialHolderAuthorization> CredentialHolderAuthorizations { get; }
        IReadOnlyList<AuthorizationInfo> AuthorizationInfos { get; }
    }

    public interface ICredentialHolderAuthorizationsModifiedResponse { Payloads.CredentialHolderAuthorization CredentialHolderAuthorization { get; } }
    public interface IDoorsAndDoorGroupsForAuthorizationsInfoResponse { Payloads.DoorsAndDoorGroupsForAuthorizationsInfo DoorsAndDoorGroupsForAuthorizationsInfo { get; } }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Doors
{
    public interface IDoorsRequest { Guid? Id { get; } }
    public interface IAddDoorRequest { Door Door { get; } }
    public interface IUpdateDoorRequest { Door Door { get; } }
    public interface IDeleteDoorRequest { Guid Id { get; } }
    public interface IDoorsResponse { IReadOnlyList<Door> Doors { get; } }
    public interface IDoorModifiedResponse { Door Door { get; } }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.DoorGroups
{
    public interface IDoorGroupsRequest { Guid? Id { get; } }
    public interface IAddDoorGroupRequest { DoorGroup DoorGroup { get; } }
    public interface IUpdateDoorGroupRequest { DoorGroup DoorGroup { get; } }
    public interface IDeleteDoorGroupRequest { Guid Id { get; } }
    public interface IDoorGroupsResponse { IReadOnlyList<DoorGroup> DoorGroups { get; } }
    public interface IDoorGroupModifiedResponse { DoorGroup DoorGroup { get; } }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Schedules
{
    public interface ISchedulesRequest { Guid? Id { get; } }
    public interface IAddScheduleRequest { Schedule Schedule { get; } }
    public interface IUpdateScheduleRequest { Schedule Schedule { get; } }
    public interface IDeleteScheduleRequest { Guid Id { get; } }
    public interface ISchedulesResponse { IReadOnlyList<Schedule> Schedules { get; } }
    public interface IScheduleModifiedResponse { Schedule Schedule { get; } }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Sites
{
    public interface ISitesRequest { Guid? Id { get; } }
    public interface IAddSiteRequest { Site Site { get; } }
    public interface IUpdateSiteRequest { Site Site { get; } }
    public interface IDeleteSiteRequest { Guid Id { get; } }
    public interface ISitesResponse { IReadOnlyList<Site> Sites { get; } }
    public interface ISiteModifiedResponse { Site Site { get; } }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.Sites
{
    public interface ISitesInfoRequest { Guid? Id { get; } }
    public interface ISitesInfoResponse { SiteInfo SiteInfo { get; } }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Updaters
{
    public interface IGetUpdaterRequest { IList<int> Ids { get; } }
    public interface IAddUpdaterRequest { Updater Updater { get; } }
    public interface IUpdateUpdaterRequest { Updater Updater { get; } }
    public interface IDeleteUpdaterRequest { int Id { get; } }
    public interface IGetUpdaterResponse { IList<Updater> Updaters { get; } }
    public interface IUpdaterModifiedResponse { Updater Updater { get; } }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Import
{
    public interface IImportRequest { byte[] RawXmlContent { get; } }

    public interface IImportResponse
    {
        IReadOnlyList<ImportError> Errors { get; }
        IReadOnlyList<Door> Doors { get; }
        IReadOnlyList<DoorGroup> DoorGroups { get; }
    }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Licenses
{
    public interface IOssSoLicenseRequest { }
    public interface IOssSoLicenseResponse { OssSoLicenseValues LicenseValues { get; } }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.Licenses
{
    /// <summary>
    /// Asks the licence service how many doors the installation may have.
    /// </summary>
    public interface ILicenseRequest { }
    public interface ILicenseResponse { int LicensedDoors { get; } }
}

namespace Ixdalin.MessageBroker.Contracts.RequestResponse.Cards
{
    public interface IOssSoCardsRequest { string CodeData { get; } }

    /// <summary>
    /// Card is null when no card has the requested code data.
    /// </summary>
    public interface IOssSoCardsResponse { OssSoCard Card { get; } }
}

namespace Ixdalin.MessageBroker.Contracts.Commands.Versions
{
    public interface ISendVersionCommand { }
}

namespace Ixdalin.MessageBroker.Contracts.Facts.Versions
{
    public interface IVersionFact
    {
        string Id { get; }
        string Name { get; }
        string Description { get; }
        bool IsApi { get; }
        string Version { get; }
        string ProductVersion { get; }
    }
}
