using System;

// Usage: BootloaderExample.exe <image file> <camera name> <type> <SNmin> <SNmax> <revMin> <revMax> <camera serial>
// The program plays the camera: it answers the first packet with its identity and every other
// packet with a plain reply.
class Program
{
    static int Main(string[] args)
    {
        var bootloader = new Bootloader.Bootloader();
        string image = args[0];
        int ret = bootloader.ImageLaden(ref image);
        Report(bootloader, ret);
        if (ret != 0)
            return 1;
        bootloader.Kombination[0] = new Bootloader.Kombinationen(args[1], int.Parse(args[2]), int.Parse(args[3]),
            int.Parse(args[4]), int.Parse(args[5]), int.Parse(args[6]));
        uint serial = uint.Parse(args[7]);

        var info = bootloader.ImageInfo;
        Console.WriteLine("ImageInfo: Version {0}, Revision {1}, KameraTyp {2}, Datum {3}.{4}.{5}, SeriennummerKamera {6}",
            info.Version, info.Revision, info.KameraTyp, info.Tag, info.Monat, info.Jahr, info.SeriennummerKamera);
        Console.WriteLine("ImageBeschreibung: {0}", bootloader.ImageBeschreibung);
        Console.WriteLine("AnzPaketeImBuffer: {0}", bootloader.AnzPaketeImBuffer);

        byte[] paket = new byte[8];
        int verbleibend = 0, erwartet = 0;
        bool erstes = true;
        while ((ret = bootloader.PaketAbholen(ref paket, ref verbleibend, ref erwartet)) != 1005)
        {
            if (Report(bootloader, ret))
                return 1;
            Console.WriteLine("Paket {0} (noch {1}, {2} Antwort(en))", BitConverter.ToString(paket), verbleibend, erwartet);
            for (int i = 0; i < erwartet; i++)
            {
                byte[] antwort = erstes ? Identity(serial) : new byte[8];
                erstes = false;
                if (Report(bootloader, bootloader.AntwortpaketUebergeben(ref antwort)))
                    return 1;
            }
        }
        Report(bootloader, ret);
        return 0;
    }

    // The identifying reply: byte 0 = 14 and the serial number in bytes 3-7 as the bootloader decodes
    // them (a 24-bit number in bytes 3-5 with byte 6 non-zero, or 20000000 + 10000 * byte 7 + bytes
    // 3-5 with byte 6 = 0).
    static byte[] Identity(uint serial)
    {
        byte[] reply = new byte[8];
        reply[0] = 14;
        uint rest = serial;
        reply[6] = 1;
        if (serial >= 20000000 && (serial - 20000000) / 10000 <= 255)
        {
            reply[6] = 0;
            reply[7] = (byte)((serial - 20000000) / 10000);
            rest = (serial - 20000000) % 10000;
        }
        reply[3] = (byte)(rest >> 16);
        reply[4] = (byte)(rest >> 8);
        reply[5] = (byte)rest;
        return reply;
    }

    static bool Report(Bootloader.Bootloader bootloader, int ret)
    {
        if (ret != 0)
            Console.WriteLine("Rückgabe {0}: {1}", ret, bootloader.FehlerText);
        return ret != 0;
    }
}
