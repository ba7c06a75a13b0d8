/*
 * Settings for a self-service kiosk device, each property preset with a default value.
 */
namespace BravoLia.Core.Models;

public class KioskConfig
{
    public string Mode { get; set; } = "CASHIER";
    public string DeviceName { get; set; } = "Borne Libre-Service 01";
    public string AdminPin { get; set; } = "1234";
    public string WelcomeMessage { get; set; } = "Commandez et payez en toute autonomie";
    public bool AutoPrintTicket { get; set; } = true;
}
