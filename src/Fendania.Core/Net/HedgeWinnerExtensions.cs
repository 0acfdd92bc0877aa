/*
 * Maps a hedge winner to its lowercase wire text, with any unlisted value falling back to
 * "primary".
 */
namespace Fendania.Core.Net;

public static class HedgeWinnerExtensions
{
    public static string ToWireValue(this HedgeWinner winner) => winner switch
    {
        HedgeWinner.Primary => "primary",
        HedgeWinner.Hedge => "hedge",
        _ => "primary",
    };
}
