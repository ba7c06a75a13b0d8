/*
 * Declares a public licensing class that has no members.
 */
namespace BravoLia.Licensing;

public class LicensingBootstrap
{
}
