/*
 * Answers schedule query, add, update and delete requests over MassTransit in the same way for
 * each type. Each handler checks the message, calls ISchedulesService with the context's
 * cancellation token, maps the result to the Schedule payload and replies through RespondAsync.
 * Add and update first map the incoming schedule to the domain Schedule aggregate, aliased
 * DomainSchedule, which is the type the service methods take. Query and delete pass only the id.
 * Every handler wraps its work in one try and gives any exception, whatever its type, to
 * SendExceptionAsErrorResponseOrRethrowAsync on the context.
 */
using AutoMapper;
using Ixdalin.MessageBroker.Contracts.Payloads;
using Ixdalin.MessageBroker.Contracts.RequestResponse;
using Ixdalin.MessageBroker.Contracts.RequestResponse.OssSo.Schedules;
using Ixdalin.OSSSO.Application.Services.Schedules;
using Ixdalin.OSSSO.Models;
using MassTransit;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DomainSchedule = Ixdalin.OSSSO.Domain.AggregatesModel.Schedule;

namespace Ixdalin.OSSSO.Consumers
{
    /// <summary>
    /// One instance handles all four message types; MassTransit calls the Consume overload whose
    /// ConsumeContext type matches the message.
    /// </summary>
    public class ScheduleRequestConsumer
        : IConsumer<ISchedulesRequest>,
          IConsumer<IAddScheduleRequest>,
          IConsumer<IUpdateScheduleRequest>,
          IConsumer<IDeleteScheduleRequest>
    {
        private readonly ISchedulesService _schedulesService;
        private readonly IMapper _mapper;
        private readonly ILogger<ScheduleRequestConsumer> _logger;

        public ScheduleRequestConsumer(
            ISchedulesService schedulesService,
            IMapper mapper,
            ILogger<ScheduleRequestConsumer> logger)
        {
            _schedulesService = schedulesService ?? throw new ArgumentNullException(nameof(schedulesService));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task Consume(ConsumeContext<ISchedulesRequest> context)
        {
            var request = context?.Message;

            if (request is null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(ISchedulesRequest));
                return;
            }

            try
            {
                // The query also runs inside try, so a failing query takes the same exception path
                // as the changing requests.
                var schedules = await _schedulesService.QueryAsync(request.Id, context.CancellationToken);
                var payload = _mapper.Map<IEnumerable<Schedule>>(schedules);
                var response = new SchedulesResponse(payload);
                await context.RespondAsync(response);
            }
            catch (Exception e)
            {
                await context.SendExceptionAsErrorResponseOrRethrowAsync(e);
            }
        }

        public async Task Consume(ConsumeContext<IAddScheduleRequest> context)
        {
            var request = context?.Message;

            if (request is null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IAddScheduleRequest));
                return;
            }

            try
            {
                // Mapping happens inside try, so a mapping failure is handled exactly like a
                // service failure.
                var domainScheduleToAdd = _mapper.Map<DomainSchedule>(request.Schedule);
                var modifiedSchedule = await _schedulesService.AddAsync(domainScheduleToAdd, context.CancellationToken);
                var payloadModified = _mapper.Map<Schedule>(modifiedSchedule);
                var response = new ScheduleModifiedResponse(payloadModified);
                await context.RespondAsync(response);
            }
            catch (Exception e)
            {
                await context.SendExceptionAsErrorResponseOrRethrowAsync(e);
            }
        }

        public async Task Consume(ConsumeContext<IUpdateScheduleRequest> context)
        {
            var request = context?.Message;

            if (request is null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IUpdateScheduleRequest));
                return;
            }

            try
            {
                // The reply carries what UpdateAsync returned, mapped back, not the mapped input
                // that was sent in.
                var domainScheduleToUpdate = _mapper.Map<DomainSchedule>(request.Schedule);
                var modifiedSchedule = await _schedulesService.UpdateAsync(domainScheduleToUpdate, context.CancellationToken);
                var payloadModified = _mapper.Map<Schedule>(modifiedSchedule);
                var response = new ScheduleModifiedResponse(payloadModified);
                await context.RespondAsync(response);
            }
            catch (Exception e)
            {
                await context.SendExceptionAsErrorResponseOrRethrowAsync(e);
            }
        }

        public async Task Consume(ConsumeContext<IDeleteScheduleRequest> context)
        {
            var request = context?.Message;

            if (request is null)
            {
                _logger.LogWarning("{RequestType} message is empty", nameof(IDeleteScheduleRequest));
                return;
            }

            try
            {
                // Delete replies with a ScheduleModifiedResponse holding the schedule that
                // DeleteAsync returns.
                var modifiedSchedule = await _schedulesService.DeleteAsync(request.Id, context.CancellationToken);
                var payloadModified = _mapper.Map<Schedule>(modifiedSchedule);
                var response = new ScheduleModifiedResponse(payloadModified);
                await context.RespondAsync(response);
            }
            catch (Exception e)
            {
                await context.SendExceptionAsErrorResponseOrRethrowAsync(e);
            }
        }

        /// <summary>
        /// ToList makes the reply hold a fixed copy of the mapped sequence; a null sequence throws
        /// ArgumentNullException, which the handler's catch passes on like any other exception.
        /// </summary>
        private class SchedulesResponse : ISchedulesResponse
        {
            public SchedulesResponse(IEnumerable<Schedule> schedules)
            {
                Schedules = (schedules ?? throw new ArgumentNullException(nameof(schedules))).ToList();
            }

            public IReadOnlyList<Schedule> Schedules { get; }
        }

        private class ScheduleModifiedResponse : IScheduleModifiedResponse
        {
            public ScheduleModifiedResponse(Schedule schedule)
            {
                // A null mapped schedule throws here, inside the handler's try, and takes the same
                // exception path as a service failure.
                Schedule = schedule ?? throw new ArgumentNullException(nameof(schedule));
            }

            public Schedule Schedule { get; }
        }
    }
}
