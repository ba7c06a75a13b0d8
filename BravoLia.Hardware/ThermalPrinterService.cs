/*
 * Builds raw ESC/POS byte sequences for a receipt printer, and the caller sends the returned bytes
 * to the device. ThermalPrinterService joins the named command arrays in EscPosCommands into one
 * buffer per job. Each method writes into a fresh MemoryStream and returns its contents, so jobs
 * share no state beyond the static command arrays.
 */
using System;
using System.IO;
using System.Text;

namespace BravoLia.Hardware
{
    public class Class1
    {
    }
    public static class EscPosCommands
    {
        public static readonly byte[] Initialize = { 27, 64 };

        public static readonly byte[] AlignLeft = { 27, 97, 0 };
        public static readonly byte[] AlignCenter = { 27, 97, 1 };
        public static readonly byte[] AlignRight = { 27, 97, 2 };

        public static readonly byte[] BoldOn = { 27, 69, 1 };
        public static readonly byte[] BoldOff = { 27, 69, 0 };
        public static readonly byte[] DoubleHeight = { 27, 33, 16 };
        public static readonly byte[] NormalText = { 27, 33, 0 };

        public static readonly byte[] CutPaper = { 29, 86, 0 };

        public static readonly byte[] OpenDrawer = { 27, 112, 0, 25, 250 };
    }

    public class ThermalPrinterService
    {
        public byte[] GeneratePrintJob(string text)
        {
            using var ms = new MemoryStream();

            // The reset goes first so that styles left over from an earlier job do not carry into
            // this text.
            ms.Write(EscPosCommands.Initialize, 0, EscPosCommands.Initialize.Length);

            // The three trailing newlines feed the paper past the text before the cut. A null text
            // concatenates as an empty string, so the job is then just reset, feed and cut.
            byte[] textBytes = Encoding.UTF8.GetBytes(text + "\n\n\n");
            ms.Write(textBytes, 0, textBytes.Length);

            ms.Write(EscPosCommands.CutPaper, 0, EscPosCommands.CutPaper.Length);

            return ms.ToArray();
        }

        public byte[] GenerateDrawerKick()
        {
            // Returns the same static array instance on every call, not a copy.
            return EscPosCommands.OpenDrawer;
        }

        public byte[] GenerateEscPosQrCode(string data, int moduleSize = 6)
        {
            using var ms = new System.IO.MemoryStream();
            byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(data);

            // GS ( k pL pH cn fn data
            int totalLength = textBytes.Length + 3;
            // The length counts the three bytes after pH (0x31, 0x50, 0x30) plus the data. For 300
            // data bytes it is 303, which splits into pL = 47 and pH = 1.
            byte pL = (byte)(totalLength % 256);
            byte pH = (byte)(totalLength / 256);

            ms.Write(EscPosCommands.AlignCenter, 0, EscPosCommands.AlignCenter.Length);

            // 1. Select QR Code Model 2
            ms.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00 }, 0, 9);

            // 2. Set size of module (dots)
            byte moduleSizeByte = (byte)System.Math.Clamp(moduleSize, 1, 16);
            // Clamp keeps the size in 1..16, so 0 becomes 1 and 20 becomes 16.
            ms.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, moduleSizeByte }, 0, 8);

            // 3. Set error correction level 'L' (Low - 7%)
            ms.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31 }, 0, 8);

            // 4. Store data in symbol storage area
            ms.Write(new byte[] { 0x1D, 0x28, 0x6B, pL, pH, 0x31, 0x50, 0x30 }, 0, 8);
            ms.Write(textBytes, 0, textBytes.Length);

            // 5. Print the stored symbol
            ms.Write(new byte[] { 0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30 }, 0, 8);

            // Restores left alignment so that text printed after the symbol is not centred.
            ms.Write(EscPosCommands.AlignLeft, 0, EscPosCommands.AlignLeft.Length);

            return ms.ToArray();
        }
    }
}
