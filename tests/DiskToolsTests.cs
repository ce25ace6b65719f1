/*
 * Tests for the disk helpers, each built from in-memory data and delegates standing in for device
 * queries. Extents lays out extent replies, V makes one-disk volumes, and Corrupting alters reads
 * so the copy's read-back check fails. Together they cover extent parsing, choosing which volumes
 * to write, keeping disks protected when inventory steps fail, padded image copying and refusing
 * non-ISO files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
namespace LanteDor {
public class DiskToolsTests {
    /// <summary>
    /// Layout: extent count as an int at byte 0, then 24 bytes per extent from byte 8, holding the
    /// disk number (int), offset (long) and byte length (long). Two extents need 8 + 2 × 24 = 56
    /// bytes.
    /// </summary>
    static byte[] Extents(int length, params long[][] extents) { var data = new byte[length]; BitConverter.GetBytes(extents.Length).CopyTo(data, 0);
        for (int i = 0; i < extents.Length; i++) { BitConverter.GetBytes((int)extents[i][0]).CopyTo(data, 8 + 24 * i); BitConverter.GetBytes(extents[i][1]).CopyTo(data, 16 + 24 * i); BitConverter.GetBytes(extents[i][2]).CopyTo(data, 24 + 24 * i); }
        return data; }
    [Fact] public void ParseExtentsReadsEachExtentAndRefusesShortOrEmptyReplies() {
        var list = DiskTools.ParseExtents(Extents(56, new long[]{1, 1048576, 4096}, new long[]{3, 0, 8192}), 56, "v");
        Assert.Equal(new[]{"1:1048576:4096", "3:0:8192"}, list.Select(v => v.DiskNumber+":"+v.Offset+":"+v.Bytes));
        // Two extents need 56 bytes, so a reported length of 55 must be rejected.
        Assert.Throws<IOException>(() => DiskTools.ParseExtents(Extents(56, new long[]{1, 0, 4096}, new long[]{3, 0, 8192}), 55, "v"));
        // A zeroed buffer reads as zero extents, which counts as an error.
        Assert.Throws<IOException>(() => DiskTools.ParseExtents(new byte[32], 32, "v")); }
    [Fact] public void WriteVolumesStopsOnSpannedOrUncheckedVolumesAndIgnoresOtherDisks() {
        // "spanned" has volumes on disks 2 and 5; "unread" maps to null, so its layout is unknown.
        var layout = new Dictionary<string, List<DiskTools.Volume>> { {"own", new List<DiskTools.Volume>{V(2)}}, {"other", new List<DiskTools.Volume>{V(5)}}, {"spanned", new List<DiskTools.Volume>{V(2), V(5)}}, {"unread", null} };
        // Only volumes on disk 2 are returned; "other" lies wholly on disk 5 and is skipped.
        Assert.Equal(new[]{"own"}, DiskTools.WriteVolumes(2, new[]{"own", "other"}, p => layout[p], CancellationToken.None).Select(v => v.Path));
        Assert.Throws<IOException>(() => DiskTools.WriteVolumes(2, new[]{"other", "spanned"}, p => layout[p], CancellationToken.None));
        Assert.Throws<IOException>(() => DiskTools.WriteVolumes(2, new[]{"own", "unread"}, p => layout[p], CancellationToken.None)); }
    static DiskTools.Volume V(int disk) { return new DiskTools.Volume { Path = "own", DiskNumber = disk, Bytes = 1 }; }
    [Fact] public void InventoryFailuresLeaveDisksProtectedAndKeepTheOtherHalf() {
        var warnings = new List<string>();
        // Win32Exception(5) thrown by the set provider stops both disks from being marked, so
        // neither may be overwritten and one warning is logged.
        var disks = DiskTools.CompleteInventory(new[]{new DiskTools.Disk{Number=1}, new DiskTools.Disk{Number=2}}, () => { throw new Win32Exception(5); }, d => d.External = true, warnings.Add);
        Assert.All(disks, d => Assert.False(DiskTools.CanOverwrite(d))); Assert.Single(warnings);
        warnings.Clear();
        // A failure on disk 1 leaves only that disk protected, while disk 2 is still marked
        // External and can be overwritten.
        disks = DiskTools.CompleteInventory(new[]{new DiskTools.Disk{Number=1}, new DiskTools.Disk{Number=2}}, () => new HashSet<int>(), d => { if (d.Number == 1) throw new IOException("нет доступа"); d.External = true; }, warnings.Add);
        Assert.Equal(new[]{false, true}, disks.Select(DiskTools.CanOverwrite)); Assert.Contains("Диск 1", warnings.Single());
        // A failed disk query still keeps the volume list, and the exception text goes into the
        // warning.
        var inventory = DiskTools.ReadInventory(w => { throw new IOException("WMI"); }, () => new List<DiskTools.Volume>{V(1)});
        Assert.Single(inventory.Volumes); Assert.Empty(inventory.Disks); Assert.Contains("WMI", inventory.Warnings.Single());
        // Equal number and model are not enough for SameDisk to match.
        Assert.False(DiskTools.SameDisk(new DiskTools.Disk{Number=1, Model="m"}, new DiskTools.Disk{Number=1, Model="m"})); }
    /// <summary>
    /// Flips the low bit of the first byte of each non-empty read, so read-back data never matches
    /// what was written.
    /// </summary>
    sealed class Corrupting : MemoryStream { public override int Read(byte[] buffer, int offset, int count) { int n = base.Read(buffer, offset, count); if (n > 0) buffer[offset] ^= 1; return n; } }
    [Fact] public void CopyImagePadsTheLastSectorAndVerifiesTheCopy() {
        var image = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7 + 1)).ToArray(); var target = new MemoryStream(); int last = -1;
        DiskTools.CopyImage(new MemoryStream(image), target, image.Length, 512, CancellationToken.None, p => last = p);
        // 1000 bytes with 512-byte sectors round up to 1024, so 24 zero bytes are appended, and
        // the last progress report is 100.
        Assert.Equal(image.Concat(new byte[24]), target.ToArray()); Assert.Equal(100, last);
        Assert.Contains("SHA-256", Assert.Throws<IOException>(() => DiskTools.CopyImage(new MemoryStream(image), new Corrupting(), image.Length, 512, CancellationToken.None, null)).Message); }
    [Fact] public void WriteRefusesAFileThatIsNotAnIso() {
        Assert.Equal("Выберите файл Windows ISO.", Assert.Throws<IOException>(() => WindowsMedia.Write("windows.img", new DiskTools.Disk(), new DiskTools.Volume(), CancellationToken.None, (l, p) => { }, d => true)).Message); }
}
}
