using System.Text.Json;
using CallaVia.Studio.Alice;
using CallaVia.Studio.Services.StreamDeck;

namespace CallaVia.Studio.Services.Alice;

public sealed class SlideControlAliceCommandHandler : AliceCommandHandlerBase
{
    public SlideControlAliceCommandHandler(IServiceProvider services) : base(services) { }

    public override string Intent => "slide.control";

    public override Task<AliceCommandResult> ExecuteAsync(JsonElement slots, CancellationToken cancellationToken)
    {
        if (!TryAction(slots, out var action))
            return Task.FromResult(AliceCommandResult.Failure("Не указано действие со слайдами", "INVALID_SLOTS"));

        return action switch
        {
            "next" or "forward" or "следующий" or "вперёд" or "вперед" or "дальше" =>
                DispatchAsync(StreamDeckActionIds.NextSlide, "Следующий слайд", cancellationToken),
            "previous" or "prev" or "back" or "предыдущий" or "назад" =>
                DispatchAsync(StreamDeckActionIds.PreviousSlide, "Предыдущий слайд", cancellationToken),
            _ => Task.FromResult(AliceCommandResult.Failure("Неизвестное действие со слайдами", "INVALID_SLOTS"))
        };
    }
}
