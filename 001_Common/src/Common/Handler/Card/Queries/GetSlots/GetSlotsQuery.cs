/*
 * Answers a MediatR request for the list of card slots. The handler nested inside the empty query
 * type asks the card service for its slots. When configuration names the Development environment,
 * it appends six fixed entries with IDs 10 to 12 and 20 to 22. Any exception is logged, written to
 * the console and turned into a domain error.
 */
using FluentValidation;
using MediatR;
using Microsoft.Extensions.Configuration;
using belbeDor.ELedger.Socket.Common.Interfaces;
using belbeDor.ELedger.Socket.Entities;
using belbeDor.Exceptions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace belbeDor.ELedger.Socket.Common.Handler.Card.Queries.GetSlots
{
    public class GetSlotsQuery : IRequest<List<Slot>>
    {
        public class GetSlotsQueryHandler : IRequestHandler<GetSlotsQuery, List<Slot>>
        {
            private readonly ICardService cardService;
            private readonly IConfiguration configuration;
            private readonly ILogger<GetSlotsQuery> logger;

            public GetSlotsQueryHandler(ICardService cardService, IConfiguration configuration, ILogger<GetSlotsQuery> logger)
            {
                this.cardService = cardService;
                this.configuration = configuration;
                this.logger = logger;
            }

            public async Task<List<Slot>> Handle(GetSlotsQuery request, CancellationToken cancellationToken)
            {
                try
                {
                    var slots = cardService.GetSlots();

                    // The comparison is ordinal and case-sensitive, so a value of "development" or
                    // a missing key (null) adds nothing. Only the exact string "Development"
                    // appends the entries below, and they go onto the same list object the service
                    // returned.
                    if (configuration["ASPNETCORE_ENVIRONMENT"] == "Development")
                    {
                        slots.Add(new Slot { SlotID = 10, SlotName = "745418_test1@test.com.pfx" });
                        slots.Add(new Slot { SlotID = 11, SlotName = "472821_test2@test.com.pfx" });
                        slots.Add(new Slot { SlotID = 12, SlotName = "878482_test3@test.com.pfx" });
                        slots.Add(new Slot { SlotID = 20, SlotName = "638561_testkurum01@test.com.tr.pfx" });
                        slots.Add(new Slot { SlotID = 21, SlotName = "131108_testkurum02@test.com.tr.pfx" });
                        slots.Add(new Slot { SlotID = 22, SlotName = "684416_testkurum03@test.com.tr.pfx" });
                    }

                    return slots;
                }
                catch (Exception e)
                {
                    logger.LogError(e, "GetSlots");
                    Console.WriteLine(e.Message);
                    Error
                           .Create("HATALI ISTEK")
                           .WithCode(belbeDor.Exceptions.Codes.ErrorCodes.B1)
                           .WithDetail("Bir hata oluştu : " + e.Message)
                           .AutoThrow();
                    // Handle must end in a return or a throw on every path, so this throw covers
                    // the case where AutoThrow returns. Because Handle has no await, the exception
                    // is carried in the returned task rather than thrown to the caller directly.
                    throw new Exception("HATA");
                }
            }
        }
    }
}
