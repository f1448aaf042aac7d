/*
 * Declares the eight values of BotIntent, with Idle as zero.
 */
namespace Cyviro
{
    public enum BotIntent
    {
        Idle, Route, Ram, Intercept, Ambush, Block, Escort, Cut
    }
}
