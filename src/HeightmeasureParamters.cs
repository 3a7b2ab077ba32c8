/*
 * Declares two enums: a Max, Avg or Min choice and four DataSelect modes.
 */
namespace ZenviNo
{
    public enum ModelSelect
    {
        Max,
        Avg,
        Min,
    }
    public enum DataSelect
    {
        ALL,
        SkipMax_m_Take_n,

        SkipMin_m_Take_n,

        SkipMin_m_SkipMax_n,
    }
}
