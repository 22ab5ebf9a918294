/*
 * Loads a firmware image file and hands its packets out one 8-byte row at a time, checking the
 * camera's replies as they come back. ImageLaden reads the whole file only to pick
 * ImageLaden_old_mainboard or ImageLaden_new_mainboard from marker bytes. It records the choice in
 * is_new_mainboard. The caller then alternates PaketAbholen and AntwortpaketUebergeben: each fetch
 * sets AntwortZaehler to the replies owed, and the next fetch is refused until they arrive. A
 * reply starting with 14 carries the camera serial, which is checked against the image and the
 * Kombination table. Errors come back as numeric codes, with the text in FehlerText.
 */
using System;
using Microsoft.VisualBasic.CompilerServices;
using System.IO;

namespace Bootloader
{
    /// <summary>
    /// One row of the camera table: a serial range, a type and a revision range. A value of -1 in
    /// either revision bound turns the revision check off for that row.
    /// </summary>
    public struct Kombinationen
    {
        public string KameraName;
        public string KameraTyp;
        public int SNmin;
        public int SNmax;
        public int RevMin;
        public int revMax;

        public Kombinationen(string Name, int Typ, int SNmi, int SNma, int revmi, int revma)
        {
            KameraName = Name;
            // The type is kept as its decimal string and turned back into a number when
            // AntwortpaketUebergeben compares it.
            KameraTyp = Conversions.ToString(Typ);
            SNmin = SNmi;
            SNmax = SNma;
            RevMin = revmi;
            revMax = revma;
        }
    }

    public partial class Bootloader
    {
        private string privVersion = "1.42";
        private tImageInfo privImageInfo;
        private string privFehlerText = "";
        private string privImageBeschreibung = "";
        private bool privImageGeladen = false;
        private int privAnzPaketeImBuffer = 0;
        private bool privAllowDowngrade = false;
        private bool is_new_mainboard = false;

        private byte[] Buffer;
        private int AnzBuffer = 0;

        /// <summary>
        /// Each row is one packet. PosZielBuffer is the write index for ZielBufferEintrag and also
        /// the read index for PaketAbholen, so filling must finish before fetching starts.
        /// </summary>
        private byte[,] ZielBuffer = new byte[200001, 8];
        private int PosZielBuffer = 0;
        /// <summary>
        /// Number of camera replies still owed for the packet most recently fetched.
        /// </summary>
        private int AntwortZaehler = 0;

        private bool PaketDebug = true;

        /// <summary>
        /// Only the first AnzKombination entries, eight by default, are searched, so the remaining
        /// slots are ignored unless that count is raised.
        /// </summary>
        public Kombinationen[] Kombination = new Kombinationen[11];
        public int AnzKombination = 8;
        /// <summary>
        /// When true, replies are neither required nor counted, and every reply is checked as if it
        /// carried the serial SimSN.
        /// </summary>
        public bool Sim = false;
        public int SimSN = 0;

        public string Version
        {
            get { return privVersion; }
        }
        public tImageInfo ImageInfo
        {
            get { return privImageInfo; }
        }
        public string FehlerText
        {
            get { return privFehlerText; }
        }
        public bool ImageGeladen
        {
            get { return privImageGeladen; }
        }
        public object AnzPaketeImBuffer
        {
            get { return privAnzPaketeImBuffer; }
        }
        public object ImageBeschreibung
        {
            get { return privImageBeschreibung; }
        }

        /// <summary>
        /// Appends one packet at PosZielBuffer. Beyond the 200001 rows the array index throws.
        /// </summary>
        private void ZielBufferEintrag(byte b0, byte b1, byte b2, byte b3, byte b4, byte b5, byte b6, byte b7)
        {
            ZielBuffer[PosZielBuffer, 0] = b0;
            ZielBuffer[PosZielBuffer, 1] = b1;
            ZielBuffer[PosZielBuffer, 2] = b2;
            ZielBuffer[PosZielBuffer, 3] = b3;
            ZielBuffer[PosZielBuffer, 4] = b4;
            ZielBuffer[PosZielBuffer, 5] = b5;
            ZielBuffer[PosZielBuffer, 6] = b6;
            ZielBuffer[PosZielBuffer, 7] = b7;
            PosZielBuffer = checked(PosZielBuffer + 1);
        }



        public int ImageLaden(ref string DateinameUndPfad)
        {
            if (!File.Exists(DateinameUndPfad))
            {
                privFehlerText = "1001: Die Image-Datei \"" + DateinameUndPfad + "\" konnte nicht gefunden werden.";
                return 1001;
            }
            FileStream stream = new FileStream(DateinameUndPfad, FileMode.Open);
            BinaryReader br = new BinaryReader(stream);
            byte[] ImageBuffer;
            try
            {
                // One extra byte keeps the last element zero. A file of exactly 1000 bytes
                // therefore passes the length test but reads that zero at index 1000. A length
                // above int.MaxValue fails the checked cast and is reported as 1002.
                ImageBuffer = new byte[checked((int)stream.Length + 1)];
                br.Read(ImageBuffer, 0, checked((int)stream.Length));
                br.Close();
                stream.Close();
            }
            catch (Exception)
            {
                stream.Close();
                privFehlerText = "1002: Die Image-Datei kann nicht eingelesen werden.";
                return 1002;
            }

            // Byte 8 equal to 2 selects the new-mainboard loader. Otherwise byte 1000 must be 1
            // for the old-mainboard loader, and anything else, a file too short to hold the
            // marker included, is rejected with 1002. Both loaders are given the path, not this
            // buffer.
            if (ImageBuffer.Length > 1000 && ImageBuffer[8] != 2 & 1 == ImageBuffer[1000])
            {
                // Set before the loader runs, because PaketAbholen uses it to decide how many
                // replies a packet needs.
                is_new_mainboard = false;
                return ImageLaden_old_mainboard(ref DateinameUndPfad);
            }
            else if (ImageBuffer.Length > 8 && ImageBuffer[8] == 2)
            {
                is_new_mainboard = true;
                return ImageLaden_new_mainboard(ref DateinameUndPfad);
            }
            else
            {
                privFehlerText = "1002: Die Image-Datei kann nicht eingelesen werden.";
                return 1002;
            }
        }

        public int ImageReset()
        {
            if (!privImageGeladen)
            {
                privFehlerText = "1004: Es wurde kein Firmware-Image geladen. Bitte laden Sie erst ein Firmware-Image.";
                return 1004;
            }
            // Rewinds to the first packet and clears any pending replies. The loaded image and its
            // mainboard kind are kept.
            PosZielBuffer = 0;
            AntwortZaehler = 0;
            return 0;
        }

        public int PaketAbholen(ref byte[] Paket, ref int VerbleibendePakete, ref int ErwarteteAntwortpakete)
        {
            int i;
            if (!privImageGeladen)
            {
                privFehlerText = "1004: Es wurde kein Firmware-Image geladen. Bitte laden Sie erst ein Firmware-Image.";
                return 1004;
            }
            if (PosZielBuffer >= privAnzPaketeImBuffer)
            {
                privFehlerText = "1005: Das Ende des Image-Buffers ist erreicht. Es stehen keine weiteren Pakete zur Übertragung bereit.";
                return 1005;
            }
            // Example: after an old-mainboard packet starting with 93 and a single reply,
            // AntwortZaehler is still 1, so this fetch returns 1006.
            if (PosZielBuffer > 0 && AntwortZaehler > 0)
            {
                privFehlerText = "1006: Das Antwortpaket der Kamera wurde nach dem Abholen des letzten Pakets nicht übergeben. Bitte übergeben Sie erst das Antwortpaket bevor Sie das nächste Paket abholen.";
                return 1006;
            }
            for (i = 0; i <= 7; i = checked(i + 1))
            {
                Paket[i] = ZielBuffer[PosZielBuffer, i];
            }
            // Only a packet starting with 93 on the old mainboard expects two replies; every other
            // packet expects one.
            if (Paket[0] == 93  && is_new_mainboard == false)
            {
                ErwarteteAntwortpakete = 2;
            }
            else
            {
                ErwarteteAntwortpakete = 1;
            }
            AntwortZaehler = ErwarteteAntwortpakete;
            // Example: with 10 packets the first fetch reports 9 remaining and the last reports 0.
            VerbleibendePakete = checked(privAnzPaketeImBuffer - PosZielBuffer - 1);
            PosZielBuffer = checked(PosZielBuffer + 1);
            return 0;
        }

        public int AntwortpaketUebergeben(ref byte[] Paket)
        {
            if (!privImageGeladen)
            {
                privFehlerText = "1004: Es wurde kein Firmware-Image geladen. Bitte laden Sie erst ein Firmware-Image.";
                return 1004;
            }

            // In simulation this check and the decrement below are skipped, so replies may arrive
            // at any time.
            if (AntwortZaehler == 0 && !Sim)
            {
                privFehlerText = "1007: Es wird kein Antwortpaket erwartet. Ein Antwortpaket wird nur erwartet, wenn zuvor ein Paket zur Übertragung an die Kamera abygeholt wurde.";
                return 1007;
            }
            if (!Sim)
            {
                AntwortZaehler = checked(AntwortZaehler - 1);
            }
            // The non-short-circuit | still reads Paket[0] in simulation, so Paket needs at least
            // one element. Replies not starting with 14 only reduce the counter.
            if (Paket[0] == 14 | Sim)
            {
                uint KameraSN;
                if (Sim)
                {
                    KameraSN = checked((uint)SimSN);
                }
                else
                {
                    // The base serial is bytes 3 to 5, most significant first. Example: 01 02 03
                    // gives 66051; with byte 6 equal to 0 and byte 7 equal to 5, it becomes 66051
                    // + 50000 + 20000000 = 20116051.
                    KameraSN = (uint)checked(unchecked(Paket[3] << 16) + unchecked(Paket[4] << 8) + Paket[5]);
                    if (Paket[6] == 0)
                    {
                        KameraSN = (uint)checked(unchecked((long)(ulong)KameraSN + 10000L * unchecked((long)Paket[7])) + 20000000L);
                    }
                }
                // A stored serial of 0 means the image is not bound to one camera. On a mismatch
                // the position is rewound, so the transfer must restart from the first packet.
                if ((KameraSN != privImageInfo.SeriennummerKamera) & privImageInfo.SeriennummerKamera != 0)
                {
                    PosZielBuffer = 0;
                    AntwortZaehler = 0;
                    privFehlerText = "1008: Das Firmware-Image ist an die Kamera mit der Seriennummer " + Conversions.ToString(privImageInfo.SeriennummerKamera) + " gebunden und kann nichtauf die Kamera mit der Seriennummer " + Conversions.ToString(KameraSN) + " übertragen werden.";
                    return 1008;
                }
                var Info = privImageInfo;
                bool Error = false;
                int i = 0;
                int loopTo = checked(AnzKombination - 1);
                // Every row is visited. A row whose serial range matches sets Error to true, and a
                // type or revision mismatch on that row clears it again. The last matching row
                // therefore decides, and a serial outside every range leaves Error false.
                for (i = 0; i <= loopTo; i = checked(i + 1))
                {
                    if (((long)KameraSN >= Kombination[i].SNmin) & ((long)KameraSN <= Kombination[i].SNmax))
                    {
                        var Kombi = Kombination[i];
                        Error = true;
                        if (Info.KameraTyp != Conversions.ToDouble(Kombi.KameraTyp))
                        {
                            Error = false;
                        }
                        if (Kombi.RevMin > -1 & Kombi.revMax > -1 && Kombi.RevMin > Info.Revision | Kombi.revMax < Info.Revision)
                        {
                            Error = false;
                        }
                    }
                }
                if (!Error)
                {
                    PosZielBuffer = 0;
                    AntwortZaehler = 0;
                    privFehlerText = "1008: Das Firmware-Image ist für einen anderen Kameratyp und kann nicht übertragen werden.";
                    return 1008;
                }
            }
            return 0;
        }
    }

    /// <summary>
    /// Header data of the loaded image as returned by ImageInfo. SeriennummerKamera binds the image
    /// to one camera unless it is 0.
    /// </summary>
    public struct tImageInfo
    {
        public byte Version;
        public byte Revision;
        public byte KameraTyp;
        public byte Tag;
        public byte Monat;
        public byte Jahr;
        public uint SeriennummerKamera;
        public ulong Reserve0;
        public ulong Reserve1;
        public ulong Reserve2;
        public ulong Reserve3;
        public ulong Reserve4;
        public ulong Reserve5;
        public ulong Reserve6;
        public ulong Reserve7;
        public ulong Reserve8;
        public uint Reserve9;
    }
}
