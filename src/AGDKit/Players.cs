/*
 * Helpers for the players' side of the game. Flash shows a held perk of a given type flashing in the
 * player's HUD, as the game does when a perk takes effect.
 */
using Game;
using Player;

namespace AGDKit
{
    /// <summary>Helpers on the game's player API.</summary>
    public static class Players
    {
        /// <summary>Flashes the first held perk of type T; a player without one sees nothing.</summary>
        public static void Flash<T>(PlayerController pc) where T : Perk
        {
            // The held perk itself is flashed, not the design perk, so it matches the inventory entry.
            foreach (var hp in pc.PerkInventory.Collection)
                if (hp.Perk is T) { pc.FlashPerk(hp.Perk); return; }
        }
    }
}
