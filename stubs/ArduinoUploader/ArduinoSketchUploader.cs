// Stand-in for the ArduinoUploader library (ArduinoSketchUploader), which NuGet does not serve here.
// It does NOT program the board: it checks the Intel HEX file and opens and closes the named port,
// so that the tool's firmware update chain runs; a real upload needs the real library.
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using ArduinoUploader.Hardware;

namespace ArduinoUploader.Hardware
{
    public enum ArduinoModel
    {
        Mega2560
    }
}

namespace ArduinoUploader
{
    public sealed class ArduinoSketchUploaderOptions
    {
        public string FileName { get; set; } = "";
        public string PortName { get; set; } = "";
        public ArduinoModel ArduinoModel { get; set; }
    }

    public sealed class ArduinoSketchUploader
    {
        private readonly ArduinoSketchUploaderOptions _options;

        public ArduinoSketchUploader(ArduinoSketchUploaderOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// ArduinoModel is never read here, while the real library uses it to pick the board's
        /// bootloader protocol and memory layout.
        /// </summary>
        public void UploadSketch()
        {
            ReadHexFile(_options.FileName);
            using var port = new SerialPort(_options.PortName, 115200);
            port.Open();
            port.Close();
        }

        // Reads every Intel HEX record up to the end-of-file record and checks its length and checksum.
        private static void ReadHexFile(string fileName)
        {
            var lineNumber = 0;
            foreach (var rawLine in File.ReadAllLines(fileName))
            {
                lineNumber++;
                var line = rawLine.Trim();
                if (line.Length == 0)
                    continue;
                if (line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
                    throw new FormatException($"Line {lineNumber} of '{fileName}' is not an Intel HEX record.");

                var bytes = new byte[(line.Length - 1) / 2];
                for (var i = 0; i < bytes.Length; i++)
                {
                    if (!byte.TryParse(line.Substring(1 + i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                        throw new FormatException($"Line {lineNumber} of '{fileName}' holds a character that is not hexadecimal.");
                }

                var sum = 0;
                foreach (var b in bytes)
                    sum += b;
                if (bytes[0] != bytes.Length - 5 || (sum & 0xFF) != 0)
                    throw new FormatException($"Line {lineNumber} of '{fileName}' has a wrong length or checksum.");

                if (bytes[3] == 0x01)
                    return;
            }

            throw new FormatException($"'{fileName}' has no end-of-file record.");
        }
    }
}
