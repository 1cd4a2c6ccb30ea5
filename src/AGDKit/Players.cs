/*
 * Helpers for the players' side of the game. Flash shows a held perk of a given type flashing in the
 * player's HUD, as the game does when a perk takes effect.
 */
using Game;
using Player;

namespace AGDKit
{
    public static class Players
    {
        /// <summary>Flashes the first held perk of type T; a player without one sees nothing.</summary>
        public static void Flash<T>(PlayerController pc) where T : Perk
        {
            foreach (var hp in pc.PerkInventory.Collection)
                if (hp.Perk is T) { pc.FlashPerk(hp.Perk); return; }
        }
    }
}
