/*
 * Registers MediatR, this assembly's request and notification handlers and FluentValidation
 * validators, a ServiceFactory MediatR uses to resolve components, and two pipeline behaviors
 * applied to every request.
 */
using Autofac;
using Ixdalin.OSSSO.Application.Behaviors;
using FluentValidation;
using MediatR;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Ixdalin.OSSSO.Infrastructure.AutofacModules
{
    [ExcludeFromCodeCoverage]
    internal class MediatorModule : Autofac.Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            //mediator itself
            builder
                .RegisterAssemblyTypes(typeof(IMediator).GetTypeInfo().Assembly)
                .AsImplementedInterfaces();

            //request & notification handlers
            builder.RegisterAssemblyTypes(ThisAssembly).AsClosedTypesOf(typeof(IRequestHandler<,>));
            builder.RegisterAssemblyTypes(ThisAssembly).AsClosedTypesOf(typeof(INotificationHandler<>));

            //fluent validators
            builder
                .RegisterAssemblyTypes(ThisAssembly)
                .Where(t => t.IsClosedTypeOf(typeof(IValidator<>)))
                .AsImplementedInterfaces();

            //container resolver
            builder.Register<ServiceFactory>(context =>
            {
                // The context passed into a registration delegate is only valid during that call.
                // The lambda resolves IComponentContext to get one it can keep using when MediatR
                // calls the factory later.
                var c = context.Resolve<IComponentContext>();
                return t =>
                {
                    // TryResolve yields null for a type that is not registered, instead of
                    // throwing.
                    c.TryResolve(t, out var instance);
                    return instance;
                };
            });

            // As open generics, both behaviors close over each request and response type and wrap
            // every handler.
            builder.RegisterGeneric(typeof(LoggingBehavior<,>)).As(typeof(IPipelineBehavior<,>));
            builder.RegisterGeneric(typeof(ValidatorBehavior<,>)).As(typeof(IPipelineBehavior<,>));
        }
    }
}
