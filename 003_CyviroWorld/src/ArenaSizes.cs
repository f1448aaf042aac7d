/*
 * Picks an arena size from the number of participants: under 5 gives Small, 5–6 Medium, and 7 or
 * more Large.
 */
using Cyviro.Core;

namespace Cyviro.World;

public static class ArenaSizes
{
    public static ArenaSize For(int participants) =>
        participants < 5 ? ArenaSize.Small :
        participants < 7 ? ArenaSize.Medium :
        ArenaSize.Large;
}
