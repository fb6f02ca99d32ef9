/*
 * Lists the program categories.
 */
namespace Elreto.Core
{
    public enum ProgramType
    {
        /// <summary>
        /// This is the default value (0), so an unset BaseType or Type is Unassigned. Saved data
        /// stores these names, so renaming a member changes the saved text.
        /// </summary>
        Unassigned,
        Residential,
        Retail,
        Commercial,
        Office,
        Hotel,
        Parking,
        Other
    }
}
