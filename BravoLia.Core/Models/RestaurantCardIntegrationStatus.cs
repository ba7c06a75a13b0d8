/*
 * Enum whose first member, RealIntegration, is 0 and therefore the default value.
 */
namespace BravoLia.Core.Models;

public enum RestaurantCardIntegrationStatus
{
    RealIntegration,
    ReadyForIntegration,
    Sandbox,
    Manual
}
