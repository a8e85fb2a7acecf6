/*
 * Tests the belbeDor.Exceptions error pipeline. Error's builder and AutoThrow pick an exception
 * type from the codes. The error middleware turns exceptions into status codes with a JSON body
 * and logs unexpected ones. The MediatR validation behavior turns FluentValidation failures into a
 * 400. Each middleware test builds a fresh test-server host whose only endpoint is the given
 * delegate, so each response shows what the middleware and the behavior did with what the delegate
 * threw.
 */
using System.Net.Http.Json;
using System.Text.Json;
using belbeDor.Exceptions;
using belbeDor.Exceptions.Codes;
using belbeDor.Exceptions.Exceptions;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace belbeDor.Tests;

public class ExceptionsTests
{
    [Theory]
    [InlineData(ErrorCodes.RecordAlreadyExists, typeof(ConflictException))]
    [InlineData(ErrorCodes.Validation_Error, typeof(UnprocessableEntityException))]
    [InlineData(ErrorCodes.RecordNotFound, typeof(NotFoundException))]
    public void AutoThrow_raises_the_exception_of_the_codes_thousand(ErrorCodes code, Type expected)
    {
        // WithDetail formats "{0} satır" with 3 into "3 satır". The text given to Create becomes
        // the exception's Message.
        var exception = Assert.Throws(expected, () => Error.Create("HATA").WithCode(code).WithDetail("{0} satır", 3).AutoThrow());
        // One code yields exactly one entry in Errors, and that entry carries the code's integer
        // value.
        var error = Assert.Single(((ErrorException)exception).Errors);
        Assert.Equal((int)code, error.Code);
        Assert.Equal("3 satır", error.Detail);
        Assert.Equal("HATA", exception.Message);
    }

    [Fact]
    public void AutoThrow_raises_BadRequest_for_two_errors_and_nothing_without_one()
    {
        // Two codes give BadRequestException, even though RecordNotFound alone would give
        // NotFoundException.
        var exception = Assert.Throws<BadRequestException>(() => Error.Create().WithCode(ErrorCodes.B1).WithCode(ErrorCodes.RecordNotFound).AutoThrow());
        Assert.Equal(2, exception.Errors.Count);
        // With no code, AutoThrow returns without throwing. Any exception here would fail the
        // test.
        Error.Create().AutoThrow();
        // Throw<T> raises the named type whatever the code would have chosen.
        Assert.Throws<NotFoundException>(() => Error.Create().WithCode(ErrorCodes.B1).Throw<NotFoundException>());
    }

    public class Ping : IRequest<string>
    {
        public string Name { get; set; }

        /// <summary>
        /// AddMediatR finds this handler by scanning the test assembly for the Ping type.
        /// </summary>
        public class Handler : IRequestHandler<Ping, string>
        {
            public Task<string> Handle(Ping request, CancellationToken cancellationToken) => Task.FromResult("pong");
        }
    }

    public class PingValidator : AbstractValidator<Ping>
    {
        /// <summary>
        /// An empty or missing Name fails with this message, which the validation test expects back
        /// as the error's Detail.
        /// </summary>
        public PingValidator() => RuleFor(ping => ping.Name).NotEmpty().WithMessage("Ad boş olamaz.");
    }

    /// <summary>The exceptions the service logs.</summary>
    private class LoggedExceptions : List<Exception>, ILoggerProvider, ILogger
    {
        /// <summary>
        /// Every category gets this same object, so one list collects exceptions from all loggers
        /// in the host.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// Only the exception is recorded, so ordinary log calls add null entries. Contains then
        /// still finds a thrown exception by reference.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Add(exception);
        public void Dispose() { }
    }

    /// <summary>
    /// xUnit creates a new test class instance for each test, so each test sees only the exceptions
    /// its own host logged.
    /// </summary>
    private readonly LoggedExceptions logged = new();

    /// <summary>
    /// The host is disposed when this method returns. GetAsync buffers the whole response body by
    /// default, so callers can still read the content afterwards.
    /// </summary>
    private async Task<HttpResponseMessage> Serve(RequestDelegate handler, string path = "/")
    {
        using var host = await new HostBuilder().ConfigureWebHost(web => web.UseTestServer()
            .ConfigureServices(services =>
            {
                // Registering the list as a logger provider routes the host's logging, including
                // the middleware's, into it.
                services.AddSingleton<ILoggerProvider>(logged);
                services.AddErrorExceptionMiddleware();
                services.AddValidationBehavior();
                services.AddMediatR(configuration => configuration.RegisterServicesFromAssemblyContaining<Ping>());
                // The validator is registered by hand, since only MediatR handlers are found by
                // the assembly scan.
                services.AddTransient<IValidator<Ping>, PingValidator>();
            })
            .Configure(app =>
            {
                // The middleware is added before app.Run, so it wraps the handler and sees every
                // exception the handler throws.
                app.UseErrorExceptionMiddleware();
                app.Run(handler);
            })).StartAsync();
        return await host.GetTestClient().GetAsync(path);
    }

    /// <summary>
    /// Pairs each exception with the status the middleware should answer. The ValidationException
    /// is qualified because FluentValidation, which is also imported, has a class of the same name.
    /// InvalidOperationException stands for an exception the middleware has no mapping for, which
    /// is expected to give 500.
    /// </summary>
    public static TheoryData<Exception, int> Thrown => new()
    {
        { new BadRequestException("HATA", null), 400 },
        { new ConflictException("HATA", null), 409 },
        { new NotFoundException("HATA", null), 404 },
        { new UnprocessableEntityException("HATA", null), 422 },
        { new Exceptions.Exceptions.ValidationException(), 400 },
        { new MapperException(), 422 },
        { new InvalidOperationException("HATA"), 500 }
    };

    [Theory]
    [MemberData(nameof(Thrown))]
    public async Task Middleware_answers_each_exception_with_its_status_and_json(Exception exception, int status)
    {
        var response = await Serve(_ => throw exception);

        // Whatever the status, the body must be JSON with a message and an errors array.
        Assert.Equal(status, (int)response.StatusCode);
        Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(body.TryGetProperty("message", out _));
        Assert.Equal(JsonValueKind.Array, body.GetProperty("errors").ValueKind);
    }

    [Fact]
    public async Task Middleware_logs_the_unexpected_exception_that_was_thrown()
    {
        var thrown = new InvalidOperationException("HATA");

        await Serve(_ => throw thrown);

        // The exact instance thrown must appear among the logged exceptions, compared by
        // reference.
        Assert.Contains(thrown, logged);
    }

    [Fact]
    public async Task Validation_behavior_turns_failing_validators_into_a_400_with_the_failures()
    {
        var response = await Serve(async context => await context.Response.WriteAsync(
            await context.RequestServices.GetRequiredService<IMediator>().Send(new Ping { Name = context.Request.Query["name"] })), "/?name=");

        Assert.Equal(400, (int)response.StatusCode);
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("GECERSIZ ISTEK", body.GetProperty("message").GetString());
        var failure = body.GetProperty("errors")[0];
        // Description holds the failing property's name, and Detail holds the validator's message.
        Assert.Equal("Name", failure.GetProperty("Description").GetString());
        Assert.Equal("Ad boş olamaz.", failure.GetProperty("Detail").GetString());
    }
}
