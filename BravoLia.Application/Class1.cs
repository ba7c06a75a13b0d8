/*
 * Declares an empty class with no members in the application namespace.
 */
namespace BravoLia.Application;

public class Class1
{
}
