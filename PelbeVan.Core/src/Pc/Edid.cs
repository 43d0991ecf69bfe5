namespace PelbeVan.Core.Pc;

/// <summary>One display mode a panel is known to accept, with the refresh it was measured at.</summary>
public sealed record EdidTiming(int Width, int Height, double Hz);

/// <summary>
/// What a panel says about itself in its own EDID: the highest vertical rate its range descriptor
/// allows, and the modes it lists with their refresh rates.
/// </summary>
public sealed record EdidInfo(int? RangeMaxHz, IReadOnlyList<EdidTiming> Timings)
{
    /// <summary>The refresh <b>this panel</b> will accept at a given size, or null if it never advertises that size.</summary>
    public int? MaxHzAt(int width, int height) => Timings
        .Where(t => t.Width == width && t.Height == height
                    && (RangeMaxHz is not int r || t.Hz <= r + 1.5))
        .Max(t => (int?)Math.Round(t.Hz));
}

/// <summary>
/// Parses a display's identification block.
/// </summary>
public static class Edid
{
    private static readonly byte[] Header = { 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00 };

    /// <summary>
    /// High-refresh video codes from the CEA-861 list. They cost nothing to carry: a timing the panel
    /// did not offer simply never matches anything.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, EdidTiming> Vics = new Dictionary<int, EdidTiming>
    {
        [41] = new(1280, 720, 100.00),   // 720p100
        [47] = new(1280, 720, 120.00),   // 720p120
        [64] = new(1920, 1080, 100.00),  // 1080p100
        [63] = new(1920, 1080, 120.00),  // 1080p120
        [117] = new(3840, 2160, 100.00), // 2160p100
        [118] = new(3840, 2160, 120.00), // 2160p120
    };

    /// <summary>Null when the block is missing or its checksum fails — readable but untrusted.</summary>
    public static EdidInfo? Parse(byte[]? data)
    {
        if (data == null || data.Length < 128)
            return null;
        // A block passes when its 128 bytes sum to zero modulo 256.
        if (!data.AsSpan(0, 8).SequenceEqual(Header) || !ChecksumOk(data, 0))
            return null;

        var timings = new List<EdidTiming>();
        int? range = null;

        // 1. Eight standard timings.
        for (int off = 38; off < 54; off += 2)
        {
            // A first byte of 0x00, or the pair 0x01 0x01, marks an unused slot.
            if (data[off] == 0x00 || (data[off] == 0x01 && data[off + 1] == 0x01))
                continue;
            int refreshBits = data[off + 1] >> 6;
            // Before EDID 1.3 ratio code 0 meant 1:1 rather than 16:10; those entries are skipped.
            if (refreshBits == 0 && data[19] < 3)
                continue;
            // Byte 209 gives (209+31)*8 = 1920 wide; ratio bits 3 give 1920*9/16 = 1080; low six
            // bits of 0 give 60 Hz.
            int width = (data[off] + 31) * 8;
            int hz = (data[off + 1] & 0x3F) + 60;
            int height = refreshBits switch
            {
                0 => width * 10 / 16,
                1 => width * 3 / 4,
                2 => width * 4 / 5,
                _ => width * 9 / 16,
            };
            timings.Add(new EdidTiming(width, height, hz));
        }

        // 2. Four 18-byte descriptors.
        for (int off = 54; off <= 108; off += 18)
        {
            // A zero pixel clock marks a display descriptor, not a timing; tag 0xFD is the
            // range-limits one, and a later one overwrites an earlier one.
            if (data[off] == 0 && data[off + 1] == 0)
            {
                if (data[off + 3] == 0xFD && Range(data, off) is int r)
                    range = r;
                continue;
            }
            if (Dtd(data, off) is EdidTiming t)
                timings.Add(t);
        }

        // 3. CEA-861 extensions — the high-refresh modes live here, and the block advertises far more
        //    modes than its standard timings alone suggest.
        int extensions = data[126];
        // The extension count can exceed the bytes actually read, so only whole 128-byte blocks
        // are parsed.
        for (int i = 1; i <= extensions && (i + 1) * 128 <= data.Length; i++)
        {
            int block = i * 128;
            if (data[block] != 0x02 || !ChecksumOk(data, block))
                continue;

            // Where the data blocks end and the detailed timings begin.
            int dataEnd = data[block + 2];
            // An end offset outside 4..127 cannot bound anything inside this block, so the block
            // is skipped.
            if (dataEnd < 4 || dataEnd > 127)
                continue;

            int p = block + 4;
            while (p < block + dataEnd)
            {
                int tag = data[p] >> 5;          // 2 = video, 3 = vendor, 7 = extended
                int len = data[p] & 0x1F;        // excludes the header byte itself
                if (p + len >= block + dataEnd)  // the payload runs off the end of the data block
                    break;
                if (tag == 0x2)
                {
                    for (int k = 1; k <= len && p + k < block + dataEnd; k++)
                    {
                        byte code = data[p + k];
                        // Codes 129–192 carry a native-mode flag in bit 7; masking it leaves VIC
                        // 1–64.
                        int vic = code is >= 129 and <= 192 ? code & 0x7F : code;
                        if (Vics.TryGetValue(vic, out var t))
                            timings.Add(t);
                    }
                }
                p += len + 1;
            }

            // Byte 127 holds the checksum, so descriptors must end before it; a zero pixel clock
            // is padding and ends the list.
            for (int off = block + dataEnd; off + 18 <= block + 127; off += 18)
            {
                if (data[off] == 0 && data[off + 1] == 0)
                    break;
                if (Dtd(data, off) is EdidTiming t)
                    timings.Add(t);
            }
        }

        return new EdidInfo(range, timings);
    }

    private static bool ChecksumOk(byte[] data, int start)
    {
        int sum = 0;
        for (int i = start; i < start + 128; i++)
            sum += data[i];
        return (sum & 0xFF) == 0;
    }

    private static int? Range(byte[] d, int off)
    {
        // 0xFD descriptor: min/max vertical rate; bit 1 of flag byte 4 adds 255.
        int max = d[off + 6] + ((d[off + 4] & 0x02) != 0 ? 255 : 0);
        // A byte 6 of 45 with flag bit 1 set gives 300 Hz; anything outside 24..1000 counts as no
        // limit.
        return max is < 24 or > 1000 ? null : max;
    }

    private static EdidTiming? Dtd(byte[] d, int off)
    {
        // The pixel clock is little-endian in 10 kHz units, so 14850 means 148.5 MHz.
        double pixelClock = ((d[off] | d[off + 1] << 8) != 0) ? 10000.0 * (d[off] | d[off + 1] << 8) : 0;
        // The upper nibbles of byte 4 (byte 7 for vertical) extend active sizes to 12 bits; the
        // lower nibbles extend blanking.
        int hActive = d[off + 2] | (d[off + 4] & 0xF0) << 4;
        int hBlank = d[off + 3] | (d[off + 4] & 0x0F) << 8;
        int vActive = d[off + 5] | (d[off + 7] & 0xF0) << 4;
        int vBlank = d[off + 6] | (d[off + 7] & 0x0F) << 8;
        if ((d[off + 17] & 0x80) != 0)
            return null; // interlaced
        if (hActive < 320 || vActive < 200 || hBlank == 0 || vBlank == 0)
            return null;
        // 148.5 MHz over (1920+280)×(1080+45) = 2,475,000 pixels per frame gives 60 Hz.
        double hz = pixelClock / ((hActive + hBlank) * (double)(vActive + vBlank));
        return hz >= 23 && hz <= 1000 ? new EdidTiming(hActive, vActive, hz) : null;
    }
}
