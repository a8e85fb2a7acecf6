/*
 * Selects a card slot by terminal, reads its certificates, logs in with the PIN and returns the
 * certificates. In Development, a terminal with a dot after its first character goes to the
 * test-slot path instead. Any exception inside the handler is logged and reported again as a
 * Validation_Error.
 */
using MediatR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using belbeDor.ELedger.Socket.Common.Interfaces;
using belbeDor.ELedger.Socket.Entities;
using belbeDor.Exceptions;
using belbeDor.Exceptions.Codes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace belbeDor.ELedger.Socket.Card.Queries.GetCertificate
{
	public class GetCertificateQuery : IRequest<List<Certificate>>
	{
		public string Terminal { get; set; }
		public string PinCode { get; set; }

		public class GetCertificateQueryHandler : IRequestHandler<GetCertificateQuery, List<Certificate>>
		{
			private readonly IConfiguration configuration;
			private readonly ICardService cardService;
			private readonly ILogger<GetCertificateQuery> logger;

			public GetCertificateQueryHandler(IConfiguration configuration, ICardService cardService, ILogger<GetCertificateQuery> logger)
			{
				this.configuration = configuration;
				this.cardService = cardService;
				this.logger = logger;
			}

			public async Task<List<Certificate>> Handle(GetCertificateQuery request, CancellationToken cancellationToken)
			{
				try
				{
					// The && short-circuits, so Terminal is only inspected in Development.
					// IndexOfAny > 0 needs a dot past index 0: "a.pfx" gives 1 and takes the test
					// path, while ".pfx" gives 0 and does not.
					if (configuration["ASPNETCORE_ENVIRONMENT"] == "Development" && request.Terminal.IndexOfAny(new[] { '.' }) > 0)
					{
						return cardService.SetSelectedTestSlot(request.Terminal, request.PinCode);
					}

					cardService.SetSelectedSlot(request.Terminal);
					var certificate = cardService.GetSelectedSlotCertificates();
					if (!certificate.Any())
					{
						Error.Create("HATALI ISTEK")
						.WithCode(ErrorCodes.BadRequest)
						.WithDetail("Sertifika Getirilirken Hata Oluştu. (Sertifika Boş).")
						.AutoThrow();
					}
					var loginResult = cardService.SelectedSlotLogin(request.PinCode);
					cardService.GetBase(certificate.First());

					// Only the exact string "success" counts as a good login; any other text
					// becomes the error detail.
					if (loginResult != "success")
					{
						Error.Create("HATALI ISTEK")
						.WithCode(ErrorCodes.BadRequest)
						.WithDetail(loginResult)
						.AutoThrow();
					}

					return certificate;
				}
				catch (Exception e)
				{
					logger.LogError(e, "GetCertificate");
					Error.Create("HATALI ISTEK")
					.WithCode(ErrorCodes.Validation_Error)
					.WithDetail($"Bir hata oluştu : " + e.Message)
					.AutoThrow();
					Console.WriteLine(e.Message);
					// Gives this path a throw the compiler accepts, since there is no value to
					// return here.
					throw new Exception("Bir hata oluştu : " + e.Message);
				}
			}
		}
	}
}
