using System;
using System.IO;
using System.Text;

namespace Bootloader
{
    public partial class Bootloader
    {
        // Layout of the image file. tImageInfo is read field by field in declaration order,
        // little-endian, 86 bytes.
        // Old mainboard: bytes 0-999 description (ASCII, padded with 0), byte 1000 = 1,
        //   bytes 1001-1086 tImageInfo, the packets from byte 1087 on.
        // New mainboard: bytes 0-7 unused, byte 8 = 2, bytes 9-94 tImageInfo,
        //   bytes 95-1094 description, the packets from byte 1095 on.
        // The packet part consists of whole 8-byte packets, at least one and at most as many
        // as ZielBuffer has rows; otherwise the loaders answer 1003.
        private const int ImageInfoLaenge = 86;
        private const int BeschreibungLaenge = 1000;

        private int ImageLaden_old_mainboard(ref string DateinameUndPfad)
        {
            return ImageEinlesen(DateinameUndPfad, 1001, 0, 1087);
        }

        private int ImageLaden_new_mainboard(ref string DateinameUndPfad)
        {
            return ImageEinlesen(DateinameUndPfad, 9, 95, 1095);
        }

        private int ImageEinlesen(string DateinameUndPfad, int InfoStart, int BeschreibungStart, int PaketStart)
        {
            privImageGeladen = false;
            byte[] Datei;
            try
            {
                Datei = File.ReadAllBytes(DateinameUndPfad);
            }
            catch (Exception)
            {
                privFehlerText = "1002: Die Image-Datei kann nicht eingelesen werden.";
                return 1002;
            }

            int PaketBytes = checked(Datei.Length - PaketStart);
            int AnzPakete = PaketBytes / 8;
            if (PaketBytes <= 0 || PaketBytes % 8 != 0 || AnzPakete > ZielBuffer.GetLength(0))
            {
                privFehlerText = "1003: Die Image-Datei enthält keine gültigen Firmware-Pakete. Der Paketteil muss aus 1 bis " + ZielBuffer.GetLength(0).ToString() + " ganzen 8-Byte-Paketen bestehen.";
                return 1003;
            }

            tImageInfo Info;
            using (BinaryReader br = new BinaryReader(new MemoryStream(Datei, InfoStart, ImageInfoLaenge)))
            {
                Info.Version = br.ReadByte();
                Info.Revision = br.ReadByte();
                Info.KameraTyp = br.ReadByte();
                Info.Tag = br.ReadByte();
                Info.Monat = br.ReadByte();
                Info.Jahr = br.ReadByte();
                Info.SeriennummerKamera = br.ReadUInt32();
                Info.Reserve0 = br.ReadUInt64();
                Info.Reserve1 = br.ReadUInt64();
                Info.Reserve2 = br.ReadUInt64();
                Info.Reserve3 = br.ReadUInt64();
                Info.Reserve4 = br.ReadUInt64();
                Info.Reserve5 = br.ReadUInt64();
                Info.Reserve6 = br.ReadUInt64();
                Info.Reserve7 = br.ReadUInt64();
                Info.Reserve8 = br.ReadUInt64();
                Info.Reserve9 = br.ReadUInt32();
            }
            privImageInfo = Info;
            privImageBeschreibung = Encoding.ASCII.GetString(Datei, BeschreibungStart, BeschreibungLaenge).TrimEnd('\0');

            PosZielBuffer = 0;
            for (int i = 0; i < AnzPakete; i = checked(i + 1))
            {
                int p = checked(PaketStart + i * 8);
                ZielBufferEintrag(Datei[p], Datei[checked(p + 1)], Datei[checked(p + 2)], Datei[checked(p + 3)],
                    Datei[checked(p + 4)], Datei[checked(p + 5)], Datei[checked(p + 6)], Datei[checked(p + 7)]);
            }
            privAnzPaketeImBuffer = AnzPakete;
            PosZielBuffer = 0;
            AntwortZaehler = 0;
            privImageGeladen = true;
            return 0;
        }
    }
}
