/*
 * Extension methods that register ExceptionMiddleware as a singleton and add it to the request
 * pipeline. They also register ValidationBehavior as an open-generic MediatR pipeline behavior.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using belbeDor.Exceptions.Behaviors;
using belbeDor.Exceptions.Middlewares;

namespace belbeDor.Exceptions
{
    public static class ServiceRegistration
    {


        public static void AddErrorExceptionMiddleware(this IServiceCollection collection)
        {
            collection.AddSingleton<ExceptionMiddleware>();
        }

        public static void UseErrorExceptionMiddleware(this IApplicationBuilder builder)
        {
            builder.UseMiddleware<ExceptionMiddleware>();
        }

        public static void AddValidationBehavior(this IServiceCollection collection)
        {
            // The open-generic registration lets the container close ValidationBehavior over each
            // request and response pair.
            collection.AddTransient(typeof(MediatR.IPipelineBehavior<,>), typeof(ValidationBehavior<,>));
        }
    }
}
