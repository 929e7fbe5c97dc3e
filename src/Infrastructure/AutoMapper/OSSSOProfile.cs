/*
 * AutoMapper profile that converts between domain aggregates and message-broker payloads, plus
 * import-error, licence and card models. Most pairs get a ReverseMap so one declaration serves
 * both directions. Custom members flatten nested domain objects into flat payload fields and
 * rebuild them on the way back; other members are matched by name.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using AutoMapper;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.OSSSO.Domain.AggregatesModel;
using Ixdalin.OSSSO.Models.Import;
using ImportError = Ixdalin.OSSSO.Models.Import.ImportError;
using Payloads = Ixdalin.MessageBroker.Contracts.Payloads;


namespace Ixdalin.OSSSO.Infrastructure.AutoMapper
{
    [ExcludeFromCodeCoverage]
    // ReSharper disable once InconsistentNaming
    internal class OssSoProfile : Profile
    {
        public OssSoProfile()
        {
            // Two maps from the same Authorization source exist, to OssSoAuthorization and to
            // AuthorizationInfo, so callers choose the target type explicitly.
            CreateMap<Domain.AggregatesModel.Authorization, OssSoAuthorization>()
                .ReverseMap();

            CreateMap<Domain.AggregatesModel.AuthorizedDoor, Payloads.AuthorizedDoor>()
                .ReverseMap();

            CreateMap<Domain.AggregatesModel.AuthorizedDoorGroup, Payloads.AuthorizedDoorGroup>()
                .ReverseMap();

            // Forward, the assignment entities collapse to their AuthorizationId list. In reverse,
            // each id becomes a new AuthorizationAssignment tagged with the payload's Id. For
            // example, Id 7 with ids [1, 2] yields the pairs (7,1) and (7,2).
            CreateMap<Domain.AggregatesModel.CredentialHolderAuthorization, Payloads.CredentialHolderAuthorization>()
                .ForMember(d => d.AuthorizationIds, opt => opt.MapFrom((s, d) => s.AuthorizationAssignments.Select(a => a.AuthorizationId)))
                .ReverseMap()
                .ForMember(d => d.AuthorizationAssignments, opt => opt.MapFrom((s, d) => s.AuthorizationIds.Select(id => new AuthorizationAssignment() { CredentialHolderAuthorizationId = s.Id, AuthorizationId = id })));

            CreateMap<Domain.AggregatesModel.DoorsAndDoorGroupsForAuthorizationsInfo, Payloads.DoorsAndDoorGroupsForAuthorizationsInfo>()
                .ReverseMap();

            CreateMap<Domain.AggregatesModel.Authorization, AuthorizationInfo>()
                .ReverseMap();

            // One-way only: the payload's SiteId is the site's OssSoId, not its database key.
            CreateMap<Domain.AggregatesModel.Door, Payloads.Door>()
                .ForMember(dest => dest.SiteId, opt => opt.MapFrom(src => src.Site.OssSoId));

            // One-way, like Door; DoorIds is taken from the join rows in DoorGroupDoors.
            CreateMap<Domain.AggregatesModel.DoorGroup, Payloads.DoorGroup>()
                .ForMember(dest => dest.SiteId, opt => opt.MapFrom(src => src.Site.OssSoId))
                .ForMember(dest => dest.DoorIds, opt => opt.MapFrom(src => src.DoorGroupDoors.Select(ddg => ddg.DoorId)));

            // IPAddress.Parse throws FormatException on a malformed address string, so a bad
            // payload fails the whole map. The ignored members are left to be set by other code.
            CreateMap<Payloads.Updater, Domain.AggregatesModel.Updater>()
                .ForMember(dest => dest.IPAddress, opt => opt.MapFrom(src => System.Net.IPAddress.Parse(src.IPAddress)))
                .ForMember(dest => dest.DomainEvents, opt => opt.Ignore())
                .ForMember(dest => dest.IsInitialized, opt => opt.Ignore())
                .ForMember(dest => dest.SecureChannelKey, opt => opt.Ignore())
                .ReverseMap();

            CreateMap<Payloads.Schedule, Domain.AggregatesModel.Schedule>()
                .ReverseMap();

            CreateMap<Payloads.ScheduleWeekModel, Domain.AggregatesModel.ScheduleWeekModel>()
                .ReverseMap();

            CreateMap<Payloads.ScheduleTimePeriod, Domain.AggregatesModel.ScheduleTimePeriod>()
                .ReverseMap();

            // The six card-technology fields are flattened onto the payload. In reverse, a
            // CardTechnologyDetails is rebuilt through its constructor. The enum cast converts by
            // numeric value, so both CardTechnologyType enums must keep the same numbers.
            CreateMap<Domain.AggregatesModel.Site, Payloads.Site>()
                .ForMember(dest => dest.SiteId, opt => opt.MapFrom(src => src.OssSoId))
                .ForMember(dest => dest.CardTechnologyType, opt => opt.MapFrom(src => src.CardTechnologyDetails.Type))
                .ForMember(dest => dest.DataFileSize, opt => opt.MapFrom(src => src.CardTechnologyDetails.DataFileSize))
                .ForMember(dest => dest.ApplicationId, opt => opt.MapFrom(src => src.CardTechnologyDetails.ApplicationId))
                .ForMember(dest => dest.Key, opt => opt.MapFrom(src => src.CardTechnologyDetails.Key))
                .ForMember(dest => dest.StampLength, opt => opt.MapFrom(src => src.CardTechnologyDetails.StampLength))
                .ForMember(dest => dest.Stamp, opt => opt.MapFrom(src => src.CardTechnologyDetails.Stamp))
                .ReverseMap()
                .ForMember(x => x.CardTechnologyDetails, x => x.MapFrom(src => new CardTechnologyDetails((Domain.AggregatesModel.CardTechnologyType)src.CardTechnologyType, src.DataFileSize, src.ApplicationId, src.Key, src.StampLength, src.Stamp)));

            // The payload is built through its constructor, with ErrorType passed as its enum name
            // string.
            CreateMap<ImportError, MessageBroker.Contracts.Payloads.ImportError>()
                .ConstructUsing(src => new MessageBroker.Contracts.Payloads.ImportError(src.ErrorType.ToString(), src.Details));

            // The licence and card maps are one-way, with no ReverseMap.
            CreateMap<Domain.Services.Licenses.LicenseValues, OssSoLicenseValues>();
            CreateMap<MessageBroker.Contracts.Payloads.OssSoCard, Domain.Services.Cards.Card>();

        }
    }
}
