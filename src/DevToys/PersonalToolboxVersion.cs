/*
 * Holds one constant string with a dotted three-part version.
 */
namespace DevToys;
internal static class PersonalToolboxVersion
{
    /// <summary>
    /// Callers compile this const value into their own code.
    /// </summary>
    internal const string Value = "1.0.7";
}
