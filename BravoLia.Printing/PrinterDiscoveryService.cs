/*
 * Lists the printers installed on a Windows machine by running PowerShell to query Win32_Printer
 * as CSV. Each row is parsed into an InstalledPrinterInfo carrying a printer type guessed from the
 * printer's name. Any failure yields an empty list rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BravoLia.Core.Models;

namespace BravoLia.Printing
{
    public class PrinterDiscoveryService
    {
        public List<InstalledPrinterInfo> DiscoverInstalledPrinters()
        {
            return GetInstalledPrinters();
        }

        public List<InstalledPrinterInfo> GetInstalledPrinters()
        {
            var results = new List<InstalledPrinterInfo>();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                // Each printer becomes a quoted CSV row of Name, Default and Network in that
                // order, after a header row; the parsing below relies on those positions.
                psi.Arguments = "-NoProfile -Command \"Get-CimInstance Win32_Printer | Select-Object Name, Default, Network | ConvertTo-Csv -NoTypeInformation\"";
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                using (Process process = Process.Start(psi))
                {
                    if (process != null)
                    {
                        // Standard output is read to its end before waiting, so the pipe is
                        // drained while PowerShell writes; the three-second wait only limits how
                        // long the exit is awaited afterwards.
                        string output = process.StandardOutput.ReadToEnd();
                        process.WaitForExit(3000);

                        var lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        
                        // Skip header line
                        for (int i = 1; i < lines.Length; i++)
                        {
                            // Fields are split on commas and stripped of quotes and blanks; a
                            // missing Default or Network column reads as false, and rows with a
                            // blank name are skipped.
                            var parts = lines[i].Split(',');
                            var cleanParts = new List<string>();
                            foreach (var p in parts)
                            {
                                cleanParts.Add(p.Trim('"', ' ', '\t'));
                            }

                            if (cleanParts.Count >= 1)
                            {
                                string pName = cleanParts[0];
                                if (string.IsNullOrWhiteSpace(pName)) continue;

                                bool pDefault = cleanParts.Count >= 2 && (cleanParts[1].Equals("True", StringComparison.OrdinalIgnoreCase));
                                bool pNetwork = cleanParts.Count >= 3 && (cleanParts[2].Equals("True", StringComparison.OrdinalIgnoreCase));

                                results.Add(new InstalledPrinterInfo
                                {
                                    PrinterName = pName,
                                    IsDefault = pDefault,
                                    IsNetwork = pNetwork,
                                    DetectedType = ClassifyPrinterType(pName),
                                    Status = "Prête"
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Découverte indisponible : aucune imprimante n'est signalée
            }

            // Only the printers that discovery found are returned; the list may be empty.

            return results;
        }

        /// <summary>
        /// Guesses a type from keywords in the name, ignoring case. Order matters: the 80 mm
        /// receipt keywords are tested first, so a name containing both MINI and POS is THERMAL_80.
        /// Names that match no keyword default to A4_OFFICE.
        /// </summary>
        private string ClassifyPrinterType(string name)
        {
            string n = name.ToUpperInvariant();
            if (n.Contains("POS") || n.Contains("THERMAL") || n.Contains("RECEIPT") || 
                n.Contains("TM-T") || n.Contains("XP-") || n.Contains("80MM") || 
                n.Contains("TICKET"))
            {
                return "THERMAL_80";
            }
            if (n.Contains("58MM") || n.Contains("MINI"))
            {
                return "THERMAL_58";
            }
            if (n.Contains("ZEBRA") || n.Contains("LABEL") || n.Contains("ETIQUETTE") || 
                n.Contains("BARCODE") || n.Contains("TSC"))
            {
                return "LABEL";
            }
            return "A4_OFFICE";
        }
    }
}
