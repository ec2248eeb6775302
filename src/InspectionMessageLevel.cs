/*
 * Three severity levels for inspection messages, numbered 0 to 2 in declaration order.
 */
namespace Yak
{
    public enum InspectionMessageLevel
    {
        Information,
        Warning,
        Error
    }
}
