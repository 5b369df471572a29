/*
 * Declares the character event delegate and the character Status values.
 */
namespace SpaceAce.Components {
    public delegate void CharacterEventHandler(object sender, CharacterEventArgs e);

    public enum Status {
        Normal,
        StuckToPlayer,
        Reflected,
        ClippedOfTop,
        ClippedOfBottom
    }
}
