/*
 * Network settings for one terminal, covering its role, the server and database it connects to,
 * its assigned user and its last connection status. Every property starts with a preset default.
 */
using System;

namespace BravoLia.Core.Models;

public class NetworkConfig
{
    public bool IsNetworkEnabled { get; set; } = true;
    public string Role { get; set; } = "SERVER";
    public string ServerIp { get; set; } = "192.168.1.100";
    public int Port { get; set; } = 5432;
    public string DatabaseName { get; set; } = "cylafen_db";
    public string TerminalId { get; set; } = "POS-CAISSE-01";
    public string TerminalName { get; set; } = "Caisse Principale";
    public string AssignedUserName { get; set; } = "Yanis";
    public string AssignedRole { get; set; } = "CAISSIER";
    public string Status { get; set; } = "CONNECTED";
    public DateTime LastCheckedAt { get; set; } = DateTime.UtcNow;
}
