/*
 * Three quality levels, Low to High, valued 0 to 2.
 */
namespace AcsCore.Export
{
    public enum FilePlayerQuality
    {
        Low,
        Medium,
        High
    }
}
