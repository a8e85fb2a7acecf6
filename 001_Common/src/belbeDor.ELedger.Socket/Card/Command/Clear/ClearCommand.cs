/*
 * A MediatR request whose nested handler tells the injected card service to clear, then reports
 * true.
 */
using MediatR;
using belbeDor.ELedger.Socket.Common.Interfaces;
using System.Threading;
using System.Threading.Tasks;

namespace belbeDor.ELedger.Socket.Card.Command.Clear
{
	public class ClearCommand : IRequest<bool>
	{
		public class ClearCommandHandler : IRequestHandler<ClearCommand, bool>
		{
			private readonly ICardService cardService;
			public ClearCommandHandler(ICardService cardService)
			{
				this.cardService = cardService;
			}

			public async Task<bool> Handle(ClearCommand request, CancellationToken cancellationToken)
			{
				cardService.Clearbsc();

				// True comes back whenever Clearbsc returns; an exception from it propagates out
				// of Handle instead of becoming false.
				return true;
			}
		}
	}
}
