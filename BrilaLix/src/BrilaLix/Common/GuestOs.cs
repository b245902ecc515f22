/*
 * Declares the GuestOs enum, whose four members take the values zero through three by default.
 */
namespace BrilaLix.Common
{
    public enum GuestOs
    {
        Nougat32,
        Nougat64,
        Pie32,
        Pie64
    }
}
