/*
 * Catches any exception thrown further down the request pipeline, maps it to an HTTP status code
 * and a JSON error body, and logs it. The status code is chosen from the exception's simple type
 * name. Failures the switch recognises are logged as warnings; any other exception is wrapped in
 * an ErrorException, logged as an error with its original exception attached, and given status
 * 500.
 */
namespace belbeDor.Exceptions.Middlewares
{
    using Microsoft.AspNetCore.Http;
    using Microsoft.Extensions.Logging;
    using System.Net;
    using System.Threading.Tasks;
    using System;
    using belbeDor.Exceptions.Exceptions;
    using System.Collections.Generic;

    public class ExceptionMiddleware : IMiddleware
    {
        private readonly ILogger<ExceptionMiddleware> logger;

        public ExceptionMiddleware(ILogger<ExceptionMiddleware> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Wraps the call to the next middleware, so only exceptions thrown after this middleware
        /// in the pipeline reach the handler.
        /// </summary>
        public async Task InvokeAsync(HttpContext context, RequestDelegate next)
        {
            try
            {
                await next(context);
            }
            catch (Exception ex)
            {
                await HandleExceptionAsync(context, ex);
            }
        }

        private Task HandleExceptionAsync(HttpContext context, Exception exception)
        {
            // The BadRequest default is always overwritten, because every switch branch assigns a
            // status.
            var statusCode = HttpStatusCode.BadRequest;
            bool sendTrace = false;
            // Keeps the original exception, because the wrapping branches replace exception and
            // the error log still needs the original stack trace.
            var thrownException = exception;
            // Matches on the type's simple name only. A subclass with a different name falls to
            // default, and a same-named type from any namespace matches.
            switch (exception.GetType().Name)
            {
                case nameof(BadRequestException):
                    statusCode = HttpStatusCode.BadRequest;
                    break;
                case nameof(ConflictException):
                    statusCode = HttpStatusCode.Conflict;
                    break;
                case nameof(NotFoundException):
                    statusCode = HttpStatusCode.NotFound;
                    break;
                case nameof(UnprocessableEntityException):
                    statusCode = HttpStatusCode.UnprocessableEntity;
                    break;
                case nameof(ValidationException):
                    statusCode = HttpStatusCode.BadRequest;
                    break;
                // Matched by string, so no reference to the type that throws this is needed here.
                case "SqlException":
                    statusCode = HttpStatusCode.UnprocessableEntity;
                    // Wraps the original as one ErrorDescription holding status 422, its type name
                    // and its message, so the body written below comes from ErrorException.
                    exception = new ErrorException("HATALI ISTEK", new List<ErrorDescription>() { new ErrorDescription((int)statusCode, exception.GetType().Name, exception.Message) });
                    break;
                case nameof(MapperException):
                    statusCode = HttpStatusCode.UnprocessableEntity;
                    exception = new ErrorException("HATALI ISTEK", new List<ErrorDescription>() { new ErrorDescription((int)statusCode, exception.GetType().Name, exception.Message) });
                    break;
                case "ConverterException":
                    statusCode = HttpStatusCode.UnprocessableEntity;
                    exception = new ErrorException("HATALI ISTEK", new List<ErrorDescription>() { new ErrorDescription((int)statusCode, exception.GetType().Name, exception.Message) });
                    break;
                default:
                    statusCode = HttpStatusCode.InternalServerError;
                    exception = new ErrorException("HATALI ISTEK", new List<ErrorDescription>() { new ErrorDescription((int)statusCode, exception.GetType().Name, exception.Message) });
                    // Only this branch sets sendTrace, which selects the error-level log with the
                    // full exception instead of a warning.
                    sendTrace = true;
                    break;
            }

            context.Response.ContentType = "application/json";
            // Status and content type are set before the body is written at the end.
            context.Response.StatusCode = (int)statusCode;

            if (sendTrace)
            {
                // The user id falls back from the "sub" claim to the name-identifier claim and
                // then to "Anonymous". The name is joined with a space, so if both claims are
                // missing it logs " ".
                logger.LogError(thrownException, "Beklenmeyen Bir Hata Oluştu. {UserId} {CompanyID} {TaxNumber} {Name}",
                    context.User.FindFirst("sub")?.Value ?? context.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "Anonymous",
                    context.User.FindFirst("CompanyID")?.Value,
                    context.User.FindFirst("TaxNumber")?.Value,
                    context.User.FindFirst("Name")?.Value + " " + context.User.FindFirst("Surname")?.Value
                );

            }
            else
            {
                // Logs the exception, possibly the wrapper, as a structured {@result} value
                // together with the request method and path.
                logger.LogWarning("HTTP {Method} {Path} in Error {@result} {UserId} {CompanyID} {TaxNumber} {Name}", context.Request.Method, context.Request.Path, exception,
                     context.User.FindFirst("sub")?.Value ?? context.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "Anonymous",
                    context.User.FindFirst("CompanyID")?.Value,
                    context.User.FindFirst("TaxNumber")?.Value,
                    context.User.FindFirst("Name")?.Value + " " + context.User.FindFirst("Surname")?.Value
                    );
            }

            // Casts to ErrorException for ToJson, which the default and the three other wrapping
            // branches guarantee.
            return context.Response.WriteAsync(((ErrorException)exception).ToJson());
        }
    }
}
