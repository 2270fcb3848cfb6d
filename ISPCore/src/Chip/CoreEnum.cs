/*
 * Core identifiers; ZZZZ is the zero default that Core holds until set.
 */
namespace ISPCore.Chip
{
    public enum CoreEnum
    {
        ZZZZ,
        U060,
        U061,
        U062,
        S021,
        S022,
        S023,
        S024,
        S030,
        S031,
        S032,
        S033,
        S034,
        S035,
        S040
    }
}
