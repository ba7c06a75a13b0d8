/*
 * Declares an empty public class with no fields, methods or constructors.
 */
namespace BravoLia.Security
{
    public class SecurityPlaceholder
    {
    }
}
