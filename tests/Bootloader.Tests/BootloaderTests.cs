/*
 * Tests the Bootloader's image loading and packet handshake. Each test writes an image to a
 * temporary file and loads it with ImageLaden. PaketAbholen then hands out 8-byte packets, and
 * AntwortpaketUebergeben takes the replies. Results are 0 on success. Codes from 1001 upward mark
 * a missing file, a bad image, nothing loaded, the end of the packets, and replies that are
 * missing, unexpected or from the wrong camera.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class BootloaderTests
{
    private const byte Typ = 7;
    private const byte Rev = 3;

    // Writes an image in the layout the loaders read (see Bootloader.ImageLaden.cs).
    private static string Image(bool newMainboard, uint serial, int packetBytes, params byte[][] packets)
    {
        var info = new byte[86];
        // Byte 1 holds the revision and byte 2 the camera type, and byte 5 comes back as
        // ImageInfo.Jahr. Bytes 6 to 9 hold the serial the image is bound to; serial 0 passes the
        // identity check in every test here.
        info[0] = 1; info[1] = Rev; info[2] = Typ; info[3] = 13; info[4] = 12; info[5] = 26;
        BitConverter.GetBytes(serial).CopyTo(info, 6);
        // A fixed 1000-byte field padded with zero bytes, which ImageBeschreibung reads back as
        // plain "Testimage".
        var description = new byte[1000];
        Encoding.ASCII.GetBytes("Testimage").CopyTo(description, 0);
        var file = new MemoryStream();
        // The new-mainboard layout puts 8 zero bytes and marker 2 before the info block. The old
        // layout puts the description first, then marker 1.
        if (newMainboard)
        {
            file.Write(new byte[8], 0, 8);
            file.WriteByte(2);
            file.Write(info, 0, 86);
            file.Write(description, 0, 1000);
        }
        else
        {
            file.Write(description, 0, 1000);
            file.WriteByte(1);
            file.Write(info, 0, 86);
        }
        foreach (byte[] packet in packets)
            file.Write(packet, 0, packet.Length);
        // Zero bytes after the given packets: 16 adds two all-zero packets, and 12 leaves a
        // partial one.
        file.Write(new byte[packetBytes], 0, packetBytes);
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".img");
        File.WriteAllBytes(path, file.ToArray());
        return path;
    }

    private static byte[] Packet(byte first) { return new byte[] { first, 1, 2, 3, 4, 5, 6, 7 }; }

    // The identifying reply for serial 20116051: bytes 3-5 = 01 02 03, byte 6 = 0, byte 7 = 5.
    private static byte[] Identity() { return new byte[] { 14, 0, 0, 1, 2, 3, 0, 5 }; }

    /// <summary>
    /// ImageLaden must return 0 here, so every Bootloader from this helper starts with a loaded
    /// image. With the default bounds of -1, the revision-3 images pass.
    /// </summary>
    private static Bootloader.Bootloader Loaded(string path, int revMin = -1, int revMax = -1, int typ = Typ)
    {
        var bootloader = new Bootloader.Bootloader();
        bootloader.Kombination[0] = new Bootloader.Kombinationen("Kamera", typ, 20000000, 20999999, revMin, revMax);
        Assert.Equal(0, bootloader.ImageLaden(ref path));
        return bootloader;
    }

    private static int Fetch(Bootloader.Bootloader bootloader, out byte[] packet, out int expected)
    {
        packet = new byte[8];
        int remaining = 0;
        expected = 0;
        // expected receives the number of replies the fetched packet calls for.
        return bootloader.PaketAbholen(ref packet, ref remaining, ref expected);
    }

    private static int Reply(Bootloader.Bootloader bootloader, byte[] reply) { return bootloader.AntwortpaketUebergeben(ref reply); }

    [Theory]
    [InlineData(false, 2)]
    [InlineData(true, 1)]
    public void Transfer_HandsOutEveryPacketInOrder(bool newMainboard, int repliesTo93)
    {
        var bootloader = Loaded(Image(newMainboard, 0, 0, Packet(10), Packet(93), Packet(12)));
        Assert.Equal(3, bootloader.AnzPaketeImBuffer);
        Assert.Equal("Testimage", bootloader.ImageBeschreibung);
        Assert.Equal(Typ, bootloader.ImageInfo.KameraTyp);
        Assert.Equal((byte)26, bootloader.ImageInfo.Jahr);

        byte[] packet; int expected;
        foreach (byte first in new byte[] { 10, 93, 12 })
        {
            Assert.Equal(0, Fetch(bootloader, out packet, out expected));
            Assert.Equal(Packet(first), packet);
            // Only packet 93 depends on the layout, needing two replies on the old mainboard and
            // one on the new. The first packet is answered with the identity, and the others with
            // zero bytes.
            Assert.Equal(first == 93 ? repliesTo93 : 1, expected);
            for (int i = 0; i < expected; i++)
                Assert.Equal(0, Reply(bootloader, first == 10 ? Identity() : new byte[8]));
        }
        // With every packet answered, no packet is left to fetch.
        Assert.Equal(1005, Fetch(bootloader, out packet, out expected));
    }

    [Fact]
    public void Loading_Errors()
    {
        var bootloader = new Bootloader.Bootloader();
        string missing = Path.Combine(Path.GetTempPath(), "no-such-image.img");
        Assert.Equal(1001, bootloader.ImageLaden(ref missing));

        // Image only supplies a fresh path. The file is then overwritten with 1200 and then with
        // 500 zero bytes, neither of which carries a marker.
        string noMarker = Image(false, 0, 8);
        File.WriteAllBytes(noMarker, new byte[1200]);
        Assert.Equal(1002, bootloader.ImageLaden(ref noMarker));
        File.WriteAllBytes(noMarker, new byte[500]);
        Assert.Equal(1002, bootloader.ImageLaden(ref noMarker));

        // The three images are refused: one has no packets, one ends in 12 stray bytes, and one
        // has 200002 packets.
        foreach (string path in new[] { Image(false, 0, 0), Image(true, 0, 12), Image(false, 0, 8 * 200002) })
        {
            string p = path;
            Assert.Equal(1003, bootloader.ImageLaden(ref p));
            Assert.StartsWith("1003", bootloader.FehlerText);
            Assert.False(bootloader.ImageGeladen);
        }
    }

    [Fact]
    public void NothingLoaded_Answers1004()
    {
        var bootloader = new Bootloader.Bootloader();
        byte[] packet; int expected;
        Assert.Equal(1004, Fetch(bootloader, out packet, out expected));
        Assert.Equal(1004, Reply(bootloader, Identity()));
        Assert.Equal(1004, bootloader.ImageReset());
    }

    [Fact]
    public void MissingAndUnexpectedReplies()
    {
        // The image holds two zero packets. A reply before any fetch gives 1007, and a fetch while
        // a reply is still owed gives 1006.
        var bootloader = Loaded(Image(false, 0, 16));
        byte[] packet; int expected;
        Assert.Equal(1007, Reply(bootloader, new byte[8]));
        Assert.Equal(0, Fetch(bootloader, out packet, out expected));
        Assert.Equal(1006, Fetch(bootloader, out packet, out expected));
    }

    [Theory]
    [InlineData(20116052u, -1, -1, Typ)]   // bound to another camera
    [InlineData(0u, -1, -1, Typ + 1)]      // another camera type
    [InlineData(0u, 4, 9, Typ)]            // revision below the entry's range
    public void WrongCamera_Answers1008AndRewinds(uint imageSerial, int revMin, int revMax, int typ)
    {
        var bootloader = Loaded(Image(false, imageSerial, 0, Packet(10), Packet(11)), revMin, revMax, typ);
        byte[] packet; int expected;
        Assert.Equal(0, Fetch(bootloader, out packet, out expected));
        Assert.Equal(1008, Reply(bootloader, Identity()));
        Assert.StartsWith("1008", bootloader.FehlerText);
        // The transfer starts over from the first packet.
        Assert.Equal(0, Fetch(bootloader, out packet, out expected));
        Assert.Equal(Packet(10), packet);
    }

    [Fact]
    public void SerialNumber_FromReplyAndFromSim()
    {
        // The image is bound to the identity's serial, and the revision range is pinned to 3, the
        // image's own revision.
        var bootloader = Loaded(Image(false, 20116051, 16), 3, 3);
        byte[] packet; int expected;
        Fetch(bootloader, out packet, out expected);
        Assert.Equal(0, Reply(bootloader, Identity()));

        // With Sim set, the serial is expected to come from SimSN rather than the reply bytes.
        bootloader.Sim = true;
        bootloader.SimSN = 20116051;
        Assert.Equal(0, Reply(bootloader, new byte[8]));
        bootloader.SimSN = 20116050;
        Assert.Equal(1008, Reply(bootloader, new byte[8]));
    }

    [Fact]
    public void ImageReset_StartsOver()
    {
        var bootloader = Loaded(Image(false, 0, 0, Packet(10), Packet(11)));
        byte[] packet; int expected;
        Fetch(bootloader, out packet, out expected);
        // ImageReset rewinds to the first packet without reloading the file.
        Assert.Equal(0, bootloader.ImageReset());
        Assert.Equal(0, Fetch(bootloader, out packet, out expected));
        Assert.Equal(Packet(10), packet);

        // A new-mainboard image stays one: its packet 93 still expects one reply.
        bootloader = Loaded(Image(true, 0, 0, Packet(93), Packet(11)));
        Fetch(bootloader, out packet, out expected);
        Assert.Equal(0, bootloader.ImageReset());
        Assert.Equal(0, Fetch(bootloader, out packet, out expected));
        Assert.Equal(1, expected);
    }
}
