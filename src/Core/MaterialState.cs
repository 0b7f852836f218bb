namespace PummelPartyMcp.Core
{
    /// <summary>The kinds of material property a shader rule exposes.</summary>
    public enum MatKind
    {
        Mode,
        Bool,
        Float,
        Range,
        Color,
        ColorHdr,
        Vec2,
        Texture,
    }

    /// <summary>
    /// A material (or only its shader) as MaterialRules reads it: the current value of a rule
    /// property, a property's range, and whether a texture guid may go into a slot.
    /// </summary>
    public interface IMaterialState
    {
        /// <summary>Mode: name, Bool: bool, Float/Range: double, colours and Vec2: double[], Texture: guid or null.</summary>
        object Get(string key);

        bool TryRange(string key, out double min, out double max);

        /// <summary>null when the texture may be used, otherwise the reason it may not.</summary>
        string CheckTexture(string guid);
    }
}
