/*
 * Defines the three target flag bits and turns a flag set into comma-separated names in bit order.
 * Names is indexed by bit position, so Bit(i) and Names[i] refer to the same toggle.
 */
namespace PummelPartyMcp.Core
{
    // Action target flags: Source=1, Receiver=2, Advanced=4. These are the bits behind the
    // Source / Receiver / Advanced target toggles.
    public static class TargetBits
    {
        public const int Source = 1 << 0;
        public const int Receiver = 1 << 1;
        public const int Advanced = 1 << 2;

        public static readonly string[] Names = { "Source", "Receiver", "Advanced" };

        public static int Bit(int index)
        {
            return 1 << index;
        }

        public static string Format(int flags)
        {
            if (flags == 0)
            {
                return "0";
            }
            var names = new System.Collections.Generic.List<string>();
            // Only bits 0 to 2 are read: 5 gives "Source, Advanced", and 0 is handled above as
            // "0".
            for (int i = 0; i < 3; i++)
            {
                if ((flags & Bit(i)) != 0)
                {
                    names.Add(Names[i]);
                }
            }
            return string.Join(", ", names.ToArray());
        }
    }
}
