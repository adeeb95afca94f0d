/*
 * Named trade arena actions with explicit, fixed integer values.
 */
namespace TradeArena
{
    public enum EnumTradeArenaAction
    {
        Bid = 0,
        SetTerm = 1,
        Extend = 2,
    }
}
