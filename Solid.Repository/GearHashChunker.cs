/*
 * Splits a byte stream into variable-length chunks at cut points chosen by the content, using a
 * gear rolling hash: each byte shifts the hash left one bit and adds that byte's entry from
 * HashTable. Bytes are copied into the caller's buffer, which holds the chunk being built. After
 * minSize bytes a cut is taken where the hash bits under avgSize - 1 are all zero, and on reaching
 * maxSize the cut falls back to the recorded best-match position. Each chunk goes to OnChunk as
 * that same shared buffer plus a length. Feed data through Process any number of times, then call
 * Final to flush the tail; Reset drops buffered state without emitting.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Solid.Repository;

public class GearHashChunker
{
    /// <summary>
    /// Receives the chunker's own buffer and the count of valid bytes at its start; the array is
    /// overwritten by the next chunk, so a handler must use the bytes before returning.
    /// </summary>
    public delegate void chunkDelegate(byte[] chunk, int bytesUsed);

    public chunkDelegate? OnChunk;

    #region GearTable

    /// <summary>
    /// One 64-bit entry per possible byte value, indexed directly by the byte being hashed.
    /// </summary>
    public static readonly ulong[] HashTable =
    [
        5924405756645392020ul, 1563123288450669931ul, 4643936055744764343ul, 3673913000010425804ul,
        8548986492072455458ul, 6474932832321733457ul, 6246753026844422163ul, 681300430359052654ul,
        1808238710539996987ul, 810378799116337401ul, 1090178490176357806ul, 8026653615792008577ul,
        3502454976347103466ul, 4480658378682169346ul, 714478063777076009ul, 1810064660451529003ul,
        5065093055329293431ul, 7924667616201930762ul, 3179385920609908262ul, 8230601426056316979ul,
        2676119543007440175ul, 9160928338005347841ul, 8439230268414657931ul, 5609862384861430224ul,
        7433376223287280491ul, 417902637094931027ul, 228187914281299125ul, 1385011389841510348ul,
        8715054379437994699ul, 2776145013441158388ul, 3319584478159096731ul, 8911271419782424404ul,
        7528428002721712999ul, 3639309373775616946ul, 2591793014599332015ul, 2958549457567841205ul,
        2096280667320613304ul, 6136231281950107558ul, 4911912852076848896ul, 8258739711925676752ul,
        1744462846234103127ul, 6855155068547832218ul, 2645319160510104484ul, 7273097918915391238ul,
        5760075838675305552ul, 1146004758135081068ul, 429624836041575613ul, 4946937655317144821ul,
        3013016907645732844ul, 6402229086078509678ul, 2553455142869443320ul, 1218714487954599978ul,
        7637791852516771600ul, 6218816162324971822ul, 3398616432679009353ul, 1238515932351130974ul,
        771121654903104453ul, 8328015143710325456ul, 1632243594312294120ul, 4689688356551195350ul,
        3383198146124559778ul, 3038505191189371223ul, 7960418624684151162ul, 6016037353744984820ul,
        8540264936224800328ul, 5136893806234537657ul, 7493185353223526963ul, 2376004590734044039ul,
        1176916920584003512ul, 7013142439033980003ul, 4036757520665663724ul, 882402436652767097ul,
        2744227130484162336ul, 3507517423038556629ul, 8894768120831735905ul, 4602467725639443881ul,
        5495741737026601625ul, 6174822354532824511ul, 530918349379658223ul, 3781080379825518458ul,
        3345909644984893654ul, 2818494467685063594ul, 5540666116715994912ul, 1148884762792414056ul,
        1786344142376467004ul, 3429920649016636237ul, 6019838827309095848ul, 6590613885878920112ul,
        2708514969574637363ul, 1935768326933862905ul, 2897494547270338902ul, 2360679313365769904ul,
        1012005563263412186ul, 836887416631347799ul, 4996280315494331232ul, 6964351652683152033ul,
        7013746350004858422ul, 1112226997206542756ul, 7229462222722029102ul, 153102481017472437ul,
        2291856015853592833ul, 5724530447083176825ul, 5947497749308338006ul, 6191907455210687766ul,
        1234863419190688162ul, 1939964626238803662ul, 7752921860881339926ul, 5133536709280020838ul,
        5181885352083850622ul, 6070881691658712907ul, 5360304160631535113ul, 5485376943265272444ul,
        6750188480272591044ul, 4187461325904151421ul, 3313567637621654337ul, 1196970724086099310ul,
        5563287151619033211ul, 6959467847218214677ul, 8056684875366944814ul, 5257613141060635155ul,
        1355090195941766179ul, 3289128846959724373ul, 3374397986420003219ul, 1111492202348543513ul,
        1456222447542287737ul, 2083034608443978676ul, 8290390561624071381ul, 1758830674806516194ul,
        1478200498445594543ul, 4414713202776975789ul, 327341936881866798ul, 2895965382410345854ul,
        7755106496872916120ul, 3940529458793121676ul, 5746208467764725445ul, 6289193672140601353ul,
        535261943012175180ul, 1580842113839318635ul, 2046788829939255871ul, 6583070660464777105ul,
        6619100835711424928ul, 6174126409298566670ul, 3768398724367019259ul, 4138949250684730095ul,
        26709745186732451ul, 3674537130454491993ul, 6475913996229678849ul, 4745754530898149177ul,
        227259018725545572ul, 8854106750635304762ul, 3935623808169259331ul, 1615925369289265609ul,
        9088008588912341011ul, 3734675254008136389ul, 2143782982321654206ul, 8830103958750935216ul,
        8301757599048844994ul, 4166948918464160341ul, 9201703993704950585ul, 2166468398260455658ul,
        3446230910611236757ul, 8832091469337819401ul, 7938153739874482826ul, 5918973616975735678ul,
        396693862089353810ul, 7593755852274158709ul, 1617253626047086954ul, 1893857019046403815ul,
        2546608698906570950ul, 970655014556829870ul, 6111360058818226956ul, 6446174348826956442ul,
        5239790106387001698ul, 8287201547200695800ul, 8834562570289325833ul, 4831696242081230153ul,
        8804324153432080794ul, 611425280836214116ul, 6866326568177999391ul, 5162177354324342748ul,
        3424534182961723181ul, 5882615197064129744ul, 6460074349340448480ul, 2025027118072431340ul,
        2395488847215937769ul, 4502205650699342449ul, 1265329836718653305ul, 8940421891967814893ul,
        6208656897697211353ul, 7479952366455784327ul, 2479818592999658375ul, 6036967590061527756ul,
        2731556880552294811ul, 1181835466168465298ul, 7251207930883434424ul, 2891047942307436338ul,
        7254660553686310546ul, 7002759638415133721ul, 6852270373641545016ul, 1993438107452005530ul,
        6941238188654198098ul, 1145695327510177406ul, 5032394986583433006ul, 4206699265045383997ul,
        7532541449019890897ul, 2060672407369883683ul, 6469245583879185502ul, 5339139360244252767ul,
        669845466432273299ul, 3207886333549127994ul, 4526122425393861482ul, 7902128880413317887ul,
        6717344716633771228ul, 1544230664891224568ul, 1029617179048318790ul, 2985536592860592431ul,
        6374439281878257464ul, 125554651410750685ul, 6833749295081199504ul, 3240975158989463796ul,
        7291229223246212427ul, 6361914113039116600ul, 7340683396273911099ul, 3283067962445386258ul,
        7708830785742698002ul, 2945245165285359765ul, 5322755196786351748ul, 969308770275530874ul,
        2713488259347959761ul, 6836495274112566781ul, 5442580181332992257ul, 6758478283516592972ul,
        6102329995425060116ul, 7177865375199613082ul, 6383403018151118396ul, 7987150538494115116ul,
        5175670888039031071ul, 7100991272878564334ul, 2428195430117251427ul, 7522513058952355660ul,
        3300333791039749620ul, 3061435457828106108ul, 1459963456159446923ul, 5614111566747291085ul,
        6957840071396582207ul, 8630197614525086789ul, 3285178242271105470ul, 9011434196347459963ul,
        266839895925849836ul, 2767392314299442370ul, 5094767413681235282ul, 1167896556507675227ul,
        1020014300306815228ul, 6064745348460933069ul, 8785385111098345090ul, 4772489918257662310ul,
    ];

    #endregion

    private readonly byte[] chunk;
    private readonly ulong significantBitMask;
    private readonly int minSize;
    private readonly int maxSize;

    /// <summary>
    /// Length and masked-bit popcount of the best non-zero hash seen since the chunk reached
    /// minSize; this length becomes the cut when maxSize or Final forces one.
    /// </summary>
    private int bestMatchSize, bestMatchBitCount;

    private int chunkSize;
    /// <summary>
    /// Length at which the current chunk is to be cut; 0 means no cut has been decided yet, and
    /// Process tests this before each step.
    /// </summary>
    private int boundarySize;
    /// <summary>
    /// Only the bits under significantBitMask are tested; because each step shifts left and carries
    /// move only upward, the low n bits depend on just the last n bytes (nine bytes for avgSize
    /// 512), so wrap-around in the high bits does not change any cut.
    /// </summary>
    private ulong hashValue;

    /// <summary>
    /// Requires minSize &lt; avgSize &lt; maxSize, avgSize a power of two, and a buffer of at least
    /// maxSize bytes so a full chunk fits. For avgSize 512 the mask is 0x1FF, so a cut needs the
    /// nine low hash bits to be zero.
    /// </summary>
    public GearHashChunker(int minSize, int avgSize, int maxSize, byte[] buffer)
    {
        if (minSize >= avgSize)
            throw new ArgumentOutOfRangeException(nameof(avgSize), $"Less than minimum ({avgSize} < {minSize})");
        if (avgSize >= maxSize)
            throw new ArgumentOutOfRangeException(nameof(avgSize), $"Max size exceeded ({avgSize} >= {maxSize})");
        if (BitOperations.PopCount((uint)avgSize) != 1)
            throw new ArgumentException("Invalid AvgSize", nameof(avgSize));
        if (buffer.Length < maxSize)
            throw new ArgumentException("Buffer too short");

        chunk = buffer;
        significantBitMask = (uint)(avgSize - 1);
        this.minSize = minSize;
        this.maxSize = maxSize;
    }

    /// <summary>
    /// Tests the same cut condition as BoundaryCheck against the current hash, without recording
    /// anything.
    /// </summary>
    public bool IsHardBoundary()
    {
        return (hashValue & significantBitMask) == 0;
    }

    #region Internal
    
    /// <summary>
    /// Emits the current chunk only when it is non-empty, then resets all per-chunk state so the
    /// next byte starts a fresh hash; callers trim chunkSize to the cut first.
    /// </summary>
    private void ChunkProcess()
    {
        if (chunkSize > 0)
            OnChunk?.Invoke(chunk, chunkSize);
        chunkSize = 0;
        hashValue = 0;
        bestMatchSize = 0;
        bestMatchBitCount = 0;
        boundarySize = 0;
    }

    /// <summary>
    /// Cuts the chunk at boundarySize. Bytes past the cut are copied to a separate array first,
    /// because re-feeding them through Process writes into the same buffer from offset 0; they are
    /// rehashed from zero as the start of the next chunk. Example: chunkSize 65536 with
    /// boundarySize 40000 emits 40000 bytes and reprocesses the other 25536.
    /// </summary>
    private void BoundaryProcess()
    {
        // boundary reached?
        var boundaryExceedingDataSize = chunkSize - boundarySize;
        if (boundaryExceedingDataSize > 0)
        {
            // cut exceeding data as new chunk and recursive process
            var boundaryExceedingDataBegin = chunkSize - boundaryExceedingDataSize;
            var boundaryExceedingData = new byte[boundaryExceedingDataSize];
            
            System.Array.Copy(chunk, boundaryExceedingDataBegin, boundaryExceedingData, 0, boundaryExceedingDataSize);
            chunkSize -= boundaryExceedingDataSize;
            
            ChunkProcess();
            
            Process(boundaryExceedingData, boundaryExceedingDataSize);
        }
        else
        {
            ChunkProcess();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [ExcludeFromCodeCoverage]
    private bool BoundaryCheck()
    {
        // A zero under the mask is a cut at the current length; otherwise the popcount is compared
        // with the best so far, and the strict comparison keeps the earliest length among equal
        // counts.
        var value = hashValue & significantBitMask;
        if (value == 0)
        {
            boundarySize = chunkSize;
            return true;
        }

        var count = BitOperations.PopCount(value);
        if (count <= bestMatchBitCount) return false;
        bestMatchSize = chunkSize;
        bestMatchBitCount = count;
        return false;
    }

    /// <summary>
    /// Hashes and copies bytes one at a time from bufferOffset, checking for a cut after each, and
    /// returns how many it consumed; returning i + 1 keeps the byte that completed the cut inside
    /// the current chunk. The scan is capped at maxSize - chunkSize, so with chunkSize 65000 and
    /// maxSize 65536 at most 536 bytes are taken.
    /// </summary>
    [ExcludeFromCodeCoverage]
    private int BytesProcess(byte[] buffer, int bufferUsed, int bufferOffset)
    {
        // chunk size must have reached minsize before boundary checks
        if (chunkSize < minSize) return 0;

        // safe length (close enough)
        var bufferLength = System.Math.Min(bufferUsed - bufferOffset, System.Math.Max(maxSize - chunkSize, 0));

        for (var i = 0; i < bufferLength; i++)
        {
            var buffData = buffer[bufferOffset++];

            hashValue = (hashValue << 1) + HashTable[buffData];

            chunk[chunkSize++] = buffData;
            if (BoundaryCheck())
            {
                return i + 1;
            }
        }

        return bufferLength;
    }
    
    /// <summary>
    /// Fills the chunk up to minSize with one block copy and hashes those bytes without cut checks,
    /// since no cut may fall before minSize. The loop hashes two bytes per pass and the odd-length
    /// step adds the last: for length 5 the loop covers four bytes and bufferOffset then points at
    /// the fifth. Once minSize is reached, one BoundaryCheck lets a cut land exactly at minSize.
    /// </summary>
    [ExcludeFromCodeCoverage]
    private int MinBytesProcess(byte[] buffer, int bufferUsed, int bufferOffset)
    {
        if (chunkSize >= minSize) return 0;

        var length = System.Math.Min(bufferUsed - bufferOffset, System.Math.Max(minSize - chunkSize, 0));
        System.Array.Copy(buffer, bufferOffset, chunk, chunkSize, length);
        chunkSize += length;
        for (var idx = bufferOffset + length; bufferOffset + 1 < idx; bufferOffset += 2)
        {
            hashValue = (hashValue << 1) + HashTable[buffer[bufferOffset]];
            hashValue = (hashValue << 1) + HashTable[buffer[bufferOffset + 1]];
        }
        if (length % 2 != 0) hashValue = (hashValue << 1) + HashTable[buffer[bufferOffset]];

        if (chunkSize >= minSize)
            BoundaryCheck();
        
        return length;
    }
    #endregion
    
    /// <summary>
    /// Consumes the whole input, resuming a chunk left unfinished by an earlier call. Each pass
    /// fills to minSize, scans for a cut, forces a cut at the best match once maxSize is reached,
    /// and then emits; a cut found at minSize skips the scan because boundarySize is already set.
    /// OnChunk can fire several times, and BoundaryProcess reenters Process for the tail bytes it
    /// cut off.
    /// </summary>
    public void Process(byte[] buffer, int bufferUsed)
    {
        var bufferOffset = 0;
        while (bufferOffset < bufferUsed)
        {
            // minimum needed for Gear table
            if (boundarySize == 0)
            {
                bufferOffset += MinBytesProcess(buffer, bufferUsed, bufferOffset);
            }

            // boundary optimization: only checked if chunkSize greater than or equal to minSize
            if (boundarySize == 0)
            {
                bufferOffset += BytesProcess(buffer, bufferUsed, bufferOffset);
            }

            // max size check
            if (boundarySize == 0 && chunkSize >= maxSize)
            {
                boundarySize = bestMatchSize;
            }

            // boundary reached?
            if (boundarySize > 0)
            {
                BoundaryProcess();
            }
        }

        // don't flush currentChunk here; do it in Final()
    }

    /// <summary>
    /// Flushes what remains after the last Process call: each pass cuts at the best match if one
    /// was recorded, else takes the whole remainder. It loops because a best-match cut feeds the
    /// tail back through Process, which can leave a new partial chunk.
    /// </summary>
    public void Final()
    {
        while (chunkSize > 0)
        {
            boundarySize = bestMatchSize > 0 ? bestMatchSize : chunkSize;
            BoundaryProcess();
        }
    }

    /// <summary>
    /// Discards the buffered chunk without calling OnChunk.
    /// </summary>
    public void Reset()
    {
        chunkSize = 0;
        bestMatchSize = 0;
        bestMatchBitCount = 0;
        boundarySize = 0;
        hashValue = 0;
    }
}
