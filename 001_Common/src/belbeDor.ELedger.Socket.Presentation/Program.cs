/*
 * Minimal API host that exposes card and ledger operations over HTTP. Each route builds a MediatR
 * request, from the JSON body, the form, or a new empty object, and sends it. The handler's result
 * comes back as 200 OK. CardService is a singleton, so its selected slot, session and test
 * certificate are one state shared by every request. The ErpDatabase setting decides which
 * IDBContext the repository uses when it opens connections.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using belbeDor.ELedger.Socket.Card.Command.Clear;
using belbeDor.ELedger.Socket.Card.Queries.GetCertificate;
using belbeDor.ELedger.Socket.Card.Queries.GetSlots;
using belbeDor.ELedger.Socket.Card.Queries.Sign;
using belbeDor.ELedger.Socket.Common.Handler.Ledger.Queries.FindError;
using belbeDor.ELedger.Socket.Common.Handler.Ledger.Queries.GetLedger;
using belbeDor.ELedger.Socket.Common.Handler.Ledger.Queries.LucaExcelConvert;
using belbeDor.ELedger.Socket.Common.Interfaces;
using belbeDor.ELedger.Socket.Common.Repositories;
using belbeDor.ELedger.Socket.Common.Shared;
using belbeDor.ELedger.Socket.Presentation.Services;
using belbeDor.Exceptions;

var builder = WebApplication.CreateBuilder(args);

// Handlers are found by scanning the assembly that holds CardService.
builder.Services.AddMediatR(configuration => configuration.RegisterServicesFromAssemblyContaining<CardService>());
builder.Services.AddValidationBehavior();
builder.Services.AddErrorExceptionMiddleware();
builder.Services.AddSingleton<ICardService, CardService>();
// Any value other than exactly "Sqlite", including a missing setting, selects DBContext.
if (builder.Configuration["ErpDatabase"] == "Sqlite")
	builder.Services.AddSingleton<IDBContext, SqliteDBContext>();
else
	builder.Services.AddSingleton<IDBContext, DBContext>();
// Registered both as itself and under ILedgerRepository, so either type can be injected.
builder.Services.AddScoped<LedgerRepostiory>();
builder.Services.AddScoped<ILedgerRepository, LedgerRepostiory>();

var app = builder.Build();

app.UseErrorExceptionMiddleware();

app.MapGet("/api/Card/GetSlots", (IMediator mediator) => Send(mediator, new GetSlotsQuery()));
app.MapPost("/api/Card/GetCertificate", (IMediator mediator, GetCertificateQuery query) => Send(mediator, query));
app.MapPost("/api/Card/Sign", (IMediator mediator, SignQuery query) => Send(mediator, query));
app.MapPost("/api/Card/Clear", (IMediator mediator) => Send(mediator, new ClearCommand()));
app.MapPost("/api/Ledger/GetLedger", (IMediator mediator, GetLedgerQuery query) => Send(mediator, query));
// The query binds from form fields and files rather than a JSON body.
app.MapPost("/api/Ledger/LucaExcelConvert", (IMediator mediator, [FromForm] LucaExcelConvertQuery query) => Send(mediator, query)).DisableAntiforgery();
app.MapPost("/api/Ledger/FindError", (IMediator mediator, FindErrorQuery query) => Send(mediator, query));

app.Run();

// Wraps whatever the handler returns in a 200 OK result.
static async Task<IResult> Send<T>(IMediator mediator, IRequest<T> request) => Results.Ok(await mediator.Send(request));
