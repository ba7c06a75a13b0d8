/*
 * Declares an empty public class with no members or behavior.
 */
namespace BravoLia.Core
{
    public class Class1
    {
    }
}
