/*
 * Turns the raw XML configuration carried by an import request into imported doors and door
 * groups, and replies to the requester. The XML goes first through IConfigurationXmlParser. Only a
 * successful parse result reaches IImportService, so the two steps always run in that order. A
 * failure at either step, or a DomainException, ends the handler with one reply. ImportResponse
 * fills every list, using empty ones where a step gave nothing.
 */
using AutoMapper;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.MessageBroker.Contracts.RequestResponse;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Import;
using Ixdalin.OSSSO.Application.Services.Import;
using Ixdalin.OSSSO.Domain.Exceptions;
using Ixdalin.OSSSO.Models;
using MassTransit;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixdalin.OSSSO.Consumers
{
    public class ImportRequestConsumer : IConsumer<IImportRequest>
    {
        private readonly IConfigurationXmlParser _parser;
        private readonly IImportService _importService;
        private readonly IMapper _mapper;
        /// <summary>
        /// The typed logger passed in is stored as plain ILogger; its category still comes from the
        /// generic type it was created with.
        /// </summary>
        private readonly ILogger _logger;

        public ImportRequestConsumer(
            IConfigurationXmlParser parser,
            IImportService importService,
            IMapper mapper,
            ILogger<ImportRequestConsumer> logger)
        {
            _parser = parser ?? throw new ArgumentNullException(nameof(parser));
            _importService = importService ?? throw new ArgumentNullException(nameof(importService));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        public async Task Consume(ConsumeContext<IImportRequest> context)
        {
            var request = context?.Message;

            if (request is null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IImportRequest));
                return;
            }

            try
            {
                // Parsing must succeed before import is tried, because ImportAsync takes the
                // parsed configuration rather than the XML text.
                var parseResult = await _parser.ParseAsync(request.RawXmlContent, context.CancellationToken);
                if (!parseResult.IsSuccess)
                {
                    _logger.LogDebug("Parsing of XML import was not successful!");
                    var parseErrors = _mapper.Map<IEnumerable<ImportError>>(parseResult.Errors);
                    // On parse failure only the errors are sent; the null doors and groups become
                    // empty lists inside ImportResponse.
                    var response = new ImportResponse(parseErrors, null, null);
                    await context.RespondAsync(response);
                    return;
                }

                var importResult = await _importService.ImportAsync(parseResult.ImportParsedConfiguration, context.CancellationToken);
                if (!importResult.Success)
                {
                    _logger.LogDebug("Importing of parsed configuration was not successful!");
                    // Import errors go into the same Errors list as parse errors, so the requester
                    // sees one reply shape for both kinds of failure.
                    var importErrors = _mapper.Map<IEnumerable<ImportError>>(importResult.Errors);
                    var response = new ImportResponse(importErrors, null, null);
                    await context.RespondAsync(response);
                    return;
                }

                var doors = _mapper.Map<IEnumerable<Door>>(importResult.Doors);
                var doorGroups = _mapper.Map<IEnumerable<DoorGroup>>(importResult.DoorGroups);
                // The success reply passes null errors, which become an empty Errors list, so an
                // empty Errors list marks a successful import.
                await context.RespondAsync(new ImportResponse(null, doors, doorGroups));
            }
            catch (DomainException e)
            {
                // A DomainException from parsing, importing or mapping is answered with
                // ErrorResponse instead of ImportResponse; other exceptions are not caught.
                await context.RespondAsync(new ErrorResponse(e.ErrorCode, e.Message));
            }
        }

        private class ImportResponse : IImportResponse
        {
            public ImportResponse(IEnumerable<ImportError> importErrors, IEnumerable<Door> doors, IEnumerable<DoorGroup> doorGroups)
            {
                // Each null argument becomes an empty list, so Errors, Doors and DoorGroups are
                // never null; the copies are wrapped read-only.
                Errors = (importErrors ?? new List<ImportError>()).ToList().AsReadOnly();
                Doors = (doors ?? new List<Door>()).ToList().AsReadOnly();
                DoorGroups = (doorGroups ?? new List<DoorGroup>()).ToList().AsReadOnly();
            }

            public IReadOnlyList<ImportError> Errors { get; }
            public IReadOnlyList<Door> Doors { get; }

            public IReadOnlyList<DoorGroup> DoorGroups { get; }
        }
    }
}
