/*
 * Declares a public class with no members in the printing namespace.
 */
namespace BravoLia.Printing
{
    public class PrintingPlaceholder
    {
    }
}
